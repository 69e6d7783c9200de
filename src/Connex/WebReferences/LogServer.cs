// Client of the vendor's logging web service (SOAP 1.1, document/literal), in the shape of a
// generated web reference. Only the members that the program calls are declared.
namespace Connex.LogServer
{
    using System;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;

    [WebServiceBinding(Name = "LoggingSoap", Namespace = Logging.Namespace)]
    public class Logging : SoapHttpClientProtocol
    {
        public const string Namespace = "http://ws.vendor.example/Logging/v1";

        /// <summary>
        /// Its SOAPAction is the Logging namespace plus "/SendLogMessage"; the request is wrapped
        /// in a SendLogMessage element.
        /// </summary>
        [SoapDocumentMethod(Namespace + "/SendLogMessage", RequestNamespace = Namespace, ResponseNamespace = Namespace,
            Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        public void SendLogMessage(LogMessage message)
        {
            // The reply carries no value, so the result of Invoke is discarded; a SOAP fault still
            // surfaces as a SoapException.
            Invoke("SendLogMessage", new object[] { message });
        }
    }

    /// <summary>
    /// The member names LogTypeInfo and LogTypeError are the strings that are sent.
    /// </summary>
    [XmlType(Namespace = Logging.Namespace)]
    public enum LogType
    {
        LogTypeInfo,
        LogTypeError,
    }

    /// <summary>
    /// This has the same shape as the AMNServer type of the same name but is a separate type in the
    /// Logging namespace, so an object of one cannot be used in a request of the other.
    /// </summary>
    [XmlType(Namespace = Logging.Namespace)]
    public class BasicProductData
    {
        public string ProductId { get; set; }
    }

    [XmlType(Namespace = Logging.Namespace)]
    public class BasicCardData
    {
        public string CardSerialNumber { get; set; }
        public string CardFWVersion { get; set; }
    }

    [XmlType(Namespace = Logging.Namespace)]
    public class BasicLogData
    {
        public LogType Type { get; set; }
        public DateTime LocalDateTime { get; set; }
        /// <summary>
        /// Under XmlSerializer's Specified convention, LocalDateTime is written only when this is
        /// true; leaving it false omits the element.
        /// </summary>
        [XmlIgnore]
        public bool LocalDateTimeSpecified { get; set; }
        public string ClientAppVersion { get; set; }
        public string Connectivity { get; set; }
        public BasicCardData CardData { get; set; }
        public BasicProductData ProductData { get; set; }
    }

    [XmlType(Namespace = Logging.Namespace)]
    public class ExtendedCardData
    {
        public string Subregion { get; set; }
        public string BandWidth { get; set; }
        public string MACAdress { get; set; }
        public string SBusMode { get; set; }
        /// <summary>
        /// The array is serialized as a RegisteredDevices element with one child element for each
        /// device.
        /// </summary>
        public string[] RegisteredDevices { get; set; }
    }

    [XmlType(Namespace = Logging.Namespace)]
    public class LogMessage
    {
        public BasicLogData LogData { get; set; }
        public ExtendedCardData ExtendedCardData { get; set; }
        public string Message { get; set; }
    }
}
