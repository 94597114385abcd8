/*
 * Value type describing one cash-register closing: identifiers, dates, operator data and decimal
 * totals, each a plain property over a private field with no checks. blFechamentoCaixa treats an
 * IDFECHAMENTO of zero or less as no closing, which is also what a default instance holds. It uses
 * DTMOVTO to find the other PDVs' closings for the same date. Unset DateTime members hold
 * DateTime.MinValue.
 */
using System;

namespace Draberix.Solus.Service.Models
{
    struct mlFechamentoCaixa
    {
        /// <summary>
        /// Only a positive value lets IsTodosFechamentosProcessados and ConsolidarDadosById
        /// proceed.
        /// </summary>
        int idFechamento;

        public int IDFECHAMENTO
        {
            get { return idFechamento; }
            set { idFechamento = value; }
        }
        int pdv;

        public int PDV
        {
            get { return pdv; }
            set { pdv = value; }
        }


        DateTime dtFechamento;

        public DateTime DTFECHAMENTO
        {
            get { return dtFechamento; }
            set { dtFechamento = value; }
        }
        /// <summary>
        /// Money totals use decimal, so sums and differences keep exact base-10 cents.
        /// </summary>
        decimal vlrTotalVendas;

        public decimal VLRTOTALVENDAS
        {
            get { return vlrTotalVendas; }
            set { vlrTotalVendas = value; }
        }
        decimal vlrTotalSuprimento;

        public decimal VLRTOTALSUPRIMENTO
        {
            get { return vlrTotalSuprimento; }
            set { vlrTotalSuprimento = value; }
        }
        decimal vlrTotalAbertura;

        public decimal VLRTOTALABERTURA
        {
            get { return vlrTotalAbertura; }
            set { vlrTotalAbertura = value; }
        }
        decimal vlrTotalSangria;

        public decimal VLRTOTALSANGRIA
        {
            get { return vlrTotalSangria; }
            set { vlrTotalSangria = value; }
        }
        decimal vlrTotalContraVale;

        public decimal VLRTOTALCONTRAVALE
        {
            get { return vlrTotalContraVale; }
            set { vlrTotalContraVale = value; }
        }
        decimal vlrTotalDesconto;

        public decimal VLRTOTALDESCONTO
        {
            get { return vlrTotalDesconto; }
            set { vlrTotalDesconto = value; }
        }
        decimal vlrTotalAcrescimo;

        public decimal VLRTOTALACRESCIMO
        {
            get { return vlrTotalAcrescimo; }
            set { vlrTotalAcrescimo = value; }
        }
        decimal vlrTotalCancelados;

        public decimal VLRTOTALCANCELADOS
        {
            get { return vlrTotalCancelados; }
            set { vlrTotalCancelados = value; }
        }
        int nrCancelamentos;

        public int NRCANCELAMENTOS
        {
            get { return nrCancelamentos; }
            set { nrCancelamentos = value; }
        }
        decimal vlrInformado;

        public decimal VLRINFORMADO
        {
            get { return vlrInformado; }
            set { vlrInformado = value; }
        }
        int codOper;

        public int CODOPER
        {
            get { return codOper; }
            set { codOper = value; }
        }
        string nomeOper;

        public string NOMEOPER
        {
            get { return nomeOper; }
            set { nomeOper = value; }
        }
        /// <summary>
        /// STATUS is free text, and no set of allowed values is enforced here.
        /// </summary>
        string status;

        public string STATUS
        {
            get { return status; }
            set { status = value; }
        }
        /// <summary>
        /// IsTodosFechamentosProcessados passes this value to GetPDVsFechamentoByDtMovto to list
        /// the closings it compares.
        /// </summary>
        DateTime dtMovto;

        public DateTime DTMOVTO
        {
            get { return dtMovto; }
            set { dtMovto = value; }
        }
        DateTime dtAbertura;

        public DateTime DTABERTURA
        {
            get { return dtAbertura; }
            set { dtAbertura = value; }
        }

    }
}
