/*
 * Defers to another folder accessor chosen by name. The first listing call looks up
 * pairs["DynamicType"] in DelegateMediaCategorizer.IFolderFileAccesssors, awaits that factory with
 * the same pairs and keeps the result for later calls. Subfolders from the inner accessor are
 * wrapped again, so navigation stays within this type, while files come back exactly as the inner
 * accessor gives them.
 */
using dalnefen.ScorpioPlayer.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
    /// <summary>
    /// Wraps the accessor that the factory registered for pairs["DynamicType"] builds from the same
    /// pairs; files pass through and folders come back wrapped. A missing or unknown type gives no
    /// items.
    /// </summary>
    public class DynamicFolderFileAccesssor : IFolderFileAccesssor
    {
        readonly Dictionary<string, string> _pairs;
        IFolderFileAccesssor _inner;

        public DynamicFolderFileAccesssor(Dictionary<string, string> pairs)
        {
            _pairs = pairs;
        }

        DynamicFolderFileAccesssor(IFolderFileAccesssor inner)
        {
            _inner = inner;
        }

        public string MediaFolderPath => _inner?.MediaFolderPath;
        /// <summary>
        /// Before the first listing call there is no inner accessor, so the name falls back to the
        /// type string itself.
        /// </summary>
        public string MediaItemName => _inner?.MediaItemName ?? _pairs?.TryGetValue("DynamicType");
        public bool IsFolder => true;

        async Task<IFolderFileAccesssor> InnerAsync()
        {
            if (_inner == null && _pairs?.TryGetValue("DynamicType") is string type
                && DelegateMediaCategorizer.IFolderFileAccesssors.TryGetValue(type, out var factory))
            {
                // Once the factory returns non-null, it is not called again for this instance. A
                // null result leaves _inner unset, so the next call looks the type up again.
                _inner = await factory(_pairs);
            }
            return _inner;
        }

        public async Task<IReadOnlyList<IMediaFileItem>> GetMediaFileItemsAsync()
        {
            return await InnerAsync() is IFolderFileAccesssor inner ? await inner.GetMediaFileItemsAsync() : Array.Empty<IMediaFileItem>();
        }

        public async Task<IReadOnlyList<IMediaFolderItem>> GetMediaFolderItemsAsync()
        {
            var folders = await InnerAsync() is IFolderFileAccesssor inner ? await inner.GetMediaFolderItemsAsync() : null;
            return folders?.OfType<IFolderFileAccesssor>().Select(c => new DynamicFolderFileAccesssor(c)).ToArray() ?? Array.Empty<IMediaFolderItem>();
        }
    }
}
