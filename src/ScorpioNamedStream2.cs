/*
 * Names a file served by a Scorpio server. Each read opens a new ScorpioStream2 to the stored host
 * and port, and the name is copied from the file at construction.
 */
using dalnefen.ScorpioPlayer.Core;
using System.IO;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    public class ScorpioNamedStream2 : INamedRandomAccessStream
    {
        private readonly IScorpioServerFile _file;
        private readonly string _name;
        private ScorpioRandomAccessStream ScorpioServerItem;
        /// <summary>
        /// Host and port are public mutable fields that are read on each OpenReadAsync, so changing
        /// them redirects later reads.
        /// </summary>
        public string _hostName;
        public int _port;
        public object Parent { get; set; }

        public ContentSource ContentSource => ContentSource.Scorpio;

        public bool IsAvailable => true;

        public object Source => ScorpioServerItem;
        public ulong? Size { get; set; }

        public string ContentType => FileType.GetContentType();

        public string DisplayName => Path.GetFileNameWithoutExtension(Name);

        public string FileType => new FileInfo(Name).Extension;

        public ScorpioNamedStream2(IScorpioServerFile file, string hostName, int port)
        {
            _file = file;
            _hostName = hostName;
            _port = port;
            _name = file.Name;
        }

        public string Name => _name;

        /// <summary>
        /// The method contains no await, so the task completes synchronously with the new stream.
        /// </summary>
        public async Task<IRandomAccessStreamOrNetStream> OpenReadAsync()
        {
            return new IRandomAccessStreamOrNetStream()
            {
                Stream = new ScorpioStream2(_file, _hostName, _port)
            };
        }

    }
}
