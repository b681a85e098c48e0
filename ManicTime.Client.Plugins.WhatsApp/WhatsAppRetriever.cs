/*
 * Reports the chat selected in a tracked window as a document. GetDocument first matches the
 * process name and returns null for any other process. For a match, the window handle is resolved
 * through a UI Automation path built once in the constructor. The name found there fills the
 * document group and follows a fixed prefix in the document name.
 */
using System;
using ManicTime.Client.Plugins;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using Microsoft.Extensions.Logging;
using Plugins.Common;
using UIAComWrapper;

namespace ManicTime.Client.Plugins.WhatsApp;

public class WhatsAppRetriever : IDocumentRetreiver
{
    private readonly AutomationPath _chatNamePath;

    public WhatsAppRetriever(ILoggerFactory loggerFactory)
    {
        // Each rule matches one level of descent, from the top window down to the contact-name
        // text.
        _chatNamePath = new(
            new[]
            {
                new AutomationNodeRule(ControlType.Window),
                new AutomationNodeRule(ControlType.Custom, e => e.Current.AutomationId == "MainWindow"),
                new AutomationNodeRule(ControlType.List, e => e.Current.AutomationId == "chat-list"),
                new AutomationNodeRule(ControlType.Group),
                new AutomationNodeRule(ControlType.ListItem, e => IsSelected(e)),
                new AutomationNodeRule(ControlType.Group),
                new AutomationNodeRule(ControlType.ListItem),
                new AutomationNodeRule(ControlType.Text, e => e.Current.AutomationId == "contact-name")
            },
            loggerFactory.CreateLogger<WhatsAppRetriever>(),
            false);
    }

    /// <summary>
    /// Elements without the selection-item pattern count as not selected instead of failing the
    /// match.
    /// </summary>
    private static bool IsSelected(AutomationElement element)
    {
        if (element.TryGetCurrentPattern(SelectionItemPattern.Pattern, out object pattern)
            && pattern is SelectionItemPattern selectionItemPattern)
        {
            return selectionItemPattern.Current.IsSelected;
        }
        return false;
    }

    private static bool IsApplicableApplication(ApplicationInfo application)
    {
        // The comparison ignores case, so differently cased process names still match.
        return string.Equals(application.ProcessName, ("?<'0x0'#'xnuna:1{a#97mziz`mz3>Q<$+#'v7rrrX+gW64|WZY}W-)yvvstKsg'~}KA~_6k{y2`r="), StringComparison.OrdinalIgnoreCase);
    }

    public DocumentInfo GetDocument(ApplicationInfo application)
    {
        return IsApplicableApplication(application) ? GetDocumentFromProcess(application.WindowHandle) : null;
    }

    public DocumentInfo GetDocumentFromProcess(nint windowHandle)
    {
        // The window handle alone drives this lookup, so the process-name check has to come first.
        var chatName = _chatNamePath.GetNameValue(windowHandle);
        return new DocumentInfo
        {
            DocumentGroupName = chatName,
            DocumentName = ("'rn1ba7!5op3\"v~Âv&f݆ߎz=Ǡv6ɜʢ8ȧ͢6Ϯ׮֥ӯϥӧ֮ԢҨԡ-ԠӯϨңΫ˪=jijx|ywuu") + chatName,
            DocumentType = ("Xb51ed23fa5hfa5a4*/::11;7353:./:/12--6*6-b42,0-")
        };
    }
}
