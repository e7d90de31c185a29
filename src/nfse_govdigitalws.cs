/*
 * Serialization classes for the municipal ABRASF request layout. XmlSerializer turns an
 * EnviarLoteRpsEnvio, CancelarNfseEnvio or SubstituirNfseEnvio graph into XML with every element
 * in the ABRASF namespace, set by XmlRoot on those roots and by XmlType on the nested types.
 * Optional value-type elements follow the Specified pattern: each XmlIgnore bool decides whether
 * its sibling member is written. Null references are left out, and tcCpfCnpj writes a single Cnpj
 * or Cpf element.
 */
using System;
using System.Xml.Serialization;

// Leiaute ABRASF 2.0x do município (nfse_govdigitalws.xsd), só com os membros que o plug-in usa.
namespace nfse_govdigitalws {

    /// <summary>
    /// IsNullable = false means a null root is not written as an xsi:nil element.
    /// </summary>
    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class EnviarLoteRpsEnvio {
        public tcLoteRps LoteRps;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class CancelarNfseEnvio {
        public tcPedidoCancelamento Pedido;
    }

    [XmlRoot(Namespace = "http://www.abrasf.org.br/nfse.xsd", IsNullable = false)]
    public class SubstituirNfseEnvio {
        public SubstituirNfseEnvioSubstituicaoNfse SubstituicaoNfse;
    }

    /// <summary>
    /// Marks the schema's inline type for the SubstituicaoNfse element, so the type carries no
    /// schema type name of its own.
    /// </summary>
    [XmlType(AnonymousType = true, Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class SubstituirNfseEnvioSubstituicaoNfse {
        [XmlAttribute] public string Id;
        public tcPedidoCancelamento Pedido;
        public tcDeclaracaoPrestacaoServico Rps;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcLoteRps {
        /// <summary>
        /// A null string attribute is omitted by XmlSerializer, so versao appears only when set.
        /// </summary>
        [XmlAttribute] public string Id;
        [XmlAttribute] public string versao;
        public string NumeroLote;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        /// <summary>
        /// An int with no Specified companion is always written, even as 0. Nothing in this class
        /// ties it to ListaRps.Length.
        /// </summary>
        public int QuantidadeRps;
        /// <summary>
        /// Each array item becomes an Rps element inside ListaRps; for example, two items give two
        /// Rps children. A null array omits ListaRps entirely.
        /// </summary>
        [XmlArrayItem("Rps", IsNullable = false)] public tcDeclaracaoPrestacaoServico[] ListaRps;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcDeclaracaoPrestacaoServico {
        public tcInfDeclaracaoPrestacaoServico InfDeclaracaoPrestacaoServico;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcInfDeclaracaoPrestacaoServico {
        [XmlAttribute] public string Id;
        public tcInfRps Rps;
        /// <summary>
        /// DataType "date" writes only the date part, so any time of day in the DateTime is
        /// dropped.
        /// </summary>
        [XmlElement(DataType = "date")] public DateTime Competencia;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
        /// <summary>
        /// Written only when RegimeEspecialTributacaoSpecified is true. The bool defaults to false,
        /// so the element is absent unless the caller sets it.
        /// </summary>
        public sbyte RegimeEspecialTributacao;
        [XmlIgnore] public bool RegimeEspecialTributacaoSpecified;
        /// <summary>
        /// OptanteSimplesNacional and IncentivoFiscal have no Specified flag, so they are always
        /// written, as 0 when left unset.
        /// </summary>
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivoFiscal;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcInfRps {
        public tcIdentificacaoRps IdentificacaoRps;
        [XmlElement(DataType = "date")] public DateTime DataEmissao;
        public sbyte Status;
        /// <summary>
        /// Left null, RpsSubstituido produces no element.
        /// </summary>
        public tcIdentificacaoRps RpsSubstituido;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcIdentificacaoRps {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcDadosServico {
        public tcValoresDeclaracaoServico Valores;
        public sbyte IssRetido;
        public sbyte ResponsavelRetencao;
        /// <summary>
        /// The same rule applies to each Specified bool below: false, the default, suppresses the
        /// paired element regardless of its value.
        /// </summary>
        [XmlIgnore] public bool ResponsavelRetencaoSpecified;
        public string ItemListaServico;
        public int CodigoCnae;
        [XmlIgnore] public bool CodigoCnaeSpecified;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        /// <summary>
        /// CodigoMunicipio is always written, unlike MunicipioIncidencia further down, which needs
        /// MunicipioIncidenciaSpecified.
        /// </summary>
        public int CodigoMunicipio;
        public string CodigoPais;
        public sbyte ExigibilidadeISS;
        public int MunicipioIncidencia;
        [XmlIgnore] public bool MunicipioIncidenciaSpecified;
        public string NumeroProcesso;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcValoresDeclaracaoServico {
        /// <summary>
        /// ValorServicos is the only amount here that is always written. Decimals are written in
        /// invariant form with the scale kept, so 150.50m becomes 150.50.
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

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcIdentificacaoPrestador {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcIdentificacaoTomador {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcDadosTomador {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcEndereco {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        /// <summary>
        /// Without CodigoMunicipioSpecified the address is written with no CodigoMunicipio at all.
        /// </summary>
        [XmlIgnore] public bool CodigoMunicipioSpecified;
        public string Uf;
        public string Cep;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcContato {
        public string Telefone;
        public string Email;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcCpfCnpj {
        /// <summary>
        /// ItemElementName chooses the element name for Item. Its default is Cnpj, the first enum
        /// member, so a CPF number is written as Cnpj unless ItemElementName is set to Cpf.
        /// </summary>
        [XmlElement("Cnpj", typeof(string)), XmlElement("Cpf", typeof(string)), XmlChoiceIdentifier("ItemElementName")]
        public string Item;
        [XmlIgnore] public ItemChoiceType ItemElementName;
    }

    /// <summary>
    /// Excluded from generated schemas because the enum exists only to drive the Cnpj or Cpf
    /// choice.
    /// </summary>
    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd", IncludeInSchema = false)]
    public enum ItemChoiceType {
        Cnpj,
        Cpf,
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcPedidoCancelamento {
        public tcInfPedidoCancelamento InfPedidoCancelamento;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcInfPedidoCancelamento {
        [XmlAttribute] public string Id;
        public tcIdentificacaoNfse IdentificacaoNfse;
        /// <summary>
        /// CodigoCancelamento reaches the XML only when CodigoCancelamentoSpecified is true.
        /// </summary>
        public sbyte CodigoCancelamento;
        [XmlIgnore] public bool CodigoCancelamentoSpecified;
    }

    [XmlType(Namespace = "http://www.abrasf.org.br/nfse.xsd")]
    public class tcIdentificacaoNfse {
        public string Numero;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
        public int CodigoMunicipio;
    }
}
