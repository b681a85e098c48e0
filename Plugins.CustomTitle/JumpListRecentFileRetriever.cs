using JumpList.Automatic;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle;

/// <summary>
/// Finds the full path of a file by its name in the current user's automatic jump lists.
/// </summary>
public class JumpListRecentFileRetriever
{
	/// <summary>
	/// How long after its start a process may take to write an opened file into its jump list.
	/// </summary>
	private static readonly TimeSpan StartGracePeriod = TimeSpan.FromSeconds(10);

	private readonly object _lock = new object();

	private readonly Dictionary<string, AutomaticDestinationWithTimestamp> _jumpLists = new(StringComparer.OrdinalIgnoreCase);

	public bool IsEnabled { get; private set; }

	public void SetIsEnabled(bool isEnabled)
	{
		IsEnabled = isEnabled;
	}

	/// <summary>
	/// Returns the path of the most recently used jump-list entry named <paramref name="fileName"/>, and
	/// whether the process has run past the grace period, after which a missing path is final.
	/// </summary>
	public (string path, bool exceeded) GetRecentFilePathDocument(string fileName, int processId)
	{
		string path = null;
		try
		{
			path = LoadJumpLists()
				.SelectMany(d => d.AutomaticDestination.DestListEntries)
				.Where(e => string.Equals(Path.GetFileName(e.Path), fileName, StringComparison.OrdinalIgnoreCase))
				.OrderByDescending(e => e.LastModified)
				.FirstOrDefault()?.Path;
		}
		catch (Exception ex)
		{
			ApplicationLog.WriteError(ex);
		}
		return (path, IsPastGracePeriod(processId));
	}

	private static bool IsPastGracePeriod(int processId)
	{
		try
		{
			using var process = Process.GetProcessById(processId);
			return DateTime.Now - process.StartTime > StartGracePeriod;
		}
		catch (Exception)
		{
			// A process that is gone or can't be read will not write its jump list any more.
			return true;
		}
	}

	private List<AutomaticDestinationWithTimestamp> LoadJumpLists()
	{
		var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Recent", "AutomaticDestinations");
		lock (_lock)
		{
			if (!Directory.Exists(folder))
				return new List<AutomaticDestinationWithTimestamp>();
			var files = Directory.GetFiles(folder, "*.automaticDestinations-ms");
			foreach (var gone in _jumpLists.Keys.Except(files, StringComparer.OrdinalIgnoreCase).ToList())
				_jumpLists.Remove(gone);
			foreach (var file in files)
			{
				// A list is read again only when its file changed since it was loaded.
				var timestamp = File.GetLastWriteTimeUtc(file);
				if (!_jumpLists.TryGetValue(file, out var loaded) || loaded.Timestamp != timestamp)
					_jumpLists[file] = new AutomaticDestinationWithTimestamp(new AutomaticDestination(File.ReadAllBytes(file), file), timestamp);
			}
			return _jumpLists.Values.ToList();
		}
	}
}
