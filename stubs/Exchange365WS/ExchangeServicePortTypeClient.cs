// Stand-in of the legacy Exchange web-service reference (generated from a WSDL that is not here) and of the
// mail server behind it: only the members the plug-in calls. FindItem never goes to the endpoint's address;
// it answers from a JSON mailbox, the file named by the environment variable EXCHANGE_MAILBOX_FILE:
//   { "userName": "...", "password": "...",
//     "items": [ { "id": "...", "subject": "...", "location": "...", "categories": [ "..." ],
//                  "start": "<ISO 8601, UTC>", "end": "<ISO 8601, UTC>", "isAllDayEvent": false } ] }
// A wrong user name or password gets an error response; otherwise the calendar items that overlap the
// calendar view's range, ordered by start, at most MaxEntriesReturned of them.
using System.Globalization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.Text.Json;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi.Exchange365WS;

public class ExchangeServicePortTypeClient : IDisposable
{
    public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
    {
    }

    public ClientCredentials ClientCredentials { get; } = new();

    /// <summary>Closes the client; the mailbox is read per call, so no channel stays open.</summary>
    public void Dispose()
    {
    }

    public FindItemResponse FindItem(FindItemRequest request)
    {
        using var mailbox = JsonDocument.Parse(File.ReadAllText(Environment.GetEnvironmentVariable("EXCHANGE_MAILBOX_FILE")
            ?? throw new InvalidOperationException("EXCHANGE_MAILBOX_FILE is not set")));
        var root = mailbox.RootElement;
        // In this stub, wrong credentials yield an ErrorAccessDenied response message. The real
        // endpoint instead refuses the request with HTTP 401, which the WCF client raises as an
        // exception.
        if (root.GetProperty("userName").GetString() != ClientCredentials.UserName.UserName
            || root.GetProperty("password").GetString() != ClientCredentials.UserName.Password)
        {
            return Respond(new FindItemResponseMessageType
            {
                ResponseClass = ResponseClassType.Error,
                ResponseCode = ResponseCodeType.ErrorAccessDenied,
                MessageText = "The user name or password is wrong."
            });
        }

        // Only a CalendarView is handled. Any other view the real service accepts in FindItem,
        // such as an indexed paging view, throws InvalidCastException here.
        var view = (CalendarViewType)request.FindItem.Item;
        var items = root.GetProperty("items").EnumerateArray().Select(ToItem)
            .Where(i => i.Start < view.EndDate.ToUniversalTime() && i.End > view.StartDate.ToUniversalTime())
            .OrderBy(i => i.Start)
            .Take(view.MaxEntriesReturnedSpecified ? view.MaxEntriesReturned : int.MaxValue)
            .ToArray<ItemType>();
        return Respond(new FindItemResponseMessageType
        {
            ResponseClass = ResponseClassType.Success,
            ResponseCode = ResponseCodeType.NoError,
            RootFolder = new FindItemParentType { Item = new ArrayOfRealItemsType { Items = items.Length == 0 ? null : items } }
        });
    }

    private static FindItemResponse Respond(ResponseMessageType message) =>
        new() { FindItemResponse1 = new FindItemResponseType { ResponseMessages = new ArrayOfResponseMessagesType { Items = new[] { message } } } };

    private static CalendarItemType ToItem(JsonElement item) => new()
    {
        ItemId = new ItemIdType { Id = item.GetProperty("id").GetString() },
        Subject = item.GetProperty("subject").GetString(),
        Location = item.TryGetProperty("location", out var location) ? location.GetString() : null,
        Categories = item.TryGetProperty("categories", out var categories) ? categories.EnumerateArray().Select(c => c.GetString()).ToArray() : null,
        Start = ReadUtc(item, "start"),
        End = ReadUtc(item, "end"),
        IsAllDayEvent = item.TryGetProperty("isAllDayEvent", out var allDay) && allDay.GetBoolean()
    };

    private static DateTime ReadUtc(JsonElement item, string name) =>
        DateTime.Parse(item.GetProperty(name).GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
}

public class FindItemRequest(object exchangeImpersonation, object serializedSecurityContext, object mailboxCulture,
    object requestServerVersion, DateTimePrecisionType dateTimePrecision, object timeZoneContext, FindItemType findItem)
{
    public FindItemType FindItem { get; } = findItem;
}

public class FindItemResponse
{
    public FindItemResponseType FindItemResponse1 { get; set; }
}

public class FindItemResponseType
{
    public ArrayOfResponseMessagesType ResponseMessages { get; set; }
}

public class ArrayOfResponseMessagesType
{
    public ResponseMessageType[] Items { get; set; }
}

public class ResponseMessageType
{
    public ResponseClassType ResponseClass { get; set; }
    public ResponseCodeType ResponseCode { get; set; }
    public string MessageText { get; set; }
}

public class FindItemResponseMessageType : ResponseMessageType
{
    public FindItemParentType RootFolder { get; set; }
}

public class FindItemParentType
{
    public object Item { get; set; }
}

public class ArrayOfRealItemsType
{
    public ItemType[] Items { get; set; }
}

public class ItemType
{
    public ItemIdType ItemId { get; set; }
    public string Subject { get; set; }
    public string[] Categories { get; set; }
}

public class ItemIdType
{
    public string Id { get; set; }
}

public class CalendarItemType : ItemType
{
    public DateTime Start { get; set; }
    public DateTime End { get; set; }
    public bool IsAllDayEvent { get; set; }
    public string Location { get; set; }
}

public class FindItemType
{
    public BaseFolderIdType[] ParentFolderIds { get; set; }
    public ItemResponseShapeType ItemShape { get; set; }
    public ItemQueryTraversalType Traversal { get; set; }
    public object Item { get; set; }
}

public class BaseFolderIdType
{
}

public class DistinguishedFolderIdType : BaseFolderIdType
{
    public DistinguishedFolderIdNameType Id { get; set; }
}

public class ItemResponseShapeType
{
    public DefaultShapeNamesType BaseShape { get; set; }
}

public class CalendarViewType
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public int MaxEntriesReturned { get; set; }
    public bool MaxEntriesReturnedSpecified { get; set; }
}

public enum DistinguishedFolderIdNameType { calendar }

public enum DefaultShapeNamesType { AllProperties }

public enum ItemQueryTraversalType { Shallow }

public enum DateTimePrecisionType { Default }

public enum ResponseClassType { Success, Error }

public enum ResponseCodeType { NoError, ErrorAccessDenied }
