/*
 * Reads the current page URL from an Edge Chromium window through UI Automation and reports it as
 * a document. GetDocument first checks the process name and the product major version against two
 * values from DataTables. On the first call that passes, it creates one EdgeChromiumAutomation,
 * keeps it in a field and reuses it for every later window. That helper walks two fixed
 * control-type paths from the window handle down to an Edit control, trying the longer path first
 * and the shorter one only when the first yields no URL.
 */
using System;
using ManicTime.Client.Plugins.EdgeChromium;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Microsoft.Extensions.Logging;
using Plugins.Common;
using UIAComWrapper;

namespace Plugins.EdgeChromium;

[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.CacheByWindow, CallOrder = 3)]
public class EdgeChromium92UrlRetreiver : IDocumentRetreiver
{
	public class EdgeChromiumAutomation : IAutomationDocumentRetreiver
	{
		private readonly AutomationPath _path1;

		private readonly AutomationPath _path2;

		private readonly ILogger<EdgeChromiumAutomation> _logger;

		public EdgeChromiumAutomation(ILoggerFactory loggerFactory)
		{
			_logger = loggerFactory.CreateLogger<EdgeChromiumAutomation>();
			// _path1 starts with five Pane levels and _path2 with four. Apart from that, both end
			// in the same ToolBar, Group, Edit sequence.
			_path1 = new AutomationPath(
				new[] { 
					new AutomationNodeRule(ControlType.Pane, null), 
					new AutomationNodeRule(ControlType.Pane, null), 
					new AutomationNodeRule(ControlType.Pane, null), 
					new AutomationNodeRule(ControlType.Pane, null), 
					new AutomationNodeRule(ControlType.Pane, null), 
					new AutomationNodeRule(ControlType.ToolBar, null), 
					new AutomationNodeRule(ControlType.Group, null), 
					new AutomationNodeRule(ControlType.Edit, null)
				}, 
				_logger,
				true);
			_path2 = new AutomationPath(
				new[] { 
					new AutomationNodeRule(ControlType.Pane, null), 
					new AutomationNodeRule(ControlType.Pane, null), 
					new AutomationNodeRule(ControlType.Pane, null), 
					new AutomationNodeRule(ControlType.Pane, null), 
					new AutomationNodeRule(ControlType.ToolBar, null), 
					new AutomationNodeRule(ControlType.Group, null), 
					new AutomationNodeRule(ControlType.Edit, null)
				}, 
				_logger,
				true);
		}

		/// <summary>
		/// Only _path1 is tested. The caller merely logs the result, so it never changes which
		/// retriever is used.
		/// </summary>
		public bool TestRules(IntPtr windowHandle)
		{
			return _path1.TestPath(windowHandle);
		}

		public DocumentInfo GetDocumentFromProcess(IntPtr windowHandle)
		{
			Uri urlValue = _path1.GetUrlValue(windowHandle);
			if (urlValue != null)
			{
				// Only the host becomes the group name, while the full Uri text becomes the
				// document name. Pages from one site therefore share a group.
				return new DocumentInfo
				{
					DocumentGroupName = urlValue.Host,
					DocumentName = urlValue.ToString(),
					DocumentType = ResourceStrings.GetString(33982)
				};
			}
			// Reached only when _path1 returned null. If both paths return null, the method
			// returns null.
			Uri urlValue2 = _path2.GetUrlValue(windowHandle);
			if (urlValue2 != null)
			{
				return new DocumentInfo
				{
					DocumentGroupName = urlValue2.Host,
					DocumentName = urlValue2.ToString(),
					DocumentType = ResourceStrings.GetString(33982)
				};
			}
			return null;
		}
	}

	private readonly ILoggerFactory _loggerFactory;

	private IAutomationDocumentRetreiver _documentRetreiver;

	private readonly ILogger<EdgeChromium92UrlRetreiver> _logger;

	public EdgeChromium92UrlRetreiver(ILoggerFactory loggerFactory)
	{
		_loggerFactory = loggerFactory;
		_logger = loggerFactory.CreateLogger<EdgeChromium92UrlRetreiver>();
	}

	/// <summary>
	/// Returns the new automation object in every case, whether TestRules gives true, false or
	/// throws. The test only produces a log entry.
	/// </summary>
	private IAutomationDocumentRetreiver GetProperRetreiver(IntPtr hWnd)
	{
		var edgeChromiumAutomation = new EdgeChromiumAutomation(_loggerFactory);
		try
		{
			bool value = edgeChromiumAutomation.TestRules(hWnd);
			_logger.LogInformation("ProperRetreiver.TestRules: " + value);
			return edgeChromiumAutomation;
		}
		catch (Exception exception)
		{
			_logger.LogError(exception, "Error while getting document");
			return edgeChromiumAutomation;
		}
	}

	public DocumentInfo GetDocument(ApplicationInfo application)
	{
		if (IsChromeTrackable(application.ProcessName, application.ProductMajorPart, application.WindowTitle))
		{
			IntPtr windowHandle = application.WindowHandle;
			// Once set, the field is never rebuilt, so the first trackable window decides the
			// retriever for the lifetime of this object.
			if (_documentRetreiver == null)
			{
				_documentRetreiver = GetProperRetreiver(windowHandle);
			}
			return _documentRetreiver?.GetDocumentFromProcess(application.WindowHandle);
		}
		return null;
	}

	/// <summary>
	/// The range is half-open: GetInt(3) is included and GetInt(9) excluded. If majorVersion is
	/// null, both lifted comparisons are false, so the window is not trackable.
	/// </summary>
	private static bool IsChromeTrackable(string processName, int? majorVersion, string windowTitle)
	{
		if (!EdgeChromiumHelper.IsEdgeChromium(processName))
		{
			return false;
		}
		return majorVersion >= DataTables.GetInt(3) && majorVersion < DataTables.GetInt(9);
	}
}
