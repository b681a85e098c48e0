using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.Logging;
using Plugins.Common;
using UIAComWrapper;

namespace Plugins.FileExplorer
{
    /// <summary>
    /// Reads the open folder of a File Explorer window from its address bar.
    /// </summary>
    public class FileExplorerRetriever : IDocumentRetreiver
    {
        private readonly AutomationPath _addressPath;

        public FileExplorerRetriever(ILoggerFactory loggerFactory)
        {
            // Window, the navigation pane, the address toolbar, and the address edit box whose value is
            // the folder path; several panes share a level, so every branch is searched.
            _addressPath = new AutomationPath(
                new[]
                {
                    new AutomationNodeRule(ControlType.Window),
                    new AutomationNodeRule(ControlType.Pane),
                    new AutomationNodeRule(ControlType.ToolBar),
                    new AutomationNodeRule(ControlType.Edit)
                },
                loggerFactory.CreateLogger<FileExplorerRetriever>(),
                true);
        }

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            if (!string.Equals(application.ProcessName, "explorer", StringComparison.OrdinalIgnoreCase))
                return null;

            // A folder path reads as a file URL; a virtual folder such as "This PC" gives none.
            var folder = _addressPath.GetUrlValue(application.WindowHandle);
            if (folder == null || !folder.IsFile)
                return null;

            return new DocumentInfo
            {
                DocumentGroupName = folder.LocalPath,
                DocumentName = folder.LocalPath,
                DocumentType = DocumentType.File
            };
        }
    }
}
