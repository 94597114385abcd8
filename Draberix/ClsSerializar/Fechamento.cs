/*
 * Defines serializable data holders for two records that _DeSerializar reads back from binary
 * files: MapaResumo and _FechamentoCaixa. _FechamentoCaixa owns three child lists built from the
 * other classes here. None of the classes has behaviour. Each class carries its own
 * [Serializable], because the attribute on an outer type does not extend to its nested types or to
 * the types it references. Numeric fields default to 0 and DateTime fields to DateTime.MinValue
 * until they are assigned.
 */
using System;
using System.Collections.Generic;

namespace ClsSerializar
{
    /// <summary>
    /// Counters are ints and accumulated amounts are decimals. All totals live in the nested _Total
    /// object instead of on this class.
    /// </summary>
    [Serializable]
    public class MapaResumo
    {
        /// <summary>
        /// Marked [Serializable] separately because the attribute on MapaResumo does not cover this
        /// nested type. Every property is a decimal that starts at 0.
        /// </summary>
        [Serializable]
        public class _Total
        {
            public decimal Bruto { get; set; }
            public decimal Liquido { get; set; }
            public decimal Cancelamento { get; set; }
            public decimal Acrescimo { get; set; }
            public decimal Desconto { get; set; }
            public decimal TotalOperNF { get; set; }
            public decimal AcrescimoNF { get; set; }
            public decimal DescontoNF { get; set; }
            public decimal CancelamentoNF { get; set; }
            public decimal TA { get; set; }
            public decimal TB { get; set; }
            public decimal TC { get; set; }
            public decimal TD { get; set; }
            public decimal TE { get; set; }
            public decimal TF { get; set; }
            public decimal TG { get; set; }
            public decimal TH { get; set; }
            public decimal TI { get; set; }
            public decimal TJ { get; set; }
            public decimal TK { get; set; }
            public decimal TL { get; set; }
            public decimal TM { get; set; }
            public decimal TN { get; set; }
            public decimal TO { get; set; }
            public decimal TP { get; set; }
            public decimal SubsTributaria { get; set; }
            public decimal NaoTributado { get; set; }
            public decimal Isento { get; set; }
        }

        public int PDV { get; set; }
        public DateTime Data { get; set; }
        public int NrECF { get; set; }
        public int CoCancelFiscal { get; set; }
        public int CoInicial { get; set; }
        public int CoFinal { get; set; }
        public int NrReducoes { get; set; }
        public int CoReinicio { get; set; }
        public decimal GTInicial { get; set; }
        public decimal GTTotal { get; set; }
        /// <summary>
        /// The initializer means a newly constructed MapaResumo never has a null Total. A
        /// deserialized instance holds whatever was stored, and the setter still accepts null.
        /// </summary>
        public _Total Total { get; set; } = new _Total();
    }

    /// <summary>
    /// This is the element type of _FechamentoCaixa.Formas. CodForma is its only integer key, and
    /// all the amounts start at 0.
    /// </summary>
    [Serializable]
    public class _FormasFechamento
    {
        public int CodForma { get; set; }
        public string Descricao { get; set; }
        public decimal VlrForma { get; set; }
        public decimal VlrInformado { get; set; }
        public decimal VlrSangria { get; set; }
        public decimal VlrSuprimento { get; set; }
        public decimal VlrTotalRecargaForma { get; set; }
        public decimal VlrTotalVendaForma { get; set; }
    }

    /// <summary>
    /// This is the element type of _FechamentoCaixa.ItensFechamento. It pairs a sold quantity with
    /// an informed quantity for each Codigo.
    /// </summary>
    [Serializable]
    public class _ItemFechamentoCaixa
    {
        public int IDRef { get; set; }
        public string Codigo { get; set; }
        public decimal QtdVendido { get; set; }
        public decimal QtdInformado { get; set; }
        public string Descricao { get; set; }
        public string Tipo { get; set; }
    }

    /// <summary>
    /// This is the element type of _FechamentoCaixa.ItemVendidosFechamento. The upper-case property
    /// names are kept as they stand.
    /// </summary>
    [Serializable]
    public class _ItemVendidosFechamentoCaixa
    {
        public int IDFECHAMENTO { get; set; }
        public int CODPROD { get; set; }
        public decimal QUANTIDADE { get; set; }
        public decimal ESTOQUEATUALFECHAMENTO { get; set; }
    }

    /// <summary>
    /// Holds flat decimal totals plus three child lists. NrCancelamentos is a decimal like the
    /// amounts, not an int.
    /// </summary>
    [Serializable]
    public class _FechamentoCaixa
    {
        public int idPDV { get; set; }
        public DateTime dtFechamento { get; set; }
        public DateTime dtMovto { get; set; }
        public int CodOperador { get; set; }
        public decimal TotalVendas { get; set; }
        public decimal TotalSuprimento { get; set; }
        public decimal TotalAbertura { get; set; }
        public decimal TotalSangria { get; set; }
        public decimal TotalContraVale { get; set; }
        public decimal TotalDesconto { get; set; }
        public decimal TotalAcrescimo { get; set; }
        public decimal TotalCancelados { get; set; }
        public decimal TotalCancelamentoItem { get; set; }
        public decimal NrCancelamentos { get; set; }
        public decimal VlrInfoOperador { get; set; }
        public decimal TotalRecargaCelular { get; set; }
        public decimal TotalBaixaTitulos { get; set; }
        public decimal TotalTroco { get; set; }
        public decimal TotalTrocoRecarga { get; set; }
        /// <summary>
        /// The three list initializers let code call Add on a fresh instance without a null check.
        /// A setter can still replace a list with null.
        /// </summary>
        public List<_FormasFechamento> Formas { get; set; } = new List<_FormasFechamento>();
        public List<_ItemFechamentoCaixa> ItensFechamento { get; set; } = new List<_ItemFechamentoCaixa>();
        public List<_ItemVendidosFechamentoCaixa> ItemVendidosFechamento { get; set; } = new List<_ItemVendidosFechamentoCaixa>();
    }
}
