using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using UIAComWrapper;

namespace Plugins.Common;

/// <summary>
/// Walks a window's UI Automation tree by rules: the first rule matches the window element itself, each
/// next rule a child of the element the rule before matched. The element the last rule matches is the
/// one whose value or name is read.
/// </summary>
public class AutomationPath
{
    private readonly AutomationNodeRule[] _rules;

    private readonly ILogger _logger;

    private readonly bool _searchAllBranches;

    /// <param name="searchAllBranches">
    /// True: when the children below a matching element don't complete the path, its next matching sibling
    /// is tried (for trees with many alike elements on one level). False: only the first matching child on
    /// each level is followed (for paths whose conditions pick one element a level).
    /// </param>
    public AutomationPath(IEnumerable<AutomationNodeRule> rules, ILogger logger, bool searchAllBranches)
    {
        _rules = rules.ToArray();
        _logger = logger;
        _searchAllBranches = searchAllBranches;
    }

    public bool TestPath(IntPtr windowHandle)
    {
        return ReadLastElement(windowHandle, element => true);
    }

    /// <summary>
    /// The value of the last element as a URL; null when the path or the value is missing or is no URL.
    /// </summary>
    public Uri GetUrlValue(IntPtr windowHandle)
    {
        return ReadLastElement(windowHandle, element =>
            element.TryGetCurrentPattern(ValuePattern.Pattern, out object pattern)
            && pattern is ValuePattern valuePattern
            && Uri.TryCreate(valuePattern.Current.Value, UriKind.Absolute, out var url)
                ? url
                : null);
    }

    public string GetNameValue(IntPtr windowHandle)
    {
        return ReadLastElement(windowHandle, element => element.Current.Name);
    }

    /// <summary>Reads the last element of the path, within the same guard as the walk: a failure is logged and gives the default.</summary>
    private T ReadLastElement<T>(IntPtr windowHandle, Func<AutomationElement, T> read)
    {
        try
        {
            var window = AutomationElement.FromHandle(windowHandle);
            var element = _rules.Length > 0 && _rules[0].Matches(window) ? Find(window, 1) : null;
            return element != null ? read(element) : default;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "UI Automation path failed for window {WindowHandle}", windowHandle);
            return default;
        }
    }

    private AutomationElement Find(AutomationElement element, int level)
    {
        if (level == _rules.Length)
            return element;
        var children = element.FindAll(TreeScope.Children, Condition.TrueCondition).Where(_rules[level].Matches);
        if (!_searchAllBranches)
            children = children.Take(1);
        return children.Select(child => Find(child, level + 1)).FirstOrDefault(found => found != null);
    }
}
