/*
 * SOAP client for the municipal NFS-e service built on SoapHttpClientProtocol. Each method sends
 * two strings, the header and the data message, as child elements of a wrapper named with the
 * Request suffix in NS. It returns the outputXML text of the matching Response element. The
 * endpoint comes from the inherited Url property, which must be set before any call.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

// Proxy SOAP (document/literal, wrapped) do web service NFS-e do município.
namespace proxy_govdigitalws {

    [WebServiceBinding(Name = "NfseServiceImplPctuServiceSoapBinding", Namespace = NfseServiceImplPctuService.NS)]
    public class NfseServiceImplPctuService : SoapHttpClientProtocol {

        public const string NS = "http://nfse.abrasf.org.br";

        /// <summary>
        /// An empty SOAPAction is sent, and the wrapped literal style puts nfseCabecMsg and
        /// nfseDadosMsg as escaped text elements under the request wrapper.
        /// </summary>
        [SoapDocumentMethod("", RequestElementName = "RecepcionarLoteRpsSincronoRequest", RequestNamespace = NS,
            ResponseElementName = "RecepcionarLoteRpsSincronoResponse", ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML")]
        public string RecepcionarLoteRpsSincrono(string nfseCabecMsg, string nfseDadosMsg) {
            // Invoke looks up this method by its name and returns the return value at index 0. A
            // SOAP fault from the server surfaces as SoapException.
            return (string)Invoke("RecepcionarLoteRpsSincrono", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod("", RequestElementName = "SubstituirNfseRequest", RequestNamespace = NS,
            ResponseElementName = "SubstituirNfseResponse", ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML")]
        public string SubstituirNfse(string nfseCabecMsg, string nfseDadosMsg) {
            return (string)Invoke("SubstituirNfse", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod("", RequestElementName = "CancelarNfseRequest", RequestNamespace = NS,
            ResponseElementName = "CancelarNfseResponse", ResponseNamespace = NS, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("outputXML")]
        public string CancelarNfse(string nfseCabecMsg, string nfseDadosMsg) {
            return (string)Invoke("CancelarNfse", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }
    }
}
