/*
 * Runs each plug-in job end to end against the service at amb.Url and checks the raw XML the
 * plug-in writes back into its ref string. Lots are built with Ambiente.Lote and sent either
 * through the plug-in's lot call or through amb.EnviaSincrono. Regular expressions then pull the
 * protocol, RPS number or invoice number out of the answer to feed a later query or cancel
 * request. Those requests start from XML templates read with Ambiente.Le, with the values patched
 * in, so each test's later calls depend on its earlier ones. The fixture is shared, so tests also
 * see what the service keeps between calls, such as cancelled invoices and files under
 * XmlPrefeitura.
 */
using System.IO;
using System.Text.RegularExpressions;
using nfsetipos;
using Xunit;

namespace tests
{
    /// <summary>One test a job, through IPluginSolucao against the city's stand-in.</summary>
    [Collection("plugin")]
    public class JobsTests
    {
        /// <summary>
        /// Handed in by the constructor; it supplies the plug-in, the URL and the certificate that
        /// every test here uses.
        /// </summary>
        private readonly Ambiente amb;

        public JobsTests(Ambiente amb)
        {
            this.amb = amb;
        }

        /// <summary>Sends a one-RPS lot of the shipped company and gives back its protocol and RPS number.</summary>
        private string[] EnviaLote()
        {
            // A single action that changes nothing leaves the shipped RPS values untouched.
            BeltaroEnviarLoteRpsEnvio envio = Ambiente.Lote(Ambiente.EMPRESA, rps => { });
            // Starts empty because the plug-in writes its answer through the ref parameter.
            string resposta = "";
            amb.Plugin.BeltaroEnviarLoteRps(envio, amb.Url, amb.Certificado, ref resposta);
            // Index 0 is group 1 of the greedy match, which is the protocol when the answer has
            // one Protocolo element, and an empty string when nothing matches. Index 1 is read
            // from the request object, not the answer, so callers can compare it with what a query
            // returns.
            return new[] { Regex.Match(resposta, "<Protocolo>(.+)</Protocolo>").Groups[1].Value, envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero };
        }

        /// <summary>Issues a lot and gives back the number of its invoice as the plug-in shows it.</summary>
        private string EmiteNota(string cnpj = Ambiente.EMPRESA)
        {
            string resposta = amb.EnviaSincrono(Ambiente.Lote(cnpj, rps => { }), amb.Url);
            // Numero must be the first child of InfNfse and all digits; on no match the result is
            // an empty string, and the asserts that use it then fail.
            return Regex.Match(resposta, "<InfNfse><Numero>(\\d+)</Numero>").Groups[1].Value;
        }

        [Fact]
        public void VersaoEUrls()
        {
            string versao = "", producao = "", homologacao = "";
            amb.Plugin.Versao(ref versao);
            amb.Plugin.RetornaURLs(ref producao, ref homologacao);
            // These expected values pin the version and both service addresses that the plug-in
            // reports.
            Assert.Equal("24", versao);
            Assert.Equal("https://producao.ginfes.com.br/ServiceGinfesImpl?wsdl", producao);
            Assert.Equal("https://homologacao.ginfes.com.br/ServiceGinfesImpl?wsdl", homologacao);
        }

        [Fact]
        public void EnviarLoteAssinadoDevolveProtocolo()
        {
            string resposta = "";
            amb.Plugin.BeltaroEnviarLoteRps(Ambiente.Lote(Ambiente.EMPRESA, rps => { }), amb.Url, amb.Certificado, ref resposta);
            // The $ anchors the match to the end of the answer, so the protocol must be the last
            // element before the closing EnviarLoteRpsResposta tag.
            Assert.Matches("<NumeroLote>1</NumeroLote><DataRecebimento>[0-9T:-]+</DataRecebimento><Protocolo>\\d+</Protocolo></EnviarLoteRpsResposta>$", resposta);
        }

        [Fact]
        public void EnviarSincronoDevolveListaNfse()
        {
            string resposta = amb.EnviaSincrono(Ambiente.Lote(Ambiente.EMPRESA, rps => { }), amb.Url);
            // Expects situation 4 followed directly by the invoice list, with a numeric invoice
            // number and a verification code made of word characters.
            Assert.Matches("<Situacao>4</Situacao><ListaNfse><CompNfse><Nfse versao=\"2.00\"><InfNfse><Numero>\\d+</Numero><CodigoVerificacao>\\w+</CodigoVerificacao>", resposta);
        }

        [Fact]
        public void ConsultarLoteDevolveNotaEGravaXml()
        {
            string[] lote = EnviaLote();
            // Clears this company's saved city XML first, so the single-file check at the end
            // counts only what this test's queries write.
            foreach (string arquivo in Ambiente.XmlsPrefeitura(Ambiente.EMPRESA)) File.Delete(arquivo);
            BeltaroConsultarLoteRpsEnvio envio = Ambiente.Le<BeltaroConsultarLoteRpsEnvio>("consultar-lote.xml");
            // Uses the protocol from the lot just sent so that the query finds that lot.
            envio.ConsultarLoteRpsEnvio.Protocolo = lote[0];
            string resposta = "";
            amb.Plugin.BeltaroConsultarLoteRps(envio, amb.Url, amb.Certificado, ref resposta);
            Assert.Contains("<Situacao>4</Situacao><ListaNfse><CompNfse>", resposta);
            // Series A and type 1 must come back exactly as the shipped RPS carried them, next to
            // the sent number.
            Assert.Contains("<IdentificacaoRps><Numero>" + lote[1] + "</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps>", resposta);
            // A later query of the same plug-in that finds no lot saves nothing over that XML.
            envio.ConsultarLoteRpsEnvio.Protocolo = "0";
            amb.Plugin.BeltaroConsultarLoteRps(envio, amb.Url, amb.Certificado, ref resposta);
            // Protocol 0 finds no lot and must give situation 3.
            Assert.Contains("<Situacao>3</Situacao>", resposta);
            // Assert.Single fails if the second query wrote another file. ListaNfse directly under
            // the root shows the remaining file is the successful answer.
            Assert.Contains("<ConsultarLoteRpsResposta xmlns=\"http://www.ginfes.com.br/servico_consultar_lote_rps_resposta_v03.xsd\"><ListaNfse>", File.ReadAllText(Assert.Single(Ambiente.XmlsPrefeitura(Ambiente.EMPRESA))));
        }

        [Fact]
        public void ConsultarNfsePorRpsDevolveNota()
        {
            string rpsNumero = EnviaLote()[1];
            BeltaroConsultarNfseRpsEnvio envio = Ambiente.Le<BeltaroConsultarNfseRpsEnvio>("consultar-rps.xml");
            envio.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = rpsNumero;
            string resposta = "";
            // Passes no certificate, so this query is sent without one.
            amb.Plugin.BeltaroConsultarNfseRps(envio, amb.Url, null, ref resposta);
            // The [^>]* skips the root's attributes, such as its namespace, before the invoice
            // list.
            Assert.Matches("<ConsultarNfseRpsResposta [^>]*><CompNfse><Nfse versao=\"2.00\"><InfNfse><Numero>\\d+</Numero>", resposta);
            Assert.Contains("<IdentificacaoRps><Numero>" + rpsNumero + "</Numero>", resposta);
        }

        [Fact]
        public void ConsultarNfsePorNumeroDevolveNota()
        {
            // The company that keeps the city's long number, which the plug-in shortens to query.
            string numero = EmiteNota(Ambiente.EMPRESA_AJUSTADA);
            BeltaroConsultarNfseEnvio envio = Ambiente.Le<BeltaroConsultarNfseEnvio>("consultar-nfse.xml");
            // Both the provider and the first number of the range must match the invoice just
            // issued for the query to reach it.
            envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item = Ambiente.EMPRESA_AJUSTADA;
            envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = numero;
            string resposta = "";
            amb.Plugin.BeltaroConsultarNfse(envio, amb.Url, null, ref resposta);
            // The number in the answer must equal the one returned on issue.
            Assert.Contains("<ListaNfse><CompNfse><Nfse versao=\"2.00\"><InfNfse><Numero>" + numero + "</Numero>", resposta);
        }

        [Fact]
        public void CancelarAssinadoDevolveRetCancelamentoEDepoisMensagem()
        {
            BeltaroCancelarNfseEnvio envio = Ambiente.Le<BeltaroCancelarNfseEnvio>("cancelar.xml");
            // Issues a fresh invoice for the default company so there is something to cancel.
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = EmiteNota();
            string resposta = "";
            amb.Plugin.BeltaroCancelarNfse(envio, amb.Url, amb.Certificado, ref resposta);
            Assert.Contains("<RetCancelamento><NfseCancelamento versao=\"2.01\"><Confirmacao><Pedido><InfPedidoCancelamento><IdentificacaoNfse><Numero>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + "</Numero>", resposta);
            // The confirmation is saved as XmlPrefeitura/{cnpj}_{number}_cancelamento.xml,
            // relative to the working directory.
            Assert.True(File.Exists("XmlPrefeitura/" + Ambiente.EMPRESA + "_" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero + "_cancelamento.xml"));

            // The same request again, now on a cancelled invoice, must return the E79 message
            // instead of a confirmation.
            amb.Plugin.BeltaroCancelarNfse(envio, amb.Url, amb.Certificado, ref resposta);
            Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E79</Codigo><Mensagem>NFS-e ja cancelada</Mensagem>", resposta);

            // The company that keeps the city's long number gets it back in the confirmation.
            string numeroLongo = EmiteNota(Ambiente.EMPRESA_AJUSTADA);
            // The request object is reused, so both the provider and the number are switched
            // before it is sent again.
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item = Ambiente.EMPRESA_AJUSTADA;
            envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = numeroLongo;
            amb.Plugin.BeltaroCancelarNfse(envio, amb.Url, amb.Certificado, ref resposta);
            // Both the number and the CNPJ in the confirmation must match what was sent for this
            // company.
            Assert.Contains("<IdentificacaoNfse><Numero>" + numeroLongo + "</Numero><CpfCnpj><Cnpj>" + Ambiente.EMPRESA_AJUSTADA + "</Cnpj>", resposta);
        }
    }
}
