/*
 * Raises Changed whenever one target file may have changed: when it is written, created, deleted
 * or renamed, or when its containing directory is renamed to or away from its expected name. Both
 * watchers observe the folder above the file's directory, including subfolders. One watcher is
 * filtered to the file name, and the other catches only renames. Start rebuilds both watchers
 * under a shared lock, and Stop detaches and disposes them.
 */
using Finkit.ManicTime.Shared.Logging;
using System;
using System.IO;

namespace Plugins.CustomTitle;

public class CustomTitleFileWatcher
{
	private readonly object _locker = new object();

	private FileSystemWatcher? _fileWatcher;

	private FileSystemWatcher? _directoryWatcher;

	private readonly string _path;

	private readonly string _directory;

	private readonly string _filename;

	private readonly string _parentDirectory;

	/// <summary>
	/// Starts with an empty handler so RaiseEvent can invoke Changed without a null check when
	/// nobody has subscribed.
	/// </summary>
	public event EventHandler Changed = static delegate
	{
	};

	public CustomTitleFileWatcher(string path)
	{
		_path = path;
		_directory = Path.GetDirectoryName(path);
		_filename = Path.GetFileName(path);
		// For C:\a\b\title.txt this gives directory C:\a\b, filename title.txt and parent C:\a,
		// the folder both watchers observe.
		_parentDirectory = Path.GetDirectoryName(_directory);
	}

	public void Start()
	{
		lock (_locker)
		{
			try
			{
				// Tears down any earlier watchers so repeated Start calls do not stack duplicate
				// handlers; the lock is reentrant, so Stop can take it again.
				Stop();
				_fileWatcher = new FileSystemWatcher(_parentDirectory, _filename);
				_fileWatcher.Changed += FileWatcherDirectoryEvent;
				_fileWatcher.Created += FileWatcherDirectoryEvent;
				_fileWatcher.Deleted += FileWatcherDirectoryEvent;
				_fileWatcher.Renamed += FileWatcherDirectoryEvent;
				_fileWatcher.IncludeSubdirectories = true;
				_fileWatcher.EnableRaisingEvents = true;
				_directoryWatcher = new FileSystemWatcher(_parentDirectory);
				_directoryWatcher.Renamed += FileWatcherParentDirectoryEvent;
				_directoryWatcher.IncludeSubdirectories = true;
				_directoryWatcher.EnableRaisingEvents = true;
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
			}
		}
	}

	public void Stop()
	{
		lock (_locker)
		{
			if (_fileWatcher != null)
			{
				_fileWatcher.EnableRaisingEvents = false;
				_fileWatcher.Changed -= FileWatcherDirectoryEvent;
				_fileWatcher.Created -= FileWatcherDirectoryEvent;
				_fileWatcher.Deleted -= FileWatcherDirectoryEvent;
				_fileWatcher.Renamed -= FileWatcherDirectoryEvent;
				_fileWatcher.Dispose();
				_fileWatcher = null;
			}
			if (_directoryWatcher != null)
			{
				_directoryWatcher.EnableRaisingEvents = false;
				_directoryWatcher.Renamed -= FileWatcherParentDirectoryEvent;
				_directoryWatcher.Dispose();
				_directoryWatcher = null;
			}
		}
	}

	private void FileWatcherDirectoryEvent(object sender, FileSystemEventArgs e)
	{
		lock (_locker)
		{
			// The name filter also matches same-named files in other subfolders, so only an exact
			// full-path match, ignoring case, is forwarded.
			if (_fileWatcher != null && string.Compare(e.FullPath, _path, StringComparison.OrdinalIgnoreCase) == 0)
			{
				RaiseEvent();
			}
		}
	}

	private void FileWatcherParentDirectoryEvent(object sender, RenamedEventArgs e)
	{
		// Fires when the file's directory is renamed away or renamed into place and holds the
		// file, or when the file itself is renamed away.
		if (string.Compare(e.OldFullPath, _directory, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _filename)))
		{
			RaiseEvent();
		}
		else if (string.Compare(e.FullPath, _directory, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, _filename)))
		{
			RaiseEvent();
		}
		else if (string.Compare(e.OldFullPath, _path, StringComparison.OrdinalIgnoreCase) == 0)
		{
			RaiseEvent();
		}
	}

	private void RaiseEvent()
	{
		Changed(this, EventArgs.Empty);
	}
}
