using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

/// <summary>
/// Keeps the last document found for a window while that window keeps showing the same title, and
/// counts the jump-list lookups made for it.
/// </summary>
public class RecentFileCache
{
	private const int MaxJumpListFileRetries = 5;

	private nint _windowHandle;

	private string _windowTitle;

	private DocumentInfo _document;

	private int _jumpListFileRetries;

	public DocumentInfo GetOrClearFromCache(ApplicationInfo application)
	{
		if (application.WindowHandle == _windowHandle && application.WindowTitle == _windowTitle)
			return _document;

		// Another window or title: the cached document and the retry count belong to the old one.
		_windowHandle = application.WindowHandle;
		_windowTitle = application.WindowTitle;
		_document = null;
		_jumpListFileRetries = 0;
		return null;
	}

	public void Cache(ApplicationInfo application, DocumentInfo document)
	{
		_windowHandle = application.WindowHandle;
		_windowTitle = application.WindowTitle;
		_document = document;
	}

	public bool CheckJumpListFileRetryExceeded(bool increment)
	{
		if (increment)
			_jumpListFileRetries++;
		return _jumpListFileRetries > MaxJumpListFileRetries;
	}
}
