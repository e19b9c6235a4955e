/*
 * Fetches the calendar items between two dates from an Exchange Web Services endpoint through a
 * SOAP client. The public method builds a transport-secured binding with basic credentials and a
 * calendar view capped at 5000 entries. It then passes both to the private method, which wraps the
 * view in a shallow FindItem request on the calendar folder, checks the first response message and
 * casts the returned items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi;

public class ExchangeCalendarService
{

    public static IEnumerable<CalendarItemType> GetCalendarItems(string username, string password, DateTime from, DateTime to)
    {
        // When the EXCHANGE_EWS_URL environment variable is set, it replaces the built-in
        // endpoint, and a malformed value makes the Uri constructor throw.
        var address =
            new Uri(
                Environment.GetEnvironmentVariable("EXCHANGE_EWS_URL") ?? "https://outlook.office365.com/EWS/Exchange.asmx");

        var binding = new BasicHttpBinding();
        binding.Security.Mode = BasicHttpSecurityMode.Transport;
        binding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;

        var endpointAddress = new EndpointAddress(address);
        var service = new ExchangeServicePortTypeClient(binding, endpointAddress);

        // set authentication header
        service.ClientCredentials.UserName.UserName = username;
        service.ClientCredentials.UserName.Password = password;

        // MaxEntriesReturned is only serialized when its Specified flag is true, so without that
        // flag the 5000 cap would not be sent.
        var calendarView = new CalendarViewType
        {
            StartDate = from,
            EndDate = to,
            MaxEntriesReturned = 5000,
            MaxEntriesReturnedSpecified = true,
        };

        return GetEventsInternal(service, calendarView);
    }

    private static IEnumerable<CalendarItemType> GetEventsInternal(ExchangeServicePortTypeClient service, CalendarViewType calendarView)
    {
        var findItemRequest = new FindItemType()
        {
            ParentFolderIds = new DistinguishedFolderIdType[]
                                      {
                                          new DistinguishedFolderIdType
                                              {Id = DistinguishedFolderIdNameType.calendar}
                                      },
            Traversal = ItemQueryTraversalType.Shallow,
            ItemShape = new ItemResponseShapeType()
            {
                BaseShape = DefaultShapeNamesType.Default
            }
        };

        findItemRequest.Item = calendarView;

        // send the request to find the items
        FindItemResponse findItemResponse = service.FindItem(new FindItemRequest(null,null, null, null,
            DateTimePrecisionType.Seconds, null, findItemRequest));

        // Only the first response message is read, matching the single folder requested, and the
        // cast throws if the server returns another message type.
        var responseMessage = (FindItemResponseMessageType)findItemResponse.FindItemResponse1.ResponseMessages.Items[0];
        if (responseMessage.ResponseClass != ResponseClassType.Success)
        {
            throw new Exception(string.Format("Error {0}: '{1}'",
                                              responseMessage.ResponseCode,
                                              responseMessage.MessageText));
        }

        var rootFolder = (ArrayOfRealItemsType)responseMessage.RootFolder.Item;

        // A range with no items yields an empty sequence rather than null.
        if (rootFolder.Items == null)
        {
            return Array.Empty<CalendarItemType>();
        }

        // Cast is lazy, so an item that is not a calendar item throws only when the caller
        // enumerates it.
        return rootFolder.Items.Cast<CalendarItemType>();
    }
}
