/*
 * Keeps two customer balance columns in CDCLIENTES current: one is shifted by a running amount,
 * the other is recomputed in full from the customer's open LANC_FIN entries.
 */
using System.Globalization;
using Draberix.Database;

namespace Draberix.Solus.Financeiro
{
    public static class FinanceiroBL
    {
        public static void Atualiza_Saldo_Conta_Assinada_Cliente(DatabaseConnection db, int codCli, decimal valor)
        {
            // A null balance counts as 0. The amount is written with invariant culture, so 12.5
            // reaches the SQL as 12.5 and not 12,5. A negative valor lowers the balance.
            db.ToModify("UPDATE CDCLIENTES SET SALDO_CONTA_ASSINADA = IFNULL(SALDO_CONTA_ASSINADA, 0) + " + valor.ToString(CultureInfo.InvariantCulture) + " WHERE CODCLI = " + codCli);
        }

        // Saldo = soma dos títulos em aberto do cliente.
        public static void Atualiza_Saldo_Cliente(DatabaseConnection db, int codCli)
        {
            db.ToModify("UPDATE CDCLIENTES SET SALDO = (SELECT IFNULL(SUM(VLRTITULO), 0) FROM LANC_FIN WHERE STATUS = 'AB' AND CODCLI = " + codCli + ") WHERE CODCLI = " + codCli);
        }
    }
}
