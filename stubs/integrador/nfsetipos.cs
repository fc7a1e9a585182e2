// Stand-in for the NFS-e integrator's request library (nfsetipos): the ABRASF types that the
// host hands to a plug-in, with only the members plugin_ginfes uses. XmlSerializer reads them
// from a request file written in the ABRASF element names.
using System;
using System.Xml.Serialization;

namespace nfsetipos
{
    public class BeltaroEnviarLoteRpsEnvio
    {
        public string Ambiente;
        public EnviarLoteRpsEnvio EnviarLoteRpsEnvio;
        public ComplementoLote ComplementoLote;
    }

    public class ComplementoLote
    {
        public tcDadosPrestador DadosPrestador;
    }

    public class tcDadosPrestador
    {
        public tcEndereco Endereco;
    }

    public class BeltaroConsultarLoteRpsEnvio
    {
        public string Ambiente;
        public ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio;
    }

    public class BeltaroConsultarNfseRpsEnvio
    {
        public string Ambiente;
        public ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio;
    }

    public class BeltaroConsultarNfseEnvio
    {
        public string Ambiente;
        public ConsultarNfseFaixaEnvio ConsultarNfseFaixaEnvio;
    }

    public class BeltaroCancelarNfseEnvio
    {
        public string Ambiente;
        public CancelarNfseEnvio CancelarNfseEnvio;
    }

    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
    }

    public class tcLoteRps
    {
        [XmlAttribute]
        public string Id;
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int QuantidadeRps;
        [XmlArrayItem("Rps")]
        public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    public class tcDeclaracaoPrestacaoServico
    {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    public class tcInfDeclaracaoPrestacaoServico
    {
        public tcInfRps Rps;
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        public tcDadosIntermediario Intermediario;
        public tcDadosConstrucaoCivil ConstrucaoCivil;
        public sbyte RegimeEspecialTributacao;
        [XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivoFiscal;
    }

    public class tcDadosConstrucaoCivil
    {
    }

    public class tcInfRps
    {
        [XmlAttribute]
        public string Id;
        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissao;
        public sbyte Status;
        public tcIdentificacaoRps RpsSubstituido;
    }

    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    public class tcDadosServico
    {
        public tcValoresDeclaracaoServico Valores;
        public sbyte IssRetido;
        [XmlIgnore]
        public bool ResponsavelRetencaoSpecified;
        public string ItemListaServico;
        public int CodigoCnae;
        [XmlIgnore]
        public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        public int CodigoMunicipio;
        public string CodigoPais;
        public sbyte ExigibilidadeISS;
        [XmlIgnore]
        public bool MunicipioIncidenciaSpecified;
        public string NumeroProcesso;
    }

    public class tcValoresDeclaracaoServico
    {
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        [XmlIgnore] public bool ValorDeducoesSpecified;
        public decimal ValorPis;
        [XmlIgnore] public bool ValorPisSpecified;
        public decimal ValorCofins;
        [XmlIgnore] public bool ValorCofinsSpecified;
        public decimal ValorInss;
        [XmlIgnore] public bool ValorInssSpecified;
        public decimal ValorIr;
        [XmlIgnore] public bool ValorIrSpecified;
        public decimal ValorCsll;
        [XmlIgnore] public bool ValorCsllSpecified;
        public decimal OutrasRetencoes;
        [XmlIgnore] public bool OutrasRetencoesSpecified;
        public decimal ValorIss;
        [XmlIgnore] public bool ValorIssSpecified;
        public decimal Aliquota;
        [XmlIgnore] public bool AliquotaSpecified;
        public decimal DescontoIncondicionado;
        [XmlIgnore] public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore] public bool DescontoCondicionadoSpecified;
    }

    public enum ItemChoiceType
    {
        Cnpj,
        Cpf,
    }

    public class tcCpfCnpj
    {
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    public class tcIdentificacaoPrestador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcIdentificacaoIntermediario
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcDadosIntermediario
    {
        public tcIdentificacaoIntermediario IdentificacaoIntermediario;
        public string RazaoSocial;
    }

    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        [XmlIgnore]
        public bool CodigoMunicipioSpecified;
        public string Uf;
        [XmlIgnore]
        public bool CodigoPaisSpecified;
        public string Cep;
    }

    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    public class ConsultarNfseFaixaEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public tcFaixa Faixa;
    }

    public class tcFaixa
    {
        public string NumeroNfseInicial;
    }

    public class CancelarNfseEnvio
    {
        public tcPedidoCancelamento Pedido;
    }

    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    public class tcInfPedidoCancelamento
    {
        [XmlAttribute]
        public string Id;
        public tcIdentificacaoNfse IdentificacaoNfse;
        public sbyte CodigoCancelamento;
    }

    public class tcIdentificacaoNfse
    {
        public string Numero;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int CodigoMunicipio;
    }

    public enum ItemsChoiceType3
    {
        ListaMensagemRetorno,
    }

    public class EnviarLoteRpsResposta
    {
        public object[] Items;
        public ItemsChoiceType3[] ItemsElementName;
    }

    public class ListaMensagemRetorno
    {
        public tcMensagemRetorno[] MensagemRetorno;
    }

    public class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }

    public class ConsultarLoteRpsResposta
    {
    }

    public class ConsultarNfseRpsResposta
    {
    }

    public class ConsultarNfseFaixaResposta
    {
    }

    public class CancelarNfseResposta
    {
    }

    public class tcInfNfse
    {
        public string Id;
        public string Numero;
        public string CodigoVerificacao;
        public DateTime DataEmissao;
        public string NfseSubstituida;
        public string OutrasInformacoes;
        public tcValoresNfse ValoresNfse;
        [XmlIgnore]
        public bool ValorCreditoSpecified;
        public tcEndereco EnderecoPrestadorServico;
        public tcIdentificacaoOrgaoGerador OrgaoGerador;
        public tcDeclaracaoPrestacaoServico DeclaracaoPrestacaoServico;
    }

    public class tcValoresNfse
    {
        [XmlIgnore] public bool BaseCalculoSpecified;
        [XmlIgnore] public bool AliquotaSpecified;
        [XmlIgnore] public bool ValorIssSpecified;
        public decimal ValorLiquidoNfse;
    }

    public class tcIdentificacaoOrgaoGerador
    {
        public int CodigoMunicipio;
        public string Uf;
    }
}
