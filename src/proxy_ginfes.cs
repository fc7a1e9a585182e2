/*
 * Two copies of one SOAP client for the city's service, differing only in XML namespace and
 * default Url: proxy_ginfes.ServiceGinfesImplService points at the production host and
 * proxyh_ginfes.ServiceGinfesImplService at the homologation host. Each operation passes its two
 * strings to SoapHttpClientProtocol.Invoke under its own operation name. It returns the single
 * string the server puts in the reply's return element, unparsed. Both classes share a simple
 * name, so a caller picks one by namespace. That choice fixes the namespace of every request
 * element, whatever Url the instance is later given.
 */
using System.ComponentModel;
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Schema;
using System.Xml.Serialization;

// The city's SOAP client proxies, as the WSDL tool writes them: document/literal wrapped, each
// operation taking the header (arg0) and the data XML (arg1) and returning the reply string.
namespace proxy_ginfes
{
    [DesignerCategory("code")]
    [WebServiceBinding(Name = "ServiceGinfesImplServiceSoapBinding", Namespace = "http://producao.ginfes.com.br")]
    public class ServiceGinfesImplService : SoapHttpClientProtocol
    {
        /// <summary>
        /// Only the default endpoint: Url is a settable property of SoapHttpClientProtocol, so a
        /// caller can point an instance elsewhere after construction.
        /// </summary>
        public ServiceGinfesImplService()
        {
            this.Url = "https://producao.ginfes.com.br/ServiceGinfesImpl";
        }

        /// <summary>
        /// Document/literal wrapped with an empty SOAPAction. The body is a RecepcionarLoteRpsV3
        /// element in the production namespace holding arg0 and arg1, which Form Unqualified writes
        /// with no namespace. The reply string is read from an unqualified return element inside
        /// the response wrapper.
        /// </summary>
        [SoapDocumentMethod("", RequestNamespace = "http://producao.ginfes.com.br", ResponseNamespace = "http://producao.ginfes.com.br", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string RecepcionarLoteRpsV3([XmlElement(Form = XmlSchemaForm.Unqualified)] string arg0, [XmlElement(Form = XmlSchemaForm.Unqualified)] string arg1)
        {
            // Invoke finds this method's SOAP attributes through the name passed here, so the
            // string must stay equal to the method name. The argument array follows the parameter
            // order, arg0 then arg1.
            object[] results = this.Invoke("RecepcionarLoteRpsV3", new object[] { arg0, arg1 });
            // results holds the return value first, and any out parameters would follow it; there
            // are none here. If the reply has no return value, results[0] is null, the cast gives
            // null and the caller receives null instead of an exception.
            return (string)results[0];
        }

        /// <summary>
        /// Same call shape as RecepcionarLoteRpsV3. Only the operation name, and so the wrapper
        /// element name, differs.
        /// </summary>
        [SoapDocumentMethod("", RequestNamespace = "http://producao.ginfes.com.br", ResponseNamespace = "http://producao.ginfes.com.br", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarSituacaoLoteRpsV3([XmlElement(Form = XmlSchemaForm.Unqualified)] string arg0, [XmlElement(Form = XmlSchemaForm.Unqualified)] string arg1)
        {
            object[] results = this.Invoke("ConsultarSituacaoLoteRpsV3", new object[] { arg0, arg1 });
            return (string)results[0];
        }

        /// <summary>
        /// Same call shape; the two strings go out unchanged and the reply comes back as raw text
        /// for the caller to parse.
        /// </summary>
        [SoapDocumentMethod("", RequestNamespace = "http://producao.ginfes.com.br", ResponseNamespace = "http://producao.ginfes.com.br", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarLoteRpsV3([XmlElement(Form = XmlSchemaForm.Unqualified)] string arg0, [XmlElement(Form = XmlSchemaForm.Unqualified)] string arg1)
        {
            object[] results = this.Invoke("ConsultarLoteRpsV3", new object[] { arg0, arg1 });
            return (string)results[0];
        }

        /// <summary>
        /// Same call shape as the other operations, under the ConsultarNfsePorRpsV3 wrapper
        /// element.
        /// </summary>
        [SoapDocumentMethod("", RequestNamespace = "http://producao.ginfes.com.br", ResponseNamespace = "http://producao.ginfes.com.br", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarNfsePorRpsV3([XmlElement(Form = XmlSchemaForm.Unqualified)] string arg0, [XmlElement(Form = XmlSchemaForm.Unqualified)] string arg1)
        {
            object[] results = this.Invoke("ConsultarNfsePorRpsV3", new object[] { arg0, arg1 });
            return (string)results[0];
        }

        /// <summary>
        /// Same call shape as the other operations, under the ConsultarNfseV3 wrapper element.
        /// </summary>
        [SoapDocumentMethod("", RequestNamespace = "http://producao.ginfes.com.br", ResponseNamespace = "http://producao.ginfes.com.br", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarNfseV3([XmlElement(Form = XmlSchemaForm.Unqualified)] string arg0, [XmlElement(Form = XmlSchemaForm.Unqualified)] string arg1)
        {
            object[] results = this.Invoke("ConsultarNfseV3", new object[] { arg0, arg1 });
            return (string)results[0];
        }

        /// <summary>
        /// Same call shape as the other operations, under the CancelarNfseV3 wrapper element.
        /// </summary>
        [SoapDocumentMethod("", RequestNamespace = "http://producao.ginfes.com.br", ResponseNamespace = "http://producao.ginfes.com.br", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string CancelarNfseV3([XmlElement(Form = XmlSchemaForm.Unqualified)] string arg0, [XmlElement(Form = XmlSchemaForm.Unqualified)] string arg1)
        {
            object[] results = this.Invoke("CancelarNfseV3", new object[] { arg0, arg1 });
            return (string)results[0];
        }
    }
}

namespace proxyh_ginfes
{
    /// <summary>
    /// Homologation twin of the class above with identical members. No code is shared, so a change
    /// to any operation's name, parameters or attributes has to be made in both classes.
    /// </summary>
    [DesignerCategory("code")]
    [WebServiceBinding(Name = "ServiceGinfesImplServiceSoapBinding", Namespace = "http://homologacao.ginfes.com.br")]
    public class ServiceGinfesImplService : SoapHttpClientProtocol
    {
        public ServiceGinfesImplService()
        {
            // Default homologation endpoint; it can be overwritten after construction just as in
            // the production class.
            this.Url = "https://homologacao.ginfes.com.br/ServiceGinfesImpl";
        }

        /// <summary>
        /// The namespaces here are the homologation ones. An element in the production namespace is
        /// a different element in XML, so the attribute sets of the two classes are not
        /// interchangeable.
        /// </summary>
        [SoapDocumentMethod("", RequestNamespace = "http://homologacao.ginfes.com.br", ResponseNamespace = "http://homologacao.ginfes.com.br", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string RecepcionarLoteRpsV3([XmlElement(Form = XmlSchemaForm.Unqualified)] string arg0, [XmlElement(Form = XmlSchemaForm.Unqualified)] string arg1)
        {
            object[] results = this.Invoke("RecepcionarLoteRpsV3", new object[] { arg0, arg1 });
            return (string)results[0];
        }

        [SoapDocumentMethod("", RequestNamespace = "http://homologacao.ginfes.com.br", ResponseNamespace = "http://homologacao.ginfes.com.br", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarSituacaoLoteRpsV3([XmlElement(Form = XmlSchemaForm.Unqualified)] string arg0, [XmlElement(Form = XmlSchemaForm.Unqualified)] string arg1)
        {
            object[] results = this.Invoke("ConsultarSituacaoLoteRpsV3", new object[] { arg0, arg1 });
            return (string)results[0];
        }

        [SoapDocumentMethod("", RequestNamespace = "http://homologacao.ginfes.com.br", ResponseNamespace = "http://homologacao.ginfes.com.br", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarLoteRpsV3([XmlElement(Form = XmlSchemaForm.Unqualified)] string arg0, [XmlElement(Form = XmlSchemaForm.Unqualified)] string arg1)
        {
            object[] results = this.Invoke("ConsultarLoteRpsV3", new object[] { arg0, arg1 });
            return (string)results[0];
        }

        [SoapDocumentMethod("", RequestNamespace = "http://homologacao.ginfes.com.br", ResponseNamespace = "http://homologacao.ginfes.com.br", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarNfsePorRpsV3([XmlElement(Form = XmlSchemaForm.Unqualified)] string arg0, [XmlElement(Form = XmlSchemaForm.Unqualified)] string arg1)
        {
            object[] results = this.Invoke("ConsultarNfsePorRpsV3", new object[] { arg0, arg1 });
            return (string)results[0];
        }

        [SoapDocumentMethod("", RequestNamespace = "http://homologacao.ginfes.com.br", ResponseNamespace = "http://homologacao.ginfes.com.br", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string ConsultarNfseV3([XmlElement(Form = XmlSchemaForm.Unqualified)] string arg0, [XmlElement(Form = XmlSchemaForm.Unqualified)] string arg1)
        {
            object[] results = this.Invoke("ConsultarNfseV3", new object[] { arg0, arg1 });
            return (string)results[0];
        }

        [SoapDocumentMethod("", RequestNamespace = "http://homologacao.ginfes.com.br", ResponseNamespace = "http://homologacao.ginfes.com.br", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlElement("return", Form = XmlSchemaForm.Unqualified)]
        public string CancelarNfseV3([XmlElement(Form = XmlSchemaForm.Unqualified)] string arg0, [XmlElement(Form = XmlSchemaForm.Unqualified)] string arg1)
        {
            // As in the production class, the reply string is handed back without any parsing or
            // check.
            object[] results = this.Invoke("CancelarNfseV3", new object[] { arg0, arg1 });
            return (string)results[0];
        }
    }
}
