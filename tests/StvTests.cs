/*
 * Tests for the STV program's connection, main window, configuration form, admin login and the
 * move of unprocessed files. Conectar sets the startup arguments and connects through DataManager,
 * and ComAviso closes any modal message box and returns its title. Campo and Privado reach the
 * forms' controls and private fields so the tests can drive the forms without a user. Several
 * tests rely on DataManager's static state and reset it before connecting.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Draberix.Database;
using Draberix.Solus;
using PdvSales;
using Xunit;

namespace Testes
{
    public class StvTests
    {
        private const string Nome = "teste_stv";
        private readonly DatabaseConnection db = Banco.Novo(Nome);
        /// <summary>
        /// Temporary folder named after the database, used as the server folder in the window and
        /// file tests.
        /// </summary>
        private readonly string pasta = Path.Combine(Path.GetTempPath(), Nome);

        private bool Conectar(params string[] args)
        {
            // With no arguments it connects to the local server, this test's database and the
            // configured port.
            Start.Args = args.Length > 0 ? args : new[] { "127.0.0.1", Nome, DatabaseConnection.Config("Porta") };
            // Clearing the static connection makes ConectarServidor connect again instead of
            // reusing an earlier connection.
            DataManager.MainDatabase = null;
            bool ok = false;
            // The connection must not show any message box, success or failure.
            Assert.Null(ComAviso(() => ok = DataManager.ConectarServidor()));
            return ok;
        }

        // Fecha o aviso (MessageBox) que a ação abrir e devolve o seu título.
        private static string ComAviso(Action acao)
        {
            string aviso = null;
            // A WinForms timer only ticks while messages are pumped. A modal message box runs its
            // own message loop, so the check every 100 ms runs while acao is blocked.
            Timer fecha = new Timer { Interval = 100 };
            fecha.Tick += delegate
            {
                Form msg = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                // Stops the timer before closing the box, so only the first modal form is
                // recorded. The box title is returned; null is returned when no modal form
                // appeared.
                if (msg != null) { aviso = msg.Text; fecha.Stop(); msg.Close(); }
            };
            fecha.Start();
            acao();
            fecha.Dispose();
            return aviso;
        }

        private T Campo<T>(Form f, string nome) where T : Control
        {
            // Searches all nested controls. Single fails if the name is missing or appears more
            // than once.
            return (T)f.Controls.Find(nome, true).Single();
        }

        private static T Privado<T>(Form f, string nome)
        {
            // Reads a non-public instance field of the form's runtime type. A wrong name gives a
            // null FieldInfo and the call throws.
            return (T)f.GetType().GetField(nome, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f);
        }

        [Fact]
        public void ConexaoCriaCfgStvUmaVezECarregaOsParametros()
        {
            // CFG_STV starts empty, so the row checked below is created by the connection.
            Assert.Equal(0, db.SQL("SELECT COUNT(*) FROM CFG_STV").ToInt());

            Assert.True(Conectar());

            Assert.Equal(Nome, DataManager.MainDatabase.Database);
            Assert.Equal(@"\\SERVIDOR\ServerFiles", db.SQL("SELECT PASTA_SERVER FROM CFG_STV").ToString());
            Assert.Equal("N", db.SQL("SELECT PROCESSAPROD FROM CFG_STV").ToString());
            Assert.Equal(@"\\SERVIDOR\ServerFiles", DataManager.Parameters.Stv.PastaServer);
            Assert.Equal(5, DataManager.Parameters.Stv.TmpEntreCiclos);
            Assert.Equal(500, DataManager.Parameters.Stv.NrVendasCache);
            Assert.False(DataManager.Parameters.Stv.ProcessaProd);
            Assert.Equal(1, DataManager.Parameters.Vendas.IdCdTipoEstoque);
            Assert.Equal(Nome + "..", DataManager.BdSolusComplemento);
            Assert.Equal(DatabaseConnection.Config("BancoSupervisor") + "..", DataManager.BdSupervisorComplemento);

            // com o C à frente (início conectado) os demais argumentos são o servidor, o banco e a porta
            Assert.True(Conectar("C", "127.0.0.1", Nome, DatabaseConnection.Config("Porta")));
            Assert.Equal(Nome, DataManager.MainDatabase.Database);
            // A second connection does not add a second CFG_STV row.
            Assert.Equal(1, db.SQL("SELECT COUNT(*) FROM CFG_STV").ToInt());

            // parâmetros que não carregam não dão a conexão por feita
            Assert.True(db.ToModify("DROP TABLE PARAM_FINANCEIRO"));
            // Dropping the table only makes loading the parameters fail. Conectar also checks that
            // no message box appears.
            Assert.False(Conectar());
        }

        [Fact]
        public void JanelaSegueNoCicloSemNaoProcessadosEVoltaDaBandejaAposFalha()
        {
            // The folder is recreated empty, so it has no NaoProcessados subfolder.
            if (Directory.Exists(pasta)) Directory.Delete(pasta, true);
            Directory.CreateDirectory(pasta);
            Assert.True(Conectar() && db.ToModify("UPDATE CFG_STV SET PASTA_SERVER = '" + pasta + "'"));
            // Reloads the STV parameters so the new PASTA_SERVER is used by the cycle.
            DataManager.Parameters.Stv.Open();
            DataManager.dbSupervisorPdv = null;
            using (frmPrincipal f = new frmPrincipal(false))
            {
                Functions2.Principal = f;
                f.Show();
                // An error left from a previous cycle must be cleared by the new cycle.
                Campo<ListBox>(f, "lstErros").Items.Add("erro de um ciclo anterior");
                Timer tmr = Privado<Timer>(f, "tmrSTV");
                bool passou = false;
                tmr.Tick += delegate { passou = true; };
                // The first menu item starts the cycle. Messages are then pumped for up to 60
                // seconds until the timer has ticked once.
                f.Menu.MenuItems[0].PerformClick();
                for (DateTime fim = DateTime.Now.AddSeconds(60); !passou && DateTime.Now < fim; ) Application.DoEvents();

                // sem pasta NaoProcessados o ciclo termina e o próximo fica agendado
                Assert.True(passou && tmr.Enabled);
                Assert.Empty(Campo<ListBox>(f, "lstErros").Items);

                // escondida na bandeja (o que o Resize faz ao minimizar), após uma transferência que falhou o Restaurar ainda a mostra
                f.WindowState = FormWindowState.Minimized;
                f.Visible = false;
                f.Parar = true;
                // With no connection, the restore action runs in the state left after a failed
                // transfer.
                DataManager.MainDatabase = null;
                Privado<MenuItem>(f, "mnRestaurar").PerformClick();
                Assert.True(f.Visible);
                Assert.Equal(FormWindowState.Normal, f.WindowState);
            }
        }

        [Fact]
        public void ConfigurarRecusaValorForaDoIntervaloEGravaOsValoresNoCfgStv()
        {
            Assert.True(Conectar());
            DateTime anterior = db.SQL("SELECT DH_ANTERIOR FROM CFG_STV").ToDateTime();
            using (frmCfg cfg = new frmCfg())
            {
                cfg.Show();
                // The form is filled from CFG_STV: a 5-minute cycle, the default server folder and
                // 99 days.
                Assert.Equal("5", Campo<TextBox>(cfg, "txtCiclo").Text);
                Assert.Equal(@"\\SERVIDOR\ServerFiles", Campo<TextBox>(cfg, "txtPathServer").Text);
                Assert.Equal("99", Campo<TextBox>(cfg, "txtDiasDB").Text);

                Campo<TextBox>(cfg, "txtCiclo").Text = "5000";
                // An out-of-range cycle brings up a box titled "Solus", empties the field and
                // leaves the stored value at 5.
                Assert.Equal("Solus", ComAviso(cfg.ToConfirm));
                Assert.Equal("", Campo<TextBox>(cfg, "txtCiclo").Text);
                Assert.Equal(5, db.SQL("SELECT TMPENTRECICLOS FROM CFG_STV").ToInt());

                Campo<TextBox>(cfg, "txtCiclo").Text = "30";
                Campo<TextBox>(cfg, "txtProc").Text = "3";
                Campo<TextBox>(cfg, "txtCupons").Text = "800";
                Campo<TextBox>(cfg, "txtPathServer").Text = pasta;
                // Leading zeros are accepted. "04" and "07" are stored as 4 and 7.
                Campo<TextBox>(cfg, "txtNrCiclo").Text = "04";
                Campo<TextBox>(cfg, "txtDiasDB").Text = "07";
                Campo<CheckBox>(cfg, "chkProcessaProd").Checked = true;
                cfg.ToConfirm();
                Assert.Equal(DialogResult.OK, cfg.DialogResult);
            }
            var ds = db.AsDataset("SELECT * FROM CFG_STV");
            // Confirming updates the existing row instead of adding another.
            Assert.Equal(1, ds.Tables[0].Rows.Count);
            var r = ds.Tables[0].Rows[0];
            // The check box is saved as "S", while PROCESSADADO and REFAZERATU are saved as "N".
            Assert.Equal(new object[] { 30, 3, 800, pasta, 4, 7, "S", "N", "N" },
                new[] { "TMPENTRECICLOS", "TMPDLYPROCESS", "NRVENDASCACHE", "PASTA_SERVER", "NRCICLOATUPARAM", "DIASMANUTDBPDV", "PROCESSAPROD", "PROCESSADADO", "REFAZERATU" }.Select(c => r[c]));
            // DH_ANTERIOR is not changed by the configuration form.
            Assert.Equal(anterior, (DateTime)r["DH_ANTERIOR"]);
        }

        [Fact]
        public void ReprocessarPedeAdministradorEDevolveOsArquivosAServerFiles()
        {
            // With the last argument true, the user must be an administrator. CAIXA is refused
            // with true and accepted with false.
            Assert.True(frmLogin.ValidarUsuario(db, "ADMIN", "admin", true));
            Assert.False(frmLogin.ValidarUsuario(db, "ADMIN", "errada", true));
            Assert.False(frmLogin.ValidarUsuario(db, "CAIXA", "caixa", true));
            Assert.True(frmLogin.ValidarUsuario(db, "CAIXA", "caixa", false));
            Assert.True(db.ToModify("UPDATE USR_USERS SET ISACTIVE = 'N' WHERE USER_NAME = 'ADMIN'"));
            // An inactive administrator is refused even with the right password.
            Assert.False(frmLogin.ValidarUsuario(db, "ADMIN", "admin", true));

            if (Directory.Exists(pasta)) Directory.Delete(pasta, true);
            string nao = Path.Combine(pasta, "NaoProcessados");
            Directory.CreateDirectory(nao);
            File.WriteAllText(Path.Combine(nao, "pdv1_101.vda"), "venda 101");
            File.WriteAllText(Path.Combine(nao, "pdv1_102.vda"), "venda 102");
            // An .inf file sits next to the sales files. Only the emptying of NaoProcessados is
            // checked for it.
            File.WriteAllText(Path.Combine(nao, "pdv1_102.inf"), "9 1 7");
            Assert.True(Conectar() && db.ToModify("UPDATE CFG_STV SET PASTA_SERVER = '" + pasta + "'"));
            DataManager.Parameters.Stv.Open();

            Functions2.MoverArquivosNaoProcessados();

            // Every file has left NaoProcessados, and the .vda files are in the server folder with
            // their contents unchanged.
            Assert.Empty(Directory.GetFiles(nao));
            Assert.Equal("venda 101", File.ReadAllText(Path.Combine(pasta, "pdv1_101.vda")));
            Assert.Equal("venda 102", File.ReadAllText(Path.Combine(pasta, "pdv1_102.vda")));
        }
    }
}
