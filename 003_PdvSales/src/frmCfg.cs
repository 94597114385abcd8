/*
 * Edits the STV settings held in DataManager.Parameters.Stv. On load, each stored setting is
 * copied into its control, with defaults where a setting is zero. Three track bars are kept in
 * step with three numeric boxes: moving a bar writes its value into the box, and leaving a box
 * pushes its number back into the bar. On confirm, all three boxes are checked against their bars'
 * ranges, then every control is written back to the parameters and saved. The alterar flag decides
 * whether a bar's ValueChanged may overwrite its box.
 */
using System;
using System.Data;
using System.Windows.Forms;

using Draberix.Dialog;
using Draberix.Controls;
using Draberix.Models;
using Draberix.Database;
using Draberix.Class;
using Draberix.Solus;
using Draberix.Solus.Param;

namespace PdvSales
{
    public partial class frmCfg : mdlBaseEdit
    {
        /// <summary>
        /// While true, a bar's ValueChanged copies the bar's value into its box; the Leave handlers
        /// turn it off while they set the bar from the box.
        /// </summary>
        bool alterar = true;

        public frmCfg()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Copies all three bar values into their boxes in one pass, as done after the bars are set
        /// on load.
        /// </summary>
        void AtualizaControles()
        {
            txtCiclo.AsInt = tkbTmpCiclo.Value;
            txtProc.AsInt = tkbTmpProcess.Value;
            txtCupons.AsInt = tkbNrCupons.Value;
        }

        /// <summary>
        /// Reads the product send date from CFG_STV and shows it as text, with no formatting of its
        /// own.
        /// </summary>
        string GetUltimoEnvioProd()
        {
            return DataManager.MainDatabase.SQL("SELECT DTULTIMOENVIOPROD " +
                              " FROM CFG_STV").ToString();
        }

        string GetUltimoEnvioDado()
        {
            return DataManager.MainDatabase.SQL("SELECT DTULTIMOENVIODADO FROM CFG_STV").ToString();
        }

        /// <summary>
        /// Retorna caminho para ser armazenado na configuração.
        /// </summary>
        void GetPastaServer()
        {
            // An empty result means the dialog was cancelled or the path was rejected, so the
            // current text is kept.
            string caminho = RetornaCaminho();

            if (caminho != "")
                txtPathServer.Text = caminho;

            txtPathServer.Select();
        }

        /// <summary>
        /// Returns the chosen folder, or "" on cancel, on an empty path, or on a path longer than
        /// 60 characters, which is txtPathServer's MaxLength.
        /// </summary>
        string RetornaCaminho()
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            if (dialog.ShowDialog() == DialogResult.OK)
            {
                string caminho = dialog.SelectedPath;

                if (caminho != "")
                {
                    if (caminho.Length <= 60)
                        return caminho;
                    else MessageBox.Show("O caminho excedeu o limite de caracteres. Favor verificar!",
                                         "Atenção!", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
            }
            return "";
        }
        /// <summary>
        /// Pushes the box's number into the bar and returns whether the bar accepted it; assigning
        /// a TrackBar.Value outside Minimum..Maximum throws, and that is the check.
        /// </summary>
        bool validaValores(TrackBar tkb, kcmTextBox txtBox, bool exibeErro )
        {
            try
            {
                tkb.Value = txtBox.AsInt;

                return true;
            }
            catch
            {
                if (exibeErro)
                {
                    // The message takes its bounds from the bar, e.g. 1 and 200 for the processing
                    // delay.
                    Msg.Warning("Determine um valor entre " + tkb.Minimum.ToString() + " e " + tkb.Maximum.ToString() + " segundos.");
                    txtBox.Clear();
                    txtBox.Select();
                }
                else {
                    // Clamps instead of warning: below Minimum gives Minimum, anything else out of
                    // range gives Maximum, e.g. 2500 on the cycle bar becomes 1800.
                    tkb.Value = (txtBox.AsInt < tkb.Minimum ? tkb.Minimum : tkb.Maximum);
                }
                return false;
            };
        }
        public override void ToConfirm()
        {
            bool valido = validaValores(tkbTmpCiclo,txtCiclo, true);
            // The ternaries stop at the first invalid box, so only one warning shows and focus
            // goes to that box.
            valido = (valido ? validaValores(tkbTmpProcess, txtProc, true) : false);
            valido = (valido ? validaValores(tkbNrCupons, txtCupons, true) : false);
                
            if (valido)
            {
                DataManager.Parameters.Stv.RefazerAtu = ckbRefazer.Checked;
                DataManager.Parameters.Stv.TmpEntreCiclos = tkbTmpCiclo.Value;
                DataManager.Parameters.Stv.TmpDlyProcess = tkbTmpProcess.Value;
                DataManager.Parameters.Stv.NrVendasCache = tkbNrCupons.Value;
                // pega o valor do componente e armazena no objeto
                DataManager.Parameters.Stv.NrCicloAtuParam = ConvertValue.ToInt(txtNrCiclo.Text);
                DataManager.Parameters.Stv.PastaServer = txtPathServer.Text;
                DataManager.Parameters.Stv.DiasManutDbPdv = ConvertValue.ToInt(txtDiasDB.Text);
                DataManager.Parameters.Stv.DtAnterior = dtAnterior.Value;
                DataManager.Parameters.Stv.DtAtual = dtAtual.Value;
                DataManager.Parameters.Stv.ProcessaProd = chkProcessaProd.Checked;
                DataManager.Parameters.Stv.ProcessaDado = chkProcessaDado.Checked;

                // chama o procedimento que armazena os dados no arquivo de configuração
                DataManager.Parameters.Stv.Save();

                // DialogResult and base.ToConfirm are reached only when all three values were
                // accepted by their bars.
                this.DialogResult = DialogResult.OK;
                base.ToConfirm();
            }
        }

        private void tkbTmp_ValueChanged(object sender, EventArgs e)
        {
            AtualizaControles();
        }

        private void frmCfg_Load(object sender, EventArgs e)
        {
            ckbRefazer.Checked = DataManager.Parameters.Stv.RefazerAtu;
            // A stored zero is read as unset and replaced by a default: 5 here, 1 for the delay,
            // 500 for the cache.
            tkbTmpCiclo.Value = (DataManager.Parameters.Stv.TmpEntreCiclos == 0 ? 5 : DataManager.Parameters.Stv.TmpEntreCiclos);
            tkbTmpProcess.Value = (DataManager.Parameters.Stv.TmpDlyProcess == 0 ? 1 : DataManager.Parameters.Stv.TmpDlyProcess);
            tkbNrCupons.Value = (DataManager.Parameters.Stv.NrVendasCache == 0 ? 500 : DataManager.Parameters.Stv.NrVendasCache);
            AtualizaControles();
            txtPathServer.Text = DataManager.Parameters.Stv.PastaServer;
            // "00" pads to two digits, e.g. 5 is shown as "05".
            txtNrCiclo.Text = DataManager.Parameters.Stv.NrCicloAtuParam.ToString("00");
            // A stored zero is shown as "99" rather than "00".
            txtDiasDB.Text = (DataManager.Parameters.Stv.DiasManutDbPdv == 0 ? "99" : DataManager.Parameters.Stv.DiasManutDbPdv.ToString("00"));
            dtAnterior.Value = DataManager.Parameters.Stv.DtAnterior;
            dtAtual.Value = DataManager.Parameters.Stv.DtAtual;
            chkProcessaProd.Checked = DataManager.Parameters.Stv.ProcessaProd;
            chkProcessaDado.Checked = DataManager.Parameters.Stv.ProcessaDado;

            // Puts focus on the first bar once all values are loaded.
            tkbTmpCiclo.Select();

            // retorna a data do último envio de produtos
            lblDtUltimoEnvioProdutos.Text = GetUltimoEnvioProd();
            // retorna a data do último envio de dados
            lblDtUltimoEnvioDado.Text = GetUltimoEnvioDado();

        }

        private void txt_Leave(object sender, EventArgs e)
        {
            // Pads both two-digit boxes, e.g. "7" becomes "07".
            txtNrCiclo.Text = ConvertValue.ToInt(txtNrCiclo.Text).ToString("00");
            txtDiasDB.Text = ConvertValue.ToInt(txtDiasDB.Text).ToString("00");
        }

        /// <summary>
        /// Exibe o caminho da pasta server e armazena na propriedade pra gravar no arquivo de config.
        /// </summary>
        private void btnPathServerFiles_Click(object sender, EventArgs e)
        {
            GetPastaServer();
        }

        private void tkbTmpCiclo_ValueChanged(object sender, EventArgs e)
        {
            // Skipped while a Leave handler is setting the bar, so the bar does not overwrite the
            // box being read.
            if (alterar)
            {
                txtCiclo.AsInt = tkbTmpCiclo.Value;
            }
        }

        private void tkbTmpProcess_ValueChanged(object sender, EventArgs e)
        {
            if (alterar)
            {
                txtProc.AsInt = tkbTmpProcess.Value;
            }
        }

        private void tkbNrCupons_ValueChanged(object sender, EventArgs e)
        {
            if (alterar)
            {
                txtCupons.AsInt = tkbNrCupons.Value;
            }
        }

        private void txtCiclo_Leave(object sender, EventArgs e)
        {
            // alterar is set back to true right after, so later bar movements update the box
            // again.
            alterar = false;
            validaValores(tkbTmpCiclo, txtCiclo, false );
            alterar = true;
        }

        private void txtProc_Leave(object sender, EventArgs e)
        {
            alterar = false;
            validaValores(tkbTmpProcess, txtProc, false);
            alterar = true;
        }

        private void txtCupons_Leave(object sender, EventArgs e)
        {
            alterar = false;
            validaValores(tkbNrCupons, txtCupons, false);
            alterar = true;
        }

        private void txtCiclo_Enter(object sender, EventArgs e)
        {
            // Entering a box turns syncing back on, in case a Leave left it off.
            alterar = true;
        }

        private void txtProc_Enter(object sender, EventArgs e)
        {
            alterar = true;
        }

        private void txtCupons_Enter(object sender, EventArgs e)
        {
            alterar = true;
        }




    }
}
