// Stand-in for the NFS-e integrator's common library (nfsecomum): the plug-in interface that the
// host loads plug-ins through, and the log, signer, validator, routines and city-XML store that
// plugin_ginfes calls. Only the members the plug-in calls, each doing the real work.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Schema;
using nfsetipos;

namespace nfsecomum
{
    public interface IPluginSolucao
    {
        void Versao(ref string versao);
        void RetornaURLs(ref string producao, ref string homologacao);
        void BeltaroEnviarLoteRps(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroEnviarLoteRpsSincrono(BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta);
        void BeltaroConsultarLoteRps(BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfseRps(BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroConsultarNfse(BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
        void BeltaroCancelarNfse(BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta);
    }

    public static class Log
    {
        public const string ARQUIVO = "integrador_nfse.log";
        private static readonly object trava = new object();

        public static void WriteLine(string linha)
        {
            lock (trava)
            {
                File.AppendAllText(ARQUIVO, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + linha + Environment.NewLine);
            }
        }
    }

    public static class AssinadorXml
    {
        /// <summary>
        /// Enveloped signature of the first element named tag (the whole document when tag is
        /// null), placed right after that element. The two string arguments are not used here.
        /// </summary>
        public static void AssinaXML(X509Certificate2 certificado, string tag, string uri, string tagPai, ref XmlDocument doc)
        {
            XmlElement elemento = doc.DocumentElement;
            if (tag != null)
            {
                elemento = (XmlElement)doc.GetElementsByTagName(tag, "*")[0];
            }
            string id = elemento.GetAttribute("Id");

            SignedXml assinado = new SignedXml(doc);
            assinado.SigningKey = certificado.PrivateKey;
            Reference referencia = new Reference(tag == null || id == "" ? "" : "#" + id);
            referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            referencia.AddTransform(new XmlDsigC14NTransform());
            assinado.AddReference(referencia);
            KeyInfo keyInfo = new KeyInfo();
            keyInfo.AddClause(new KeyInfoX509Data(certificado));
            assinado.KeyInfo = keyInfo;
            assinado.ComputeSignature();

            XmlNode assinatura = doc.ImportNode(assinado.GetXml(), true);
            if (elemento == doc.DocumentElement)
            {
                elemento.AppendChild(assinatura);
            }
            else
            {
                elemento.ParentNode.InsertAfter(assinatura, elemento);
            }
        }
    }

    public static class ValidadorXml
    {
        /// <summary>Validates the document against the schema file in the working directory; each error goes to the log.</summary>
        public static bool ValidaXML(string ns, string arquivoXsd, XmlDocument doc)
        {
            bool valido = true;
            doc.Schemas = new XmlSchemaSet();
            doc.Schemas.Add(ns, arquivoXsd);
            doc.Validate((sender, e) =>
            {
                valido = false;
                Log.WriteLine("Erro de validacao " + e.Severity + ": " + e.Message);
            });
            return valido;
        }
    }

    public static class Rotinas
    {
        public static string LoteNaoProcessado()
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>2</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E4</Codigo><Mensagem>Lote ainda nao processado pela prefeitura</Mensagem><Correcao>Consulte o lote novamente mais tarde</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
        }
    }

    public static class GravaXmlPrefeitura
    {
        public const string PASTA = "XmlPrefeitura";

        public static void GravaXmlPrefeituraConsulta(string cnpj, string numero, string xml)
        {
            Grava(cnpj, numero, "consulta", xml);
        }

        public static void GravaXmlPrefeituraCancelamento(string cnpj, string numero, string xml)
        {
            Grava(cnpj, numero, "cancelamento", xml);
        }

        private static void Grava(string cnpj, string numero, string operacao, string xml)
        {
            Directory.CreateDirectory(PASTA);
            File.WriteAllText(Path.Combine(PASTA, cnpj + "_" + numero + "_" + operacao + ".xml"), xml);
        }
    }
}
