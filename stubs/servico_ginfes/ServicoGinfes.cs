// Stand-in for the city's NFS-e SOAP web service, which can't be had here: a small HttpListener
// server on 127.0.0.1 that answers the six v03 operations the plug-in's proxies call, for both
// proxies' namespaces at the same URL. Lots, invoices and cancellations live in memory while it
// runs; each reply is computed from the request and from what came before.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;

namespace servico_ginfes
{
    public class ServicoGinfes
    {
        private const string TIPOS = "http://www.ginfes.com.br/tipos_v03.xsd";
        private const string NS_CANCELAMENTO = " xmlns:ns2=\"http://www.w3.org/2000/09/xmldsig#\" xmlns:ns4=\"http://www.ginfes.com.br/tipos_v03.xsd\" xmlns:ns3=\"http://www.ginfes.com.br/servico_cancelar_nfse_resposta_v03.xsd\"";

        private class Lote
        {
            public string Protocolo, Cnpj, NumeroLote;
            public DateTime Recebido;
            public int Situacao = 2;
            public List<XmlElement> ListaRps = new List<XmlElement>();
            public string Mensagens = "";
            public List<Nota> Notas = new List<Nota>();
        }

        private class Nota
        {
            public string Numero, CodigoVerificacao, DataEmissao, Cnpj, RpsNumero, RpsSerie, RpsTipo;
            public XmlElement InfRps;
            public bool Cancelada;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly int segundosProcessamento;
        private readonly object trava = new object();
        private readonly List<Lote> lotes = new List<Lote>();
        private readonly List<Nota> notas = new List<Nota>();
        private long sequenciaNota = 0;

        public ServicoGinfes(int porta, int segundosProcessamento)
        {
            this.segundosProcessamento = segundosProcessamento;
            listener.Prefixes.Add("http://127.0.0.1:" + porta + "/");
        }

        public void Inicia()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    try
                    {
                        HttpListenerContext ctx = listener.GetContext();
                        ThreadPool.QueueUserWorkItem(_ => Atende(ctx));
                    }
                    catch (Exception) { }
                }
            }) { IsBackground = true }.Start();
        }

        public void Para()
        {
            listener.Stop();
        }

        private void Atende(HttpListenerContext ctx)
        {
            string envelope;
            using (StreamReader leitor = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) envelope = leitor.ReadToEnd();
            string corpo;
            try
            {
                XmlDocument soap = new XmlDocument();
                soap.LoadXml(envelope);
                XmlElement operacao = null;
                foreach (XmlNode no in Elemento(soap, "Body").ChildNodes) if (no is XmlElement e) { operacao = e; break; }
                string resposta = Responde(operacao.LocalName, Texto(operacao, "arg1"));
                corpo = "<ns1:" + operacao.LocalName + "Response xmlns:ns1=\"" + operacao.NamespaceURI + "\"><return>" + SecurityElement.Escape(resposta) + "</return></ns1:" + operacao.LocalName + "Response>";
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 500;
                corpo = "<soap:Fault><faultcode>soap:Client</faultcode><faultstring>" + SecurityElement.Escape(ex.Message) + "</faultstring></soap:Fault>";
            }
            byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"UTF-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>" + corpo + "</soap:Body></soap:Envelope>");
            ctx.Response.ContentType = "text/xml; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        /// <summary>The reply of one operation to its data XML (arg1).</summary>
        public string Responde(string operacao, string dados)
        {
            lock (trava)
            {
                Processa();
                switch (operacao)
                {
                    case "RecepcionarLoteRpsV3": return RecepcionaLote(dados);
                    case "ConsultarSituacaoLoteRpsV3": return ConsultaSituacao(Carrega(dados));
                    case "ConsultarLoteRpsV3": return ConsultaLote(Carrega(dados));
                    case "ConsultarNfsePorRpsV3": return ConsultaNfseRps(Carrega(dados));
                    case "ConsultarNfseV3": return ConsultaNfse(Carrega(dados));
                    case "CancelarNfseV3": return Cancela(Carrega(dados));
                }
                throw new InvalidOperationException("Operacao desconhecida: " + operacao);
            }
        }

        private string RecepcionaLote(string dados)
        {
            const string RAIZ = "EnviarLoteRpsResposta";
            XmlDocument doc = new XmlDocument();
            doc.PreserveWhitespace = true;
            try
            {
                doc.LoadXml(dados);
            }
            catch (XmlException ex)
            {
                return Resposta(RAIZ, "<ListaMensagemRetorno>" + Mensagem("", "E01", "XML mal formado: " + ex.Message, "Envie um XML bem formado") + "</ListaMensagemRetorno>");
            }
            foreach (XmlElement assinatura in doc.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl))
            {
                SignedXml assinado = new SignedXml(doc);
                assinado.LoadXml(assinatura);
                bool valida;
                try { valida = assinado.CheckSignature(); } catch (CryptographicException) { valida = false; }
                if (!valida)
                    return Resposta(RAIZ, "<ListaMensagemRetorno>" + Mensagem("", "E02", "Assinatura invalida", "Assine o lote com o certificado da empresa") + "</ListaMensagemRetorno>");
            }

            XmlElement loteRps = Elemento(doc, "LoteRps");
            Lote lote = new Lote();
            lote.Protocolo = (lotes.Count + 1).ToString();
            lote.Cnpj = Texto(loteRps, "Cnpj");
            lote.NumeroLote = Texto(loteRps, "NumeroLote");
            lote.Recebido = DateTime.Now;
            foreach (XmlElement infRps in loteRps.GetElementsByTagName("InfRps", "*")) lote.ListaRps.Add(infRps);
            lotes.Add(lote);
            return Resposta(RAIZ, "<NumeroLote>" + lote.NumeroLote + "</NumeroLote><DataRecebimento>" + lote.Recebido.ToString("yyyy-MM-ddTHH:mm:ss") + "</DataRecebimento><Protocolo>" + lote.Protocolo + "</Protocolo>");
        }

        /// <summary>Issues or refuses every lot whose processing time has come.</summary>
        private void Processa()
        {
            foreach (Lote lote in lotes)
            {
                if (lote.Situacao != 2 || DateTime.Now < lote.Recebido.AddSeconds(segundosProcessamento)) continue;
                foreach (XmlElement infRps in lote.ListaRps)
                {
                    XmlElement identificacao = Elemento(infRps, "IdentificacaoRps");
                    string numero = Texto(identificacao, "Numero"), serie = Texto(identificacao, "Serie"), tipo = Texto(identificacao, "Tipo");
                    if (notas.Exists(n => n.Cnpj == lote.Cnpj && n.RpsNumero == numero && n.RpsSerie == serie && n.RpsTipo == tipo))
                        lote.Mensagens += Mensagem("", "E10", "RPS " + numero + " serie " + serie + " tipo " + tipo + " ja informado", "Envie um RPS com outra identificacao");
                    decimal valor;
                    if (!decimal.TryParse(Texto(infRps, "ValorServicos"), NumberStyles.Number, CultureInfo.InvariantCulture, out valor) || valor <= 0)
                        lote.Mensagens += Mensagem("", "E11", "ValorServicos do RPS " + numero + " deve ser maior que zero", "Informe o valor dos servicos");
                }
                if (lote.Mensagens != "")
                {
                    lote.Situacao = 3;
                    continue;
                }
                foreach (XmlElement infRps in lote.ListaRps)
                {
                    XmlElement identificacao = Elemento(infRps, "IdentificacaoRps");
                    Nota nota = new Nota();
                    nota.Numero = DateTime.Now.Year + (++sequenciaNota).ToString("D11");
                    nota.Cnpj = lote.Cnpj;
                    using (SHA1 sha = SHA1.Create())
                        nota.CodigoVerificacao = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(nota.Numero + nota.Cnpj))).Replace("-", "").Substring(0, 9);
                    nota.DataEmissao = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
                    nota.RpsNumero = Texto(identificacao, "Numero");
                    nota.RpsSerie = Texto(identificacao, "Serie");
                    nota.RpsTipo = Texto(identificacao, "Tipo");
                    nota.InfRps = infRps;
                    notas.Add(nota);
                    lote.Notas.Add(nota);
                }
                lote.Situacao = 4;
            }
        }

        private Lote BuscaLote(XmlDocument doc)
        {
            string cnpj = Texto(Elemento(doc, "Prestador"), "Cnpj"), protocolo = Texto(doc, "Protocolo");
            return lotes.Find(l => l.Protocolo == protocolo && l.Cnpj == cnpj);
        }

        private string ConsultaSituacao(XmlDocument doc)
        {
            const string RAIZ = "ConsultarSituacaoLoteRpsResposta";
            Lote lote = BuscaLote(doc);
            if (lote == null) return Resposta(RAIZ, ProtocoloNaoEncontrado());
            return Resposta(RAIZ, "<NumeroLote>" + lote.NumeroLote + "</NumeroLote><Situacao>" + lote.Situacao + "</Situacao>");
        }

        private string ConsultaLote(XmlDocument doc)
        {
            const string RAIZ = "ConsultarLoteRpsResposta";
            Lote lote = BuscaLote(doc);
            if (lote == null) return Resposta(RAIZ, ProtocoloNaoEncontrado());
            if (lote.Situacao == 2)
                return Resposta(RAIZ, "<ListaMensagemRetorno>" + Mensagem("", "A02", "Lote ainda nao processado", "Aguarde o processamento do lote") + "</ListaMensagemRetorno>");
            if (lote.Situacao == 3) return Resposta(RAIZ, "<ListaMensagemRetorno>" + lote.Mensagens + "</ListaMensagemRetorno>");
            string lista = "";
            foreach (Nota nota in lote.Notas) lista += CompNfse(nota);
            return Resposta(RAIZ, "<ListaNfse>" + lista + "</ListaNfse>");
        }

        private string ConsultaNfseRps(XmlDocument doc)
        {
            const string RAIZ = "ConsultarNfseRpsResposta";
            XmlElement identificacao = Elemento(doc, "IdentificacaoRps");
            string cnpj = Texto(Elemento(doc, "Prestador"), "Cnpj");
            Nota nota = notas.Find(n => n.Cnpj == cnpj && n.RpsNumero == Texto(identificacao, "Numero") && n.RpsSerie == Texto(identificacao, "Serie") && n.RpsTipo == Texto(identificacao, "Tipo"));
            if (nota == null)
                return Resposta(RAIZ, "<ListaMensagemRetorno>" + Mensagem("", "E30", "Nenhuma NFS-e encontrada para o RPS informado", "Confira a identificacao do RPS") + "</ListaMensagemRetorno>");
            return Resposta(RAIZ, CompNfse(nota));
        }

        private Nota BuscaNota(string cnpj, string numero)
        {
            long curto;
            long.TryParse(numero, out curto);
            return notas.Find(n => n.Cnpj == cnpj && long.Parse(n.Numero.Substring(4)) == curto);
        }

        private string ConsultaNfse(XmlDocument doc)
        {
            const string RAIZ = "ConsultarNfseResposta";
            Nota nota = BuscaNota(Texto(Elemento(doc, "Prestador"), "Cnpj"), Texto(doc, "NumeroNfse"));
            if (nota == null)
                return Resposta(RAIZ, "<ListaMensagemRetorno>" + Mensagem("", "E31", "NFS-e nao encontrada", "Confira o numero da NFS-e") + "</ListaMensagemRetorno>");
            return Resposta(RAIZ, "<ListaNfse>" + CompNfse(nota) + "</ListaNfse>");
        }

        private string Cancela(XmlDocument doc)
        {
            XmlElement identificacao = Elemento(doc, "IdentificacaoNfse");
            Nota nota = BuscaNota(Texto(identificacao, "Cnpj"), Texto(identificacao, "Numero"));
            string corpo;
            if (nota == null || nota.Cancelada)
            {
                string mensagem = nota == null ? Mensagem("ns4:", "E78", "NFS-e nao encontrada", "Confira o numero da NFS-e") : Mensagem("ns4:", "E79", "NFS-e ja cancelada", "Nenhuma");
                corpo = "<ns3:Sucesso>false</ns3:Sucesso><ns3:ListaMensagemRetorno>" + mensagem + "</ns3:ListaMensagemRetorno>";
            }
            else
            {
                nota.Cancelada = true;
                corpo = "<ns3:Sucesso>true</ns3:Sucesso><ns3:DataHora>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss") + "</ns3:DataHora>";
            }
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ns3:CancelarNfseResposta" + NS_CANCELAMENTO + ">" + corpo + "</ns3:CancelarNfseResposta>";
        }

        private static string CompNfse(Nota nota)
        {
            XmlElement rps = nota.InfRps;
            string dataRps = Texto(rps, "DataEmissao");
            string nfse = "<CompNfse xmlns=\"" + TIPOS + "\"><Nfse><InfNfse><Numero>" + nota.Numero + "</Numero><CodigoVerificacao>" + nota.CodigoVerificacao + "</CodigoVerificacao><DataEmissao>" + nota.DataEmissao + "</DataEmissao>" +
                "<IdentificacaoRps><Numero>" + nota.RpsNumero + "</Numero><Serie>" + nota.RpsSerie + "</Serie><Tipo>" + nota.RpsTipo + "</Tipo></IdentificacaoRps>" +
                "<DataEmissaoRps>" + (dataRps.Length > 10 ? dataRps.Substring(0, 10) : dataRps) + "</DataEmissaoRps>";
            foreach (string campo in new[] { "NaturezaOperacao", "RegimeEspecialTributacao", "OptanteSimplesNacional", "IncentivadorCultural" })
            {
                if (Elemento(rps, campo) != null) nfse += "<" + campo + ">" + Texto(rps, campo) + "</" + campo + ">";
            }
            nfse += "<Competencia>" + dataRps + "</Competencia>" + Elemento(rps, "Servico").OuterXml +
                "<PrestadorServico><IdentificacaoPrestador><Cnpj>" + nota.Cnpj + "</Cnpj><InscricaoMunicipal>" + Texto(Elemento(rps, "Prestador"), "InscricaoMunicipal") + "</InscricaoMunicipal></IdentificacaoPrestador></PrestadorServico>";
            XmlElement tomador = Elemento(rps, "Tomador");
            if (tomador != null) nfse += "<TomadorServico>" + tomador.InnerXml + "</TomadorServico>";
            return nfse + "</InfNfse></Nfse></CompNfse>";
        }

        private static string ProtocoloNaoEncontrado()
        {
            return "<ListaMensagemRetorno>" + Mensagem("", "E20", "Protocolo nao encontrado para o prestador", "Confira o protocolo e o CNPJ do prestador") + "</ListaMensagemRetorno>";
        }

        private static string Mensagem(string prefixo, string codigo, string mensagem, string correcao)
        {
            return "<" + prefixo + "MensagemRetorno><" + prefixo + "Codigo>" + codigo + "</" + prefixo + "Codigo><" + prefixo + "Mensagem>" + SecurityElement.Escape(mensagem) + "</" + prefixo + "Mensagem><" + prefixo + "Correcao>" + correcao + "</" + prefixo + "Correcao></" + prefixo + "MensagemRetorno>";
        }

        private static string Resposta(string raiz, string corpo)
        {
            string ns = "http://www.ginfes.com.br/servico_" + Regex.Replace(raiz, "(?<=.)([A-Z])", "_$1").ToLower() + "_v03.xsd";
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><" + raiz + " xmlns=\"" + ns + "\">" + corpo + "</" + raiz + ">";
        }

        private static XmlDocument Carrega(string dados)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(dados);
            return doc;
        }

        private static XmlElement Elemento(XmlNode pai, string nome)
        {
            if (pai == null) return null;
            XmlNodeList lista = pai is XmlDocument doc ? doc.GetElementsByTagName(nome, "*") : ((XmlElement)pai).GetElementsByTagName(nome, "*");
            return lista.Count > 0 ? (XmlElement)lista[0] : null;
        }

        private static string Texto(XmlNode pai, string nome)
        {
            XmlElement elemento = Elemento(pai, nome);
            return elemento == null ? "" : elemento.InnerText.Trim();
        }
    }
}
