/*
 * Data holders that describe a product line item together with its tax, discount and flag
 * sub-objects. Each class is marked Serializable so instances can pass through .NET serialization.
 * Prod.Assign copies another Prod member by member. The percent and flag sub-objects are kept and
 * receive the values, while TotalImposto, Desconto and Acrescimo are replaced with fresh copies,
 * so no sub-object ends up shared with the source.
 */
using System;

namespace Draberix.Solus
{
    /// <summary>
    /// Holds tax totals split into federal, state and municipal parts plus a total percentage.
    /// Nothing here checks that the parts add up to vlrTotal.
    /// </summary>
    [Serializable]
    public class TotalImposto
    {
        public decimal vlrTotal { get; set; }
        public decimal vlrFederal { get; set; }
        public decimal vlrEstadual { get; set; }
        public decimal vlrMunicipal { get; set; }
        public decimal percTotal { get; set; }

        /// <summary>
        /// Copies all five values into this instance, which keeps its identity; a null source
        /// throws NullReferenceException.
        /// </summary>
        public void Assign(TotalImposto source)
        {
            vlrTotal = source.vlrTotal;
            vlrFederal = source.vlrFederal;
            vlrEstadual = source.vlrEstadual;
            vlrMunicipal = source.vlrMunicipal;
            percTotal = source.percTotal;
        }
    }

    [Serializable]
    public class DecimalType
    {
        public decimal Value { get; set; }

        /// <summary>
        /// Copies only the value, so two DecimalType objects stay independent after Assign.
        /// </summary>
        public void Assign(DecimalType source)
        {
            Value = source.Value;
        }
    }

    [Serializable]
    public class PercentType
    {
        /// <summary>
        /// The percentage is stored as given; no range is enforced.
        /// </summary>
        public decimal Percent { get; set; }
    }

    [Serializable]
    public class ProdFlags
    {
        public bool Servico { get; set; }
        public bool CartaoPromocao { get; set; }
    }

    [Serializable]
    public class Prod
    {
        public bool Ativo { get; set; }
        public string CodBarra { get; set; }
        public int CodVendedor { get; set; }
        public DateTime DtHrAtual { get; set; }
        /// <summary>
        /// These are get-only and created with the Prod, so they are never null, and Assign writes
        /// into them instead of replacing them.
        /// </summary>
        public PercentType Comissao { get; } = new PercentType();
        public PercentType ICMS { get; } = new PercentType();
        public PercentType IPI { get; } = new PercentType();
        public ProdFlags Flags { get; } = new ProdFlags();
        public decimal Qtde { get; set; }
        public decimal Custo { get; set; }
        public decimal VlrTotal { get; set; }
        public decimal VlrVenda { get; set; }
        public bool Importado { get; set; }
        public string CodBarraEmbalagem { get; set; }
        public string NrSerie { get; set; }
        public string Receita { get; set; }
        public string Unidade { get; set; }
        public int CODPROD { get; set; }
        /// <summary>
        /// CodProd is an alias: both names read and write the same CODPROD value.
        /// </summary>
        public int CodProd { get { return CODPROD; } set { CODPROD = value; } }
        public int CODTIPOPRODUTO { get; set; }
        public int CSTPIS { get; set; }
        public int CSTCOFINS { get; set; }
        public int CodCFOP { get; set; }
        public string EX_IPI { get; set; }
        public decimal PERCCOFINS { get; set; }
        public decimal PERCPIS { get; set; }
        public int IdNaturezaReceitaPIS { get; set; }
        public int IdNaturezaReceitaCOFINS { get; set; }
        public string Descricao { get; set; }
        public string DescricaoPDV { get; set; }
        public int idRef { get; set; }
        public string Aliquota { get; set; }
        public string Ncm { get; set; }
        /// <summary>
        /// These start with their own instances but can be reassigned; Assign always replaces them
        /// with new copies.
        /// </summary>
        public TotalImposto TotalImposto { get; set; } = new TotalImposto();
        public DecimalType Desconto { get; set; } = new DecimalType();
        public DecimalType Acrescimo { get; set; } = new DecimalType();
        public int CodGenero { get; set; }
        public int CodGrupo { get; set; }
        public int CodSubGrupo { get; set; }
        public string SitTrib { get; set; }
        public string Origem { get; set; }
        public int CodPedido { get; set; }
        public int CodComanda { get; set; }
        public string Cest { get; set; }
        public int Pontos { get; set; }
        public string JustificativaCancelamento { get; set; }

        /// <summary>
        /// Copies every property except Flags.CartaoPromocao, CodPedido, CodComanda and
        /// JustificativaCancelamento, which keep the target's current values.
        /// </summary>
        public void Assign(Prod source)
        {
            Ativo = source.Ativo;
            CodBarra = source.CodBarra;
            CodVendedor = source.CodVendedor;
            DtHrAtual = source.DtHrAtual;
            // Values go into the target's own sub-objects, so any reference already held to
            // target.ICMS or target.Flags stays valid and sees the new values.
            Comissao.Percent = source.Comissao.Percent;
            ICMS.Percent = source.ICMS.Percent;
            IPI.Percent = source.IPI.Percent;
            Flags.Servico = source.Flags.Servico;
            Qtde = source.Qtde;
            Custo = source.Custo;
            VlrTotal = source.VlrTotal;
            VlrVenda = source.VlrVenda;
            Importado = source.Importado;
            CodBarraEmbalagem = source.CodBarraEmbalagem;
            NrSerie = source.NrSerie;
            Receita = source.Receita;
            Unidade = source.Unidade;
            CODPROD = source.CODPROD;
            CODTIPOPRODUTO = source.CODTIPOPRODUTO;
            CSTPIS = source.CSTPIS;
            CSTCOFINS = source.CSTCOFINS;
            CodCFOP = source.CodCFOP;
            EX_IPI = source.EX_IPI;
            PERCCOFINS = source.PERCCOFINS;
            PERCPIS = source.PERCPIS;
            IdNaturezaReceitaPIS = source.IdNaturezaReceitaPIS;
            IdNaturezaReceitaCOFINS = source.IdNaturezaReceitaCOFINS;
            Descricao = source.Descricao;
            DescricaoPDV = source.DescricaoPDV;
            idRef = source.idRef;
            Aliquota = source.Aliquota;
            Ncm = source.Ncm;
            // New instances are created before copying, so later edits to the copy's taxes,
            // discount or surcharge never reach the source.
            TotalImposto = new TotalImposto();
            TotalImposto.Assign(source.TotalImposto);
            Desconto = new DecimalType();
            Desconto.Assign(source.Desconto);
            Acrescimo = new DecimalType();
            Acrescimo.Assign(source.Acrescimo);
            CodGenero = source.CodGenero;
            CodGrupo = source.CodGrupo;
            CodSubGrupo = source.CodSubGrupo;
            SitTrib = source.SitTrib;
            Origem = source.Origem;
            Cest = source.Cest;
            Pontos = source.Pontos;
        }
    }
}
