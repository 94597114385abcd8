/*
 * Lists a client's open financial entries with their settlement amounts and marks chosen ones as
 * paid. GetTitulosCli reads LANC_FIN rows with status AB and runs each through CalculaValorBaixa
 * to get interest, discount and amount due, returning them as Titulo objects. The caller sets
 * Baixar on the entries to settle and passes the list to Baixar, which writes those amounts back
 * with status BT. All calculations and payment timestamps use the server time read once in the
 * constructor, so one BaixaTitulos instance shares a single reference moment.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Draberix.Database;
using Draberix.Solus.Param;
using Draberix.Sql_Assistant;
using Draberix.Class;

namespace BaixaLancamentos
{
    /// <summary>
    /// One open entry as shown for settlement; Juros, Descontos and Valor hold computed amounts
    /// rather than the stored rates, and Baixar selects the entry for settlement.
    /// </summary>
    public class Titulo
    {
        public bool Baixar = false;
        public int IdLancamento = 0;        
        public string Numero = "";
        public DateTime Emissao = DateTime.Now;
        public DateTime Vencimento = DateTime.Now;
        public decimal Juros = 0;
        public decimal Descontos = 0;
        public decimal Valor = 0;
    }

    public class BaixaTitulos
    {
        private DatabaseConnection _db;
        /// <summary>
        /// Server clock read once at construction; it is both the "today" used to count interest
        /// days and the value written to the payment and change dates.
        /// </summary>
        private DateTime DtServidor;
        private Parametros SlsParam;
        private SqlAssistant AstSql;

        public BaixaTitulos(DatabaseConnection aDb)
        {
            _db = aDb;
            DtServidor = _db.DateTimeServer();
            AstSql = new SqlAssistant(_db, "LANC_FIN");
            SlsParam = new Parametros(_db);
            // Financeiro is opened here because CalculaValorBaixa reads the interest grace days
            // from it.
            SlsParam.Financeiro.Open();
        }

        public List<Titulo> GetTitulosCli(int CodCli)
        {
            // CodCli = 0 ==> retorna lista vazia.
            // CodCli <> 0 ==> retorna os títulos para baixa do cliente.
            // Falha ao ler os títulos ==> retorna null.
            try
            {
                if (CodCli != 0)
                {
                    DataSet ds = _db.AsDataset(@" SELECT IDLANCFIN, NRTITULO, DTEMISSAO, DTVENC, PERCDESC, PERJUROS, VLRTITULO " +
                                               @" FROM LANC_FIN WHERE STATUS = 'AB' AND CODCLI = " + CodCli.ToString() + " ORDER BY DTVENC");
                    if (ds.Tables.Count > 0)
                    {
                        List<Titulo> Titulos = new List<Titulo>();
                        for (int i = 0; i < ds.Tables[0].Rows.Count; i++)
                        {
                            decimal vlrdesc = 0;
                            decimal vlrjuros = 0;
                            // The empty TipoTransacao selects the receivables grace period.
                            decimal TotalTitulo = CalculaValorBaixa(ConvertValue.ToDecimal("VLRTITULO", i, ds),
                                                                    ConvertValue.ToDecimal("PERCDESC", i, ds), 
                                                                    ConvertValue.ToDecimal("PERJUROS", i, ds),
                                                                    ConvertValue.ToDateTime("DTVENC", i, ds), out vlrjuros, out vlrdesc, "");
                            // Each row becomes a new Titulo appended to the list and filled
                            // through its last index.
                            Titulos.Add(new Titulo());
                            Titulos[Titulos.Count - 1].IdLancamento = ConvertValue.ToInt("IDLANCFIN", i, ds);
                            Titulos[Titulos.Count - 1].Numero = ConvertValue.ToString("NRTITULO", i, ds);
                            Titulos[Titulos.Count - 1].Emissao = ConvertValue.ToDateTime("DTEMISSAO", i, ds);
                            Titulos[Titulos.Count - 1].Vencimento = ConvertValue.ToDateTime("DTVENC", i, ds);
                            Titulos[Titulos.Count - 1].Juros = vlrjuros;
                            Titulos[Titulos.Count - 1].Descontos = vlrdesc;
                            Titulos[Titulos.Count - 1].Valor = TotalTitulo;
                        }
                        return Titulos;
                    }
                }
                else
                    return new List<Titulo>();
            }
            catch
            {
                return null;
            }
            // Reached when the query returns no table.
            return null;
        }

        public bool Baixar(List<Titulo> aTitulos)
        {
            try
            {
                for (int i = 0; i < aTitulos.Count; i++)
                {
                    if (aTitulos[i].Baixar)
                    {
                        // Clearing first keeps fields from the previous entry out of this update.
                        AstSql.Clear();
                        AstSql.AddField("VLRDESC", aTitulos[i].Descontos);
                        AstSql.AddField("VLRJUROS", aTitulos[i].Juros);
                        AstSql.AddField("VLRPAGO", aTitulos[i].Valor);
                        AstSql.AddField("DTPGTO", enmTypeDateField.DateTime, DtServidor);
                        AstSql.AddField("DTALTER", enmTypeDateField.DateTime, DtServidor);
                        AstSql.AddField("HRALTER", enmTypeDateField.Time, DtServidor);
                        AstSql.AddField("STATUS", "BT");
                        // Stops at the first failed update; entries updated before it stay settled
                        // while the method returns false.
                        if (!AstSql.Update("WHERE IDLANCFIN = " + aTitulos[i].IdLancamento)) return false;
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the value plus compound interest minus discount, rounded to two places, and
        /// gives the two parts through the out parameters. Example: value 100, 2% interest, 5%
        /// discount, due 3 whole days before the server date and past grace: 100 × 1.02^3 =
        /// 106.1208, so interest is 6.1208 and discount is 5, total 101.1208, returned as 101.12.
        /// </summary>
        public decimal CalculaValorBaixa(decimal ValorTitulo, decimal Perc_Desc, decimal Perc_Juros,
                                         DateTime Vencimento, out decimal TotalValorJuros, out decimal TotalValorDesconto, string TipoTransacao)
        {
            TotalValorDesconto = 0;
            TotalValorJuros = 0;

            if (Perc_Juros == 0)
            {
                Perc_Juros = 0;
                TotalValorJuros = 0;
            }

            if (Perc_Desc == 0)
            {
                Perc_Desc = 0;
                TotalValorDesconto = 0;
            }
            TimeSpan ts;
            // Takes the absolute gap, so dias is positive even for entries not yet due; interest
            // still depends on the grace check below.
            if (DtServidor < Vencimento)
                ts = Vencimento - DtServidor;
            else
                ts = DtServidor- Vencimento;

            // Partial days are dropped, so 2.9 days counts as 2.
            decimal TotalDays = decimal.Truncate(Convert.ToDecimal(ts.TotalDays));

            int dias = ConvertValue.ToInt(TotalDays.ToString());

            int diasCarenciaJuro;

            if (TipoTransacao == "D")
                diasCarenciaJuro = SlsParam.Financeiro.DiasCarenciaCobrarJurosPagar;
            else
                diasCarenciaJuro = SlsParam.Financeiro.DiasCarenciaCobrarJurosReceber;

            // Grace only decides whether interest applies; once past it, interest compounds over
            // every day since the due date, not just the days after grace.
            if (Vencimento.AddDays(diasCarenciaJuro) < DtServidor)
            {
                if (Perc_Juros != 0)
                {
                    decimal valorAtual = ValorTitulo * Convert.ToDecimal(Math.Pow(Convert.ToDouble(1 + Perc_Juros / 100), dias));
                    TotalValorJuros = valorAtual - ValorTitulo;
                }
            }
            if (Perc_Desc != 0)
            {
                // The discount is a plain percentage of the value, independent of the date.
                decimal ta = ValorTitulo * (1 + (Perc_Desc / 100));
                TotalValorDesconto = ta - ValorTitulo;
            }

            decimal TotalPago = ValorTitulo + (TotalValorJuros - TotalValorDesconto);
            // Formatting to "#,##0.00" and parsing back rounds the total to two decimal places.
            return decimal.Parse(TotalPago.ToString("#,##0.00"));
        }
    }
}
