/*
 * Provides the startup screens and checks. A borderless splash form shows step-by-step loading
 * progress, and a modal user/password dialog repeats until the input matches an active USR_USERS
 * row or the user cancels. A last check confirms that the database is connected and that the
 * required tables can be queried. Exibir must run before AddProgress so the bar has its maximum.
 * Each splash update calls Application.DoEvents so the form can repaint while startup work runs on
 * the same thread.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Draberix.Database;
using Draberix.Dialog;

namespace Draberix.Solus
{
    public class mdlLoginSolus : Form
    {
        PictureBox imagem = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.StretchImage };
        Label lblTitulo = Rotulo(14F, FontStyle.Bold), lblVersao = Rotulo(9F, FontStyle.Regular), lblEmpresa = Rotulo(10F, FontStyle.Bold),
            lblBanco = Rotulo(8F, FontStyle.Regular), lblStatus = Rotulo(8F, FontStyle.Italic);
        ProgressBar progresso = new ProgressBar { Dock = DockStyle.Bottom, Height = 16 };

        public mdlLoginSolus()
        {
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            // WinForms docks later-added controls first. The progress bar therefore sits at the
            // very bottom, lblStatus sits above it, lblTitulo is the highest label, and the
            // picture fills whatever space remains.
            Controls.AddRange(new Control[] { imagem, lblTitulo, lblVersao, lblEmpresa, lblBanco, lblStatus, progresso });
        }

        static Label Rotulo(float tamanho, FontStyle estilo)
        {
            // Height is twice the font size: the 14-point title gets 28 pixels and an 8-point
            // label gets 16.
            return new Label { Dock = DockStyle.Bottom, Height = (int)(tamanho * 2), TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Arial", tamanho, estilo) };
        }

        public void Exibir(int passos, string titulo, string versao, string produto, Bitmap splash, bool topMost)
        {
            imagem.Image = splash;
            lblTitulo.Text = titulo;
            lblVersao.Text = versao + " - " + produto;
            Text = produto;
            TopMost = topMost;
            // passos is the number of AddProgress calls needed to fill the bar.
            progresso.Maximum = passos;
            Show();
            // DoEvents lets the newly shown form paint before the caller goes on with its startup
            // work.
            Application.DoEvents();
        }

        public void AddProgress(string texto)
        {
            lblStatus.Text = texto;
            // The guard stops Value from passing Maximum, which would throw. Calls beyond passos
            // only change the status text.
            if (progresso.Value < progresso.Maximum) progresso.Value++;
            Refresh();
            Application.DoEvents();
        }

        public void atribuiDB(DatabaseConnection db)
        {
            lblBanco.Text = "Servidor: " + db.ServerName + "   Banco: " + db.Database;
            Application.DoEvents();
        }

        public void Empresa(string razaoSocial)
        {
            lblEmpresa.Text = razaoSocial;
            Application.DoEvents();
        }

        public void Esconder()
        {
            // Close on a form opened with Show also disposes it, so this splash instance cannot be
            // shown again.
            Close();
        }
    }

    public class frmLogin : Form
    {
        TextBox txtUsuario = new TextBox { Location = new Point(80, 15), Width = 170 };
        TextBox txtSenha = new TextBox { Location = new Point(80, 45), Width = 170, UseSystemPasswordChar = true };

        /// <summary>
        /// The constructor is private, so the dialog is only built through Login or LoginAdm.
        /// somenteAdmin changes only the caption here; the admin check itself is done in
        /// ValidarUsuario.
        /// </summary>
        frmLogin(bool somenteAdmin)
        {
            Text = somenteAdmin ? "Login - Administrador" : "Login";
            ClientSize = new Size(265, 115);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            // Each button's DialogResult closes the modal dialog and becomes the return value of
            // ShowDialog, which drives the retry loop in Abrir.
            Button btnOk = new Button { Text = "&Entrar", Location = new Point(94, 80), DialogResult = DialogResult.OK };
            Button btnCancelar = new Button { Text = "&Cancelar", Location = new Point(175, 80), DialogResult = DialogResult.Cancel };
            Controls.AddRange(new Control[] { new Label { Text = "Usuário:", Location = new Point(12, 18), AutoSize = true }, txtUsuario,
                new Label { Text = "Senha:", Location = new Point(12, 48), AutoSize = true }, txtSenha, btnOk, btnCancelar });
            AcceptButton = btnOk;
            CancelButton = btnCancelar;
        }

        public static bool Login(DatabaseConnection db)
        {
            return Abrir(db, false);
        }

        public static bool LoginAdm(DatabaseConnection db)
        {
            return Abrir(db, true);
        }

        /// <summary>
        /// Shows the same dialog again after each failed attempt, so the typed user name is kept
        /// while the password is cleared and focused. Returns true on the first valid login and
        /// false once the user cancels or closes the dialog. An exception during validation is
        /// shown to the user and counts as one failed attempt; it does not end the loop.
        /// </summary>
        static bool Abrir(DatabaseConnection db, bool somenteAdmin)
        {
            using (frmLogin f = new frmLogin(somenteAdmin))
            {
                while (f.ShowDialog() == DialogResult.OK)
                {
                    try
                    {
                        if (ValidarUsuario(db, f.txtUsuario.Text, f.txtSenha.Text, somenteAdmin)) return true;
                        Msg.Warning(somenteAdmin ? "Usuário ou senha inválidos, ou usuário sem permissão de administrador." : "Usuário ou senha inválidos.");
                    }
                    catch (Exception ex)
                    {
                        Msg.Warning("Não foi possível validar o usuário.\n" + ex.Message);
                    }
                    f.txtSenha.Clear();
                    f.ActiveControl = f.txtSenha;
                }
                return false;
            }
        }

        public static bool ValidarUsuario(DatabaseConnection db, string usuario, string senha, bool somenteAdmin)
        {
            dbUtils u = new dbUtils(db);
            // Succeeds when at least one row matches the name, the password and ISACTIVE = 'S'. In
            // admin mode the row must also have ISADMIN = 'S'.
            return db.AsDataset("SELECT IDUSER FROM USR_USERS WHERE USER_NAME = " + u.QuotedStr(usuario) + " AND USER_PWD = " + u.QuotedStr(senha) +
                " AND ISACTIVE = 'S'" + (somenteAdmin ? " AND ISADMIN = 'S'" : "")).Tables[0].Rows.Count > 0;
        }
    }

    public static class SolusApplication
    {
        /// <summary>
        /// Warns and returns false at the first problem found: no connection object, a status other
        /// than Connected, a table whose COUNT(*) query throws, or an empty EMPRESA table.
        /// LastError is appended only when db is not null.
        /// </summary>
        public static bool VerificarPreRequisitoSistema(DatabaseConnection db)
        {
            if (db == null || db.Status != enmDatabaseStatus.Connected)
            {
                Msg.Warning("Não foi possível conectar ao banco de dados." + (db == null ? "" : "\n" + db.LastError));
                return false;
            }
            foreach (string tabela in new[] { "EMPRESA", "CFG_STV", "PARAM_PDV", "USR_USERS" })
            {
                try
                {
                    // The row count matters only for EMPRESA. CFG_STV, PARAM_PDV and USR_USERS may
                    // be empty; they only have to answer the query.
                    if (db.SQL("SELECT COUNT(*) FROM " + tabela).ToInt() == 0 && tabela == "EMPRESA")
                    {
                        Msg.Warning("Nenhuma empresa cadastrada. O sistema não pode ser iniciado.");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    Msg.Warning("A tabela " + tabela + " não está disponível no banco de dados. O sistema não pode ser iniciado.\n" + ex.Message);
                    return false;
                }
            }
            return true;
        }
    }
}
