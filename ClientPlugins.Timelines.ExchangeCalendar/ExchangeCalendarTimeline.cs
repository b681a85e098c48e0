/*
 * Defines the Exchange calendar timeline, which keeps its colour, token data, expiry, calendar ID
 * and selected calendars in the base class's Properties dictionary. Each property uses its own
 * name as the key. Reads go through GetPropertyValueOrDefault, and writes replace the dictionary
 * entry directly.
 */
using Finkit.ManicTime.Plugins.Timelines;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarTimeline : Timeline
{
    /// <summary>
    /// Links this timeline type to the source type name declared by the loader plugin constants.
    /// </summary>
    public const string TimelineSourceType = ExchangeCalendarLoaderPluginConstants.SourceTypeName;

    public int Color 
    {
        get => GetPropertyValueOrDefault<int>(nameof(Color));
        // The key comes from nameof. Renaming a property therefore changes its key, and values
        // written under the old name are no longer read.
        set => Properties[nameof(Color)] = value;
    }

    public string AccessToken
    {
        get => GetPropertyValueOrDefault<string?>(nameof(AccessToken));
        set => Properties[nameof(AccessToken)] = value;
    }

    public int[]? SerializedTokenCache
    {
        get => GetPropertyValueOrDefault<int[]>(nameof(SerializedTokenCache));
        set => Properties[nameof(SerializedTokenCache)] = value;
    }

    /// <summary>
    /// The expiry is kept as a string rather than a DateTime, so callers must parse and format it
    /// themselves.
    /// </summary>
    public string? ValidUntilUtc
    {
        get => GetPropertyValueOrDefault<string?>(nameof(ValidUntilUtc));
        set => Properties[nameof(ValidUntilUtc)] = value;
    }

    public string? SerializedTokenCacheFormat
    {
        get => GetPropertyValueOrDefault<string?>(nameof(SerializedTokenCacheFormat));
        set => Properties[nameof(SerializedTokenCacheFormat)] = value;
    }
    
    public string? ExchangeCalendarId
    {
        get => GetPropertyValueOrDefault<string?>(nameof(ExchangeCalendarId));
        set => Properties[nameof(ExchangeCalendarId)] = value;
    }
    
    /// <summary>
    /// Holds several calendar identifiers, alongside the single ExchangeCalendarId above.
    /// </summary>
    public string[]? SelectedCalendars
    {
        get => GetPropertyValueOrDefault<string[]?>(nameof(SelectedCalendars));
        set => Properties[nameof(SelectedCalendars)] = value;
    }
    
    /// <summary>
    /// Forwards every argument unchanged. The properties above add no construction logic of their
    /// own.
    /// </summary>
    public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, 
        Func<Timeline, string> getDefaultDisplayName) 
        : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
    {
    }
}
