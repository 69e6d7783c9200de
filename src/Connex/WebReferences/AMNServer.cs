// Client of the vendor's version-management web service (SOAP 1.1, document/literal), in the
// shape of a generated web reference. Only the members that the program calls are declared.
namespace Connex.AMNServer
{
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.Xml.Serialization;

    /// <summary>
    /// Namespace is the XML namespace of every request and response element below, and it is also
    /// the prefix of each operation's SOAPAction. Url is not set in this class.
    /// </summary>
    [WebServiceBinding(Name = "VersionManagementSoap", Namespace = VersionManagement.Namespace)]
    public class VersionManagement : SoapHttpClientProtocol
    {
        /// <summary>
        /// Each SOAPAction is this namespace followed by "/" and the operation name, for example
        /// ".../VersionManagement/v1/CheckForNewVersion".
        /// </summary>
        public const string Namespace = "http://ws.vendor.example/VersionManagement/v1";

        /// <summary>
        /// In the wrapped style the request is serialized inside an element named after the
        /// operation, and the reply is read from the CheckForNewVersionResult element inside the
        /// response wrapper.
        /// </summary>
        [SoapDocumentMethod(Namespace + "/CheckForNewVersion", RequestNamespace = Namespace, ResponseNamespace = Namespace,
            Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("CheckForNewVersionResult")]
        public CheckForNewVersionResponse CheckForNewVersion(CheckForNewVersionRequest request)
        {
            // Invoke returns the reply values with the return value at index 0, which is why the
            // cast takes element 0; a SOAP fault comes back from Invoke as a SoapException.
            return (CheckForNewVersionResponse)Invoke("CheckForNewVersion", new object[] { request })[0];
        }

        [SoapDocumentMethod(Namespace + "/GetNewVersion", RequestNamespace = Namespace, ResponseNamespace = Namespace,
            Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("GetNewVersionResult")]
        public GetNewVersionResponse GetNewVersion(GetNewVersionRequest request)
        {
            // The firmware file arrives as base64 text and is deserialized into
            // NewVersionFileBytes.
            return (GetNewVersionResponse)Invoke("GetNewVersion", new object[] { request })[0];
        }

        [SoapDocumentMethod(Namespace + "/CheckClientVersion", RequestNamespace = Namespace, ResponseNamespace = Namespace,
            Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("CheckClientVersionResult")]
        public CheckClientVersionResponse CheckClientVersion(CheckClientVersionRequest request)
        {
            // This uses the same wrapped pattern; the result carries only the version status of
            // the client.
            return (CheckClientVersionResponse)Invoke("CheckClientVersion", new object[] { request })[0];
        }

        [SoapDocumentMethod(Namespace + "/GetNewClientVersion", RequestNamespace = Namespace, ResponseNamespace = Namespace,
            Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("GetNewClientVersionResult")]
        public GetNewClientVersionResponse GetNewClientVersion(GetNewClientVersionRequest request)
        {
            // The client file comes back as base64 in NewVersionFileBytes, in the same way as the
            // firmware file.
            return (GetNewClientVersionResponse)Invoke("GetNewClientVersion", new object[] { request })[0];
        }
    }

    /// <summary>
    /// The property names are used as the element names on the wire, so renaming a property changes
    /// what is sent or read.
    /// </summary>
    [XmlType(Namespace = VersionManagement.Namespace)]
    public class BasicProductData
    {
        public string ProductId { get; set; }
    }

    [XmlType(Namespace = VersionManagement.Namespace)]
    public class BasicCardData
    {
        public string CardSerialNumber { get; set; }
        public string CardFWVersion { get; set; }
    }

    [XmlType(Namespace = VersionManagement.Namespace)]
    public class BasicClientData
    {
        public string ClientAppType { get; set; }
        public string UID { get; set; }
        public string CurrentClientVersion { get; set; }
        /// <summary>
        /// MacAdress is the element name exactly as spelled here; changing the spelling changes the
        /// element that is sent.
        /// </summary>
        public string MacAdress { get; set; }
    }

    [XmlType(Namespace = VersionManagement.Namespace)]
    public class GeneralResponseData
    {
        public string Message { get; set; }
    }

    [XmlType(Namespace = VersionManagement.Namespace)]
    public enum ClientVersionStatus
    {
        Unknown,
        Current,
        NewerAvailable,
        Obsolete,
    }

    [XmlType(Namespace = VersionManagement.Namespace)]
    public class CheckForNewVersionRequest
    {
        public BasicProductData Product { get; set; }
        public BasicCardData Card { get; set; }
    }

    [XmlType(Namespace = VersionManagement.Namespace)]
    public class CheckForNewVersionResponse
    {
        public GeneralResponseData GeneralData { get; set; }
        /// <summary>
        /// A bool left out of the reply stays false, so an absent flag reads as no new version.
        /// </summary>
        public bool NewVersionExists { get; set; }
        /// <summary>
        /// ActiveVersion stays null when the reply leaves it out.
        /// </summary>
        public string ActiveVersion { get; set; }
    }

    [XmlType(Namespace = VersionManagement.Namespace)]
    public class GetNewVersionRequest
    {
        public BasicProductData Product { get; set; }
        public BasicCardData Card { get; set; }
    }

    [XmlType(Namespace = VersionManagement.Namespace)]
    public class GetNewVersionResponse
    {
        /// <summary>
        /// The bytes travel as base64 text, and the property is null when the element is absent.
        /// </summary>
        [XmlElement(DataType = "base64Binary")]
        public byte[] NewVersionFileBytes { get; set; }
    }

    [XmlType(Namespace = VersionManagement.Namespace)]
    public class CheckClientVersionRequest
    {
        public BasicClientData Client { get; set; }
        public BasicProductData Product { get; set; }
    }

    [XmlType(Namespace = VersionManagement.Namespace)]
    public class CheckClientVersionResponse
    {
        /// <summary>
        /// If the reply omits the status, it stays Unknown, the enum's default.
        /// </summary>
        public ClientVersionStatus VersionStatus { get; set; }
    }

    [XmlType(Namespace = VersionManagement.Namespace)]
    public class GetNewClientVersionRequest
    {
        public BasicClientData Client { get; set; }
        public BasicProductData Product { get; set; }
    }

    [XmlType(Namespace = VersionManagement.Namespace)]
    public class GetNewClientVersionResponse
    {
        /// <summary>
        /// The client file travels as base64 in the same way as the firmware bytes in
        /// GetNewVersionResponse.
        /// </summary>
        [XmlElement(DataType = "base64Binary")]
        public byte[] NewVersionFileBytes { get; set; }
    }
}
