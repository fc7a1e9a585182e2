// Stand-in for the NFS-e integrator's helper library (Funcoes): the per-company settings read
// from integrador_nfse.xml in the working directory, and the byte-order-mark cleanup.
using System.Xml;

namespace Funcoes
{
    public static class FunGenericas
    {
        public static string RetiraCaracterBOM(string texto)
        {
            return texto.Replace("\uFEFF", "");
        }

        /// <summary>
        /// The text of the key in the company's entry of integrador_nfse.xml (the entry whose first
        /// child is the CNPJ); "" when the entry or the key is missing.
        /// </summary>
        public static string BuscaComplementosConfigurador(string cnpj, string chave)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.Load("integrador_nfse.xml");
            foreach (XmlNode empresa in xmlDoc.DocumentElement.ChildNodes)
            {
                if (empresa.FirstChild == null || empresa.FirstChild.InnerText != cnpj) continue;
                foreach (XmlNode valor in empresa.ChildNodes)
                {
                    if (valor.LocalName == chave) return valor.InnerText;
                }
            }
            return "";
        }
    }
}
