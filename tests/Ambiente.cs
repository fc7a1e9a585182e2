using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;
using servico_ginfes;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace tests
{
    /// <summary>
    /// The plug-in created as the example creates it, a working directory holding the shipped
    /// integrador_nfse.xml (plus a second company with every setting turned) and schema, and the
    /// city's stand-in on free loopback ports: one processing at once, one that never gets there.
    /// </summary>
    public class Ambiente : IDisposable
    {
        public const string EMPRESA = "11222333000181";
        /// <summary>
        /// The company whose settings block is appended to the configuration below, with each of
        /// its listed settings set to a non-default value.
        /// </summary>
        public const string EMPRESA_AJUSTADA = "22333444000105";
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public readonly IPluginSolucao Plugin;
        public readonly string Url, UrlLenta;
        public readonly X509Certificate2 Certificado;
        private readonly ServicoGinfes servico, servicoLento;
        private static int proximoRps = 100;

        public Ambiente()
        {
            // A new folder for each instance, so nothing from an earlier run is in the directory
            // that becomes current.
            string pasta = Path.Combine(Path.GetTempPath(), "plugin_ginfes_testes_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(pasta);
            File.Copy(Path.Combine(Bin, "servico_consultar_lote_rps_envio_v03.xsd"), Path.Combine(pasta, "servico_consultar_lote_rps_envio_v03.xsd"));
            // Adds the second company by replacing the closing root tag; if the shipped file lacks
            // that exact tag, the text is written unchanged and without the extra company.
            File.WriteAllText(Path.Combine(pasta, "integrador_nfse.xml"), File.ReadAllText(Path.Combine(Bin, "integrador_nfse.xml")).Replace("</integrador>",
                "<empresa><cnpj>" + EMPRESA_AJUSTADA + "</cnpj><numeroNotaPrefeitura>s</numeroNotaPrefeitura><NaturezaOperacao1ServForaMunicipio>sim</NaturezaOperacao1ServForaMunicipio>" +
                "<RegimeEspecialTributacao>3</RegimeEspecialTributacao><BaseCalculoBruta>sim</BaseCalculoBruta><SimplesNacAliqISS>2.01</SimplesNacAliqISS>" +
                "<NaoEnviaDesconto>sim</NaoEnviaDesconto><EnviaCnae>nao</EnviaCnae></empresa></integrador>"));
            // Made current before the plug-in is loaded; the current directory is process-wide,
            // another reason the tests don't run in parallel.
            Directory.SetCurrentDirectory(pasta);

            Plugin = exemplo.Program.CarregaPlugin(Path.Combine(Bin, "plugin_ginfes.dll"));
            Certificado = new X509Certificate2(Path.Combine(Bin, "teste.pfx"), "1234");
            int porta = PortaLivre(), portaLenta = PortaLivre();
            servico = new ServicoGinfes(porta, 0);
            servico.Inicia();
            // Waits 600 seconds before processing, so a lot sent to UrlLenta stays at Situacao 2
            // throughout an ordinary test, while the first service issues or refuses a lot on the
            // next request it gets.
            servicoLento = new ServicoGinfes(portaLenta, 600);
            servicoLento.Inicia();
            Url = "http://127.0.0.1:" + porta + "/";
            UrlLenta = "http://127.0.0.1:" + portaLenta + "/";
        }

        public void Dispose()
        {
            servico.Para();
            servicoLento.Para();
        }

        public static int PortaLivre()
        {
            // Binding to port 0 lets the system pick a free loopback port; the port is released at
            // once so a listener can take it.
            TcpListener ouvinte = new TcpListener(IPAddress.Loopback, 0);
            ouvinte.Start();
            int porta = ((IPEndPoint)ouvinte.LocalEndpoint).Port;
            ouvinte.Stop();
            return porta;
        }

        public static T Le<T>(string arquivo)
        {
            using (FileStream leitor = File.OpenRead(Path.Combine(Bin, arquivo)))
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
        }

        /// <summary>The example's lot for a company, one RPS (with a new number) per adjustment.</summary>
        public static BeltaroEnviarLoteRpsEnvio Lote(string cnpj, params Action<tcInfDeclaracaoPrestacaoServico>[] ajustes)
        {
            // The outer lot comes from this read; each RPS comes from a new read of the same file,
            // so the adjustments never share an object.
            BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml");
            envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item = cnpj;
            // With no adjustments the lot has QuantidadeRps 0 and an empty ListaRps.
            envio.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps = ajustes.Length;
            // ToArray runs the selector at once and in order, so numbers are fixed when Lote is
            // called: from 100, a call with two adjustments gives RPS 101 and 102.
            envio.EnviarLoteRpsEnvio.LoteRps.ListaRps = ajustes.Select(ajuste =>
            {
                tcDeclaracaoPrestacaoServico rps = Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml").EnviarLoteRpsEnvio.LoteRps.ListaRps[0];
                rps.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item = cnpj;
                rps.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero = (++proximoRps).ToString();
                ajuste(rps.InfDeclaracaoPrestacaoServico);
                return rps;
            }).ToArray();
            return envio;
        }

        public string EnviaSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, int tentativas = 1)
        {
            string resposta = "";
            // Returns the text the plug-in leaves in resposta, or an empty string if it sets
            // nothing.
            Plugin.BeltaroEnviarLoteRpsSincrono(envio, url, Certificado, tentativas, 0, ref resposta);
            return resposta;
        }

        /// <summary>Issues the lot and gives back the InfNfse elements of the city XML that the lot query saved.</summary>
        public XmlNodeList Emite(BeltaroEnviarLoteRpsEnvio envio)
        {
            string cnpj = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            // Earlier files for this CNPJ are deleted so that Single below finds only the file
            // saved for this lot; Single throws if there are none or several.
            foreach (string arquivo in XmlsPrefeitura(cnpj)) File.Delete(arquivo);
            Assert.Contains("<Situacao>4</Situacao>", EnviaSincrono(envio, Url));
            XmlDocument doc = new XmlDocument();
            doc.Load(XmlsPrefeitura(cnpj).Single());
            return doc.GetElementsByTagName("InfNfse", "*");
        }

        public static string[] XmlsPrefeitura(string cnpj)
        {
            // Empty when the folder doesn't exist yet, so Emite can call this before anything has
            // been saved.
            return Directory.Exists(GravaXmlPrefeitura.PASTA) ? Directory.GetFiles(GravaXmlPrefeitura.PASTA, cnpj + "_*") : new string[0];
        }

        public static string Campo(XmlNode no, string nome)
        {
            // Matches the local name in any namespace, nested elements included, and takes the
            // first in document order; null means the element is absent, while an empty element
            // gives an empty string.
            XmlNodeList lista = ((XmlElement)no).GetElementsByTagName(nome, "*");
            return lista.Count > 0 ? lista[0].InnerText : null;
        }

        /// <summary>A one-shot endpoint on loopback whose SOAP reply carries the given text as the city's reply.</summary>
        public static string UrlRespondendo(string retorno)
        {
            string url = "http://127.0.0.1:" + PortaLivre() + "/";
            HttpListener ouvinte = new HttpListener();
            ouvinte.Prefixes.Add(url);
            ouvinte.Start();
            // Only one context is accepted, so the endpoint answers only the first request.
            ouvinte.BeginGetContext(resultado =>
            {
                HttpListenerContext ctx = ouvinte.EndGetContext(resultado);
                // The reply is always wrapped as a ConsultarLoteRpsV3 response, whatever operation
                // was called, and the text is escaped so it travels as the content of the return
                // element.
                byte[] bytes = Encoding.UTF8.GetBytes("<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><ns1:ConsultarLoteRpsV3Response xmlns:ns1=\"http://producao.ginfes.com.br\"><return>" +
                    System.Security.SecurityElement.Escape(retorno) + "</return></ns1:ConsultarLoteRpsV3Response></soap:Body></soap:Envelope>");
                ctx.Response.ContentType = "text/xml; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }, null);
            return url;
        }
    }

    /// <summary>
    /// xUnit builds one Ambiente for every test class in the plugin collection and disposes it
    /// after they finish.
    /// </summary>
    [CollectionDefinition("plugin")]
    public class ColecaoPlugin : ICollectionFixture<Ambiente>
    {
    }
}
