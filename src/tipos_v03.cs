/*
 * Classes that XmlSerializer maps to and from the city's v03 XML, with one C# namespace per
 * schema. The tc* types are repeated in each namespace, so, for example, the
 * tcIdentificacaoPrestador of consultar_lote_rps_envio_v03 and that of consultar_nfse_envio_v03
 * are unrelated types, and values move between them only by copying fields. The *_resposta_v03
 * classes carry no XML attributes. Optional value elements follow the serializer's XxxSpecified
 * convention: a bool flag kept out of the XML by XmlIgnore decides whether the element is written,
 * and is set when one is read.
 */
using System;
using System.Xml.Serialization;

// The city's v03 XML types, in the form an XSD tool writes them, with only the members that
// plugin_ginfes uses. Each request's root is in its servico_*_envio_v03 namespace and the
// children of the tc* types in tipos_v03.

namespace enviar_lote_rps_envio_v03
{
    /// <summary>
    /// AnonymousType keeps the class from being a named schema type. XmlRoot fixes the document
    /// element as EnviarLoteRpsEnvio in the service namespace, the name and namespace that
    /// deserialization also requires.
    /// </summary>
    [XmlType(AnonymousType = true, Namespace = "http://www.ginfes.com.br/servico_enviar_lote_rps_envio_v03.xsd")]
    [XmlRoot(Namespace = "http://www.ginfes.com.br/servico_enviar_lote_rps_envio_v03.xsd", IsNullable = false)]
    public class EnviarLoteRpsEnvio
    {
        /// <summary>
        /// A null LoteRps is simply left out of the output, since reference members without
        /// IsNullable are omitted when null.
        /// </summary>
        public tcLoteRps LoteRps;
    }

    [XmlType(Namespace = "http://www.ginfes.com.br/tipos_v03.xsd")]
    public class tcLoteRps
    {
        public string NumeroLote;
        public string Cnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// Serialized exactly as set; nothing in this type derives it from ListaRps.Length.
        /// </summary>
        public int QuantidadeRps;
        /// <summary>
        /// Written as a ListaRps wrapper with one Rps element per array entry. For example, two
        /// entries give
        /// &lt;ListaRps&gt;&lt;Rps&gt;…&lt;/Rps&gt;&lt;Rps&gt;…&lt;/Rps&gt;&lt;/ListaRps&gt;; with
        /// IsNullable false, null entries are skipped rather than written as nil.
        /// </summary>
        [XmlArrayItem("Rps", IsNullable = false)]
        public tcRps[] ListaRps;
        /// <summary>
        /// Written as an unqualified Id attribute on the LoteRps element, not as a child element; a
        /// null value omits the attribute.
        /// </summary>
        [XmlAttribute]
        public string Id;
    }

    [XmlType(Namespace = "http://www.ginfes.com.br/tipos_v03.xsd")]
    public class tcRps
    {
        public tcInfRps InfRps;
    }

    [XmlType(Namespace = "http://www.ginfes.com.br/tipos_v03.xsd")]
    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        /// <summary>
        /// XmlSerializer writes a DateTime as xs:dateTime; whether an offset or Z follows depends
        /// on the value's Kind.
        /// </summary>
        public DateTime DataEmissao;
        public sbyte NaturezaOperacao;
        /// <summary>
        /// Written only when RegimeEspecialTributacaoSpecified is true. If the flag stays false,
        /// the element is omitted even when this field holds a non-zero value, and reading sets the
        /// flag when the element is present.
        /// </summary>
        public sbyte RegimeEspecialTributacao;
        [XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified;
        /// <summary>
        /// No Specified flag here, so the element is always written, as 0 when never assigned; the
        /// same holds for IncentivadorCultural and Status.
        /// </summary>
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivadorCultural;
        public sbyte Status;
        /// <summary>
        /// Optional because it is a reference: null omits the element.
        /// </summary>
        public tcIdentificacaoRps RpsSubstituido;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        /// <summary>
        /// The class has no members, so a non-null value is written as an empty
        /// IntermediarioServico element and null omits it.
        /// </summary>
        public tcIdentificacaoIntermediarioServico IntermediarioServico;
        [XmlAttribute]
        public string Id;
    }

    [XmlType(Namespace = "http://www.ginfes.com.br/tipos_v03.xsd")]
    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    [XmlType(Namespace = "http://www.ginfes.com.br/tipos_v03.xsd")]
    public class tcDadosServico
    {
        public tcValores Valores;
        public string ItemListaServico;
        /// <summary>
        /// Written only when CodigoCnaeSpecified is true; CodigoMunicipio below has no flag and is
        /// always written.
        /// </summary>
        public int CodigoCnae;
        [XmlIgnore]
        public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        public int CodigoMunicipio;
    }

    [XmlType(Namespace = "http://www.ginfes.com.br/tipos_v03.xsd")]
    public class tcValores
    {
        /// <summary>
        /// Decimals are written with XmlConvert, which uses a dot and keeps the scale: 1500.50m
        /// becomes "1500.50" and 1500.5m becomes "1500.5". ValorServicos and IssRetido are always
        /// written; every other value has its own Specified flag.
        /// </summary>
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
        public sbyte IssRetido;
        public decimal ValorIss;
        [XmlIgnore] public bool ValorIssSpecified;
        public decimal ValorIssRetido;
        [XmlIgnore] public bool ValorIssRetidoSpecified;
        public decimal OutrasRetencoes;
        [XmlIgnore] public bool OutrasRetencoesSpecified;
        public decimal BaseCalculo;
        [XmlIgnore] public bool BaseCalculoSpecified;
        /// <summary>
        /// Unlike the decimal fields, Aliquota is a string, so its text goes out exactly as set
        /// with no number formatting. It is still omitted unless AliquotaSpecified is true, because
        /// the Specified convention applies to reference members too.
        /// </summary>
        public string Aliquota;
        [XmlIgnore] public bool AliquotaSpecified;
        public decimal ValorLiquidoNfse;
        [XmlIgnore] public bool ValorLiquidoNfseSpecified;
        public decimal DescontoIncondicionado;
        [XmlIgnore] public bool DescontoIncondicionadoSpecified;
        public decimal DescontoCondicionado;
        [XmlIgnore] public bool DescontoCondicionadoSpecified;
    }

    [XmlType(Namespace = "http://www.ginfes.com.br/tipos_v03.xsd")]
    public class tcIdentificacaoPrestador
    {
        public string Cnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://www.ginfes.com.br/tipos_v03.xsd")]
    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    [XmlType(Namespace = "http://www.ginfes.com.br/tipos_v03.xsd")]
    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://www.ginfes.com.br/tipos_v03.xsd")]
    public class tcCpfCnpj
    {
        /// <summary>
        /// One field, two possible element names. On writing, ItemElementName picks the tag, so
        /// ItemElementName = Cpf with Item "123" gives &lt;Cpf&gt;123&lt;/Cpf&gt;; on reading, the
        /// serializer sets ItemElementName from the tag it found.
        /// </summary>
        [XmlElement("Cnpj", typeof(string))]
        [XmlElement("Cpf", typeof(string))]
        [XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore]
        public ItemChoiceType ItemElementName;
    }

    /// <summary>
    /// IncludeInSchema false keeps this enum out of any generated schema. Its member names must
    /// match the element names in the XmlElement attributes on Item, or the choice cannot be
    /// resolved.
    /// </summary>
    [XmlType(Namespace = "http://www.ginfes.com.br/tipos_v03.xsd", IncludeInSchema = false)]
    public enum ItemChoiceType
    {
        Cnpj,
        Cpf,
    }

    [XmlType(Namespace = "http://www.ginfes.com.br/tipos_v03.xsd")]
    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        /// <summary>
        /// Written only when CodigoMunicipioSpecified is true; Cep below likewise needs
        /// CepSpecified.
        /// </summary>
        [XmlIgnore]
        public bool CodigoMunicipioSpecified;
        public string Uf;
        public int Cep;
        [XmlIgnore]
        public bool CepSpecified;
    }

    [XmlType(Namespace = "http://www.ginfes.com.br/tipos_v03.xsd")]
    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    [XmlType(Namespace = "http://www.ginfes.com.br/tipos_v03.xsd")]
    public class tcIdentificacaoIntermediarioServico
    {
    }
}

namespace enviar_lote_rps_resposta_v03
{
    /// <summary>
    /// These response classes have no XML attributes, so the serializer would map each field to an
    /// element named after it, in the default namespace given to the serializer.
    /// </summary>
    public class EnviarLoteRpsResposta
    {
        public object Item;
        public ItemChoiceType ItemElementName;
    }

    public enum ItemChoiceType
    {
        ListaMensagemRetorno,
    }

    public class ListaMensagemRetorno
    {
        /// <summary>
        /// Without XmlArrayItem, the array maps to a MensagemRetorno wrapper whose items are named
        /// tcMensagemRetorno, after their type.
        /// </summary>
        public tcMensagemRetorno[] MensagemRetorno;
    }

    public class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }
}

namespace consultar_lote_rps_envio_v03
{
    [XmlType(AnonymousType = true, Namespace = "http://www.ginfes.com.br/servico_consultar_lote_rps_envio_v03.xsd")]
    [XmlRoot(Namespace = "http://www.ginfes.com.br/servico_consultar_lote_rps_envio_v03.xsd", IsNullable = false)]
    public class ConsultarLoteRpsEnvio
    {
        /// <summary>
        /// Own copy of tcIdentificacaoPrestador, declared below, so a Prestador from another
        /// namespace's type cannot be assigned here directly.
        /// </summary>
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    [XmlType(Namespace = "http://www.ginfes.com.br/tipos_v03.xsd")]
    public class tcIdentificacaoPrestador
    {
        public string Cnpj;
        public string InscricaoMunicipal;
    }
}

namespace consultar_lote_rps_resposta_v03
{
    /// <summary>
    /// Empty: the type maps no element content, and it is the same for the other *Resposta classes
    /// below.
    /// </summary>
    public class ConsultarLoteRpsResposta
    {
    }

    public class tcInfNfse
    {
        public string Id;
        public string Numero;
        public string CodigoVerificacao;
        public DateTime DataEmissao;
        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissaoRps;
        public sbyte NaturezaOperacao;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivadorCultural;
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcDadosPrestador PrestadorServico;
        public tcDadosTomador TomadorServico;
        public tcIdentificacaoIntermediarioServico IntermediarioServico;
        public tcIdentificacaoOrgaoGerador OrgaoGerador;
    }

    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    public class tcDadosServico
    {
        public tcValores Valores;
        public string ItemListaServico;
        public int CodigoCnae;
        public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        public int CodigoMunicipio;
    }

    public class tcValores
    {
        public decimal ValorServicos;
        public decimal ValorPis;
        public bool ValorPisSpecified;
        public decimal ValorCofins;
        public bool ValorCofinsSpecified;
        public decimal ValorInss;
        public bool ValorInssSpecified;
        public decimal ValorIr;
        public bool ValorIrSpecified;
        public decimal ValorCsll;
        public bool ValorCsllSpecified;
        public sbyte IssRetido;
    }

    public class tcDadosPrestador
    {
        public tcIdentificacaoPrestador IdentificacaoPrestador;
        public tcEndereco Endereco;
    }

    public class tcIdentificacaoPrestador
    {
        public string Cnpj;
        public string InscricaoMunicipal;
    }

    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcIdentificacaoIntermediarioServico
    {
        public string RazaoSocial;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcCpfCnpj
    {
        public string Item;
        public ItemChoiceType ItemElementName;
    }

    public enum ItemChoiceType
    {
        Cnpj,
        Cpf,
    }

    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        public bool CodigoMunicipioSpecified;
        public string Uf;
        /// <summary>
        /// Unlike tcEndereco in the send types, there is no CepSpecified flag here.
        /// </summary>
        public int Cep;
    }

    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    public class tcIdentificacaoOrgaoGerador
    {
        public int CodigoMunicipio;
        public string Uf;
    }
}

namespace consultar_situacao_lote_rps_envio_v03
{
    /// <summary>
    /// Same members as ConsultarLoteRpsEnvio; only the root namespace tells the two requests apart
    /// in the XML.
    /// </summary>
    [XmlType(AnonymousType = true, Namespace = "http://www.ginfes.com.br/servico_consultar_situacao_lote_rps_envio_v03.xsd")]
    [XmlRoot(Namespace = "http://www.ginfes.com.br/servico_consultar_situacao_lote_rps_envio_v03.xsd", IsNullable = false)]
    public class ConsultarSituacaoLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    [XmlType(Namespace = "http://www.ginfes.com.br/tipos_v03.xsd")]
    public class tcIdentificacaoPrestador
    {
        public string Cnpj;
        public string InscricaoMunicipal;
    }
}

namespace consultar_nfse_rps_envio_v03
{
    [XmlType(AnonymousType = true, Namespace = "http://www.ginfes.com.br/servico_consultar_nfse_rps_envio_v03.xsd")]
    [XmlRoot(Namespace = "http://www.ginfes.com.br/servico_consultar_nfse_rps_envio_v03.xsd", IsNullable = false)]
    public class ConsultarNfseRpsEnvio
    {
        /// <summary>
        /// Both elements are written in the service namespace of this root, while their children go
        /// into tipos_v03.
        /// </summary>
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    [XmlType(Namespace = "http://www.ginfes.com.br/tipos_v03.xsd")]
    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    [XmlType(Namespace = "http://www.ginfes.com.br/tipos_v03.xsd")]
    public class tcIdentificacaoPrestador
    {
        public string Cnpj;
        public string InscricaoMunicipal;
    }
}

namespace consultar_nfse_rps_resposta_v03
{
    public class ConsultarNfseRpsResposta
    {
    }
}

namespace consultar_nfse_envio_v03
{
    [XmlType(AnonymousType = true, Namespace = "http://www.ginfes.com.br/servico_consultar_nfse_envio_v03.xsd")]
    [XmlRoot(Namespace = "http://www.ginfes.com.br/servico_consultar_nfse_envio_v03.xsd", IsNullable = false)]
    public class ConsultarNfseEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string NumeroNfse;
    }

    [XmlType(Namespace = "http://www.ginfes.com.br/tipos_v03.xsd")]
    public class tcIdentificacaoPrestador
    {
        public string Cnpj;
        public string InscricaoMunicipal;
    }
}

namespace consultar_nfse_resposta_v03
{
    public class ConsultarNfseResposta
    {
    }
}

namespace cancelar_nfse_envio_v03
{
    [XmlType(AnonymousType = true, Namespace = "http://www.ginfes.com.br/servico_cancelar_nfse_envio_v03.xsd")]
    [XmlRoot(Namespace = "http://www.ginfes.com.br/servico_cancelar_nfse_envio_v03.xsd", IsNullable = false)]
    public class CancelarNfseEnvio
    {
        /// <summary>
        /// Form Unqualified writes Pedido with no namespace, unlike the first child of every other
        /// request root, which takes its root's service namespace; its own children still go into
        /// tipos_v03.
        /// </summary>
        [XmlElement(Form = System.Xml.Schema.XmlSchemaForm.Unqualified)]
        public tcPedidoCancelamento Pedido;
    }

    [XmlType(Namespace = "http://www.ginfes.com.br/tipos_v03.xsd")]
    public class tcPedidoCancelamento
    {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    [XmlType(Namespace = "http://www.ginfes.com.br/tipos_v03.xsd")]
    public class tcInfPedidoCancelamento
    {
        public tcIdentificacaoNfse IdentificacaoNfse;
        public string CodigoCancelamento;
        /// <summary>
        /// Written as an unqualified Id attribute on InfPedidoCancelamento; a null value omits it.
        /// </summary>
        [XmlAttribute]
        public string Id;
    }

    [XmlType(Namespace = "http://www.ginfes.com.br/tipos_v03.xsd")]
    public class tcIdentificacaoNfse
    {
        public string Numero;
        public string Cnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// Plain int with no Specified flag, so it is always written, as 0 when never set.
        /// </summary>
        public int CodigoMunicipio;
    }
}

namespace cancelar_nfse_resposta_v03
{
    public class CancelarNfseResposta
    {
    }
}
