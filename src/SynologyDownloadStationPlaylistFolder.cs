/*
 * Presents a Synology Download Station's tasks as playlist folders. The root has no pager and
 * lists six fixed status folders. Each status folder lists the tasks whose status is in its pager
 * as HTTP streams named by task title. InitAsync signs in once and keeps the session, and child
 * folders receive the parent's session. Every file listing requests the tasks anew and filters
 * them locally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using dalnefen.ScorpioPlayer.Core;

namespace dalnefen.Toolkit14;

[SharedType(nameof(__SynologyDownloadStationPlaylistFolder__))]
[CfgConfigCodeGen(TranslatePrefixKeyWithGlobalConst = tk14k.XamAppI18N)]
public class SynologyDownloadStationPlaylistFolder 
	: IPlayListFolder
{
	private readonly SynologyServerConfig config;
	/// <summary>
	/// Null marks the root folder. When set, it names one status folder and its filter.
	/// </summary>
	private readonly SynologyPager? _status;
	public bool IsRoot { get; set; } = false;
	public SynologyDownloadStationPlaylistFolder(SynologyServerConfig config, SynologyPager? status = null)
	{
		this.config = config;
		_status = status;
	}

	public syno.Init session { get; set; }

	public async Task InitAsync()
	{
		// Signs in only when no session is set, so a child given its parent's session skips the
		// login.
		if (session == null)
		{
			var session = new syno.Init(config.Httphttps, config.Hostname, config.Port, config.Username, config.Password);
			var resp = await syno.API.Auth.GetLoginAsync(session, "DownloadStation,FileStation", "cookie");
			this.session = session;
		}
	}

	public ContentSource ContentSource => ContentSource.SynologyDownloadStationTask;

	/// <summary>
	/// Null for the root, despite the ! operator.
	/// </summary>
	public object Source => _status!;

	public string Name
	{
		get
		{
			try
			{
				// Falls back to DisplayName if ToString throws. The root has an empty name.
				return _status?.ToString() ?? string.Empty;
			}
			catch (Exception)
			{
				return _status?.DisplayName ?? string.Empty;
			}
		}
	}

	public bool CacheImageAllLoadCompleted { get; set; }
	public bool HasSubFolder { get; set; }
	public bool HasSubFolderAndHasFiles { get; set; }

	public async Task<INamedRandomAccessStream?> GetFileAsync(string name)
	{
		var files = await GetFilesAsync();
		// Matches the exact task title. Gives null when the folder has no files.
		return files?.FirstOrDefault(c => c.Name == name);
	}

	public async Task<IReadOnlyList<INamedRandomAccessStream>?> GetFilesAsync()
	{
		await InitAsync();
		if (_status != null)
		{
			var res = await syno.DownloadStation.SynologyTasks.ListAsync(session, -1, 0,
				true, true, false, false, false);
			var d = res.data.tasks.Select(c => c.status).Distinct().ToArray();
			var query = res.data.tasks.AsQueryable();

			// A pager with no status strings, such as All Downloads or Active, keeps every task.
			// Completed, for example, keeps only "finished" and "seeding".
			if (_status.Status.IsNotEmptyItems())
			{
				query = from c in query
						where _status.Status!.Contains(c.status)
						select c;
			}

			var all = query.ToArray();


			// No matching task gives null rather than an empty list, as the root does.
			if (all.IsNotEmptyItems())
			{
				var files = all
					.Select(c => new HttpNamedStream(c.title ?? "",
					(ulong)c.size, c.title)).ToArray();
				return files;
			}
		}
		return null;
	}

	public async Task<IReadOnlyList<IPlayListFolder>?> GetPlaylistSubFoldersAsync()
	{
		// Render allsubs folders
		await InitAsync();
		// Only the root has subfolders.
		if (_status == null)
		{
			// Inactive and Stopped both filter on "error", so they list the same tasks.
			var all = new SynologyPager[]
			{
				new SynologyPager(){Key = "AllDownloads", DisplayName = "All Downloads" },
				new SynologyPager() { Key="Downloading", DisplayName = "Downloading", Status=new[] {"downloading" } },
				new SynologyPager() { Key="Completed", DisplayName = "Completed", Status=new[] {"finished", "seeding" } },
				new SynologyPager(){ Key="Active", DisplayName="Active" },
				new SynologyPager() { Key="Inactive", DisplayName="Inactive", Status=new[] {"error" } },
				new SynologyPager() { Key="Stopped", DisplayName="Stopped", Status=new[] {"error" } },
			};
			if (all.IsNotEmptyItems())
			{
				return all.Select(c => new SynologyDownloadStationPlaylistFolder(config, c) { session = this.session }).ToArray();
			}
		}
		return null;
	}

	public class SynologyPager : ITranslatable
	{
		public string Key { get; set; }
		public string DisplayName { get; set; }
		public string[]? Status { get; set; }
	}


}
