/*
 * Loads system configuration from several parameter tables, one section class per table, grouped
 * under Parametros. Building Parametros only creates the sections. Nothing is read until a
 * section's Open runs, which loads the whole table and then copies named columns into typed
 * properties through the shared helpers. ParamStv is the only section that can write its values
 * back, through Save.
 */
using System;
using System.Data;
using Draberix.Class;
using Draberix.Database;
using Draberix.Sql_Assistant;

namespace Draberix.Solus.Param
{
    public class Parametros
    {
        public ParamStv Stv { get; private set; }
        public ParamVendas Vendas { get; private set; }
        public ParamPdvGeral PdvGeral { get; private set; }
        public ParamGeral Geral { get; private set; }
        public ParamFinanceiro Financeiro { get; private set; }
        public ParamPdv Pdv { get; private set; }

        /// <summary>
        /// The sections are created but not read, so every property keeps its default value until
        /// that section's Open is called.
        /// </summary>
        public Parametros(DatabaseConnection db)
        {
            Stv = new ParamStv(db);
            Vendas = new ParamVendas(db);
            PdvGeral = new ParamPdvGeral(db);
            Geral = new ParamGeral(db);
            Financeiro = new ParamFinanceiro(db);
            Pdv = new ParamPdv(db);
        }
    }

    // Cada seção lê a primeira linha da sua tabela de parâmetros.
    public class SecaoParametros
    {
        protected DatabaseConnection db;
        /// <summary>
        /// This holds the result of the last Open. Every helper reads from it, so calling a helper
        /// before Open passes a null DataSet to ConvertValue.
        /// </summary>
        protected DataSet ds;
        private string tabela;

        public SecaoParametros(DatabaseConnection db, string tabela)
        {
            this.db = db;
            this.tabela = tabela;
        }

        /// <summary>
        /// Subclasses call base.Open first and then read their columns. SELECT * brings back every
        /// row and column of the table.
        /// </summary>
        public virtual void Open()
        {
            ds = db.AsDataset("SELECT * FROM " + tabela);
        }

        /// <summary>
        /// Each helper passes the column name and the current ds to the matching ConvertValue
        /// method; they differ only in the result type.
        /// </summary>
        protected int Int(string campo) { return ConvertValue.ToInt(campo, ds); }
        protected decimal Dec(string campo) { return ConvertValue.ToDecimal(campo, ds); }
        protected bool Bool(string campo) { return ConvertValue.ToBool(campo, ds); }
        protected string Str(string campo) { return ConvertValue.ToString(campo, ds); }
        protected DateTime Data(string campo) { return ConvertValue.ToDateTime(campo, ds); }
    }

    public class ParamStv : SecaoParametros
    {
        public string PastaServer { get; set; }
        public int TmpEntreCiclos { get; set; }
        public int TmpDlyProcess { get; set; }
        public int NrVendasCache { get; set; }
        public DateTime DtManutDbPdv { get; set; }
        public int DiasManutDbPdv { get; set; }
        public bool ProcessaProd { get; set; }
        public bool ProcessaDado { get; set; }
        public DateTime DtUltimoEnvioProd { get; set; }
        public DateTime DtUltimoEnvioDado { get; set; }
        public DateTime DtAnterior { get; set; }
        public DateTime DtAtual { get; set; }
        public int NrCicloAtuParam { get; set; }
        public bool RefazerAtu { get; set; }

        public ParamStv(DatabaseConnection db) : base(db, "CFG_STV") { }

        /// <summary>
        /// Some column names differ from the property names; for example, DtAnterior comes from
        /// DH_ANTERIOR and DtAtual from DH_ATUAL.
        /// </summary>
        public override void Open()
        {
            base.Open();
            PastaServer = Str("PASTA_SERVER");
            TmpEntreCiclos = Int("TMPENTRECICLOS");
            TmpDlyProcess = Int("TMPDLYPROCESS");
            NrVendasCache = Int("NRVENDASCACHE");
            DtManutDbPdv = Data("DTMANUTDBPDV");
            DiasManutDbPdv = Int("DIASMANUTDBPDV");
            ProcessaProd = Bool("PROCESSAPROD");
            ProcessaDado = Bool("PROCESSADADO");
            DtUltimoEnvioProd = Data("DTULTIMOENVIOPROD");
            DtUltimoEnvioDado = Data("DTULTIMOENVIODADO");
            DtAnterior = Data("DH_ANTERIOR");
            DtAtual = Data("DH_ATUAL");
            NrCicloAtuParam = Int("NRCICLOATUPARAM");
            RefazerAtu = Bool("REFAZERATU");
        }

        /// <summary>
        /// Writes the properties back with an empty WHERE clause, so every row in CFG_STV receives
        /// these values. Save does not reload the table afterwards, so ds keeps the values from the
        /// last Open.
        /// </summary>
        public void Save()
        {
            SqlAssistant sql = new SqlAssistant(db, "CFG_STV");
            sql.AddField("PASTA_SERVER", PastaServer);
            sql.AddField("TMPENTRECICLOS", TmpEntreCiclos);
            sql.AddField("TMPDLYPROCESS", TmpDlyProcess);
            sql.AddField("NRVENDASCACHE", NrVendasCache);
            // Dates use the explicit DateTime overload, so db formats them as a full date and
            // time.
            sql.AddField("DTMANUTDBPDV", enmTypeDateField.DateTime, DtManutDbPdv);
            sql.AddField("DIASMANUTDBPDV", DiasManutDbPdv);
            sql.AddField("PROCESSAPROD", ProcessaProd);
            sql.AddField("PROCESSADADO", ProcessaDado);
            sql.AddField("DTULTIMOENVIODADO", enmTypeDateField.DateTime, DtUltimoEnvioDado);
            sql.AddField("DH_ANTERIOR", enmTypeDateField.DateTime, DtAnterior);
            sql.AddField("DH_ATUAL", enmTypeDateField.DateTime, DtAtual);
            sql.AddField("NRCICLOATUPARAM", NrCicloAtuParam);
            sql.AddField("REFAZERATU", RefazerAtu);
            sql.Update("");
        }
    }

    public class ParamVendas : SecaoParametros
    {
        /// <summary>
        /// The setters are private, so these values can only come from Open; callers cannot change
        /// them.
        /// </summary>
        public int IdCdTipoEstoque { get; private set; }
        public bool PedidoAlteraEstoque { get; private set; }

        public ParamVendas(DatabaseConnection db) : base(db, "PARAM_VENDAS") { }

        public override void Open()
        {
            base.Open();
            // The stock type id read here is the kind of value AlterarEstoque takes in its
            // constructor and records on each movement row.
            IdCdTipoEstoque = Int("IDCDTIPOESTOQUE");
            PedidoAlteraEstoque = Bool("PEDIDO_ALTERA_ESTOQUE");
        }
    }

    public class ParamPdvGeral : SecaoParametros
    {
        public bool AlterLancFinPedido { get; private set; }

        public ParamPdvGeral(DatabaseConnection db) : base(db, "PARAM_PDV_GERAL") { }

        public override void Open()
        {
            base.Open();
            // The value is read as a flag through ConvertValue.ToBool, like the other boolean
            // parameters.
            AlterLancFinPedido = Bool("ALTER_LANC_FIN_PEDIDO");
        }
    }

    public class ParamGeral : SecaoParametros
    {
        public bool UsaSolusService { get; private set; }
        public string EnderecoWebServiceServico { get; private set; }
        public string EnderecoHostServico { get; private set; }
        public decimal PercentualDespesasFixas { get; private set; }
        public decimal PercentualDespesasVariaveis { get; private set; }

        public ParamGeral(DatabaseConnection db) : base(db, "PARAM_GERAL") { }

        public override void Open()
        {
            base.Open();
            UsaSolusService = Bool("USA_SOLUS_SERVICE");
            EnderecoWebServiceServico = Str("ENDERECO_WEBSERVICE_SERVICO");
            EnderecoHostServico = Str("ENDERECO_HOST_SERVICO");
            // Both percentages are read as stored; no scaling or range check is applied here.
            PercentualDespesasFixas = Dec("PERC_DESPESAS_FIXAS");
            PercentualDespesasVariaveis = Dec("PERC_DESPESAS_VARIAVEIS");
        }
    }

    public class ParamFinanceiro : SecaoParametros
    {
        public int DiasCarenciaCobrarJurosPagar { get; private set; }
        public int DiasCarenciaCobrarJurosReceber { get; private set; }
        public decimal PercentualJuros { get; private set; }

        public ParamFinanceiro(DatabaseConnection db) : base(db, "PARAM_FINANCEIRO") { }

        public override void Open()
        {
            base.Open();
            // Payables and receivables each have their own grace period in days, read as two
            // separate columns.
            DiasCarenciaCobrarJurosPagar = Int("DIAS_CARENCIA_JUROS_PAGAR");
            DiasCarenciaCobrarJurosReceber = Int("DIAS_CARENCIA_JUROS_RECEBER");
            PercentualJuros = Dec("PERC_JUROS");
        }
    }

    public class ParamPdv : SecaoParametros
    {
        /// <summary>
        /// Adds no properties of its own, so Open only loads PARAM_PDV into ds.
        /// </summary>
        public ParamPdv(DatabaseConnection db) : base(db, "PARAM_PDV") { }
    }
}
