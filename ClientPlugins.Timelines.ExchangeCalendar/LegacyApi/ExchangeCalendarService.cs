using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using ClientPlugins.Timelines.ExchangeCalendar.LegacyApi.Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

public class ExchangeCalendarService
{
    public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
    {
        var url = new Uri("https://webmail.customer.example/ews/exchange.asmx");

        var binding = new BasicHttpBinding();
        // Transport mode is required because Basic credentials would otherwise be sent without
        // TLS.
        binding.Security.Mode = BasicHttpSecurityMode.Transport;
        binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;

        var endpoint = new EndpointAddress(url);

        using var service = new ExchangeServicePortTypeClient(binding, endpoint);
        service.ClientCredentials.UserName.UserName = username;
        service.ClientCredentials.UserName.Password = password;

        var viewType = new CalendarViewType()
        {
            StartDate = from,
            EndDate = to,
            MaxEntriesReturned = 200,
            MaxEntriesReturnedSpecified = true
        };

        return GetCalendarItems(service, viewType);
    }

    private static IEnumerable<CalendarItemType> GetCalendarItems(ExchangeServicePortTypeClient service, CalendarViewType viewType)
    {
        var message = new FindItemType();

        message.ParentFolderIds = new[] { new DistinguishedFolderIdType() };
        message.ItemShape = new ItemResponseShapeType() { BaseShape = DefaultShapeNamesType.AllProperties };

        message.Traversal = ItemQueryTraversalType.Shallow;
        ((DistinguishedFolderIdType)message.ParentFolderIds[0]).Id = DistinguishedFolderIdNameType.calendar;
        message.Item = viewType;

        var response = service.FindItem(new FindItemRequest(null, null, null, null, DateTimePrecisionType.Default, null, message));

        // A failed request still arrives as a normal response, so the class must be checked
        // explicitly.
        if (response.FindItemResponse1.ResponseMessages.Items[0].ResponseClass != ResponseClassType.Success)
        {
            throw new Exception(string.Format("EWS returned error, ResponseCode='{0}', ResponseMessage='{1}'", response.FindItemResponse1.ResponseMessages.Items[0].ResponseCode, response.FindItemResponse1.ResponseMessages.Items[0].MessageText));
        }

        // Only the first response message is read. A CalendarView query returns
        // ArrayOfRealItemsType, so the cast holds once the success check above has passed.
        var arrayItems = (ArrayOfRealItemsType)((FindItemResponseMessageType)response.FindItemResponse1.ResponseMessages.Items[0]).RootFolder.Item;

        // A range with no appointments gives a null Items array, so an empty sequence is returned
        // in its place.
        if (arrayItems.Items == null)
        {
            return Array.Empty<CalendarItemType>();
        }

        // Items is typed as ItemType; Cast throws lazily during enumeration if a non-calendar item
        // appears.
        return arrayItems.Items.Cast<CalendarItemType>();
    }
}
