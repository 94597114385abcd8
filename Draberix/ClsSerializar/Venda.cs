/*
 * Defines the serializable sale record _VendaPDV, built from header, register, totals, payment and
 * financial parts plus a list of Prod items, and a separate cancellation record. _DeSerializar
 * reads these types back from binary files. Every class carries [Serializable], because nested and
 * referenced types need the attribute themselves. The initializers and _VendaPDV.Start decide
 * which members start non-null: string fields and dadosTEF start as null.
 */
using System;
using System.Collections.Generic;
using Draberix.Solus;

namespace ClsSerializar
{
    /// <summary>
    /// This is one element of _InfoVenda.CodPedidos.
    /// </summary>
    [Serializable]
    public class Pedido
    {
        public int CodPedido { get; set; }
        public string Status { get; set; }
    }

    [Serializable]
    public class _DadosCliente
    {
        public string CNPJ { get; set; }
        public string CPF { get; set; }
        public string RazaoSocial { get; set; }
        public int CodCli { get; set; }
    }

    /// <summary>
    /// CodPedidos and DadosCliente start non-null. The string fields start as null and
    /// DataHoraAutorizacao starts as DateTime.MinValue.
    /// </summary>
    [Serializable]
    public class _InfoVenda
    {
        public int TipoVda { get; set; }
        public string ModeloDoc { get; set; }
        public int Id_Externo { get; set; }
        public List<Pedido> CodPedidos { get; set; } = new List<Pedido>();
        public _DadosCliente DadosCliente { get; set; } = new _DadosCliente();
        public decimal PercDescComissao { get; set; }
        public int LastUpdateSql { get; set; }
        public int CodComanda { get; set; }
        public int IDPDV { get; set; }
        public int CODDEVOLUCAO { get; set; }
        public bool updateFiscal { get; set; }
        public string ChaveAcesso { get; set; }
        public string AssinaturaQrCode { get; set; }
        public int Ambiente { get; set; }
        public DateTime DataHoraAutorizacao { get; set; }
        public string ProtocoloAutorizacao { get; set; }
    }

    [Serializable]
    public class _InfoCaixa
    {
        public int Coo { get; set; }
        public int PDV { get; set; }
        public int CodLoja { get; set; }
        public int CodOper { get; set; }
        public string nomeOper { get; set; }
        public int CodMovimento { get; set; }
        public int Serie { get; set; }
        public DateTime DtHrAtual { get; set; }
        public DateTime DtMovto { get; set; }
        public string ModeloEcf { get; set; }
        public string NumeroSerieEcf { get; set; }
    }

    /// <summary>
    /// TotalImposto is created by its initializer, so totals code can read its members on a fresh
    /// instance without a null check.
    /// </summary>
    [Serializable]
    public class _Valores
    {
        public decimal Pagar { get; set; }
        public decimal Pago { get; set; }
        public decimal Compra { get; set; }
        public decimal TotalAcrescimo { get; set; }
        public decimal TotalDesconto { get; set; }
        public decimal Troco { get; set; }
        public TotalImposto TotalImposto { get; set; } = new TotalImposto();
        public int ValorTotalPontosProdutos { get; set; }
    }

    [Serializable]
    public class _Observacoes
    {
        /// <summary>
        /// Starts as "" instead of null, so text can be appended or printed without a null check.
        /// </summary>
        public string Observacao { get; set; } = "";
    }

    /// <summary>
    /// Almost every field is a string. Only valor_total is a decimal, and
    /// data_transacao_comprovante is a nullable DateTime. That nullable date lets a missing date
    /// stay null instead of DateTime.MinValue, while dh_transacao_comprovante keeps the text form.
    /// </summary>
    [Serializable]
    public class _DadosTEF
    {
        public string bin_cartao { get; set; }
        public string cod_autorizacao { get; set; }
        public string cod_rede_autorizadora { get; set; }
        public string cod_transacao { get; set; }
        public string comando { get; set; }
        public DateTime? data_transacao_comprovante { get; set; }
        public string dh_transacao_comprovante { get; set; }
        public string finalizacao { get; set; }
        public string identificacao { get; set; }
        public string mensagem_operador { get; set; }
        public string nome_produto { get; set; }
        public string nsu { get; set; }
        public string qtde_parcelas { get; set; }
        public string tipo_parcelamento { get; set; }
        public decimal valor_total { get; set; }
    }

    [Serializable]
    public class _FormaPGTO
    {
        public int CodForma { get; set; }
        public string Descricao { get; set; }
        public decimal ValorForma { get; set; }
        public decimal ValorPago { get; set; }
        public decimal ValorPagar { get; set; }
        public int IDAdministradora { get; set; }
        public int IDCondicao { get; set; }
        public decimal TaxaForma { get; set; }
        public decimal VlrAcrescimo { get; set; }
        public decimal PercAcrescimo { get; set; }
        public string EscrituraEFDICMS { get; set; }
        /// <summary>
        /// Has no initializer, so it stays null unless something assigns it. Code that reads it
        /// must check for null first.
        /// </summary>
        public _DadosTEF dadosTEF { get; set; }
    }

    [Serializable]
    public class _Financeiro
    {
        /// <summary>
        /// The enum has only two numeric values. 0 is named Debito, credito and Receber; 1 is named
        /// Credito, debito, Pagar and Recebimento. Names that share a value compare equal, and
        /// ToString on such a value may return any of the names for it.
        /// </summary>
        public enum _TipoTrans
        {
            Debito = 0,
            Credito = 1,
            credito = Debito,
            Receber = Debito,
            debito = Credito,
            Pagar = Credito,
            Recebimento = Credito
        }

        public bool Aberto { get; set; }
        public string Agencia { get; set; }
        public int Banco { get; set; }
        public int IDAdministradora { get; set; }
        public int CodFormaPgto { get; set; }
        public int CodForn { get; set; }
        public int CodOperacao { get; set; }
        public DateTime DtVenc { get; set; }
        public _TipoTrans TipoTrans { get; set; }
        public decimal VlrTit { get; set; }
        public decimal VlrSemTxAdm { get; set; }
        public string NrCheque { get; set; }
        public string CtCorrente { get; set; }
    }

    /// <summary>
    /// The parts are created by Start, called from the constructor. Cancelado and the company
    /// regime and rate fields are plain values outside Start.
    /// </summary>
    [Serializable]
    public class _VendaPDV
    {
        public _InfoVenda InfoVenda { get; set; }
        public _InfoCaixa InfoCaixa { get; set; }
        public _Valores Valores { get; set; }
        public List<Prod> ItensCupom { get; set; }
        public List<_FormaPGTO> FormasList { get; set; }
        public List<_Financeiro> FinancList { get; set; }
        public _Observacoes Observacoes { get; set; }
        public bool Cancelado { get; set; }
        public string Regime_Incidencia_Empresa { get; set; }
        public string Regime_Tributacao_Empresa { get; set; }
        public decimal AliqImpCFSN_Empresa { get; set; }

        public _VendaPDV()
        {
            Start();
        }

        /// <summary>
        /// Replaces every part and list with a new empty one, so calling Start on an existing sale
        /// discards its items, payments and financial entries. It leaves Cancelado, the Regime_*
        /// strings and AliqImpCFSN_Empresa as they were.
        /// </summary>
        public void Start()
        {
            InfoVenda = new _InfoVenda();
            InfoCaixa = new _InfoCaixa();
            Valores = new _Valores();
            ItensCupom = new List<Prod>();
            FormasList = new List<_FormaPGTO>();
            FinancList = new List<_Financeiro>();
            Observacoes = new _Observacoes();
        }
    }

    /// <summary>
    /// A flat record with no nested objects. It is read back by _DeSerializar.CNC.
    /// </summary>
    [Serializable]
    public class CancelRecord
    {
        public int Coo { get; set; }
        public int PDV { get; set; }
        public int Tipo { get; set; }
        public int codOper { get; set; }
        public string nomeOper { get; set; }
        public string ChaveAcessoCanc { get; set; }
        public string AssinaturaQrCodeCanc { get; set; }
        public DateTime DataHoraCanc { get; set; }
        public DateTime DtMovto { get; set; }
    }
}
