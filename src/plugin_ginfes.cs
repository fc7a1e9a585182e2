/*
 * Adapts generic NFS-e request objects from nfsetipos to the v03 message set of a SOAP web
 * service, and turns the service's replies back into generic response XML strings. Each public
 * operation follows the same path: convert or hand-build the request, serialize it, sign it with
 * AssinadorXml when a certificate is given, pick the production or homologation proxy from
 * Ambiente, apply per-CNPJ TLS and timeout options from BuscaComplementosConfigurador, call the
 * service, then read the reply by tag name and rebuild the answer as a string. The two instance
 * fields carry the raw reply and the invoice number from the reply parsing to the final save
 * through GravaXmlPrefeitura. BeltaroEnviarLoteRpsSincrono chains the send, the status polling and
 * the lot query. Invoice numbers are shortened by retornaNumeroNfse unless integrador_nfse.xml
 * marks the CNPJ for the full number.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;
using System.Security.Cryptography;
using System.Xml.Schema;
using Funcoes;
using System.Threading;

namespace plugins
{
    /// <summary>
    /// Implements nfsecomum.IPluginSolucao. The invoice operations write their result into the ref
    /// resposta string instead of returning it. The replies have either a success element or a
    /// ListaMensagemRetorno, and code E99 marks an exception caught by the plugin itself. The two
    /// fields below are instance state that the query and cancel operations overwrite, so one
    /// instance should not run two of those calls at the same time.
    /// </summary>
    public class plugin_ginfes:  nfsecomum.IPluginSolucao
    {
        /// <summary>
        /// Returned by Versao to the host. VERSAO below is only written to the log at the start of
        /// each operation.
        /// </summary>
        private const string VERSAONOVA = "24";
        private const string VERSAO = "v24 27/07/2023";
        /// <summary>
        /// Base of the schema location passed to ValidadorXml in BeltaroConsultarLoteRps. No other
        /// method reads it.
        /// </summary>
        private const string NAMESPACE = "http://www.ginfes.com.br/";
        /// <summary>
        /// Constant header message sent as the first argument of every service call in this class,
        /// next to the request body.
        /// </summary>
        private const string CABECALHO = "<ns2:cabecalho versao=\"3\" xmlns:ns2=\"http://www.ginfes.com.br/cabecalho_v03.xsd\"><versaoDados>3</versaoDados></ns2:cabecalho>";

        /// <summary>
        /// Raw reply text of the last query or cancel call, kept exactly as received, before any
        /// prefix stripping. It is saved with GravaXmlPrefeitura under gsNumeroNota at the end of
        /// the same call.
        /// </summary>
        private string gsXmlPrefeitura = "";
        /// <summary>
        /// Key for that save. Each query or cancel clears it right after the reply arrives, and
        /// only MontaCompNfse and MontaRetCancelamento fill it. So it stays empty, and nothing is
        /// saved, when the reply processing never reaches those helpers.
        /// </summary>
        private string gsNumeroNota = "";

        /// <summary>
        /// Reports the plugin version to the host as the short string VERSAONOVA.
        /// </summary>
        public void Versao(ref string versao)
        {
            versao = VERSAONOVA;
        }

        /// <summary>
        /// Fills both endpoint addresses for the host. The operations never read them: each one
        /// uses the url argument it is given.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "https://producao.ginfes.com.br/ServiceGinfesImpl?wsdl";
            homologacao = "https://homologacao.ginfes.com.br/ServiceGinfesImpl?wsdl";
        }

        /// <summary>
        /// Has the shape of a server-certificate validation callback. It logs the certificate name
        /// and accepts the connection only when sslPolicyErrors is None, so any chain or name error
        /// rejects it.
        /// </summary>
        private static bool ValidaCertificado(System.Object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: "+certificate.GetName());
            return sslPolicyErrors == SslPolicyErrors.None;
        }
        /// <summary>
        /// Sends a lot of RPS. The request is converted by ConverteEnviarLoteRpsEnvio, serialized,
        /// given a utf-8 declaration, signed with LoteRps as the element argument, and sent with
        /// RecepcionarLoteRpsV3. resposta receives either the lot number, receipt date and
        /// protocol, or the message list. If the reply has neither, resposta keeps the value the
        /// caller passed in.
        /// </summary>
        public void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_ginfes BeltaroEnviarLoteRps "+VERSAO);

            // The conversion reads per-CNPJ options and can throw, for example on a non-numeric
            // CEP. That happens before anything is sent, and this method does not catch it.
            enviar_lote_rps_envio_v03.EnviarLoteRpsEnvio enviarLote = ConverteEnviarLoteRpsEnvio(envio);

            // 512000 is only the initial capacity. MemoryStream grows if the serialized lot is
            // larger, and Length gives the real byte count that is read back below.
            System.IO.Stream stmXmlArquivo = new System.IO.MemoryStream(512000);
            XmlSerializer x = new XmlSerializer(typeof(enviar_lote_rps_envio_v03.EnviarLoteRpsEnvio));
            x.Serialize(stmXmlArquivo, enviarLote);
            stmXmlArquivo.Seek(0, SeekOrigin.Begin);
            byte[] bytRetorno = new byte[stmXmlArquivo.Length];
            stmXmlArquivo.Read(bytRetorno, 0, (int)stmXmlArquivo.Length);
            string sXmlArquivo = System.Text.Encoding.UTF8.GetString(bytRetorno);
            // A declaration in the exact form <?xml version="1.0"?> is removed here. After
            // RetiraCaracterBOM, one stating utf-8 is put in front, so the text that is loaded and
            // signed starts with that declaration. Only this operation rewrites the declaration;
            // the query methods keep the serializer's own.
            sXmlArquivo = sXmlArquivo.Replace("<?xml version=\"1.0\"?>", "");
            sXmlArquivo = Funcoes.FunGenericas.RetiraCaracterBOM(sXmlArquivo);
            sXmlArquivo = "<?xml version=\"1.0\" encoding=\"utf-8\"?>" + sXmlArquivo;
            Log.WriteLine("ENVIO convertido\r\n" + sXmlArquivo);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(sXmlArquivo);

            // Without a certificate the lot is sent unsigned, and no client certificate is
            // attached further down.
            if (certificado != null)
            {
                Log.WriteLine("certificado versao: " + certificado.Version);
                Log.WriteLine("certificado expira: " + certificado.GetExpirationDateString());
                AssinadorXml.AssinaXML(certificado, "LoteRps", null, null, ref doc);
            }
            sXmlArquivo = doc.OuterXml;
            Log.WriteLine("ENVIO assinado\r\n" + sXmlArquivo);

            string resp = "";
            // Ambiente is compared case-insensitively here: p or P picks the production proxy
            // class, and every other value picks the homologation class. The two branches run the
            // same steps against different generated proxies. The url argument replaces each
            // proxy's built-in address.
            if (envio.Ambiente.ToUpper().Equals("P"))
            {
                proxy_ginfes.ServiceGinfesImplService svc = new proxy_ginfes.ServiceGinfesImplService();
                svc.Url = url;
                // ServicePointManager settings are process-wide. Expect100Continue and the
                // protocol choice below therefore also apply to every later request the process
                // makes, including requests made for other CNPJs.
                System.Net.ServicePointManager.Expect100Continue = false;
                // Per-CNPJ option, trimmed and lowercased. Only the text sim restricts the
                // connection to TLS 1.2. Anything else, including an empty value, allows TLS 1.0,
                // 1.1 and 1.2.
                string sProtocolo = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "ProtocoloTLS1.2").Trim().ToLower();
                if (sProtocolo == "sim")
                {
                    Log.WriteLine("ProtocoloJJ");
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }
                else {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                // The client certificate is attached only for an https address and only when one
                // was given. It is never sent over plain http.
                if (url.StartsWith("https") && certificado != null) { svc.ClientCertificates.Add(certificado); }
                // Timeout option, in seconds. int.TryParse leaves 0 for empty or non-numeric text,
                // and only values above 100 replace the proxy default, converted to milliseconds.
                // So 180 becomes 180000 ms, while 60 or abc keep the default.
                string sTimeOut = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "Timeout").Trim();
                int nTimeOut = 0;
                int.TryParse(sTimeOut, out nTimeOut);
                if (nTimeOut > 100)
                {
                    int nTimeOutAtual = svc.Timeout;
                    svc.Timeout = nTimeOut * 1000;
                    Log.WriteLine("Timeout alterado de " + nTimeOutAtual + " para: " + svc.Timeout);
                }
                // The signed document goes out as a string argument and the reply comes back as a
                // string, which is parsed by tag name below.
                resp = svc.RecepcionarLoteRpsV3(CABECALHO, sXmlArquivo);
            }
            else {
                // Homologation path. The TLS option, the certificate rule and the timeout rule
                // work exactly as in the production branch.
                proxyh_ginfes.ServiceGinfesImplService svc = new proxyh_ginfes.ServiceGinfesImplService();
                svc.Url = url;
                System.Net.ServicePointManager.Expect100Continue = false;
                string sProtocolo = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "ProtocoloTLS1.2").Trim().ToLower();
                if (sProtocolo == "sim")
                {
                    Log.WriteLine("ProtocoloJJ");
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }
                else
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                if (url.StartsWith("https") && certificado != null) { svc.ClientCertificates.Add(certificado); }
                string sTimeOut = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "Timeout").Trim();
                int nTimeOut = 0;
                int.TryParse(sTimeOut, out nTimeOut);
                if (nTimeOut > 100)
                {
                    int nTimeOutAtual = svc.Timeout;
                    svc.Timeout = nTimeOut * 1000;
                    Log.WriteLine("Timeout alterado de " + nTimeOutAtual + " para: " + svc.Timeout);
                }
                resp = svc.RecepcionarLoteRpsV3(CABECALHO, sXmlArquivo);
            }

            // The raw reply is logged before parsing, so the log still shows it when parsing fails
            // and the E99 reply is built.
            Log.WriteLine("RESPOSTA\r\n" + resp);

            // With XmlResolver set to null, nothing external that the reply refers to is fetched
            // while it loads.
            XmlDocument doc_resposta = new XmlDocument();
            doc_resposta.XmlResolver = null;
            XmlNodeList retorno = null;
            XmlNodeList numeroLote = null;
            XmlNodeList dtrecebimento = null;
            XmlNodeList mensagemRetorno = null;

            XmlNodeList nodelistaCodigo = null;
            XmlNodeList nodelistaMensagem = null;

            try
           {
                doc.XmlResolver = null;
                // The request document is reused to load the reply. If the reply is not
                // well-formed XML, this throws inside the try and becomes the E99 reply below.
                doc.LoadXml(resp);
                doc_resposta.LoadXml(resp);
                // Tag names are matched with namespace "*", so elements are found by local name
                // whatever prefix or namespace the reply gives them.
                retorno = doc_resposta.GetElementsByTagName("Protocolo", "*");
                numeroLote = doc_resposta.GetElementsByTagName("NumeroLote", "*");
                dtrecebimento = doc_resposta.GetElementsByTagName("DataRecebimento", "*");
                mensagemRetorno = doc_resposta.GetElementsByTagName("MensagemRetorno", "*");

                nodelistaCodigo = doc_resposta.GetElementsByTagName("Codigo", "*");
                nodelistaMensagem = doc_resposta.GetElementsByTagName("Mensagem", "*");

                // A Protocolo element means the lot was accepted. Only the first NumeroLote,
                // DataRecebimento and Protocolo are used. If NumeroLote or DataRecebimento is
                // missing, the indexer yields null, InnerText throws, and the catch builds the E99
                // reply instead.
                if (retorno != null && retorno.Count > 0)
               {
                   resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" + numeroLote[0].InnerText + "</NumeroLote><DataRecebimento>" + dtrecebimento[0].InnerText + "</DataRecebimento><Protocolo>" + retorno[0].InnerText + "</Protocolo></EnviarLoteRpsResposta>";
               }
                else if (mensagemRetorno != null && mensagemRetorno.Count > 0)
               {
                   string msgRetorno = "";
                   foreach (XmlNode node in mensagemRetorno)
                   {
                       // Children are read by position as Codigo, Mensagem and Correcao. A
                       // MensagemRetorno with fewer than three child nodes throws here and ends in
                       // the E99 reply. The query operations further down check each child for
                       // null instead.
                       msgRetorno += "<MensagemRetorno><Codigo>" + node.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + node.ChildNodes.Item(1).InnerText + "</Mensagem><Correcao>" + node.ChildNodes.Item(2).InnerText + "</Correcao></MensagemRetorno>";
                   }

                   resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><EnviarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + msgRetorno + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";
               }
           }
           catch (Exception ex)
           {
               Log.WriteLine("Nota com erro 2: catch: " + ex.Message);
               // This reply carries the exception message in Correcao and has no XML declaration,
               // unlike the two replies above.
               resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Verficiar Log do integrador para identificar erro</Mensagem><Correcao>"+ex.Message+"</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
           }
        }

        /// <summary>
        /// Sends the lot and waits for its result in the same call. The protocol returned by the
        /// send is polled through ConsultarSituacaoLoteRps up to tentativas times, intervalo
        /// seconds apart. Once the lot reaches situation 3 or 4, the full result is fetched with
        /// BeltaroConsultarLoteRps, whose reply replaces resposta.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, System.Security.Cryptography.X509Certificates.X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_ginfes BeltaroEnviarLoteRpsSincrono "+VERSAO);

            BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);

            // No protocol means the send was rejected or failed. The reply is returned under the
            // query root name, because the caller of this operation expects a
            // ConsultarLoteRpsResposta.
            if (!resposta.Contains("<Protocolo>"))
            {
                resposta = resposta.Replace("EnviarLoteRpsResposta", "ConsultarLoteRpsResposta");
                return;
            }

            // 11 is the length of <Protocolo>, so the substring is the text between the tags:
            // <Protocolo>12345</Protocolo> gives 12345. The success reply built by
            // BeltaroEnviarLoteRps writes these tags without a prefix.
            int nIni = resposta.IndexOf("<Protocolo>") + 11;
            int nFim = resposta.IndexOf("</Protocolo>");
            string sProtocolo = resposta.Substring(nIni, nFim - nIni);

            // Consulta Situacao
            BeltaroConsultarLoteRpsEnvio envioConsulta = new BeltaroConsultarLoteRpsEnvio();
            // The query request reuses the lot's provider CNPJ, its element choice and its
            // municipal registration. The status polls and the final query therefore identify the
            // same provider as the send.
            envioConsulta.Ambiente = envio.Ambiente;
            envioConsulta.ConsultarLoteRpsEnvio = new ConsultarLoteRpsEnvio();
            envioConsulta.ConsultarLoteRpsEnvio.Prestador = new tcIdentificacaoPrestador();
            envioConsulta.ConsultarLoteRpsEnvio.Prestador.CpfCnpj = new tcCpfCnpj();
            envioConsulta.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            envioConsulta.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName;
            envioConsulta.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal = envio.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;
            envioConsulta.ConsultarLoteRpsEnvio.Protocolo = sProtocolo;

            // Starts at 1. When tentativas is 0 or negative the loop never runs, and the method
            // ends with the not-processed reply.
            string sSituacao = "1";
            for (int nTentativa = 0; nTentativa < tentativas; nTentativa++)
            {
                // Each attempt overwrites resposta with the raw status reply. The final value is
                // replaced again below, either by the not-processed reply or by the full lot
                // query.
                resposta = ConsultarSituacaoLoteRps(envioConsulta, url, certificado);

                // 10 is the length of <Situacao>. The raw status reply must contain an unprefixed
                // Situacao element for this extraction to work.
                nIni = resposta.IndexOf("<Situacao>") + 10;
                nFim = resposta.IndexOf("</Situacao>");
                sSituacao = resposta.Substring(nIni, nFim - nIni);

                Log.WriteLine("Situacao: " + sSituacao);
                // 3 and 4 end the polling. Any other value, including 1 and 2, waits and polls
                // again. The wait also follows the last attempt: with tentativas 3 and intervalo
                // 5, a lot that stays at 2 costs three polls and 15 seconds of sleep.
                if (sSituacao.Equals("3") || sSituacao.Equals("4")) break;

                System.Threading.Thread.Sleep(intervalo * 1000);
            }

            // A lot still at 1 or 2 after all attempts is reported through
            // Rotinas.LoteNaoProcessado. Any other status, 3, 4 or a value not listed here, goes
            // on to the full lot query.
            if (sSituacao.Equals("1") || sSituacao.Equals("2")) // Não processado ou processando
            {
                resposta = Rotinas.LoteNaoProcessado();
                return;
            }

            // Monta retorno
            BeltaroConsultarLoteRps(envioConsulta, url, certificado, ref resposta);
        }

        /// <summary>
        /// Queries the result of a lot by protocol. The request is converted, serialized, signed
        /// with a null element argument, parsed again and validated against the consult-lot schema
        /// before it is sent. A reply with ListaNfse becomes situation 4 with the invoice built by
        /// MontaCompNfse. Otherwise its messages are returned with situation 2 or 3, and an
        /// exception gives situation 1.
        /// </summary>
        public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_ginfes BeltaroConsultarLoteRps "+VERSAO);

            consultar_lote_rps_envio_v03.ConsultarLoteRpsEnvio consultarLote = ConverteConsultarLoteRpsEnvio(envio.ConsultarLoteRpsEnvio);

            System.IO.Stream stmXmlArquivo = new System.IO.MemoryStream(512000);
            XmlSerializer x = new XmlSerializer(typeof(consultar_lote_rps_envio_v03.ConsultarLoteRpsEnvio));
            x.Serialize(stmXmlArquivo, consultarLote);
            stmXmlArquivo.Seek(0, SeekOrigin.Begin);
            byte[] bytRetorno = new byte[stmXmlArquivo.Length];
            stmXmlArquivo.Read(bytRetorno, 0, (int)stmXmlArquivo.Length);
            string sXmlArquivo = System.Text.Encoding.UTF8.GetString(bytRetorno);
            Log.WriteLine("ENVIO convertido\r\n" + sXmlArquivo);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(sXmlArquivo);

            if (certificado != null)
            {
                // Unlike the lot send, the signing call gets no element name here. The same holds
                // for the RPS and range queries.
                AssinadorXml.AssinaXML(certificado, null, null, null, ref doc);
            }
            sXmlArquivo = doc.OuterXml;
            Log.WriteLine("ENVIO assinado\r\n" + sXmlArquivo);

            // Parsing the signed text again means the schema check sees exactly the string that is
            // sent. Only this operation validates before sending.
            doc.LoadXml(sXmlArquivo);
            ValidadorXml.ValidaXML(NAMESPACE + "servico_consultar_lote_rps_envio_v03.xsd", "servico_consultar_lote_rps_envio_v03.xsd", doc);

            string resp = "";
            // Here the test is for homologation. Only the exact lowercase h picks the homologation
            // proxy; every other value, H included, goes to production.
            if (envio.Ambiente == "h")
            {
                proxyh_ginfes.ServiceGinfesImplService svc = new proxyh_ginfes.ServiceGinfesImplService();
                svc.Url = url;
                System.Net.ServicePointManager.Expect100Continue = false;
                // The TLS and timeout options are read for the provider CNPJ in the query and
                // applied as in the send operation: sim restricts the connection to TLS 1.2, and
                // timeouts above 100 seconds replace the default.
                string sProtocolo = FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "ProtocoloTLS1.2").Trim().ToLower();
                if (sProtocolo.Equals("sim"))
                {
                    Log.WriteLine("ProtocoloJJ");
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }
                else
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                // For https the certificate argument is attached as given, without the null check
                // that the lot send makes.
                if (url.StartsWith("https"))
                {
                    svc.ClientCertificates.Add(certificado);
                }

                string sTimeOut = FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "Timeout").Trim();
                int nTimeOut = 0;
                int.TryParse(sTimeOut, out nTimeOut);
                if (nTimeOut > 100)
                {
                    int nTimeOutAtual = svc.Timeout;
                    svc.Timeout = nTimeOut * 1000;
                    Log.WriteLine("Timeout alterado de " + nTimeOutAtual + " para: " + svc.Timeout);
                }

                resp = svc.ConsultarLoteRpsV3(CABECALHO, sXmlArquivo);
            }
            else {
                proxy_ginfes.ServiceGinfesImplService svc = new proxy_ginfes.ServiceGinfesImplService();
                svc.Url = url;
                System.Net.ServicePointManager.Expect100Continue = false;
                string sProtocolo = FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "ProtocoloTLS1.2").Trim().ToLower();
                if (sProtocolo.Equals("sim"))
                {
                    Log.WriteLine("ProtocoloJJ");
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }
                else
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }

                if (url.StartsWith("https"))
                {
                    svc.ClientCertificates.Add(certificado);
                }

                string sTimeOut = FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "Timeout").Trim();
                int nTimeOut = 0;
                int.TryParse(sTimeOut, out nTimeOut);
                if (nTimeOut > 100)
                {
                    int nTimeOutAtual = svc.Timeout;
                    svc.Timeout = nTimeOut * 1000;
                    Log.WriteLine("Timeout alterado de " + nTimeOutAtual + " para: " + svc.Timeout);
                }

                resp = svc.ConsultarLoteRpsV3(CABECALHO, sXmlArquivo);
            }
            // Keeps the reply exactly as received for GravaXmlPrefeituraConsulta, before any
            // parsing.
            gsXmlPrefeitura = resp;
            gsNumeroNota = "";
            Log.WriteLine("RESPOSTA\r\n" + resp);

            try
            {

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(resp);
                XmlNodeList respNfse = xmlDoc.GetElementsByTagName("ListaNfse", "*");
                // Only the presence of ListaNfse is checked here. MontaCompNfse then parses the
                // whole reply again and builds one CompNfse from the first matching Numero,
                // CodigoVerificacao and related elements.
                if (respNfse != null && respNfse.Count > 0)
                {
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse>" + MontaCompNfse(resp, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item) + "</ListaNfse></ConsultarLoteRpsResposta>";
                }
                else
                {
                    XmlNodeList nodeMens = xmlDoc.GetElementsByTagName("MensagemRetorno", "*");

                    // Messages default to situation 3, and any message with code A02, A05 or E4
                    // sets 2. For example, codes E10 and A05 together give 2, E10 alone gives 3,
                    // and a reply with no messages at all gives 3 with an empty list.
                    string sSituacao = "3";
                    string msgRetorno = "";
                    foreach (XmlNode node in nodeMens)
                    {
                        // Children are read by position with no null check, so a short
                        // MensagemRetorno throws and ends in the situation-1 reply below. The code
                        // comparison is exact and case-sensitive.
                        msgRetorno += "<MensagemRetorno><Codigo>" + node.ChildNodes.Item(0).InnerText + "</Codigo><Mensagem>" + node.ChildNodes.Item(1).InnerText + "</Mensagem><Correcao>" + node.ChildNodes.Item(2).InnerText + "</Correcao></MensagemRetorno>";
                        if (node.ChildNodes.Item(0).InnerText.Equals("A02") || node.ChildNodes.Item(0).InnerText.Equals("A05") || node.ChildNodes.Item(0).InnerText.Equals("E4")) sSituacao = "2";
                    }

                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>" + sSituacao + "</Situacao><ListaMensagemRetorno>" + msgRetorno + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                }
            }
            catch (Exception e)
            {
                Log.WriteLine("Nota com erro 2: catch: " + e.Message);
                // On any exception the reply reports situation 1, code E99 and the exception text,
                // so a parse failure is reported the same way as a lot that has not been processed
                // yet.
                resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_ginfes</Mensagem><Correcao>"+e.Message+"</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
            }

            // gsNumeroNota is cleared when the reply arrives and set by MontaCompNfse, so the XML
            // is saved only under the number of this reply's invoice.
            if (gsNumeroNota != "")
            {
                nfsecomum.GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            }
        }

        /// <summary>
        /// Queries the invoice issued for one RPS, identified by number, series and type. Ambiente
        /// exactly p uses production; anything else uses homologation. The reply is stripped of p:
        /// and p1:, its invoice number may be shortened by verificaNumeroNfse, and a CompNfse in it
        /// becomes the invoice built by MontaCompNfse; otherwise its messages are returned.
        /// </summary>
        public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_ginfes BeltaroConsultarNfseRps "+VERSAO);

            consultar_nfse_rps_envio_v03.ConsultarNfseRpsEnvio consultarNfse = ConverteConsultarNfseRpsEnvio(envio.ConsultarNfseRpsEnvio);

            System.IO.Stream stmXmlArquivo = new System.IO.MemoryStream(512000);
            XmlSerializer x = new XmlSerializer(typeof(consultar_nfse_rps_envio_v03.ConsultarNfseRpsEnvio));
            x.Serialize(stmXmlArquivo, consultarNfse);
            stmXmlArquivo.Seek(0, SeekOrigin.Begin);
            byte[] bytRetorno = new byte[stmXmlArquivo.Length];
            stmXmlArquivo.Read(bytRetorno, 0, (int)stmXmlArquivo.Length);
            string sXmlArquivo = System.Text.Encoding.UTF8.GetString(bytRetorno);
            Log.WriteLine("ENVIO convertido\r\n" + sXmlArquivo);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(sXmlArquivo);

            if (certificado != null)
            {
                AssinadorXml.AssinaXML(certificado, null, null, null, ref doc);
            }
            sXmlArquivo = doc.OuterXml;
            Log.WriteLine("ENVIO assinado\r\n" + sXmlArquivo);
            string resp = "";

            // Only lowercase p selects production here, unlike the case-insensitive check in the
            // lot send.
            if (envio.Ambiente.Equals("p"))
            {
                proxy_ginfes.ServiceGinfesImplService svc = new proxy_ginfes.ServiceGinfesImplService();
                svc.Url = url;
                System.Net.ServicePointManager.Expect100Continue = false;
                string sProtocolo = FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, "ProtocoloTLS1.2").Trim().ToLower();
                if (sProtocolo.Equals("sim")) {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }
                else
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                // The TLS, certificate and timeout rules are the same as in the other queries, and
                // the options are keyed by the provider CNPJ of the RPS query.
                if (url.StartsWith("https")) { svc.ClientCertificates.Add(certificado); }

                string sTimeOut = FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, "Timeout").Trim();
                int nTimeOut = 0;
                int.TryParse(sTimeOut, out nTimeOut);
                if (nTimeOut > 100)
                {
                    int nTimeOutAtual = svc.Timeout;
                    svc.Timeout = nTimeOut * 1000;
                    Log.WriteLine("Timeout alterado de " + nTimeOutAtual + " para: " + svc.Timeout);
                }

                resp = svc.ConsultarNfsePorRpsV3(CABECALHO, sXmlArquivo);
            }
            else {
                proxyh_ginfes.ServiceGinfesImplService svc = new proxyh_ginfes.ServiceGinfesImplService();
                svc.Url = url;
                System.Net.ServicePointManager.Expect100Continue = false;
                string sProtocolo = FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, "ProtocoloTLS1.2").Trim().ToLower();
                if (sProtocolo.Equals("sim"))
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }
                else
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                if (url.StartsWith("https")) { svc.ClientCertificates.Add(certificado); }

                string sTimeOut = FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, "Timeout").Trim();
                int nTimeOut = 0;
                int.TryParse(sTimeOut, out nTimeOut);
                if (nTimeOut > 100)
                {
                    int nTimeOutAtual = svc.Timeout;
                    svc.Timeout = nTimeOut * 1000;
                    Log.WriteLine("Timeout alterado de " + nTimeOutAtual + " para: " + svc.Timeout);
                }

                resp = svc.ConsultarNfsePorRpsV3(CABECALHO, sXmlArquivo);
            }
            // gsXmlPrefeitura is taken before the prefix stripping below, so the saved XML keeps
            // the reply's original text.
            gsXmlPrefeitura = resp;
            gsNumeroNota = "";
            Log.WriteLine("RESPOSTA\r\n" + resp);

            // This is a plain text replacement over the whole reply, not an XML-aware rename. It
            // lets the element names match their unprefixed forms in the checks below.
            resp = resp.Replace("p:", "").Replace("p1:", "");

            try
            {
                resp = verificaNumeroNfse(resp, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item);

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(resp);
                // Here the marker is CompNfse, not ListaNfse as in the lot and range queries.
                XmlNodeList respNfse = xmlDoc.GetElementsByTagName("CompNfse", "*");
                if (respNfse != null && respNfse.Count > 0)
                {
                    // The built invoice goes straight under ConsultarNfseRpsResposta, without a
                    // ListaNfse wrapper.
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseRpsResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + MontaCompNfse(resp, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item) + "</ConsultarNfseRpsResposta>";
                }
                else
                {
                    XmlNodeList nodeMens = xmlDoc.GetElementsByTagName("MensagemRetorno", "*");
                    string cod = "";
                    string mensagem = "";
                    string correcao = "";
                    string msgRetorno = "";
                    foreach (XmlNode node in nodeMens)
                    {
                        // Each child is checked for null, so a MensagemRetorno with fewer than
                        // three children gives empty fields instead of an exception.
                        cod = (node.ChildNodes.Item(0) != null) ? node.ChildNodes.Item(0).InnerText : "";
                        mensagem = (node.ChildNodes.Item(1) != null) ? node.ChildNodes.Item(1).InnerText : "";
                        correcao = (node.ChildNodes.Item(2) != null) ? node.ChildNodes.Item(2).InnerText : "";
                        msgRetorno += "<MensagemRetorno><Codigo>" + cod + "</Codigo><Mensagem>" + mensagem + "</Mensagem><Correcao>" + correcao + "</Correcao></MensagemRetorno>";
                    }

                    // The message replies of this operation have no XML declaration, while the
                    // success reply has one.
                    resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + msgRetorno + "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                }
            }
            catch (Exception e)
            {
                Log.WriteLine("Nota com erro 2: catch: " + e.Message);
                resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_ginfes</Mensagem><Correcao>"+e.Message+"</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";
            }

            // Only this query and the range query log the converted reply. The lot query logs just
            // the raw one.
            Log.WriteLine("RESPOSTA convertida\r\n" + resposta);

            if (gsNumeroNota != "")
            {
                nfsecomum.GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            }
        }

        /// <summary>
        /// Queries invoices by range, but only Faixa.NumeroNfseInicial is sent, shortened by
        /// retornaNumeroNfse inside ConverteConsultarNfseEnvio. The end of the range is not read. A
        /// ListaNfse in the reply becomes one CompNfse built by MontaCompNfse inside a ListaNfse
        /// wrapper.
        /// </summary>
        public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_ginfes BeltaroConsultarNfse "+VERSAO);

            consultar_nfse_envio_v03.ConsultarNfseEnvio consultarNfseFaixa = ConverteConsultarNfseEnvio(envio.ConsultarNfseFaixaEnvio);

            System.IO.Stream stmXmlArquivo = new System.IO.MemoryStream(512000);
            XmlSerializer x = new XmlSerializer(typeof(consultar_nfse_envio_v03.ConsultarNfseEnvio));
            x.Serialize(stmXmlArquivo, consultarNfseFaixa);
            stmXmlArquivo.Seek(0, SeekOrigin.Begin);
            byte[] bytRetorno = new byte[stmXmlArquivo.Length];
            stmXmlArquivo.Read(bytRetorno, 0, (int)stmXmlArquivo.Length);
            string sXmlArquivo = System.Text.Encoding.UTF8.GetString(bytRetorno);
            Log.WriteLine("ENVIO convertido\r\n" + sXmlArquivo);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(sXmlArquivo);

            if (certificado != null)
            {
                AssinadorXml.AssinaXML(certificado, null, null, null, ref doc);
            }
            sXmlArquivo = doc.OuterXml;
            Log.WriteLine("ENVIO assinado\r\n" + sXmlArquivo);

            
            string resp = "";
            // Only lowercase p selects production, and every other value selects homologation, as
            // in the RPS query.
            if (envio.Ambiente.Equals("p"))
            {
                proxy_ginfes.ServiceGinfesImplService svc = new proxy_ginfes.ServiceGinfesImplService();
                svc.Url = url;
                System.Net.ServicePointManager.Expect100Continue = false;
                string sProtocolo = FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, "ProtocoloTLS1.2").Trim().ToLower();
                if (sProtocolo.Equals("sim"))
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }
                else
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                if (url.StartsWith("https")) { svc.ClientCertificates.Add(certificado); }

                string sTimeOut = FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, "Timeout").Trim();
                int nTimeOut = 0;
                int.TryParse(sTimeOut, out nTimeOut);
                if (nTimeOut > 100)
                {
                    int nTimeOutAtual = svc.Timeout;
                    svc.Timeout = nTimeOut * 1000;
                    Log.WriteLine("Timeout alterado de " + nTimeOutAtual + " para: " + svc.Timeout);
                }

                resp = svc.ConsultarNfseV3(CABECALHO, sXmlArquivo);
            }
            else {
                proxyh_ginfes.ServiceGinfesImplService svc = new proxyh_ginfes.ServiceGinfesImplService();
                svc.Url = url;
                System.Net.ServicePointManager.Expect100Continue = false;
                string sProtocolo = FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, "ProtocoloTLS1.2").Trim().ToLower();
                if (sProtocolo.Equals("sim"))
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }
                else
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                if (url.StartsWith("https")) { svc.ClientCertificates.Add(certificado); }
                string sTimeOut = FunGenericas.BuscaComplementosConfigurador(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, "Timeout").Trim();
                int nTimeOut = 0;
                int.TryParse(sTimeOut, out nTimeOut);
                if (nTimeOut > 100)
                {
                    int nTimeOutAtual = svc.Timeout;
                    svc.Timeout = nTimeOut * 1000;
                    Log.WriteLine("Timeout alterado de " + nTimeOutAtual + " para: " + svc.Timeout);
                }
                resp = svc.ConsultarNfseV3(CABECALHO, sXmlArquivo);
            }
            // The raw reply is kept for the save and the number key is cleared before parsing, as
            // in the other queries.
            gsXmlPrefeitura = resp;
            gsNumeroNota = "";
            Log.WriteLine("RESPOSTA\r\n" + resp);

            try
            {

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(resp);
                // No prefix stripping or number check through verificaNumeroNfse happens before
                // this parse. MontaCompNfse still shortens the number when the option is off.
                XmlNodeList respNfse = xmlDoc.GetElementsByTagName("ListaNfse", "*");
                if (respNfse != null && respNfse.Count > 0)
                {
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse>" + MontaCompNfse(resp, envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item) + "</ListaNfse></ConsultarNfseFaixaResposta>";
                }
                else
                {
                    XmlNodeList nodeMens = xmlDoc.GetElementsByTagName("MensagemRetorno", "*");
                    string cod = "";
                    string mensagem = "";
                    string correcao = "";
                    string msgRetorno = "";
                    foreach (XmlNode node in nodeMens)
                    {
                        cod = (node.ChildNodes.Item(0) != null) ? node.ChildNodes.Item(0).InnerText : "";
                        mensagem = (node.ChildNodes.Item(1) != null) ? node.ChildNodes.Item(1).InnerText : "";
                        correcao = (node.ChildNodes.Item(2) != null) ? node.ChildNodes.Item(2).InnerText : "";
                        // When Mensagem is blank, the code field is set to E99 and the original
                        // code moves into Mensagem. Correcao is written only when it has text. For
                        // example, Codigo L1 with empty Mensagem and Correcao gives
                        // <Codigo>E99</Codigo><Mensagem>L1</Mensagem> and no Correcao element.
                        msgRetorno += "<MensagemRetorno><Codigo>" + (mensagem.Trim() != "" ? cod : "E99") + "</Codigo><Mensagem>" + (mensagem.Trim() != "" ? mensagem : cod) + "</Mensagem>" + (correcao.Trim() != "" ? "<Correcao>" + correcao + "</Correcao>" : "") + "</MensagemRetorno>";
                    }

                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + msgRetorno + "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
                }
            }
            catch (Exception e)
            {
                Log.WriteLine("Nota com erro 2: catch: " + e.Message);
                // Same E99 shape as the other queries, with the exception text in Correcao and no
                // situation element, since a range reply has none.
                resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_ginfes</Mensagem><Correcao>"+e.Message+"</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";
            }

            Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
            if (gsNumeroNota != "")
            {
                nfsecomum.GravaXmlPrefeitura.GravaXmlPrefeituraConsulta(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            }
        }

        /// <summary>
        /// Cancels one invoice. The request XML is written by hand rather than serialized, with the
        /// invoice number shortened by retornaNumeroNfse and cancellation code 0001, then signed
        /// with InfPedidoCancelamento as the element argument. The reply is cleaned of the ns3 and
        /// ns4 prefixes and converted by ConverteCancelarNfseRespostaOrig. It is saved under the
        /// invoice number only when the cancellation succeeded.
        /// </summary>
        public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_ginfes BeltaroCancelarNfse "+VERSAO);

            cancelar_nfse_envio_v03.CancelarNfseEnvio cancelarEnvio = ConverteCancelarNfseEnviov03(envio.CancelarNfseEnvio);

            // Pedido resets to no namespace, and InfPedidoCancelamento declares the types
            // namespace for its children. The CNPJ text always goes into a Cnpj element, whatever
            // its element choice in the request.
            string sXmlArquivo = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseEnvio xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.ginfes.com.br/servico_cancelar_nfse_envio_v03.xsd\"><Pedido xmlns=\"\"><InfPedidoCancelamento xmlns=\"http://www.ginfes.com.br/tipos_v03.xsd\">" +
                                                                "<IdentificacaoNfse><Numero>"+retornaNumeroNfse(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero)+"</Numero><Cnpj>"+ envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item + "</Cnpj><InscricaoMunicipal>"+ envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + "</InscricaoMunicipal><CodigoMunicipio>"+ envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + "</CodigoMunicipio></IdentificacaoNfse>" +
                                                                "<CodigoCancelamento>0001</CodigoCancelamento>" +
                                                                "</InfPedidoCancelamento></Pedido></CancelarNfseEnvio>";

            Log.WriteLine("ENVIO convertido\r\n" + sXmlArquivo);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(sXmlArquivo);

            if (certificado != null)
            {
                AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", null, null, ref doc);
                // The text is replaced by the signed document only when a certificate is given.
                // Without one, the hand-built string is sent exactly as written.
                sXmlArquivo = doc.OuterXml;
            }
            Log.WriteLine("ENVIO assinado\r\n" + sXmlArquivo);
            string resp = "";
            // Only lowercase p selects production here; every other value selects homologation.
            if (envio.Ambiente.Equals("p"))
            {
                proxy_ginfes.ServiceGinfesImplService svc = new proxy_ginfes.ServiceGinfesImplService();
                svc.Url = url;
                System.Net.ServicePointManager.Expect100Continue = false;
                string sProtocolo = FunGenericas.BuscaComplementosConfigurador(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "ProtocoloTLS1.2").Trim().ToLower();
                if (sProtocolo.Equals("sim"))
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }
                else
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                if (url.StartsWith("https")) { svc.ClientCertificates.Add(certificado); }

                // TimeoutCancela, when set, is a delay in seconds before sending, not a request
                // timeout: 5 makes the thread sleep 5000 ms, and the Timeout option is then not
                // read at all. int.Parse throws on non-numeric text, and that exception leaves
                // this method.
                string sTimeOut = FunGenericas.BuscaComplementosConfigurador(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "TimeoutCancela").Trim().ToLower();
                if (!string.IsNullOrEmpty(sTimeOut))
                {
                    int nTimeOut = int.Parse(sTimeOut);
                    nTimeOut = nTimeOut * 1000;
                    Thread.Sleep(nTimeOut);
                }
                else
                {
                    // The usual Timeout option applies only when TimeoutCancela is absent, with
                    // the same above-100-seconds rule as the other calls.
                    sTimeOut = FunGenericas.BuscaComplementosConfigurador(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "Timeout").Trim();
                    int nTimeOut = 0;
                    int.TryParse(sTimeOut, out nTimeOut);
                    if (nTimeOut > 100)
                    {
                        int nTimeOutAtual = svc.Timeout;
                        svc.Timeout = nTimeOut * 1000;
                        Log.WriteLine("Timeout alterado de " + nTimeOutAtual + " para: " + svc.Timeout);
                    }
                }

                resp = svc.CancelarNfseV3(CABECALHO, sXmlArquivo);
            }
            else {
                proxyh_ginfes.ServiceGinfesImplService svc = new proxyh_ginfes.ServiceGinfesImplService();
                svc.Url = url;
                System.Net.ServicePointManager.Expect100Continue = false;
                string sProtocolo = FunGenericas.BuscaComplementosConfigurador(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "ProtocoloTLS1.2").Trim().ToLower();
                if (sProtocolo.Equals("sim"))
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }
                else
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                if (url.StartsWith("https")) { svc.ClientCertificates.Add(certificado); }
                string sTimeOut = FunGenericas.BuscaComplementosConfigurador(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "TimeoutCancela").Trim().ToLower();
                if (!string.IsNullOrEmpty(sTimeOut))
                {
                    int nTimeOut = int.Parse(sTimeOut);
                    nTimeOut = nTimeOut * 1000;
                    Thread.Sleep(nTimeOut);
                }
                else
                {
                    sTimeOut = FunGenericas.BuscaComplementosConfigurador(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, "Timeout").Trim();
                    int nTimeOut = 0;
                    int.TryParse(sTimeOut, out nTimeOut);
                    if (nTimeOut > 100)
                    {
                        int nTimeOutAtual = svc.Timeout;
                        svc.Timeout = nTimeOut * 1000;
                        Log.WriteLine("Timeout alterado de " + nTimeOutAtual + " para: " + svc.Timeout);
                    }
                }

                resp = svc.CancelarNfseV3(CABECALHO, sXmlArquivo);
            }
            // The raw reply is stored before the prefix cleanup below, so the saved cancellation
            // XML is the untouched service text.
            gsXmlPrefeitura = resp;
            gsNumeroNota = "";
            Log.WriteLine("RESPOSTA\r\n" + resp);

            // Only replies that use ns3 or ns4 prefixes are rewritten. The prefixes are removed,
            // the namespace declaration string in exactly this order is deleted, and the text is
            // cut from the first <CancelarNfseResposta to the end of the last closing tag, 23
            // being the length of </CancelarNfseResposta>. Anything around that element is
            // dropped.
            if (resp.Contains("ns3:") || resp.Contains("ns4:"))
            {
                resp = resp.Replace("ns3:", "").Replace("ns4:", "");
                resp = resp.Replace(" xmlns:ns2=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:ns4=\"http://www.ginfes.com.br/tipos_v03.xsd\" xmlns:ns3=\"http://www.ginfes.com.br/servico_cancelar_nfse_resposta_v03.xsd\"", "");
                int nIni = resp.IndexOf("<CancelarNfseResposta");
                resp = resp.Substring(nIni);
                int nFim = resp.LastIndexOf("</CancelarNfseResposta>") + 23;
                resp = resp.Substring(0, nFim);
                Log.WriteLine("RESPOSTA TRATADA\r\n" + resp);
            }

            // ConverteCancelarNfseRespostaOrig catches its own parse errors. MontaRetCancelamento,
            // reached from it only on success, sets gsNumeroNota, so the save below runs only for
            // a confirmed cancellation.
            resposta = ConverteCancelarNfseRespostaOrig(resp, envio);
            Log.WriteLine("RESPOSTA convertida\r\n" + resposta);

            if (gsNumeroNota != "")
            {
                nfsecomum.GravaXmlPrefeitura.GravaXmlPrefeituraCancelamento(envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item, gsNumeroNota, gsXmlPrefeitura);
            }
        }

        /// <summary>
        /// Builds the status request directly from the lot query data, with no conversion step and
        /// no signature, sends it with ConsultarSituacaoLoteRpsV3 and returns the raw reply text
        /// unparsed. Ambiente exactly p picks production. BeltaroEnviarLoteRpsSincrono reads
        /// Situacao out of the returned string.
        /// </summary>
        private string ConsultarSituacaoLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado)
        {
            //CONSULTA SITUACAO ENVIO
            consultar_situacao_lote_rps_envio_v03.ConsultarSituacaoLoteRpsEnvio consSituacaoLote = new consultar_situacao_lote_rps_envio_v03.ConsultarSituacaoLoteRpsEnvio();
            consSituacaoLote.Prestador = new consultar_situacao_lote_rps_envio_v03.tcIdentificacaoPrestador();
            consSituacaoLote.Prestador.Cnpj = envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;
            consSituacaoLote.Prestador.InscricaoMunicipal = envio.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;
            consSituacaoLote.Protocolo = envio.ConsultarLoteRpsEnvio.Protocolo;

            // Same serialize-and-read-back steps as the other requests. The serializer's
            // declaration stays in the text that is sent.
            System.IO.Stream stmXmlArquivo = new System.IO.MemoryStream(512000);
            XmlSerializer x = new XmlSerializer(typeof(consultar_situacao_lote_rps_envio_v03.ConsultarSituacaoLoteRpsEnvio));
            x.Serialize(stmXmlArquivo, consSituacaoLote);
            stmXmlArquivo.Seek(0, SeekOrigin.Begin);
            byte[] bytRetorno = new byte[stmXmlArquivo.Length];
            stmXmlArquivo.Read(bytRetorno, 0, (int)stmXmlArquivo.Length);
            string sXmlArquivo = System.Text.Encoding.UTF8.GetString(bytRetorno);
            Log.WriteLine("ENVIO CONSULTA SITUACAO\r\n" + sXmlArquivo);
            string resp = "";
            if (envio.Ambiente.Equals("p"))
            {
                proxy_ginfes.ServiceGinfesImplService svc = new proxy_ginfes.ServiceGinfesImplService();
                svc.Url = url;
                System.Net.ServicePointManager.Expect100Continue = false;
                string sProtocolo = FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "ProtocoloTLS1.2").Trim().ToLower();
                if (sProtocolo.Equals("sim"))
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }
                else
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }

                if (url.StartsWith("https")) { svc.ClientCertificates.Add(certificado); }

                string sTimeOut = FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "Timeout").Trim();
                int nTimeOut = 0;
                int.TryParse(sTimeOut, out nTimeOut);
                if (nTimeOut > 100)
                {
                    int nTimeOutAtual = svc.Timeout;
                    svc.Timeout = nTimeOut * 1000;
                    Log.WriteLine("Timeout alterado de " + nTimeOutAtual + " para: " + svc.Timeout);
                }

                resp = svc.ConsultarSituacaoLoteRpsV3(CABECALHO, sXmlArquivo);
            }
            else {
                proxyh_ginfes.ServiceGinfesImplService svc = new proxyh_ginfes.ServiceGinfesImplService();
                svc.Url = url;
                System.Net.ServicePointManager.Expect100Continue = false;
                string sProtocolo = FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "ProtocoloTLS1.2").Trim().ToLower();
                if (sProtocolo.Equals("sim"))
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                }
                else
                {
                    System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
                }
                if (url.StartsWith("https")) { svc.ClientCertificates.Add(certificado); }
                string sTimeOut = FunGenericas.BuscaComplementosConfigurador(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item, "Timeout").Trim();
                int nTimeOut = 0;
                int.TryParse(sTimeOut, out nTimeOut);
                if (nTimeOut > 100)
                {
                    int nTimeOutAtual = svc.Timeout;
                    svc.Timeout = nTimeOut * 1000;
                    Log.WriteLine("Timeout alterado de " + nTimeOutAtual + " para: " + svc.Timeout);
                }

                resp = svc.ConsultarSituacaoLoteRpsV3(CABECALHO, sXmlArquivo);
            }
            // Nothing here parses the reply, so errors from the service reach the caller only as
            // text.
            Log.WriteLine("RESPOSTA CONSULTA SITUACAO\r\n" + resp);

            return resp;
        }

        /// <summary>
        /// Maps the generic lot to the v03 lot. Fields are copied per RPS, while NaturezaOperacao,
        /// the special regime, the tax base, the rate, the retained ISS, the net value and the
        /// discounts are derived from source values and per-CNPJ options read with
        /// BuscaComplementosConfigurador. Most option lookups use the lot CNPJ, but
        /// NaturezaOperacao1ServForaMunicipio uses the provider CNPJ of each RPS.
        /// </summary>
        private enviar_lote_rps_envio_v03.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(BeltaroEnviarLoteRpsEnvio envio)
        {
            // Read once for the whole lot, trimmed and lowercased. It is used only as the fallback
            // municipal taxation code for an RPS that has none.
            string codTributacao = FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "codigoTributacaoMunicipio").Trim().ToLower();
            EnviarLoteRpsEnvio envioOrig = envio.EnviarLoteRpsEnvio;

            enviar_lote_rps_envio_v03.EnviarLoteRpsEnvio dest = new enviar_lote_rps_envio_v03.EnviarLoteRpsEnvio();
            dest.LoteRps = new enviar_lote_rps_envio_v03.tcLoteRps();
            dest.LoteRps.Id = envioOrig.LoteRps.Id;
            dest.LoteRps.NumeroLote = envioOrig.LoteRps.NumeroLote;
            dest.LoteRps.Cnpj = envioOrig.LoteRps.CpfCnpj.Item;
            dest.LoteRps.InscricaoMunicipal = envioOrig.LoteRps.InscricaoMunicipal;
            dest.LoteRps.QuantidadeRps = envioOrig.LoteRps.QuantidadeRps;
            // The array size comes from QuantidadeRps, and each slot reads the source ListaRps at
            // the same index. The source list must therefore hold at least that many entries;
            // extra source entries are ignored.
            dest.LoteRps.ListaRps = new enviar_lote_rps_envio_v03.tcRps[dest.LoteRps.QuantidadeRps];
            for (int nRps = 0; nRps < dest.LoteRps.QuantidadeRps; nRps++)
            {
                dest.LoteRps.ListaRps[nRps] = new enviar_lote_rps_envio_v03.tcRps();
                dest.LoteRps.ListaRps[nRps].InfRps = new enviar_lote_rps_envio_v03.tcInfRps();
                enviar_lote_rps_envio_v03.tcInfRps destRps = dest.LoteRps.ListaRps[nRps].InfRps;
                // Each source RPS is read through its InfDeclaracaoPrestacaoServico. The v03
                // target keeps RPS identity, service, provider and taker together in one InfRps.
                tcInfRps origRps = envioOrig.LoteRps.ListaRps[nRps].InfDeclaracaoPrestacaoServico.Rps;
                tcInfDeclaracaoPrestacaoServico infDeclaracaoPrestacaoServico = envioOrig.LoteRps.ListaRps[nRps].InfDeclaracaoPrestacaoServico;

                destRps.Servico = new enviar_lote_rps_envio_v03.tcDadosServico();
                enviar_lote_rps_envio_v03.tcDadosServico destServico = destRps.Servico;
                tcDadosServico origServico = infDeclaracaoPrestacaoServico.Servico;

                destRps.Id = origRps.Id;
                destRps.IdentificacaoRps = new enviar_lote_rps_envio_v03.tcIdentificacaoRps();
                destRps.IdentificacaoRps.Numero = origRps.IdentificacaoRps.Numero;
                destRps.IdentificacaoRps.Serie = origRps.IdentificacaoRps.Serie;
                destRps.IdentificacaoRps.Tipo = origRps.IdentificacaoRps.Tipo;
                destRps.DataEmissao = origRps.DataEmissao;

                // Compares the provider's address city, taken from the lot complement, with the
                // city where the service is performed. A mismatch overrides the mapping below.
                int origem = envio.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio;
                int destino = infDeclaracaoPrestacaoServico.Servico.CodigoMunicipio;

                // Maps ExigibilidadeISS to the city's NaturezaOperacao. Export (4) is sent as 1,
                // since the city has no code 7. Values outside 1 to 7 leave NaturezaOperacao at its
                // default.
                switch (origServico.ExigibilidadeISS)
                {
                    case 1: // Exigível
                        destRps.NaturezaOperacao = 1;
                        break;
                    case 2: // Não incidência
                        destRps.NaturezaOperacao = 3;
                        break;
                    case 3: // Isenção
                        destRps.NaturezaOperacao = 3;
                        break;
                    case 4: // Exportação => cod 7 não existe na prefeitura de sao caetano
                        destRps.NaturezaOperacao = 1;
                        break;
                    case 5: // Imunidade
                        destRps.NaturezaOperacao = 4;
                        break;
                    case 6: // Exigibilidade Susp. Dec.J/P
                        destRps.NaturezaOperacao = 5;
                        break;
                    case 7: // Exigibilidade Susp. P.Judicial
                        destRps.NaturezaOperacao = 6;
                        break;
                }
                // For a service outside the provider's city, the value from the switch is
                // discarded. NaturezaOperacao becomes 2, or 1 when
                // NaturezaOperacao1ServForaMunicipio is sim. For example, an exempt service
                // (ExigibilidadeISS 3) in another city is sent as 2, not 3.
                if (origem != destino)
                {
                    if (Funcoes.FunGenericas.BuscaComplementosConfigurador(infDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item, "NaturezaOperacao1ServForaMunicipio").ToLower() == "sim")
                    {
                        destRps.NaturezaOperacao = 1;
                    }
                    else
                    {
                        destRps.NaturezaOperacao = 2;
                    }
                }

                // Looked up again for every RPS. Non-empty text goes through Convert.ToSByte,
                // which throws for non-numeric or out-of-range text. Only 1 to 6 override the
                // source regime. 0, negative values or 7 fall back to the RPS's own value and its
                // Specified flag.
                string regimeEspTrib = Funcoes.FunGenericas.BuscaComplementosConfigurador(envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "RegimeEspecialTributacao");
                sbyte sRegimeEspTrib = 0;
                if (!regimeEspTrib.Equals(""))
                {
                    sRegimeEspTrib = Convert.ToSByte(regimeEspTrib);
                }
                else
                {
                    Log.WriteLine("Não contém complementos.");
                }

                if (sRegimeEspTrib > 0 && sRegimeEspTrib <= 6)
                {
                    destRps.RegimeEspecialTributacaoSpecified = true;
                    destRps.RegimeEspecialTributacao = sRegimeEspTrib;
                }
                else {
                    destRps.RegimeEspecialTributacaoSpecified = infDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified;
                    destRps.RegimeEspecialTributacao = infDeclaracaoPrestacaoServico.RegimeEspecialTributacao;
                }

                destRps.OptanteSimplesNacional = infDeclaracaoPrestacaoServico.OptanteSimplesNacional;
                // The source IncentivoFiscal value is sent as IncentivadorCultural without
                // remapping.
                destRps.IncentivadorCultural = infDeclaracaoPrestacaoServico.IncentivoFiscal;
                destRps.Status = origRps.Status;
                if (origRps.RpsSubstituido != null)
                {
                    destRps.RpsSubstituido = new enviar_lote_rps_envio_v03.tcIdentificacaoRps();
                    destRps.RpsSubstituido.Numero = origRps.RpsSubstituido.Numero;
                    destRps.RpsSubstituido.Serie = origRps.RpsSubstituido.Serie;
                    destRps.RpsSubstituido.Tipo = origRps.RpsSubstituido.Tipo;
                }
                destServico.Valores = new enviar_lote_rps_envio_v03.tcValores();
                enviar_lote_rps_envio_v03.tcValores destValores = destServico.Valores;
                tcValoresDeclaracaoServico origValores = origServico.Valores;

                // FormataDecimal rounds each amount to two decimals, so 10.456 becomes 10.46, and
                // zero stays zero. The Specified flags are copied unchanged, so the serializer
                // leaves out an amount whose flag is false.
                destValores.ValorServicos = FormataDecimal(origValores.ValorServicos);
                destValores.ValorDeducoes = FormataDecimal(origValores.ValorDeducoes);
                destValores.ValorDeducoesSpecified = origValores.ValorDeducoesSpecified;
                destValores.ValorPis = FormataDecimal(origValores.ValorPis);
                destValores.ValorPisSpecified = origValores.ValorPisSpecified;
                destValores.ValorCofins = FormataDecimal(origValores.ValorCofins);
                destValores.ValorCofinsSpecified = origValores.ValorCofinsSpecified;
                destValores.ValorInss = FormataDecimal(origValores.ValorInss);
                destValores.ValorInssSpecified = origValores.ValorInssSpecified;
                destValores.ValorIr = FormataDecimal(origValores.ValorIr);
                destValores.ValorIrSpecified = origValores.ValorIrSpecified;
                destValores.ValorCsll = FormataDecimal(origValores.ValorCsll);
                destValores.ValorCsllSpecified = origValores.ValorCsllSpecified;
                destRps.Servico.Valores.IssRetido = origServico.IssRetido;
                destValores.ValorIss = FormataDecimal(origValores.ValorIss);
                destValores.ValorIssSpecified = origValores.ValorIssSpecified;
                destValores.OutrasRetencoes = FormataDecimal(origValores.OutrasRetencoes);
                destValores.OutrasRetencoesSpecified = origValores.OutrasRetencoesSpecified;
                // The base always starts from the services value. Unless BaseCalculoBruta is sim,
                // the specified deductions and both specified discounts are subtracted. Services
                // of 1000 with deductions of 100 and an unconditional discount of 50 give a base
                // of 850; with the option on, the base stays 1000.
                destValores.BaseCalculoSpecified = true;
                destValores.BaseCalculo = FormataDecimal(origValores.ValorServicos);

                if (Funcoes.FunGenericas.BuscaComplementosConfigurador(envioOrig.LoteRps.CpfCnpj.Item, "BaseCalculoBruta").ToLower() != "sim")
                {
                    if (origValores.ValorDeducoesSpecified) destValores.BaseCalculo -= FormataDecimal(origValores.ValorDeducoes);
                    if (origValores.DescontoIncondicionadoSpecified) destValores.BaseCalculo -= FormataDecimal(origValores.DescontoIncondicionado);
                    if (origValores.DescontoCondicionadoSpecified) destValores.BaseCalculo -= FormataDecimal(origValores.DescontoCondicionado);
                }


                // The source rate is divided by 100 and written as text with at most four
                // decimals, any comma replaced by a dot. So 5 becomes 0.05 and 2.5 becomes 0.025,
                // whatever the current culture's decimal separator.
                destValores.Aliquota = (origValores.Aliquota / 100).ToString("#0.####").Replace(",", ".");
                destValores.AliquotaSpecified = origValores.AliquotaSpecified;

                // For a Simples Nacional provider with no ISS amount, a SimplesNacAliqISS option
                // replaces the rate text exactly as configured, with no division or reformatting.
                if (destRps.OptanteSimplesNacional == 1 && destValores.ValorIss == 0)
                {
                    string simplesAliqISS = Funcoes.FunGenericas.BuscaComplementosConfigurador(envioOrig.LoteRps.CpfCnpj.Item, "SimplesNacAliqISS");
                    if (!string.IsNullOrEmpty(simplesAliqISS))
                    {
                        destValores.Aliquota = simplesAliqISS;
                        destValores.AliquotaSpecified = true;
                    }
                }

                // Retained ISS equals the rounded ISS amount when IssRetido is 1. Any other value
                // sends 0 and leaves the element out.
                if (origServico.IssRetido == 1)
                {
                    destValores.ValorIssRetidoSpecified = true;
                    destValores.ValorIssRetido = FormataDecimal(destValores.ValorIss);
                }
                else
                {
                    destValores.ValorIssRetidoSpecified = false;
                    destValores.ValorIssRetido = 0;
                }
                destValores.ValorLiquidoNfseSpecified = true;
                // The net value is the source services value minus retained ISS, every specified
                // federal retention, other retentions and both specified discounts, then rounded.
                // Services of 1000 with 50 of ISS retained and PIS of 6.50 specified give 943.50.
                // It is computed before the NaoEnviaDesconto adjustment below.
                destValores.ValorLiquidoNfse = origValores.ValorServicos - destValores.ValorIssRetido;
                if (origValores.ValorPisSpecified)
                {
                    destValores.ValorLiquidoNfse = destValores.ValorLiquidoNfse - origValores.ValorPis;
                }
                if (origValores.ValorCofinsSpecified)
                {
                    destValores.ValorLiquidoNfse = destValores.ValorLiquidoNfse - origValores.ValorCofins;
                }
                if (origValores.ValorInssSpecified)
                {
                    destValores.ValorLiquidoNfse = destValores.ValorLiquidoNfse - origValores.ValorInss;
                }
                if (origValores.ValorIrSpecified)
                {
                    destValores.ValorLiquidoNfse = destValores.ValorLiquidoNfse - origValores.ValorIr;
                }
                if (origValores.ValorCsllSpecified)
                {
                    destValores.ValorLiquidoNfse = destValores.ValorLiquidoNfse - origValores.ValorCsll;
                }
                if (origValores.OutrasRetencoesSpecified)
                {
                    destValores.ValorLiquidoNfse = destValores.ValorLiquidoNfse - origValores.OutrasRetencoes;
                }
                if (origValores.DescontoIncondicionadoSpecified)
                {
                    destValores.ValorLiquidoNfse = destValores.ValorLiquidoNfse - origValores.DescontoIncondicionado;
                }
                if (origValores.DescontoCondicionadoSpecified)
                {
                    destValores.ValorLiquidoNfse = destValores.ValorLiquidoNfse - origValores.DescontoCondicionado;
                }
                destValores.ValorLiquidoNfse = FormataDecimal(destValores.ValorLiquidoNfse);

                // With NaoEnviaDesconto set to sim, the discounts are taken off the services value
                // instead of being sent: services of 1000 with an unconditional discount of 50 go
                // out as 950, with both discounts 0. The base and net value above were already
                // computed from the source amounts.
                if (Funcoes.FunGenericas.BuscaComplementosConfigurador(envioOrig.LoteRps.CpfCnpj.Item, "NaoEnviaDesconto").ToLower() == "sim")
                {
                    destValores.ValorServicos = destValores.ValorServicos - FormataDecimal((origValores.DescontoCondicionado + origValores.DescontoIncondicionado));
                    destValores.DescontoCondicionado = 0;
                    destValores.DescontoIncondicionado = 0;
                }
                else {
                    destValores.DescontoCondicionado = FormataDecimal(origValores.DescontoCondicionado);
                    destValores.DescontoCondicionadoSpecified = origValores.DescontoCondicionadoSpecified;
                    destValores.DescontoIncondicionado = FormataDecimal(origValores.DescontoIncondicionado);
                    destValores.DescontoIncondicionadoSpecified = origValores.DescontoIncondicionadoSpecified;
                }
                // A zero or negative source amount always drops the matching element, even when
                // the else branch above copied its Specified flag as true.
                if (origValores.DescontoCondicionado <= 0) destValores.DescontoCondicionadoSpecified = false;
                if (origValores.DescontoIncondicionado <= 0) destValores.DescontoIncondicionadoSpecified = false;
                if (origValores.ValorIss <= 0) destValores.ValorIssSpecified = false;
                if (origValores.OutrasRetencoes <= 0) destValores.OutrasRetencoesSpecified = false;

                destServico.ItemListaServico = origServico.ItemListaServico;
                string sEnviaCnae = FunGenericas.BuscaComplementosConfigurador(envioOrig.LoteRps.CpfCnpj.Item, "EnviaCnae");
                // The comparison is exact, so only lowercase nao without spaces suppresses the
                // CNAE. Any other text copies the source code and its flag.
                if (sEnviaCnae.Equals("nao"))
                {
                    Log.WriteLine("NÃO CRIA TAG CNAE");
                    destServico.CodigoCnaeSpecified = false;
                }
                else
                {
                    destServico.CodigoCnaeSpecified = origServico.CodigoCnaeSpecified;
                    destServico.CodigoCnae = origServico.CodigoCnae;
                }

                destServico.CodigoTributacaoMunicipio = origServico.CodigoTributacaoMunicipio;
                // The configured code is used only when the RPS has no code of its own; a code on
                // the RPS always wins.
                if (string.IsNullOrEmpty(destServico.CodigoTributacaoMunicipio) && !string.IsNullOrEmpty(codTributacao))
                {
                    destServico.CodigoTributacaoMunicipio = codTributacao;
                }

                destServico.Discriminacao = origServico.Discriminacao;
                destServico.CodigoMunicipio = origServico.CodigoMunicipio;
                destRps.Prestador = new enviar_lote_rps_envio_v03.tcIdentificacaoPrestador();
                destRps.Prestador.Cnpj = infDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item;
                destRps.Prestador.InscricaoMunicipal = infDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal;
                // A Tomador object is always created, so an RPS without a taker still gets an
                // empty Tomador element.
                destRps.Tomador = new enviar_lote_rps_envio_v03.tcDadosTomador();
                if (infDeclaracaoPrestacaoServico.Tomador != null)
                {
                    enviar_lote_rps_envio_v03.tcDadosTomador destTomador = destRps.Tomador;
                    tcDadosTomador origTomador = infDeclaracaoPrestacaoServico.Tomador;
                    if (origTomador.IdentificacaoTomador != null)
                    {
                        destTomador.IdentificacaoTomador = new enviar_lote_rps_envio_v03.tcIdentificacaoTomador();
                        if (origTomador.IdentificacaoTomador.CpfCnpj != null)
                        {
                            destTomador.IdentificacaoTomador.CpfCnpj = new enviar_lote_rps_envio_v03.tcCpfCnpj();
                            // Any element choice other than Cnpj maps to Cpf.
                            destTomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (origTomador.IdentificacaoTomador.CpfCnpj.ItemElementName == ItemChoiceType.Cnpj ? enviar_lote_rps_envio_v03.ItemChoiceType.Cnpj : enviar_lote_rps_envio_v03.ItemChoiceType.Cpf);
                            destTomador.IdentificacaoTomador.CpfCnpj.Item = origTomador.IdentificacaoTomador.CpfCnpj.Item;
                        }
                        if (origTomador.IdentificacaoTomador.InscricaoMunicipal != null)
                            destTomador.IdentificacaoTomador.InscricaoMunicipal = origTomador.IdentificacaoTomador.InscricaoMunicipal;
                    }
                    // Each taker field is copied only when present, so missing source fields stay
                    // unset in the v03 object.
                    if (origTomador.RazaoSocial != null) destTomador.RazaoSocial = origTomador.RazaoSocial;
                    if (origTomador.Endereco != null)
                    {
                        destTomador.Endereco = new enviar_lote_rps_envio_v03.tcEndereco();
                        if (origTomador.Endereco.Endereco != null) destTomador.Endereco.Endereco = origTomador.Endereco.Endereco;
                        if (origTomador.Endereco.Numero != null) destTomador.Endereco.Numero = origTomador.Endereco.Numero;
                        if (origTomador.Endereco.Complemento != null) destTomador.Endereco.Complemento = origTomador.Endereco.Complemento;
                        if (origTomador.Endereco.Bairro != null) destTomador.Endereco.Bairro = origTomador.Endereco.Bairro;
                        // The city code is copied only when positive. A zero leaves the
                        // destination code and its Specified flag unset.
                        if (origTomador.Endereco.CodigoMunicipio > 0)
                        {
                            destTomador.Endereco.CodigoMunicipioSpecified = origTomador.Endereco.CodigoMunicipioSpecified;
                            destTomador.Endereco.CodigoMunicipio = origTomador.Endereco.CodigoMunicipio;
                        }
                        if (origTomador.Endereco.Uf != null) destTomador.Endereco.Uf = origTomador.Endereco.Uf;
                        // The CEP goes through int.Parse, so it must contain digits only. A
                        // formatted value with a hyphen or a dot throws, and the conversion, and
                        // with it the send, ends with an exception.
                        if (origTomador.Endereco.Cep != null)
                        {
                            destTomador.Endereco.CepSpecified = true;
                            destTomador.Endereco.Cep = int.Parse(origTomador.Endereco.Cep);
                        }
                    }
                    if (origTomador.Contato != null)
                    {
                        destTomador.Contato = new enviar_lote_rps_envio_v03.tcContato();
                        if (origTomador.Contato.Telefone != null) destTomador.Contato.Telefone = origTomador.Contato.Telefone;
                        if (origTomador.Contato.Email != null) destTomador.Contato.Email = origTomador.Contato.Email;
                    }
                }
                // Intermediary data from the source is never sent.
                destRps.IntermediarioServico = null;

            }

            return dest;
        }

        /// <summary>
        /// Converts only the message-list case. Items gets one slot, and when the source holds
        /// ListaMensagemRetorno that slot gets a converted list. For any other source choice the
        /// slot stays null and its element name keeps the enum default.
        /// </summary>
        private nfsetipos.EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(enviar_lote_rps_resposta_v03.EnviarLoteRpsResposta orig)
        {
            nfsetipos.EnviarLoteRpsResposta dest = new nfsetipos.EnviarLoteRpsResposta();
            dest.Items = new object[1];
            dest.ItemsElementName = new ItemsChoiceType3[1];
            if (orig.ItemElementName == enviar_lote_rps_resposta_v03.ItemChoiceType.ListaMensagemRetorno)
            {
                dest.ItemsElementName[0] = ItemsChoiceType3.ListaMensagemRetorno;
                dest.Items[0] = new ListaMensagemRetorno();
                ConverteListaMensagemRetorno((enviar_lote_rps_resposta_v03.ListaMensagemRetorno)orig.Item, (ListaMensagemRetorno)dest.Items[0]);
            }
            return dest;
        }
        /// <summary>
        /// Maps the provider identity and the protocol. The CNPJ text is copied into Cnpj even when
        /// the source choice was Cpf.
        /// </summary>
        public consultar_lote_rps_envio_v03.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(ConsultarLoteRpsEnvio orig)
        {
            consultar_lote_rps_envio_v03.ConsultarLoteRpsEnvio dest = new consultar_lote_rps_envio_v03.ConsultarLoteRpsEnvio();
            dest.Prestador = new consultar_lote_rps_envio_v03.tcIdentificacaoPrestador();
            dest.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.Protocolo = orig.Protocolo;
            return dest;
        }
        /// <summary>
        /// Returns a new empty response object; orig is not read.
        /// </summary>
        public ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(consultar_lote_rps_resposta_v03.ConsultarLoteRpsResposta orig)
        {
            nfsetipos.ConsultarLoteRpsResposta dest = new nfsetipos.ConsultarLoteRpsResposta();
            return dest;
        }
        /// <summary>
        /// Copies the provider identity and the RPS number, series and type, the fields that
        /// identify the RPS being queried.
        /// </summary>
        public consultar_nfse_rps_envio_v03.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(ConsultarNfseRpsEnvio orig)
        {
            consultar_nfse_rps_envio_v03.ConsultarNfseRpsEnvio dest = new consultar_nfse_rps_envio_v03.ConsultarNfseRpsEnvio();
            dest.Prestador = new consultar_nfse_rps_envio_v03.tcIdentificacaoPrestador();
            dest.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.IdentificacaoRps = new consultar_nfse_rps_envio_v03.tcIdentificacaoRps();
            dest.IdentificacaoRps.Numero = orig.IdentificacaoRps.Numero;
            dest.IdentificacaoRps.Serie = orig.IdentificacaoRps.Serie;
            dest.IdentificacaoRps.Tipo = orig.IdentificacaoRps.Tipo;
            return dest;
        }
        /// <summary>
        /// Returns a new empty response object; orig is not read.
        /// </summary>
        public ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(consultar_nfse_rps_resposta_v03.ConsultarNfseRpsResposta orig)
        {
            ConsultarNfseRpsResposta dest = new ConsultarNfseRpsResposta();
            return dest;

        }
        /// <summary>
        /// Sends a single number: the start of the range, shortened by retornaNumeroNfse.
        /// </summary>
        public consultar_nfse_envio_v03.ConsultarNfseEnvio ConverteConsultarNfseEnvio(ConsultarNfseFaixaEnvio orig)
        {
            consultar_nfse_envio_v03.ConsultarNfseEnvio dest = new consultar_nfse_envio_v03.ConsultarNfseEnvio();
            dest.Prestador = new consultar_nfse_envio_v03.tcIdentificacaoPrestador();
            dest.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
            dest.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            dest.NumeroNfse = retornaNumeroNfse(orig.Faixa.NumeroNfseInicial);
            return dest;
        }
        /// <summary>
        /// Returns a new empty response object; orig is not read.
        /// </summary>
        public ConsultarNfseFaixaResposta ConverteConsultarNfseResposta(consultar_nfse_resposta_v03.ConsultarNfseResposta orig)
        {
            ConsultarNfseFaixaResposta dest = new ConsultarNfseFaixaResposta();
            return dest;
        }
        /// <summary>
        /// Maps the cancel request with the shortened invoice number. CodigoCancelamento is turned
        /// into text with ToString.
        /// </summary>
        public cancelar_nfse_envio_v03.CancelarNfseEnvio ConverteCancelarNfseEnviov03(CancelarNfseEnvio orig)
        {
            cancelar_nfse_envio_v03.CancelarNfseEnvio dest = new cancelar_nfse_envio_v03.CancelarNfseEnvio();
            dest.Pedido = new cancelar_nfse_envio_v03.tcPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento = new cancelar_nfse_envio_v03.tcInfPedidoCancelamento();
            dest.Pedido.InfPedidoCancelamento.Id = orig.Pedido.InfPedidoCancelamento.Id;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new cancelar_nfse_envio_v03.tcIdentificacaoNfse();
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = retornaNumeroNfse(orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero);
            dest.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            dest.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.Pedido.InfPedidoCancelamento.CodigoCancelamento.ToString();
            return dest;
        }
        /// <summary>
        /// Returns a new empty response object; orig is not read.
        /// </summary>
        public CancelarNfseResposta ConverteCancelarNfseResposta(cancelar_nfse_resposta_v03.CancelarNfseResposta orig)
        {
            CancelarNfseResposta dest = new CancelarNfseResposta();
            return dest;
        }

        /// <summary>
        /// Leaves dest unchanged when the source has no messages, so dest.MensagemRetorno keeps
        /// whatever it held. Otherwise it copies Codigo, Mensagem and Correcao one to one, in
        /// order.
        /// </summary>
        private void ConverteListaMensagemRetorno(enviar_lote_rps_resposta_v03.ListaMensagemRetorno orig, ListaMensagemRetorno dest)
        {
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0) return;

            dest.MensagemRetorno = new tcMensagemRetorno[orig.MensagemRetorno.Length];
            for (int nMensagem = 0; nMensagem < orig.MensagemRetorno.Length; nMensagem++)
            {
                dest.MensagemRetorno[nMensagem] = new tcMensagemRetorno();
                dest.MensagemRetorno[nMensagem].Codigo = orig.MensagemRetorno[nMensagem].Codigo;
                dest.MensagemRetorno[nMensagem].Mensagem = orig.MensagemRetorno[nMensagem].Mensagem;
                dest.MensagemRetorno[nMensagem].Correcao = orig.MensagemRetorno[nMensagem].Correcao;
            }
        }
        /// <summary>
        /// Maps one invoice from the v03 lot-query reply into the generic invoice type. Most amount
        /// Specified flags are set to false, the RPS status is always 1, CodigoPais is a constant,
        /// and NaturezaOperacao is mapped back to ExigibilidadeISS.
        /// </summary>
        private void ConverteNfse(consultar_lote_rps_resposta_v03.tcInfNfse nfseOrig, tcInfNfse nfseDest)
        {
            nfseDest.Id = nfseOrig.Id;
            nfseDest.Numero = nfseOrig.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;

            nfseDest.NfseSubstituida = null;
            nfseDest.OutrasInformacoes = null;

            if (nfseOrig.Servico != null && nfseOrig.Servico.Valores != null)
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculoSpecified = false;
                nfseDest.ValoresNfse.AliquotaSpecified = false;
                nfseDest.ValoresNfse.ValorIssSpecified = false;
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.Servico.Valores.ValorServicos -
                                                        (nfseOrig.Servico.Valores.ValorPisSpecified ? 0 : nfseOrig.Servico.Valores.ValorPis) -
                                                        (nfseOrig.Servico.Valores.ValorCofinsSpecified ? 0 : nfseOrig.Servico.Valores.ValorCofins) -
                                                        (nfseOrig.Servico.Valores.ValorInssSpecified ? 0 : nfseOrig.Servico.Valores.ValorInss) -
                                                        (nfseOrig.Servico.Valores.ValorIrSpecified ? 0 : nfseOrig.Servico.Valores.ValorIr) -
                                                        (nfseOrig.Servico.Valores.ValorCsllSpecified ? 0 : nfseOrig.Servico.Valores.ValorCsll);
            }
            nfseDest.ValorCreditoSpecified = false;
            // The provider address is copied only when both the provider and its address are
            // present. The numeric CEP is turned into text.
            if (nfseOrig.PrestadorServico != null && nfseOrig.PrestadorServico.Endereco != null)
            {
                nfseDest.EnderecoPrestadorServico = new tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf;
                nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = false;
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep.ToString();
            }
            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            }
            nfseDest.DeclaracaoPrestacaoServico = new tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new tcInfDeclaracaoPrestacaoServico();
            tcInfDeclaracaoPrestacaoServico declaracao = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;
            declaracao.Rps = new tcInfRps();

            // The RPS identification is copied only when present. The emission date is taken from
            // DataEmissaoRps either way.
            if (nfseOrig.IdentificacaoRps != null)
            {
                declaracao.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                declaracao.Rps.IdentificacaoRps.Numero = nfseOrig.IdentificacaoRps.Numero;
                declaracao.Rps.IdentificacaoRps.Serie = nfseOrig.IdentificacaoRps.Serie;
                declaracao.Rps.IdentificacaoRps.Tipo = nfseOrig.IdentificacaoRps.Tipo;
            }

            declaracao.Rps.DataEmissao = nfseOrig.DataEmissaoRps;
            declaracao.Rps.Status = 1;
            declaracao.Rps.RpsSubstituido = null;

            declaracao.Competencia = nfseOrig.Competencia;

            declaracao.Servico = new nfsetipos.tcDadosServico();
            consultar_lote_rps_resposta_v03.tcDadosServico servicoOrig = nfseOrig.Servico;
            nfsetipos.tcDadosServico servicoDest = declaracao.Servico;

            // Only the services value and IssRetido are carried over. Every other amount is marked
            // as not specified, so the serializer leaves it out.
            if (servicoOrig.Valores != null)
            {
                servicoDest.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                consultar_lote_rps_resposta_v03.tcValores valoresOrig = servicoOrig.Valores;
                nfsetipos.tcValoresDeclaracaoServico valoresDest = servicoDest.Valores;

                valoresDest.ValorServicos = valoresOrig.ValorServicos;
                valoresDest.ValorDeducoesSpecified = false;
                valoresDest.ValorPisSpecified = false;
                valoresDest.ValorCofinsSpecified = false;
                valoresDest.ValorInssSpecified = false;
                valoresDest.ValorIrSpecified = false;
                valoresDest.ValorCsllSpecified = false;
                valoresDest.OutrasRetencoesSpecified = false;
                valoresDest.ValorIssSpecified = false;
                valoresDest.AliquotaSpecified = false;
                valoresDest.DescontoIncondicionadoSpecified = false;
                valoresDest.DescontoCondicionadoSpecified = false;
                servicoDest.IssRetido = servicoOrig.Valores.IssRetido;
            }
            servicoDest.ResponsavelRetencaoSpecified = false;
            servicoDest.ItemListaServico = servicoOrig.ItemListaServico;
            servicoDest.CodigoCnaeSpecified = servicoOrig.CodigoCnaeSpecified;
            servicoDest.CodigoCnae = servicoOrig.CodigoCnae;
            servicoDest.CodigoTributacaoMunicipio = servicoOrig.CodigoTributacaoMunicipio;
            servicoDest.Discriminacao = servicoOrig.Discriminacao;
            servicoDest.CodigoMunicipio = servicoOrig.CodigoMunicipio;
            servicoDest.CodigoPais = "1058";
            // Reverse of the send mapping: 1 and 2 become 1, 3 stays 3, 4 becomes 5, 5 becomes 6
            // and 6 becomes 7. Other values leave ExigibilidadeISS at its default. On sending,
            // ExigibilidadeISS 2 and 3 both go out as 3 and 4 goes out as 1, so this mapping
            // cannot always restore the source value.
            switch (nfseOrig.NaturezaOperacao)
            {
                case 1: // Exigível
                case 2:
                    servicoDest.ExigibilidadeISS = 1;
                    break;
                case 3: // Isenção
                    servicoDest.ExigibilidadeISS = 3;
                    break;
                case 4: // Imunidade
                    servicoDest.ExigibilidadeISS = 5;
                    break;
                case 5: // Exigibilidade Susp. Dec.J/P
                    servicoDest.ExigibilidadeISS = 6;
                    break;
                case 6: // Exigibilidade Susp. P.Judicial
                    servicoDest.ExigibilidadeISS = 7;
                    break;
            }
            servicoDest.MunicipioIncidenciaSpecified = false;
            servicoDest.NumeroProcesso = null;

            if (nfseOrig.PrestadorServico != null)
            {
                declaracao.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                declaracao.Prestador.CpfCnpj = new tcCpfCnpj();
                // The provider is always marked as Cnpj, because the v03 reply gives it only as
                // IdentificacaoPrestador.Cnpj.
                declaracao.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                declaracao.Prestador.CpfCnpj.Item = nfseOrig.PrestadorServico.IdentificacaoPrestador.Cnpj;
                declaracao.Prestador.InscricaoMunicipal = nfseOrig.PrestadorServico.IdentificacaoPrestador.InscricaoMunicipal;
            }
            if (nfseOrig.TomadorServico != null)
            {
                declaracao.Tomador = new nfsetipos.tcDadosTomador();
                declaracao.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                declaracao.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                // Any element choice other than Cnpj in the reply maps to Cpf.
                declaracao.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = (nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.ItemElementName == consultar_lote_rps_resposta_v03.ItemChoiceType.Cnpj ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
                declaracao.Tomador.IdentificacaoTomador.CpfCnpj.Item = nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.Item;
                declaracao.Tomador.IdentificacaoTomador.InscricaoMunicipal = nfseOrig.TomadorServico.IdentificacaoTomador.InscricaoMunicipal;
                declaracao.Tomador.RazaoSocial = nfseOrig.TomadorServico.RazaoSocial;
                if (nfseOrig.TomadorServico.Endereco != null)
                {
                    declaracao.Tomador.Endereco = new nfsetipos.tcEndereco();
                    declaracao.Tomador.Endereco.Endereco = nfseOrig.TomadorServico.Endereco.Endereco;
                    declaracao.Tomador.Endereco.Numero = nfseOrig.TomadorServico.Endereco.Numero;
                    declaracao.Tomador.Endereco.Complemento = nfseOrig.TomadorServico.Endereco.Complemento;
                    declaracao.Tomador.Endereco.Bairro = nfseOrig.TomadorServico.Endereco.Bairro;
                    declaracao.Tomador.Endereco.CodigoMunicipioSpecified = nfseOrig.TomadorServico.Endereco.CodigoMunicipioSpecified;
                    declaracao.Tomador.Endereco.CodigoMunicipio = nfseOrig.TomadorServico.Endereco.CodigoMunicipio;
                    declaracao.Tomador.Endereco.Uf = nfseOrig.TomadorServico.Endereco.Uf;
                    declaracao.Tomador.Endereco.CodigoPaisSpecified = false;
                    declaracao.Tomador.Endereco.Cep = nfseOrig.TomadorServico.Endereco.Cep.ToString();
                }
                if (nfseOrig.TomadorServico.Contato != null)
                {
                    declaracao.Tomador.Contato = new nfsetipos.tcContato();
                    declaracao.Tomador.Contato.Email = nfseOrig.TomadorServico.Contato.Email;
                    declaracao.Tomador.Contato.Telefone = nfseOrig.TomadorServico.Contato.Telefone;
                }
            }
            // An intermediary from the reply is kept here, although the send path never sends one.
            if (nfseOrig.IntermediarioServico != null)
            {
                declaracao.Intermediario = new nfsetipos.tcDadosIntermediario();
                declaracao.Intermediario.IdentificacaoIntermediario = new nfsetipos.tcIdentificacaoIntermediario();
                declaracao.Intermediario.IdentificacaoIntermediario.CpfCnpj = new tcCpfCnpj();
                declaracao.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName = (nfseOrig.IntermediarioServico.CpfCnpj.ItemElementName == consultar_lote_rps_resposta_v03.ItemChoiceType.Cnpj ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
                declaracao.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item = nfseOrig.IntermediarioServico.CpfCnpj.Item;
                declaracao.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = nfseOrig.IntermediarioServico.InscricaoMunicipal;
                declaracao.Intermediario.RazaoSocial = nfseOrig.IntermediarioServico.RazaoSocial;
            }
            declaracao.ConstrucaoCivil = null;

            declaracao.RegimeEspecialTributacaoSpecified = false;
            declaracao.OptanteSimplesNacional = nfseOrig.OptanteSimplesNacional;
            declaracao.IncentivoFiscal = nfseOrig.IncentivadorCultural;
        }

        /// <summary>
        /// When the prefeitura-number option is off, shortens the first Numero in the reply by text
        /// replacement. Every identical &lt;Numero&gt; element with the same raw text is replaced
        /// as well. This runs before parsing, inside the caller's try block, so a malformed reply
        /// becomes its E99 reply.
        /// </summary>
        public string verificaNumeroNfse(string resp, string cnpj) {
            if (CarregaParamNumeroNotaPrefeitura(cnpj) == false) {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.LoadXml(resp);
                XmlNodeList numeroNfse = xmlDoc.GetElementsByTagName("Numero", "*");
                if (numeroNfse != null && numeroNfse.Count > 0)
                {
                    // With the option off, a first Numero of 999900000000042 becomes 42, and every
                    // <Numero> element whose text is exactly 999900000000042 is replaced. Elements
                    // with other text are left alone.
                    string nrraw = numeroNfse[0].InnerText;
                    string nrRetorno = retornaNumeroNfse(nrraw);
                    resp = resp.Replace("<Numero>" + nrraw + "</Numero>", "<Numero>" + nrRetorno + "</Numero>");
                }
            }
            return resp;
        }

        /// <summary>
        /// Turns the cleaned cancel reply into the generic cancel response. Success requires a
        /// Sucesso element whose text is true in any letter case; the confirmation then comes from
        /// MontaRetCancelamento. Otherwise each message is copied, with an empty code or correction
        /// replaced by 0. Any exception gives a constant E99 reply that does not contain the
        /// exception text.
        /// </summary>
        public string ConverteCancelarNfseRespostaOrig(string respPref, BeltaroCancelarNfseEnvio envio)
        {
            string resp = "";
            try {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                XmlNodeList nodeCanc = null;

                xmlDoc.LoadXml(respPref);
                nodeCanc = xmlDoc.GetElementsByTagName("Sucesso", "*");
                // Only the first Sucesso element is checked. A reply without one, or with any
                // other text, goes to the message branch.
                if (nodeCanc != null && nodeCanc.Count > 0 && nodeCanc[0].InnerText.ToUpper().Equals("TRUE"))
                {
                    resp = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + MontaRetCancelamento(respPref, envio) + "</CancelarNfseResposta>";
                }
                else {
                    XmlNodeList nodeMens = xmlDoc.GetElementsByTagName("MensagemRetorno", "*");

                    string msgRetorno = "";
                    foreach (XmlNode node in nodeMens)
                    {
                        string cod = (node.ChildNodes.Item(0) != null) ? node.ChildNodes.Item(0).InnerText : "";
                        string msg = (node.ChildNodes.Item(1) != null) ? node.ChildNodes.Item(1).InnerText : "";
                        string correcao = (node.ChildNodes.Item(2) != null) ? node.ChildNodes.Item(2).InnerText : "";
                        // A message that has only Mensagem filled becomes Codigo 0, that Mensagem
                        // and Correcao 0.
                        if (string.IsNullOrEmpty(cod)) { cod = "0"; }
                        if (string.IsNullOrEmpty(correcao)) { correcao = "0"; }

                        msgRetorno += "<MensagemRetorno><Codigo>" + cod + "</Codigo><Mensagem>" + msg + "</Mensagem><Correcao>" + correcao + "</Correcao></MensagemRetorno>";
                    }

                    resp = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + msgRetorno + "</ListaMensagemRetorno></CancelarNfseResposta>";

                }
            }
            catch {
                Log.WriteLine("Nota com erro 2: catch");
                resp = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_rpptecnologiaws</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></CancelarNfseResposta>";
            
            }
            return resp;
        }

        /// <summary>
        /// Builds a cancel confirmation from the reply itself, taking the first Cnpj, DataHora,
        /// Numero, InscricaoMunicipal and CodigoCancelamento found. If any of them is missing, the
        /// indexer returns null and InnerText throws. CodigoMunicipio comes from the request, and
        /// the number is used exactly as the service wrote it.
        /// </summary>
        public static string MontaRetCancelamentoV3(string respPrefeitura, BeltaroCancelarNfseEnvio envio)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(respPrefeitura);

            XmlNodeList cnpj = xmlDoc.GetElementsByTagName("Cnpj", "*");
            XmlNodeList dataHora = xmlDoc.GetElementsByTagName("DataHora", "*");
            XmlNodeList numero = xmlDoc.GetElementsByTagName("Numero", "*");
            XmlNodeList inscrMun = xmlDoc.GetElementsByTagName("InscricaoMunicipal", "*");
            XmlNodeList codCanc = xmlDoc.GetElementsByTagName("CodigoCancelamento", "*");

            string resp = "<RetCancelamento xmlns=\"\"><NfseCancelamento versao=\"2.01\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>" + numero[0].InnerText + "</Numero><CpfCnpj><Cnpj>" + cnpj[0].InnerText + "</Cnpj></CpfCnpj><InscricaoMunicipal>" + inscrMun[0].InnerText + "</InscricaoMunicipal><CodigoMunicipio>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + "</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>" + codCanc[0].InnerText + "</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>" + dataHora[0].InnerText + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento>";
            return resp;
        }

        /// <summary>
        /// Builds the cancel confirmation entirely from the request and the local clock;
        /// respPrefeitura is not read. The confirmation always carries CodigoCancelamento 2.
        /// gsNumeroNota gets the request's number unchanged in both branches; only the Numero
        /// written into the confirmation is shortened when the option is off.
        /// </summary>
        public string MontaRetCancelamento(string respPrefeitura, BeltaroCancelarNfseEnvio envio)
        {
            string numero = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            string cnpj = envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;

            // Local time without an offset, in the form yyyy-MM-ddTHH:mm:ss. The T is taken
            // literally by the format string.
            string dataHora = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");

            string resp = "";
            if (CarregaParamNumeroNotaPrefeitura(cnpj) == false)
            {
                gsNumeroNota = numero;
                resp = "<RetCancelamento><NfseCancelamento versao=\"2.01\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>" + retornaNumeroNfse(numero) + "</Numero><CpfCnpj><Cnpj>" + cnpj + "</Cnpj></CpfCnpj><InscricaoMunicipal>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + "</InscricaoMunicipal><CodigoMunicipio>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + "</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>" + dataHora + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento>";
            }
            else {
                gsNumeroNota = numero;
                resp = "<RetCancelamento><NfseCancelamento versao=\"2.01\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>" + numero + "</Numero><CpfCnpj><Cnpj>" + cnpj + "</Cnpj></CpfCnpj><InscricaoMunicipal>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal + "</InscricaoMunicipal><CodigoMunicipio>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio + "</CodigoMunicipio></IdentificacaoNfse><CodigoCancelamento>2</CodigoCancelamento></InfPedidoCancelamento></Pedido><DataHora>" + dataHora + "</DataHora></Confirmacao></NfseCancelamento></RetCancelamento>";
            }
            return resp;
        }

        /// <summary>
        /// Builds one generic CompNfse from a service reply by tag name, without schema mapping.
        /// The first Numero and CodigoVerificacao are required; IdentificacaoRps, the declaration
        /// date, OptanteSimplesNacional and NfseSubstituidora are optional. gsNumeroNota is set
        /// before the string is built, so an exception after that point still leaves the number set
        /// for the caller's save.
        /// </summary>
        public string MontaCompNfse(string respPrefeitura, string cnpj)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            xmlDoc.LoadXml(respPrefeitura);
            // Whichever Numero element comes first in document order is taken as the invoice
            // number, whatever its parent element is.
            XmlNodeList numeroNfse = xmlDoc.GetElementsByTagName("Numero", "*");
            XmlNodeList identificacaoRps = xmlDoc.GetElementsByTagName("IdentificacaoRps", "*");
            XmlNodeList infDec = xmlDoc.GetElementsByTagName("InfDeclaracaoPrestacaoServico", "*");
            XmlNodeList dataEmisRps = xmlDoc.GetElementsByTagName("DataEmissaoRps", "*");
            XmlNodeList optanteSimples = xmlDoc.GetElementsByTagName("OptanteSimplesNacional", "*");
            XmlNodeList nfseSubst = xmlDoc.GetElementsByTagName("NfseSubstituidora", "*");
            // IdentificacaoRps children are read by position as number, series and type. Blank
            // values are replaced further down by 0, 0 and 1.
            string numRps = (identificacaoRps != null && identificacaoRps.Count > 0) ? identificacaoRps[0].ChildNodes[0].InnerText : "";
            string numSerie = (identificacaoRps != null && identificacaoRps.Count > 0) ? identificacaoRps[0].ChildNodes[1].InnerText : "";
            string tipo = (identificacaoRps != null && identificacaoRps.Count > 0) ? identificacaoRps[0].ChildNodes[2].InnerText : "";

            string resp = "";
            string numeroNotaPref = "";

            // With the option off, the number is shortened by retornaNumeroNfse, so
            // 999900000000042 becomes 42; with it on, the full text is used. The save key in
            // gsNumeroNota is always the unshortened text.
            if (CarregaParamNumeroNotaPrefeitura(cnpj) == false)
            {
                numeroNotaPref = retornaNumeroNfse(numeroNfse[0].InnerText);
            }
            else {
                numeroNotaPref = numeroNfse[0].InnerText;
            }
            gsNumeroNota = numeroNfse[0].InnerText;
            string data = "";
            if (infDec != null && infDec.Count > 0)
            {
                // The second child of the declaration element is taken as its date. Without that
                // element DataEmissaoRps is used, and if that is missing too, the invoice emission
                // date is used.
                data = infDec[0].ChildNodes[1].InnerText;
            }
            else
            {
                if (dataEmisRps != null && dataEmisRps.Count > 0)
                {
                    data = dataEmisRps[0].InnerText;

                }
            }
            // IncentivoFiscal is always sent as 2, whatever the reply says.
            string inc = "2";
            XmlNodeList dataEmissao = xmlDoc.GetElementsByTagName("DataEmissao", "*");
            XmlNodeList codVerifNfse = xmlDoc.GetElementsByTagName("CodigoVerificacao", "*");
            string dtEmis = "";
            if (dataEmissao != null && dataEmissao.Count > 0) dtEmis = dataEmissao[0].InnerText;
            // Lengths 16 to 18 get seconds appended, so a yyyy-MM-ddTHH:mm value becomes
            // yyyy-MM-ddTHH:mm:00. Longer or shorter values pass unchanged.
            if (dtEmis.Length > 15 && dtEmis.Length < 19) dtEmis += ":00";

            if (data.Equals("")) data = dtEmis;
            // A date shorter than 12 characters, such as yyyy-MM-dd, gets T00:00:00 appended. The
            // same value fills both the RPS DataEmissao and Competencia.
            if (data.Length < 12) data += "T00:00:00";

            // A reply without CodigoVerificacao makes the indexer return null and this line throw,
            // after gsNumeroNota has already been set.
            resp = "<CompNfse><Nfse versao=\"2.00\"><InfNfse><Numero>" + numeroNotaPref + "</Numero><CodigoVerificacao>" + codVerifNfse[0].InnerText + "</CodigoVerificacao><DataEmissao>" + dtEmis + "</DataEmissao>";
            if (nfseSubst != null && nfseSubst.Count > 0)
            {
                resp = resp + "<NfseSubstituida>" + nfseSubst[0].InnerText + "</NfseSubstituida>";
            }
            // The RPS status is always 1 in the built invoice, and blank identification parts fall
            // back to 0, 0 and 1.
            resp = resp + "<DeclaracaoPrestacaoServico>" +
                "<InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + (numRps.Trim() != "" ? numRps : "0") + "</Numero><Serie>" + (numSerie.Trim() != "" ? numSerie : "0") + "</Serie><Tipo>" + (tipo.Trim() != "" ? tipo : "1") + "</Tipo></IdentificacaoRps><DataEmissao>" + data + "</DataEmissao><Status>1</Status></Rps><Competencia>"+data+"</Competencia>";
            if (optanteSimples != null && optanteSimples.Count > 0) resp = resp + "<OptanteSimplesNacional>" + optanteSimples[0].InnerText + "</OptanteSimplesNacional>";
            resp = resp + "<IncentivoFiscal>" + inc + "</IncentivoFiscal>";
            resp = resp + "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";
            return resp;
        }

        /// <summary>
        /// Reads integrador_nfse.xml from the current working directory on every call. It returns
        /// true only when the entry whose first child text equals the given CNPJ has a
        /// numeroNotaPrefeitura sibling with the exact text "s". A missing file throws; a missing
        /// entry or any other value returns false.
        /// </summary>
        public static bool CarregaParamNumeroNotaPrefeitura(string cnpj)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load("integrador_nfse.xml");
            // The first node of the document, such as the XML declaration, is skipped and the next
            // one is taken as the root. The file must therefore start with one node before its
            // root element.
            XmlNode root = xmlDoc.FirstChild.NextSibling;
            string numNotaPref = "";
            foreach (XmlNode node in root)
            {

                // Each entry's first child holds the CNPJ and is compared exactly, with no
                // trimming. An entry with no children throws here.
                XmlNode child = node.FirstChild;
                if ((child.InnerText.Equals(cnpj)))
                {
                    child = child.NextSibling;
                    while (child != null)
                    {
                        // If several entries match, the last numeroNotaPrefeitura read wins.
                        if (child.LocalName.Equals("numeroNotaPrefeitura")) numNotaPref = child.InnerText;
                        child = child.NextSibling;
                    }
                }
            }

            return numNotaPref.Equals("s");
        }
        /// <summary>
        /// Shortens an invoice number to an int. Text longer than 11 characters after trimming
        /// loses its first four characters and its leading zeros, so 999900000000042 becomes 42. If
        /// int.Parse then fails, the first character is dropped and parsing is tried again, so A123
        /// becomes 123. Empty text gives 0, and a retry that also fails throws.
        /// </summary>
        public static string retornaNumeroNfse(string numeroNfse)
        {
            int numero = 0;
            if (numeroNfse.Trim().Length > 11)
            {
                numeroNfse = long.Parse(numeroNfse.Substring(4)).ToString();
            }

            if (numeroNfse != null && numeroNfse != "")
            {
                try
                {
                    numero = int.Parse(numeroNfse);
                }
                catch
                {
                    numero = int.Parse(numeroNfse.Substring(1));
                }

            }
            return numero.ToString();
        }
        /// <summary>
        /// Rounds to two decimals by formatting with N2 and parsing the text back under the current
        /// culture. The group separators that N2 adds are accepted on the way back, so 1234.567
        /// becomes 1234.57. Zero is returned at once.
        /// </summary>
        public decimal FormataDecimal(decimal pdValor)
        {
            if (pdValor == 0) return 0;
            string sValor = pdValor.ToString("N2");
            return Convert.ToDecimal(sValor);
        }
    }
    
}
