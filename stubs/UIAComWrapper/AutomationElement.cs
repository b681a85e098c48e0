// Stand-in of the UIAComWrapper library's UI Automation elements (the library is not served, and UI Automation
// is Windows' own), with only the members the plug-ins call. Windows are element trees read from a JSON
// desktop description, the file named by the environment variable UIA_DESKTOP_FILE:
//   { "windows": { "<window handle, decimal>": ELEMENT, ... } }
//   ELEMENT = { "controlType": "<a ControlType name: Window, Pane, Edit, ...>", "automationId": "...",
//               "name": "...", "value": "<present: the element has a value pattern>",
//               "selected": <true/false, present: the element has a selection-item pattern>,
//               "children": [ ELEMENT, ... ] }
using System.Text.Json;

namespace UIAComWrapper;

public class AutomationElement
{
    private readonly JsonElement _element;

    private AutomationElement(JsonElement element)
    {
        _element = element;
        Current = new AutomationElementInformation(
            ControlType.ByName(Read("controlType")), Read("automationId") ?? "", Read("name") ?? "");
    }

    public AutomationElementInformation Current { get; }

    /// <summary>The window's root element; throws when the desktop has no such window.</summary>
    public static AutomationElement FromHandle(IntPtr hwnd)
    {
        var file = Environment.GetEnvironmentVariable("UIA_DESKTOP_FILE")
            ?? throw new InvalidOperationException("UIA_DESKTOP_FILE is not set");
        using var desktop = JsonDocument.Parse(File.ReadAllText(file));
        if (!desktop.RootElement.GetProperty("windows").TryGetProperty(hwnd.ToString(), out var window))
            throw new ArgumentException($"No window with handle {hwnd}");
        return new AutomationElement(window.Clone());
    }

    public AutomationElementCollection FindAll(TreeScope scope, Condition condition)
    {
        var children = new AutomationElementCollection();
        if (_element.TryGetProperty("children", out var array))
            children.AddRange(array.EnumerateArray().Select(c => new AutomationElement(c)));
        return children;
    }

    public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject)
    {
        patternObject = null;
        if (pattern == SelectionItemPattern.Pattern && _element.TryGetProperty("selected", out var selected))
            patternObject = new SelectionItemPattern(selected.GetBoolean());
        else if (pattern == ValuePattern.Pattern && Read("value") is { } value)
            patternObject = new ValuePattern(value);
        return patternObject != null;
    }

    private string Read(string property) =>
        _element.TryGetProperty(property, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

    public readonly record struct AutomationElementInformation(ControlType ControlType, string AutomationId, string Name);
}

public class AutomationElementCollection : List<AutomationElement>
{
}

public enum TreeScope
{
    Children
}

public class Condition
{
    public static readonly Condition TrueCondition = new();
}

public sealed class ControlType
{
    public static readonly ControlType Window = new("Window");
    public static readonly ControlType Custom = new("Custom");
    public static readonly ControlType List = new("List");
    public static readonly ControlType ListItem = new("ListItem");
    public static readonly ControlType Group = new("Group");
    public static readonly ControlType Text = new("Text");
    public static readonly ControlType Pane = new("Pane");
    public static readonly ControlType ToolBar = new("ToolBar");
    public static readonly ControlType Edit = new("Edit");

    private static readonly ControlType[] All = { Window, Custom, List, ListItem, Group, Text, Pane, ToolBar, Edit };

    private ControlType(string programmaticName)
    {
        ProgrammaticName = programmaticName;
    }

    private string ProgrammaticName { get; }

    internal static ControlType ByName(string name) => All.FirstOrDefault(t => t.ProgrammaticName == name) ?? Custom;
}

public sealed class AutomationPattern
{
}

public class SelectionItemPattern
{
    public static readonly AutomationPattern Pattern = new();

    internal SelectionItemPattern(bool isSelected)
    {
        Current = new SelectionItemPatternInformation(isSelected);
    }

    public SelectionItemPatternInformation Current { get; }

    public readonly record struct SelectionItemPatternInformation(bool IsSelected);
}

public class ValuePattern
{
    public static readonly AutomationPattern Pattern = new();

    internal ValuePattern(string value)
    {
        Current = new ValuePatternInformation(value);
    }

    public ValuePatternInformation Current { get; }

    public readonly record struct ValuePatternInformation(string Value);
}
