/*
 * Exports the products changed since a given moment as pipe-separated lines and appends the same
 * text to a prod file for each installed PDV, advancing a progress bar as it goes. Errors end in a
 * false result, and a message box is shown only when exibirMensagem is set.
 */
using System;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Draberix.Database;

namespace Draberix.Solus.EnviaProdPDV
{
    // Grava prod.pdv<N> (uma linha por produto: CODPROD|CODBARRA|DESCRICAO|UNIDADE|PRECOVENDA|ATIVO) para cada PDV instalado.
    public class EnviaProdutoPDV
    {
        private DateTime dtUltimoEnvio;
        private dbUtils dbu;
        private DatabaseConnection db;
        private ProgressBar pb;
        private bool exibirMensagem;

        public EnviaProdutoPDV(DateTime dtUltimoEnvio, dbUtils dbu, DatabaseConnection db, ProgressBar pb, bool exibirMensagem)
        {
            this.dtUltimoEnvio = dtUltimoEnvio;
            this.dbu = dbu;
            this.db = db;
            this.pb = pb;
            this.exibirMensagem = exibirMensagem;
        }

        // Envia os produtos alterados desde o último envio; a data do envio é gravada pelo chamador.
        public bool ApenasAtualizados(ref bool processou)
        {
            try
            {
                // Both the filter and the moment use >=, so a product changed exactly at the last
                // send time is sent again.
                DataTable prods = db.AsDataset("SELECT CODPROD, CODBARRA, DESCRICAO, UNIDADE, PRECOVENDA, ATIVO FROM CDPRODUTOS WHERE DTALTER >= " +
                                               dbu.QuotedStr(db.getDbDateValue(enmTypeDateField.DateTime, dtUltimoEnvio))).Tables[0];
                // With no changed products the method returns true with processou false, and no
                // file is touched.
                processou = prods.Rows.Count > 0;
                if (!processou)
                    return true;

                StringBuilder sb = new StringBuilder();
                // Value is only incremented and never reset here, so the bar must start at 0. A
                // higher start would pass Maximum, throw, and end in the catch.
                pb.Maximum = prods.Rows.Count;
                foreach (DataRow r in prods.Rows)
                {
                    // Fields follow the SELECT order, and numbers use the invariant culture, so a
                    // price of 4.5 is written as "4.5".
                    sb.AppendLine(string.Join("|", r.ItemArray.Select(v => Convert.ToString(v, CultureInfo.InvariantCulture))));
                    pb.Value++;
                }
                string pasta = db.SQL("SELECT PASTA_SERVER FROM CFG_STV").ToString();
                foreach (DataRow pdv in db.AsDataset("SELECT PDV FROM PARAM_PDV WHERE INSTALADO = 'S'").Tables[0].Rows)
                    File.AppendAllText(Path.Combine(pasta, "prod.pdv" + pdv["PDV"]), sb.ToString());
                return true;
            }
            catch (Exception ex)
            {
                if (exibirMensagem)
                    MessageBox.Show("Erro ao enviar os produtos aos PDVs: " + ex.Message);
                return false;
            }
        }
    }
}
