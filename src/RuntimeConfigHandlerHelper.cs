/*
 * Sends runtime-config requests to the handlers whose RuntimeType equals the given string. The
 * handlers come from the GetAllHandlers delegate, which must be assigned before any method here is
 * called. Each extension method asks the matching handlers in order and returns the first non-null
 * result, or null when none gives one.
 */
using dalnefen.ScorpioPlayer.Core;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace dalnefen.Toolkit14
{
	public static class RuntimeConfigHandlerHelper
	{
		public static Func<IRuntimeConfigHandler[]> GetAllHandlers;
		private static IRuntimeConfigHandler[] GetByType(string runtimeType)
		{
			// The type match is exact and case-sensitive. A null array from the delegate becomes
			// an empty one, so callers then get null.
			var allHandler = GetAllHandlers.Invoke()?.Where(c => c.RuntimeType == runtimeType)?.ToArray();
			if (allHandler == null)
			{
				allHandler = Array.Empty<IRuntimeConfigHandler>();
			}

			return allHandler;
		}

		public static async Task<string> DownloadAsync(this DownloadRuntimeConfigHandlerContext context, string runtimeType)
		{
			var allHandler = GetByType(runtimeType);
			foreach (var item in allHandler)
			{
				// Handlers are awaited one at a time, so a later handler runs only after the
				// earlier one returned null.
				var tmp = await item.DownloadAsync(context);
				if (tmp != null)
				{
					return tmp;
				}
			}

			return null;
		}


		public static IPlayListFolder CreateRootFolder(this PlayListFolderRuntimeConfigHandlerContext context, string runtimeType)
		{
			var allHandler = GetByType(runtimeType);
			foreach (var item in allHandler)
			{
				var tmp = item.CreateRootFolder(context);
				if (tmp != null)
				{
					return tmp;
				}
			}

			return null;
		}


		public static async Task<INamedRandomAccessStream> CreatePlaybackStreamAsync(this CreateStreamRuntimeConfigHandlerContext context, string runtimeType)
		{
			var allHandler = GetByType(runtimeType);
			foreach (var item in allHandler)
			{
				var tmp = await item.CreatePlaybackStreamAsync(context);
				if (tmp != null)
				{
					return tmp;
				}
			}

			return null;
		}
	}

}
