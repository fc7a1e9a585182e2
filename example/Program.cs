// The host's part, in one short example: loads plugin_ginfes.dll from this folder, finds the class
// that implements nfsecomum.IPluginSolucao by reflection, as the integrator finds a plug-in, calls
// the job named on the command line through that interface and prints the reply.
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

namespace exemplo
{
    public static class Program
    {
        /// <summary>
        /// Printed to standard error with exit code 2 both when no argument is given and when the
        /// job name matches no case of the switch.
        /// </summary>
        private const string USO = "uso: exemplo versao|urls|enviar|enviar-sincrono|consultar-lote|consultar-rps|consultar-nfse|cancelar [pedido.xml] [--url URL] [--cert arquivo.pfx senha] [--tentativas N] [--intervalo S]";

        public static int Main(string[] args)
        {
            if (args.Length == 0) { Console.Error.WriteLine(USO); return 2; }
            string job = args[0], arquivo = null, url = null;
            X509Certificate2 certificado = null;
            // Defaults used only by enviar-sincrono, unless --tentativas or --intervalo override
            // them. int.Parse throws FormatException on non-numeric text.
            int tentativas = 5, intervalo = 2;
            // Each option consumes its values by advancing i. Any other argument is taken as the
            // request file, so a later bare argument replaces an earlier one. An option given last
            // without its value indexes past args and throws IndexOutOfRangeException.
            for (int i = 1; i < args.Length; i++)
            {
                if (args[i] == "--url") url = args[++i];
                else if (args[i] == "--cert") { certificado = new X509Certificate2(args[i + 1], args[i + 2]); i += 2; }
                else if (args[i] == "--tentativas") tentativas = int.Parse(args[++i]);
                else if (args[i] == "--intervalo") intervalo = int.Parse(args[++i]);
                else arquivo = Path.GetFullPath(args[i]);
            }
            // The plug-in reads integrador_nfse.xml and the schema from the working directory.
            string pasta = AppDomain.CurrentDomain.BaseDirectory;
            Directory.SetCurrentDirectory(pasta);
            IPluginSolucao plugin = CarregaPlugin(Path.Combine(pasta, "plugin_ginfes.dll"));

            string resposta = "", producao = "", homologacao = "";
            // Both URLs are fetched before the job is chosen, so every job, versao included, calls
            // RetornaURLs first. The two values feed the urls job and the default URL of each
            // request job.
            plugin.RetornaURLs(ref producao, ref homologacao);
            switch (job)
            {
                case "versao": plugin.Versao(ref resposta); break;
                case "urls": resposta = producao + Environment.NewLine + homologacao; break;
                case "enviar":
                    BeltaroEnviarLoteRpsEnvio envio = Le<BeltaroEnviarLoteRpsEnvio>(arquivo);
                    // An explicit --url wins; otherwise the request's Ambiente picks the URL.
                    // certificado stays null when --cert is absent.
                    plugin.BeltaroEnviarLoteRps(envio, url ?? Url(envio.Ambiente, producao, homologacao), certificado, ref resposta);
                    break;
                case "enviar-sincrono":
                    BeltaroEnviarLoteRpsEnvio envioSincrono = Le<BeltaroEnviarLoteRpsEnvio>(arquivo);
                    // The only job that hands tentativas and intervalo to the plug-in.
                    plugin.BeltaroEnviarLoteRpsSincrono(envioSincrono, url ?? Url(envioSincrono.Ambiente, producao, homologacao), certificado, tentativas, intervalo, ref resposta);
                    break;
                case "consultar-lote":
                    BeltaroConsultarLoteRpsEnvio lote = Le<BeltaroConsultarLoteRpsEnvio>(arquivo);
                    plugin.BeltaroConsultarLoteRps(lote, url ?? Url(lote.Ambiente, producao, homologacao), certificado, ref resposta);
                    break;
                case "consultar-rps":
                    BeltaroConsultarNfseRpsEnvio rps = Le<BeltaroConsultarNfseRpsEnvio>(arquivo);
                    plugin.BeltaroConsultarNfseRps(rps, url ?? Url(rps.Ambiente, producao, homologacao), certificado, ref resposta);
                    break;
                case "consultar-nfse":
                    BeltaroConsultarNfseEnvio nfse = Le<BeltaroConsultarNfseEnvio>(arquivo);
                    plugin.BeltaroConsultarNfse(nfse, url ?? Url(nfse.Ambiente, producao, homologacao), certificado, ref resposta);
                    break;
                case "cancelar":
                    BeltaroCancelarNfseEnvio cancelamento = Le<BeltaroCancelarNfseEnvio>(arquivo);
                    plugin.BeltaroCancelarNfse(cancelamento, url ?? Url(cancelamento.Ambiente, producao, homologacao), certificado, ref resposta);
                    break;
                default: Console.Error.WriteLine(USO); return 2;
            }
            // resposta starts as "", so a plug-in that leaves it unchanged prints an empty line,
            // and the exit code is still 0.
            Console.WriteLine(resposta);
            return 0;
        }

        /// <summary>
        /// Returns a new instance of the first type, in GetTypes order, that implements
        /// IPluginSolucao and is not abstract. Interfaces count as abstract, so IPluginSolucao
        /// itself is never picked. Activator.CreateInstance needs a public parameterless
        /// constructor, and with no match the method throws naming the DLL.
        /// </summary>
        public static IPluginSolucao CarregaPlugin(string dll)
        {
            foreach (Type tipo in Assembly.LoadFrom(dll).GetTypes())
            {
                if (typeof(IPluginSolucao).IsAssignableFrom(tipo) && !tipo.IsAbstract)
                    return (IPluginSolucao)Activator.CreateInstance(tipo);
            }
            throw new InvalidOperationException("Nenhum IPluginSolucao em " + dll);
        }

        /// <summary>
        /// Deserializes the whole file with a new XmlSerializer for T, and the document element
        /// must match T's mapped name and namespace or Deserialize throws
        /// InvalidOperationException. With no file argument, arquivo is null and File.OpenRead
        /// throws ArgumentNullException.
        /// </summary>
        private static T Le<T>(string arquivo)
        {
            using (FileStream leitor = File.OpenRead(arquivo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
        }

        private static string Url(string ambiente, string producao, string homologacao)
        {
            // Case-insensitive test for "p": "P" and "p" choose producao, while any other value,
            // "H" included, chooses homologacao. A null ambiente throws NullReferenceException.
            return ambiente.ToLower() == "p" ? producao : homologacao;
        }
    }
}
