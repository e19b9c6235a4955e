/*
 * Sends the Exchange Web Services FindItem request over WCF and reads back the calendar items
 * found. ExchangeServicePortTypeClient passes a FindItemRequest to the channel of the
 * ExchangeServicePortType contract, and gets back a FindItemResponse. Both messages are unwrapped.
 * The request carries six optional SOAP headers in the types namespace and a FindItemType body,
 * which names the item shape, the calendar view window, the parent folders and the traversal. The
 * reply body nests ResponseMessages, then FindItemResponseMessage, then RootFolder, then Items,
 * then CalendarItem. A caller walks that chain and casts the loosely typed Item field to reach the
 * events.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Serialization;

// The WCF client of Exchange Web Services' FindItem call, with the SOAP messages and types that the legacy calendar import uses.
namespace Exchange365WS
{
    /// <summary>
    /// Every contract and XmlType attribute below uses one of these two namespaces. An element
    /// whose namespace differs from the one the server writes is not matched by XmlSerializer, and
    /// its field stays at its default.
    /// </summary>
    internal static class EwsNamespaces
    {
        public const string Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        public const string Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    }

    /// <summary>
    /// ConfigurationName names the contract for endpoint configuration. The client below does not
    /// use it, because it is given its binding and address directly.
    /// </summary>
    [ServiceContract(Namespace = EwsNamespaces.Messages, ConfigurationName = "Exchange365WS.ExchangeServicePortType")]
    public interface ExchangeServicePortType
    {
        /// <summary>
        /// Action becomes the SOAPAction of the request, and ReplyAction "*" accepts a reply of any
        /// action. SupportFaults lets XmlSerializer also read SOAP fault details.
        /// </summary>
        [OperationContract(Action = EwsNamespaces.Messages + "/FindItem", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        FindItemResponse FindItem(FindItemRequest request);
    }

    public class ExchangeServicePortTypeClient : ClientBase<ExchangeServicePortType>, ExchangeServicePortType
    {
        public ExchangeServicePortTypeClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public FindItemResponse FindItem(FindItemRequest request)
        {
            // ClientBase creates the channel on first use. The call blocks until the reply
            // arrives, and a SOAP fault comes back as a thrown FaultException.
            return Channel.FindItem(request);
        }
    }

    /// <summary>
    /// Because the message is not wrapped, FindItem is written as a direct child of the SOAP Body,
    /// and each header field is written as its own SOAP header.
    /// </summary>
    [MessageContract(IsWrapped = false)]
    public class FindItemRequest
    {
        [MessageHeader(Namespace = EwsNamespaces.Types)]
        public ExchangeImpersonationType ExchangeImpersonation;

        [MessageHeader(Namespace = EwsNamespaces.Types)]
        public MailboxCultureType MailboxCulture;

        [MessageHeader(Namespace = EwsNamespaces.Types)]
        public RequestServerVersion RequestServerVersion;

        [MessageHeader(Namespace = EwsNamespaces.Types)]
        public TimeZoneContextType TimeZoneContext;

        [MessageHeader(Namespace = EwsNamespaces.Types)]
        public DateTimePrecisionType DateTimePrecision;

        [MessageHeader(Namespace = EwsNamespaces.Types)]
        public ManagementRoleType ManagementRole;

        [MessageBodyMember(Namespace = EwsNamespaces.Messages, Order = 0)]
        public FindItemType FindItem;

        public FindItemRequest()
        {
        }

        /// <summary>
        /// The arguments follow the order of the header fields, with the body last.
        /// </summary>
        public FindItemRequest(ExchangeImpersonationType exchangeImpersonation, MailboxCultureType mailboxCulture, RequestServerVersion requestServerVersion,
            TimeZoneContextType timeZoneContext, DateTimePrecisionType dateTimePrecision, ManagementRoleType managementRole, FindItemType findItem)
        {
            ExchangeImpersonation = exchangeImpersonation;
            MailboxCulture = mailboxCulture;
            RequestServerVersion = requestServerVersion;
            TimeZoneContext = timeZoneContext;
            DateTimePrecision = dateTimePrecision;
            ManagementRole = managementRole;
            FindItem = findItem;
        }
    }

    [MessageContract(IsWrapped = false)]
    public class FindItemResponse
    {
        /// <summary>
        /// C# forbids a member named like its enclosing class, so the field is FindItemResponse1
        /// and Name maps it back to the FindItemResponse element.
        /// </summary>
        [MessageBodyMember(Name = "FindItemResponse", Namespace = EwsNamespaces.Messages, Order = 0)]
        public FindItemResponseType FindItemResponse1;
    }

    // The optional request headers: this client sends none of them, so they carry no members.
    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ExchangeImpersonationType
    {
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class MailboxCultureType
    {
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class RequestServerVersion
    {
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class TimeZoneContextType
    {
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ManagementRoleType
    {
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DateTimePrecisionType
    {
        Seconds,
        Milliseconds
    }

    /// <summary>
    /// ItemShape, CalendarView and ParentFolderIds are written as child elements, and Traversal as
    /// an attribute of the FindItem element itself.
    /// </summary>
    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemType
    {
        public ItemResponseShapeType ItemShape;

        [XmlElement("CalendarView")]
        public CalendarViewType Item;

        /// <summary>
        /// The array is written as a ParentFolderIds element with one DistinguishedFolderId child
        /// for each entry.
        /// </summary>
        [XmlArrayItem("DistinguishedFolderId", Namespace = EwsNamespaces.Types)]
        public DistinguishedFolderIdType[] ParentFolderIds;

        /// <summary>
        /// The field has no Specified companion, so Traversal is always written; left unset it is
        /// Shallow.
        /// </summary>
        [XmlAttribute]
        public ItemQueryTraversalType Traversal;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemResponseShapeType
    {
        public DefaultShapeNamesType BaseShape;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DefaultShapeNamesType
    {
        IdOnly,
        Default,
        AllProperties
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum ItemQueryTraversalType
    {
        Shallow,
        SoftDeleted,
        Associated
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class CalendarViewType
    {
        /// <summary>
        /// XmlSerializer writes this attribute only when MaxEntriesReturnedSpecified is true, so
        /// the default of 0 is not sent unless that flag is set.
        /// </summary>
        [XmlAttribute]
        public int MaxEntriesReturned;

        [XmlIgnore]
        public bool MaxEntriesReturnedSpecified;

        [XmlAttribute]
        public DateTime StartDate;

        [XmlAttribute]
        public DateTime EndDate;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class DistinguishedFolderIdType
    {
        /// <summary>
        /// Enum members are written by their names, which is why the names below are lowercase:
        /// they are the literal attribute values, such as "calendar".
        /// </summary>
        [XmlAttribute]
        public DistinguishedFolderIdNameType Id;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum DistinguishedFolderIdNameType
    {
        calendar,
        contacts,
        inbox,
        tasks
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemResponseType
    {
        public ArrayOfResponseMessagesType ResponseMessages;
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class ArrayOfResponseMessagesType
    {
        /// <summary>
        /// Each FindItemResponseMessage element is read as FindItemResponseMessageType into this
        /// base-typed array. Elements of any other name are not mapped and are skipped.
        /// </summary>
        [XmlElement("FindItemResponseMessage", typeof(FindItemResponseMessageType))]
        public ResponseMessageType[] Items;
    }

    /// <summary>
    /// XmlInclude tells the serializer about the derived type, so it can build it where the base
    /// type is declared.
    /// </summary>
    [XmlType(Namespace = EwsNamespaces.Messages)]
    [XmlInclude(typeof(FindItemResponseMessageType))]
    public class ResponseMessageType
    {
        public string MessageText;

        /// <summary>"NoError", or the name of the error.</summary>
        public string ResponseCode;

        /// <summary>
        /// The attribute is read together with ResponseCode to tell success from a warning or an
        /// error.
        /// </summary>
        [XmlAttribute]
        public ResponseClassType ResponseClass;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public enum ResponseClassType
    {
        Success,
        Warning,
        Error
    }

    [XmlType(Namespace = EwsNamespaces.Messages)]
    public class FindItemResponseMessageType : ResponseMessageType
    {
        public FindItemParentType RootFolder;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class FindItemParentType
    {
        /// <summary>
        /// Only an Items element is mapped, and it is built as ArrayOfRealItemsType. Readers must
        /// cast Item to that type.
        /// </summary>
        [XmlElement("Items", typeof(ArrayOfRealItemsType))]
        public object Item;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ArrayOfRealItemsType
    {
        /// <summary>
        /// Only CalendarItem children are collected; items of other kinds in the folder are
        /// skipped.
        /// </summary>
        [XmlElement("CalendarItem", typeof(CalendarItemType))]
        public CalendarItemType[] Items;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class CalendarItemType
    {
        public ItemIdType ItemId;

        public string Subject;

        /// <summary>
        /// Each category is read from its own String child element.
        /// </summary>
        [XmlArrayItem("String")]
        public string[] Categories;

        public DateTime Start;

        public DateTime End;

        public bool IsAllDayEvent;

        public string Location;
    }

    [XmlType(Namespace = EwsNamespaces.Types)]
    public class ItemIdType
    {
        [XmlAttribute]
        public string Id;
    }
}
