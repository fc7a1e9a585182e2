/*
 * Checks the rules the plug-in applies when it builds lots and reads answers, mostly by sending
 * the same RPS for two shipped companies whose settings make it behave differently. Most tests
 * issue a lot through amb.Emite and index the returned invoice nodes in the order of the actions
 * given to Ambiente.Lote. They read single fields with Ambiente.Campo, where null means the field
 * is absent. Two tests call plugin_ginfes helpers directly to pin their string handling. The last
 * group uses a slow URL, or one with a fixed reply, to reach the processing, not-processed,
 * refused and unreadable-answer paths.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using nfsecomum;
using nfsetipos;
using plugins;
using Xunit;

namespace tests
{
    /// <summary>
    /// The rules and error paths the jobs rest on. What the plug-in sent is read back from the city
    /// XML that the lot query saves: each invoice carries the RPS's values as the city received them.
    /// </summary>
    [Collection("plugin")]
    public class RegrasTests
    {
        /// <summary>
        /// Short aliases for the two shipped companies; each rule test compares what the plug-in
        /// sends for each of them.
        /// </summary>
        private const string A = Ambiente.EMPRESA, B = Ambiente.EMPRESA_AJUSTADA;
        /// <summary>
        /// An action that leaves the RPS with the template's values.
        /// </summary>
        private static readonly Action<tcInfDeclaracaoPrestacaoServico> Padrao = rps => { };
        private readonly Ambiente amb;

        public RegrasTests(Ambiente amb)
        {
            this.amb = amb;
        }

        /// <summary>
        /// Parses with the invariant culture so the dot decimal separator in the XML reads the same
        /// on any machine culture. A missing field passes null to decimal.Parse, which throws.
        /// </summary>
        private static decimal Valor(XmlNode nfse, string campo)
        {
            return decimal.Parse(Ambiente.Campo(nfse, campo), CultureInfo.InvariantCulture);
        }

        [Fact]
        public void NaturezaOperacaoPelaExigibilidadeEServicoForaDoMunicipio()
        {
            // Builds seven RPSs, one for each ExigibilidadeISS from 1 to 7. The cast gives the
            // inner lambda a delegate type that Select could not infer on its own.
            Action<tcInfDeclaracaoPrestacaoServico>[] exigibilidades = Enumerable.Range(1, 7).Select(e => (Action<tcInfDeclaracaoPrestacaoServico>)(rps => rps.Servico.ExigibilidadeISS = (sbyte)e)).ToArray();
            // A municipality code other than the company's, which makes this RPS a service outside
            // the municipality.
            Action<tcInfDeclaracaoPrestacaoServico> foraDoMunicipio = rps => rps.Servico.CodigoMunicipio = 3550308;
            XmlNodeList notas = amb.Emite(Ambiente.Lote(A, exigibilidades.Concat(new[] { foraDoMunicipio }).ToArray()));
            // Worked mapping for A: exigibility 1→1, 2→3, 3→3, 4→1, 5→4, 6→5, 7→6, and the outside
            // service, last in the lot, →2.
            Assert.Equal(new[] { "1", "3", "3", "1", "4", "5", "6", "2" }, notas.Cast<XmlNode>().Select(n => Ambiente.Campo(n, "NaturezaOperacao")));
            // NaturezaOperacao1ServForaMunicipio "sim" sends 1 for a service elsewhere.
            Assert.Equal("1", Ambiente.Campo(amb.Emite(Ambiente.Lote(B, foraDoMunicipio))[0], "NaturezaOperacao"));
        }

        [Fact]
        public void BaseCalculoDescontaDeducoesEDescontosSalvoBaseCalculoBruta()
        {
            Action<tcInfDeclaracaoPrestacaoServico> comDeducao = rps =>
            {
                rps.Servico.Valores.ValorDeducoes = 100;
                // Each value needs its Specified flag set, or the XML serializer leaves the
                // optional field out.
                rps.Servico.Valores.ValorDeducoesSpecified = true;
                rps.Servico.Valores.DescontoCondicionado = 25;
                rps.Servico.Valores.DescontoCondicionadoSpecified = true;
            };
            // For A, 1000 of services less 100 deductions, 25 conditional discount and the
            // template's 50 unconditional discount gives 825. B keeps the gross 1000.
            Assert.Equal(825m, Valor(amb.Emite(Ambiente.Lote(A, comDeducao))[0], "BaseCalculo"));
            Assert.Equal(1000m, Valor(amb.Emite(Ambiente.Lote(B, comDeducao))[0], "BaseCalculo"));
        }

        [Fact]
        public void ValorLiquidoDescontaRetencoesDescontosEIssRetido()
        {
            XmlNodeList notas = amb.Emite(Ambiente.Lote(A, Padrao, rps => rps.Servico.IssRetido = 1));
            // With ISS not retained the net is 913.50. The second RPS differs only by IssRetido 1
            // and loses exactly the 50 of retained ISS: 913.50 − 50 = 863.50.
            Assert.Equal(913.50m, Valor(notas[0], "ValorLiquidoNfse"));
            Assert.Null(Ambiente.Campo(notas[0], "ValorIssRetido"));
            Assert.Equal(50m, Valor(notas[1], "ValorIssRetido"));
            Assert.Equal(863.50m, Valor(notas[1], "ValorLiquidoNfse"));
        }

        [Fact]
        public void NaoEnviaDescontoAbateDoValorDosServicos()
        {
            XmlNode comDesconto = amb.Emite(Ambiente.Lote(A, Padrao))[0], semDesconto = amb.Emite(Ambiente.Lote(B, Padrao))[0];
            Assert.Equal(1000m, Valor(comDesconto, "ValorServicos"));
            Assert.Equal(50m, Valor(comDesconto, "DescontoIncondicionado"));
            // For B the 50 unconditional discount is taken off ValorServicos, 1000 − 50 = 950, and
            // the discount field is left out. The net still ends at 913.50, as for A.
            Assert.Equal(950m, Valor(semDesconto, "ValorServicos"));
            Assert.Null(Ambiente.Campo(semDesconto, "DescontoIncondicionado"));
            Assert.Equal(913.50m, Valor(semDesconto, "ValorLiquidoNfse"));
        }

        [Fact]
        public void AliquotaEmFracaoOuSimplesNacAliqISS()
        {
            Action<tcInfDeclaracaoPrestacaoServico> simplesSemIss = rps =>
            {
                rps.OptanteSimplesNacional = 1;
                // A Simples Nacional RPS with zero ISS, the case where the rate source can differ.
                rps.Servico.Valores.ValorIss = 0;
            };
            // A sends the rate as a fraction, 0.05, even for this RPS.
            Assert.Equal("0.05", Ambiente.Campo(amb.Emite(Ambiente.Lote(A, simplesSemIss))[0], "Aliquota"));
            XmlNodeList notas = amb.Emite(Ambiente.Lote(B, simplesSemIss, Padrao));
            // For B the Simples RPS without ISS takes the configured rate, 2.01, while the plain
            // RPS in the same lot keeps 0.05, so the choice is made per RPS.
            Assert.Equal("2.01", Ambiente.Campo(notas[0], "Aliquota"));
            Assert.Equal("0.05", Ambiente.Campo(notas[1], "Aliquota"));
        }

        [Fact]
        public void RegimeEspecialTributacaoDaConfiguracaoOuDoRps()
        {
            Action<tcInfDeclaracaoPrestacaoServico> regime1 = rps =>
            {
                rps.RegimeEspecialTributacao = 1;
                rps.RegimeEspecialTributacaoSpecified = true;
            };
            // A passes the RPS's regime through, B sends 3 whatever the RPS says, and A omits the
            // field when the RPS has none.
            Assert.Equal("1", Ambiente.Campo(amb.Emite(Ambiente.Lote(A, regime1))[0], "RegimeEspecialTributacao"));
            Assert.Equal("3", Ambiente.Campo(amb.Emite(Ambiente.Lote(B, regime1))[0], "RegimeEspecialTributacao"));
            Assert.Null(Ambiente.Campo(amb.Emite(Ambiente.Lote(A, Padrao))[0], "RegimeEspecialTributacao"));
        }

        [Fact]
        public void EnviaCnaeNaoOmiteCodigoCnae()
        {
            // A sends the template's CNAE code; B leaves the field out.
            Assert.Equal("6209100", Ambiente.Campo(amb.Emite(Ambiente.Lote(A, Padrao))[0], "CodigoCnae"));
            Assert.Null(Ambiente.Campo(amb.Emite(Ambiente.Lote(B, Padrao))[0], "CodigoCnae"));
        }

        [Fact]
        public void RetornaNumeroNfseEncurtaONumeroDaCidade()
        {
            // These pin the outputs. The long number keeps only 123, leading zeros and a leading
            // non-digit are dropped, and an empty string gives 0 rather than an empty result.
            Assert.Equal("123", plugin_ginfes.retornaNumeroNfse("202300000123"));
            Assert.Equal("45", plugin_ginfes.retornaNumeroNfse("00045"));
            Assert.Equal("12", plugin_ginfes.retornaNumeroNfse("X12"));
            Assert.Equal("0", plugin_ginfes.retornaNumeroNfse(""));
        }

        [Fact]
        public void NumeroNotaPrefeituraDecideONumeroNasConsultas()
        {
            foreach (string cnpj in new[] { A, B })
            {
                BeltaroEnviarLoteRpsEnvio lote = Ambiente.Lote(cnpj, Padrao);
                // B's invoices carry the current year followed by eleven digits, A's at most six
                // digits.
                string padrao = cnpj == B ? "<InfNfse><Numero>" + DateTime.Now.Year + "\\d{11}</Numero>" : "<InfNfse><Numero>\\d{1,6}</Numero>";
                Assert.Matches(padrao, amb.EnviaSincrono(lote, amb.Url));

                BeltaroConsultarNfseRpsEnvio consulta = Ambiente.Le<BeltaroConsultarNfseRpsEnvio>("consultar-rps.xml");
                consulta.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item = cnpj;
                consulta.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero = lote.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;
                string resposta = "";
                amb.Plugin.BeltaroConsultarNfseRps(consulta, amb.Url, null, ref resposta);
                // The RPS query must show the number in the same form as the synchronous send did.
                Assert.Matches(padrao, resposta);
            }
        }

        [Fact]
        public void MontaCompNfseCompletaDatasERps()
        {
            // A plain instance, with no fixture, is enough for the parsing helper.
            plugin_ginfes plugin = new plugin_ginfes();
            string semDataRps = plugin.MontaCompNfse("<r><Numero>7</Numero><CodigoVerificacao>AB</CodigoVerificacao><DataEmissao>2023-01-05T10:30</DataEmissao><IdentificacaoRps><Numero/><Serie> </Serie><Tipo/></IdentificacaoRps></r>", A);
            // DataEmissao gains seconds.
            Assert.Contains("<Numero>7</Numero><CodigoVerificacao>AB</CodigoVerificacao><DataEmissao>2023-01-05T10:30:00</DataEmissao>", semDataRps);
            // An empty Numero and a blank Serie become 0 and an empty Tipo becomes 1. With no
            // DataEmissaoRps, the RPS date copies the invoice date.
            Assert.Contains("<IdentificacaoRps><Numero>0</Numero><Serie>0</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>2023-01-05T10:30:00</DataEmissao>", semDataRps);

            string comDataRps = plugin.MontaCompNfse("<r><Numero>7</Numero><CodigoVerificacao>AB</CodigoVerificacao><DataEmissao>2023-01-05T10:30:00</DataEmissao><IdentificacaoRps><Numero>9</Numero><Serie>B</Serie><Tipo>2</Tipo></IdentificacaoRps><DataEmissaoRps>2023-01-04</DataEmissaoRps></r>", A);
            // A date-only DataEmissaoRps gains T00:00:00 and feeds both the RPS date and
            // Competencia. The RPS keeps its own number, series and type, with Status 1.
            Assert.Contains("<IdentificacaoRps><Numero>9</Numero><Serie>B</Serie><Tipo>2</Tipo></IdentificacaoRps><DataEmissao>2023-01-04T00:00:00</DataEmissao><Status>1</Status></Rps><Competencia>2023-01-04T00:00:00</Competencia>", comDataRps);
        }

        [Fact]
        public void LoteEmProcessamentoDaSituacao2()
        {
            string resposta = "";
            amb.Plugin.BeltaroEnviarLoteRps(Ambiente.Lote(A, Padrao), amb.UrlLenta, null, ref resposta);
            BeltaroConsultarLoteRpsEnvio consulta = Ambiente.Le<BeltaroConsultarLoteRpsEnvio>("consultar-lote.xml");
            consulta.ConsultarLoteRpsEnvio.Protocolo = System.Text.RegularExpressions.Regex.Match(resposta, "<Protocolo>(.+)</Protocolo>").Groups[1].Value;
            amb.Plugin.BeltaroConsultarLoteRps(consulta, amb.UrlLenta, null, ref resposta);
            // Against UrlLenta the lot has not finished when queried, so the answer is situation 2
            // with message A02.
            Assert.Contains("<Situacao>2</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>A02</Codigo>", resposta);
        }

        [Fact]
        public void LoteQueNaoSaiDoProcessamentoDaLoteNaoProcessado()
        {
            // When the lot never leaves processing, EnviaSincrono, called here with 2 as its extra
            // argument, returns exactly Rotinas.LoteNaoProcessado().
            Assert.Equal(Rotinas.LoteNaoProcessado(), amb.EnviaSincrono(Ambiente.Lote(A, Padrao), amb.UrlLenta, 2));
        }

        [Fact]
        public void LoteRecusadoDaSituacao3ComAsMensagens()
        {
            BeltaroEnviarLoteRpsEnvio emitido = Ambiente.Lote(A, Padrao);
            // Issues this lot first so its RPS number is already used.
            amb.Emite(emitido);
            string repetido = emitido.EnviarLoteRpsEnvio.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;
            // The new lot reuses that number in one RPS and sets ValorServicos to zero in another,
            // so the refusal lists E10 for the repeated RPS, with its correction text, then E11.
            string resposta = amb.EnviaSincrono(Ambiente.Lote(A, rps => rps.Rps.IdentificacaoRps.Numero = repetido, rps => rps.Servico.Valores.ValorServicos = 0), amb.Url);
            Assert.Matches("<Situacao>3</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E10</Codigo><Mensagem>RPS " + repetido + " serie A tipo 1 ja informado</Mensagem><Correcao>[^<]+</Correcao></MensagemRetorno>" +
                "<MensagemRetorno><Codigo>E11</Codigo>", resposta);
        }

        [Fact]
        public void RespostaIlegivelDaE99()
        {
            BeltaroConsultarLoteRpsEnvio consulta = Ambiente.Le<BeltaroConsultarLoteRpsEnvio>("consultar-lote.xml");
            consulta.Ambiente = "p";
            string resposta = "";
            // UrlRespondendo makes the service reply with fixed text that is not XML.
            amb.Plugin.BeltaroConsultarLoteRps(consulta, Ambiente.UrlRespondendo("resposta sem xml"), null, ref resposta);
            // An unreadable reply becomes situation 1 with error E99 instead of an exception.
            Assert.Contains("<Situacao>1</Situacao><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>", resposta);
        }
    }
}
