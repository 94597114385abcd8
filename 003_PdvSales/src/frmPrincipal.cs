/*
 * Main window of a background sales transfer loop driven by a WinForms timer. Connecting, either
 * from the menu or automatically on load, clears Parar and enables tmrSTV. Each tick then runs
 * Functions2.ProcessoTransferencia, rebuilds the result lists, and blocks in Tempo for
 * TmpEntreCiclos seconds before re-enabling the timer. The Parar flag and the text of mnConectar
 * ("Conectar", "Desconectar", "Desconectando...") act as shared state between the menu handlers,
 * the tick, the countdown and the resize handler. Status is shown through the tray icon niPDV,
 * which copies its image from one of three hidden NotifyIcons.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using Draberix.Functions;
using Draberix.Sql_Assistant;
using System.Threading;

using System.Diagnostics;
using Draberix.Controls;
using Draberix.Solus;
using Draberix.Solus.Param;
using Draberix.Database;

namespace PdvSales
{
    public class frmPrincipal : Form
    {
        private IContainer components;

        private MainMenu mnMenu;
        private MenuItem mnConectar;
        private MenuItem mnConfigurar;
        private ContextMenu cmRelogio;
        private MenuItem mnRestaurar;
        /// <summary>
        /// Each of the three colored icons is only an image source for setNotify; unlike niPDV,
        /// none is made visible.
        /// </summary>
        private NotifyIcon niAmarelo;
        private NotifyIcon niVermelho;
        private NotifyIcon niVerde;
        private System.Windows.Forms.Timer tmrSTV;
        private System.Windows.Forms.Panel pnlPrincipal;
        /// <summary>
        /// Static so that the constructor's argument can be read later in frmPrincipal_Load.
        /// </summary>
        private static bool IniciarConectado;
        private kcmTabControl tbcSTV;
        private TabPage tbExecucao;
        private ListBox lstPdvOff;
        private TabPage tbExecutados;
        private ListBox lstProcessos;
        private TabPage tbNaoExecutados;
        private ListBox lstErros;
        private Panel pnlDatabase;
        private Label lblBD;
        private Label lblDatabase;
        private NotifyIcon niPDV;
        private Panel pnlReprocessar;
        private Panel pnlPastaServer;
        private Label lblServerFiles;
        private Label lblPastaServer;
        private Button btnReprocessar;
        private Label lblNaoProcessado;


        private System.Drawing.IconConverter ConvIco = new IconConverter();
        /// <summary>
        /// Filled from AssemblyInfo in Load; until then the tooltip prefix is just "STV ".
        /// </summary>
        private string Versao = "";
        /// <summary>
        /// Starts true. It is false only while the cycle should run, and it is read by the tick,
        /// the Tempo countdown and the minimize handler.
        /// </summary>
        public bool Parar = true;
        /// <summary>
        /// Last full tooltip built by setNotify(_Status, string); Informa appends a message to it
        /// without storing the result.
        /// </summary>
        private string TextoStatus = "";
        /// <summary>
        /// Read by FormClosing to decide whether a login is needed before closing.
        /// </summary>
        private _Status StatusAtual = _Status.Desconectado;

        public frmPrincipal(bool aConectar)
        {
            InitializeComponent();
            frmPrincipal.IniciarConectado = aConectar;
        }


        /// <summary>
        /// Records the status so FormClosing can check it, logs a disconnection, then updates the
        /// tray icon and tooltip.
        /// </summary>
        private void MudaStatus(_Status Status)
        {
            StatusAtual = Status;
            if (Status == _Status.Desconectado)
            {
                Functions2.PreenchelstProcessos("STATUS DESCONECTADO");
            }
            
            setNotify(Status);
        }

        /// <summary>
        /// pausa o processamento durante o tempo configurado e atualiza a tela,
        /// atendendo as interrupções solicitadas pelo usuário, como por exemplo parar e minimizar
        /// </summary>
        private void Processa()
        {
            try
            {

                // The sleep runs on the UI thread. The DoEvents call that follows lets queued
                // clicks, such as Desconectar setting Parar, be handled between processing steps.
                if (DataManager.Parameters.Stv.TmpDlyProcess > 1)
                {
                    System.Threading.Thread.Sleep(DataManager.Parameters.Stv.TmpDlyProcess);
                }
                this.Update();

                lstPdvOff.Update();
                System.Windows.Forms.Application.DoEvents();
            }
            catch
            {
                System.Windows.Forms.Application.DoEvents();
            }
        }


        /// <summary>
        /// The tooltip becomes TextoStatus plus only the newest message, because TextoStatus is not
        /// updated here. An empty message resets the tooltip to the bare status text. Lines go into
        /// lstPdvOff only while the window is not minimized.
        /// </summary>
        public void Informa(string Msg)
        {
            string Texto = TextoStatus;
            if (Msg != "")
            {
                Texto += "\n" + Msg;
                if (WindowState != FormWindowState.Minimized)
                {
                    lstPdvOff.Items.Add(Msg);
                    lstPdvOff.SelectedIndex = lstPdvOff.Items.Count - 1;
                }
            }
            setNotify(Texto);
            Processa();
        }


        /// <summary>
        /// Sets the red icon and tooltip without changing StatusAtual, so FormClosing still sees
        /// the last status set by MudaStatus.
        /// </summary>
        public void InformaErroDB(int PDV)
        {
            setNotify(_Status.Desconectado, "Erro de Conexão.");
            if (WindowState != FormWindowState.Minimized)
            {
                string Msg1 = "Não foi possível se conectar ao PDV " + PDV.ToString();
                Informa(Msg1);
            }
            Processa();
        }


        /// <summary>
        /// Shows progress as a single line that is rewritten in place. For IdxAtual 0 and IdxTotal
        /// 5 it writes "Processando: 1 de 5", and the next call turns it into "2 de 5" instead of
        /// adding a line.
        /// </summary>
        public void InformaProcesso(int IdxAtual, int IdxTotal)
        {
            try
            {
                System.Threading.Thread.Sleep(10);
                if (WindowState != FormWindowState.Minimized)
                {
                    // Adds a placeholder so that the read of the last item below always has an
                    // item.
                    if (lstPdvOff.Items.Count == 0)
                    {
                        lstPdvOff.Items.Add("");
                    }

                    string Aterior = "";
                    try
                    {
                        // Substring throws when the last line is shorter than 11 characters; the
                        // catch then compares the whole line instead.
                        Aterior = lstPdvOff.Items[lstPdvOff.Items.Count - 1].ToString().Substring(0, 11);
                    }
                    catch
                    {
                        Aterior = lstPdvOff.Items[lstPdvOff.Items.Count - 1].ToString();
                    }

                    if (Aterior == "Processando")
                    {
                        lstPdvOff.Items[lstPdvOff.Items.Count - 1] = "Processando: " + (IdxAtual + 1).ToString() + " de " + IdxTotal.ToString();
                    }
                    else
                    {
                        Informa("Processando: " + (IdxAtual + 1).ToString() + " de " + IdxTotal.ToString());
                    }

                }
                Processa();
            }
            catch
            {
                Processa();
            }
        }

        /// <summary>
        /// Starts a new instance with the argument "c" between closing and exiting. FormClosing
        /// skips Environment.Exit while Functions2.Reiniciar is set, which lets this Process.Start
        /// line run.
        /// </summary>
        private void Reiniciar()
        {
            this.Close();
            System.Diagnostics.Process.Start(Application.ExecutablePath, "c");
            System.Windows.Forms.Application.Exit();
        }


        /// <summary>
        /// Counts down between cycles on the UI thread. Segundos drops by one each time the
        /// wall-clock second changes, so a value of 30 waits about 30 seconds. Each loop sleeps
        /// TmpDlyProcess and pumps messages, so setting Parar (for example through Desconectar)
        /// ends the wait early.
        /// </summary>
        private void Tempo(int Segundos)
        {
            try
            {

                // Item 0 is a placeholder that the loop overwrites with the remaining time.
                lstPdvOff.Items.Clear();
                lstPdvOff.Items.Add("< Novo processamento >");
                int Atual = DateTime.Now.Second;
                while (Segundos > 0 && !Parar)
                {
                    System.Threading.Thread.Sleep(DataManager.Parameters.Stv.TmpDlyProcess);
                    if (WindowState != FormWindowState.Minimized)
                    {
                        if (lstPdvOff.Items.Count != 0)
                            lstPdvOff.Items[0] = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " Faltam " + Segundos.ToString() + " segundos para o próximo processamento." + (Functions2.Reiniciar ? " ( reiniciando )" : "");
                    }
                    Application.DoEvents();
                    if (Atual != DateTime.Now.Second)
                    {
                        Atual = DateTime.Now.Second;
                        Segundos -= 1;
                    }

                }
            }
            catch (Exception e)
            {
                Functions2.Log.ExibeErro(e, "private void Tempo(int Segundos)");
            }
        }


        private void setNotify(_Status Status)
        {
            setNotify(Status, "");
        }


        /// <summary>
        /// Red is the default image. For Conectado with text "x", the tooltip is "STV
        /// &lt;Versao&gt; - Conectado" followed by a new line and "x". The result is stored in
        /// TextoStatus so that later Informa calls can append to it.
        /// </summary>
        private void setNotify(_Status Status, string Texto)
        {
            string Texto1 = "STV " + Versao;
            Icon Imagem = niVermelho.Icon;
            switch (Status)
            {
                case _Status.Conectado:
                    Texto1 += " - Conectado";
                    Imagem = niVerde.Icon;
                    break;
                case _Status.Desconectado:
                    Texto1 += " - Desconectado";
                    Imagem = niVermelho.Icon;
                    break;
                case _Status.Processando:
                    Texto1 += " - Processando";
                    Imagem = niAmarelo.Icon;
                    break;
            }

            niPDV.Icon = Imagem;
            Texto1 = Texto1 + (Texto != "" ? "\n" + Texto : "");
            setNotify(Texto1);
            TextoStatus = Texto1;
        }


        private void setNotify(string Texto)
        {
            // Cuts the text to 63 characters, the length NotifyIcon.Text accepts on the .NET
            // Framework.
            int FimTexto = (Texto.Length > 63 ? 63 : Texto.Length);
            niPDV.Text = Texto.Substring(0, FimTexto);
        }


        /// <summary>
        /// Reprocessing needs all of these: a database object, the menu in its connected state, the
        /// user's confirmation and an administrator login. Only then are the files moved and the
        /// error list and panel cleared.
        /// </summary>
        private void reprocessarArquivos()
        {
            try
            {
                if (DataManager.MainDatabase != null)
                {
                    if (mnConectar.Text == "Conectar")
                    {
                        Draberix.Dialog.Msg.Information("Você está desconectado, conecte primeiro!");
                    }
                    else
                    {
                        bool opc = Draberix.Dialog.Msg.Question("Tem certeza que deseja reprocessar estes arquivos? \n Eles serão reprocessados no próximo ciclo. \n Você precisa de permissão da Gerência. \n Obs.: Isso pode ter ocorrido por uma inconsistência no sistema.");
                        if (opc)
                        {
                            if (frmLogin.LoginAdm(DataManager.MainDatabase))
                            {
                                Functions2.MoverArquivosNaoProcessados();
                                this.lstErros.Items.Clear();
                                this.pnlReprocessar.Visible = false;
                            }
                        }
                    }
                }
                else
                {
                    Draberix.Dialog.Msg.Information("Você precisa estar conectado para reprocessar!");
                }
            }
            catch (Exception e)
            {
                // A failure stops the cycle: Parar is set and the timer is switched off.
                Functions2.Log.ExibeErro(e, "Ocorreu um erro ao tentar reprocessar algumas vendas!");
                this.Parar = true;
                this.tmrSTV.Enabled = false;
            }
        }

        /// <summary>
        /// método utilizado para iniciar o processamento seja de forma automática ou manual.
        /// </summary>
        /// <param name="minimizar">Se verdadeiro, a janela é minimizada após conectar</param>
        /// <param name="login">Se verdadeiro, o login é solicitado quando o banco de dados estiver desconectado</param>
        private void iniciarProcessamento(bool minimizar, bool login)
        {
            try
            {
                // Asks for a login only when the database exists but is disconnected and the
                // caller allows it. The automatic start from Load passes false.
                if (DataManager.MainDatabase != null && DataManager.MainDatabase.Status == enmDatabaseStatus.Disconnected && login)
                {
                    if (!frmLogin.Login(DataManager.MainDatabase))
                    {
                        return;
                    }
                }

                // The menu caption is the connection state: "Conectar" means stopped and
                // "Desconectar" means running.
                if (mnConectar.Text == "Conectar")
                {
                    Parar = false;

                    if (Functions2.ProcessoInicio(true))
                    {
                        // Files left in NaoProcessados are moved at each connect, before the first
                        // cycle.
                        if (Directory.Exists(DataManager.Parameters.Stv.PastaServer + @"\NaoProcessados"))
                        {
                            Functions2.MoverArquivosNaoProcessados();
                        }

                        mnConfigurar.Enabled = false;
                        Informa("Conectando ... ");
                        mnConectar.Text = "Desconectar";
                        MudaStatus(_Status.Conectado);
                        lblServerFiles.Text = DataManager.Parameters.Stv.PastaServer;
                        if (minimizar)
                        {
                            WindowState = FormWindowState.Minimized;
                        }
                        // Interval is never set, so the timer keeps the WinForms default of 100
                        // ms. The tick disables the timer while it runs.
                        tmrSTV.Enabled = true;
                    }
                    else
                    {
                        if (Functions2.ExisteServerFiles())
                        {
                            lblServerFiles.Text = DataManager.Parameters.Stv.PastaServer;
                        }
                        else
                        {
                            lblServerFiles.Text = DataManager.Parameters.Stv.PastaServer + " não existe!";
                        }
                        // A failed start leaves the menu at "Conectar" and the cycle stopped.
                        Parar = true;
                    }
                }
                else if (mnConectar.Text == "Desconectar")
                {
                    // When this click arrives through DoEvents during a tick, that tick re-enables
                    // the timer after Tempo returns. The next tick then sees Parar and restores
                    // "Conectar" and the red status.
                    mnConectar.Text = "Desconectando...";
                    Informa("Desconectando...");
                    Parar = true;
                    tmrSTV.Enabled = false;
                }
            }
            catch
            {
                Functions2.Log.Informacoes("Erro de conexão...");
                Functions2.PreenchelstErros("BANCO DE DADOS - ERRO DE CONEXÃO");
            }
            //input database
            if (DataManager.MainDatabase != null && DataManager.MainDatabase.ServerName != null)
            {
                lblBD.Text = DataManager.MainDatabase.Database.ToUpper();
                lblBD.Text += "  |  " + DataManager.MainDatabase.ServerName.ToUpper();
            }
            else
            {
                lblBD.Text = "Sem conexão com o banco de dados!";
            }
        }

        /// <summary>
        /// Locks the menus, the reprocess button and the tabs during the startup wait in Load.
        /// </summary>
        private void setStatusControles(bool enabled)
        {
            this.mnConectar.Enabled = enabled;
            this.mnConfigurar.Enabled = enabled;
            this.btnReprocessar.Enabled = enabled;
            this.tbcSTV.Enabled = enabled;
        }


        #region Eventos
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

		#region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmPrincipal));
            this.mnMenu = new System.Windows.Forms.MainMenu(this.components);
            this.mnConectar = new System.Windows.Forms.MenuItem();
            this.mnConfigurar = new System.Windows.Forms.MenuItem();
            this.cmRelogio = new System.Windows.Forms.ContextMenu();
            this.mnRestaurar = new System.Windows.Forms.MenuItem();
            this.niAmarelo = new System.Windows.Forms.NotifyIcon(this.components);
            this.niVerde = new System.Windows.Forms.NotifyIcon(this.components);
            this.niVermelho = new System.Windows.Forms.NotifyIcon(this.components);
            this.tmrSTV = new System.Windows.Forms.Timer(this.components);
            this.pnlPrincipal = new System.Windows.Forms.Panel();
            this.btnReprocessar = new System.Windows.Forms.Button();
            this.pnlReprocessar = new System.Windows.Forms.Panel();
            this.lblNaoProcessado = new System.Windows.Forms.Label();
            this.tbcSTV = new Draberix.Controls.kcmTabControl();
            this.tbExecucao = new System.Windows.Forms.TabPage();
            this.lstPdvOff = new System.Windows.Forms.ListBox();
            this.tbExecutados = new System.Windows.Forms.TabPage();
            this.lstProcessos = new System.Windows.Forms.ListBox();
            this.tbNaoExecutados = new System.Windows.Forms.TabPage();
            this.lstErros = new System.Windows.Forms.ListBox();
            this.pnlDatabase = new System.Windows.Forms.Panel();
            this.lblBD = new System.Windows.Forms.Label();
            this.lblDatabase = new System.Windows.Forms.Label();
            this.pnlPastaServer = new System.Windows.Forms.Panel();
            this.lblServerFiles = new System.Windows.Forms.Label();
            this.lblPastaServer = new System.Windows.Forms.Label();
            this.niPDV = new System.Windows.Forms.NotifyIcon(this.components);
            this.pnlPrincipal.SuspendLayout();
            this.pnlReprocessar.SuspendLayout();
            this.tbcSTV.SuspendLayout();
            this.tbExecucao.SuspendLayout();
            this.tbExecutados.SuspendLayout();
            this.tbNaoExecutados.SuspendLayout();
            this.pnlDatabase.SuspendLayout();
            this.pnlPastaServer.SuspendLayout();
            this.SuspendLayout();
            // 
            // mnMenu
            // 
            this.mnMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.mnConectar,
            this.mnConfigurar});
            // 
            // mnConectar
            // 
            this.mnConectar.Index = 0;
            this.mnConectar.Text = "Conectar";
            this.mnConectar.Click += new System.EventHandler(this.mnConectar_Click);
            // 
            // mnConfigurar
            // 
            this.mnConfigurar.Index = 1;
            this.mnConfigurar.Text = "Configurar";
            this.mnConfigurar.Click += new System.EventHandler(this.mnConfigurar_Click);
            // 
            // cmRelogio
            // 
            this.cmRelogio.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.mnRestaurar});
            // 
            // mnRestaurar
            // 
            this.mnRestaurar.Index = 0;
            this.mnRestaurar.Text = "Restaurar";
            this.mnRestaurar.Click += new System.EventHandler(this.mnRestaurar_Click);
            // 
            // niAmarelo
            // 
            this.niAmarelo.ContextMenu = this.cmRelogio;
            this.niAmarelo.Icon = ((System.Drawing.Icon)(resources.GetObject("niAmarelo.Icon")));
            this.niAmarelo.Text = "STV - Processando";
            // 
            // niVerde
            // 
            this.niVerde.ContextMenu = this.cmRelogio;
            this.niVerde.Icon = ((System.Drawing.Icon)(resources.GetObject("niVerde.Icon")));
            this.niVerde.Text = "STV - Conectado";
            // 
            // niVermelho
            // 
            this.niVermelho.ContextMenu = this.cmRelogio;
            this.niVermelho.Icon = ((System.Drawing.Icon)(resources.GetObject("niVermelho.Icon")));
            this.niVermelho.Text = "STV - Desconectado";
            // 
            // tmrSTV
            // 
            this.tmrSTV.Tick += new System.EventHandler(this.tmrSTV_Tick);
            // 
            // pnlPrincipal
            // 
            this.pnlPrincipal.Controls.Add(this.btnReprocessar);
            this.pnlPrincipal.Controls.Add(this.pnlReprocessar);
            this.pnlPrincipal.Controls.Add(this.tbcSTV);
            this.pnlPrincipal.Controls.Add(this.pnlDatabase);
            this.pnlPrincipal.Controls.Add(this.pnlPastaServer);
            this.pnlPrincipal.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlPrincipal.Location = new System.Drawing.Point(0, 0);
            this.pnlPrincipal.Name = "pnlPrincipal";
            this.pnlPrincipal.Size = new System.Drawing.Size(553, 543);
            this.pnlPrincipal.TabIndex = 0;
            // 
            // btnReprocessar
            // 
            this.btnReprocessar.Location = new System.Drawing.Point(450, 516);
            this.btnReprocessar.Name = "btnReprocessar";
            this.btnReprocessar.Size = new System.Drawing.Size(84, 21);
            this.btnReprocessar.TabIndex = 8;
            this.btnReprocessar.Text = "Reprocessar";
            this.btnReprocessar.UseVisualStyleBackColor = true;
            this.btnReprocessar.Click += new System.EventHandler(this.btnReprocessar_Click);
            // 
            // pnlReprocessar
            // 
            this.pnlReprocessar.Controls.Add(this.lblNaoProcessado);
            this.pnlReprocessar.Location = new System.Drawing.Point(4, 516);
            this.pnlReprocessar.Name = "pnlReprocessar";
            this.pnlReprocessar.Size = new System.Drawing.Size(411, 25);
            this.pnlReprocessar.TabIndex = 11;
            this.pnlReprocessar.Visible = false;
            // 
            // lblNaoProcessado
            // 
            this.lblNaoProcessado.AutoSize = true;
            this.lblNaoProcessado.Location = new System.Drawing.Point(0, 4);
            this.lblNaoProcessado.Name = "lblNaoProcessado";
            this.lblNaoProcessado.Size = new System.Drawing.Size(130, 13);
            this.lblNaoProcessado.TabIndex = 7;
            this.lblNaoProcessado.Text = "Arquivos não executados:";
            // 
            // tbcSTV
            // 
            this.tbcSTV.Controls.Add(this.tbExecucao);
            this.tbcSTV.Controls.Add(this.tbExecutados);
            this.tbcSTV.Controls.Add(this.tbNaoExecutados);
            this.tbcSTV.DrawMode = System.Windows.Forms.TabDrawMode.OwnerDrawFixed;
            this.tbcSTV.Location = new System.Drawing.Point(0, 0);
            this.tbcSTV.Name = "tbcSTV";
            this.tbcSTV.SelectedIndex = 0;
            this.tbcSTV.Size = new System.Drawing.Size(541, 475);
            this.tbcSTV.SizeMode = System.Windows.Forms.TabSizeMode.FillToRight;
            this.tbcSTV.TabIndex = 10;
            // 
            // tbExecucao
            // 
            this.tbExecucao.Controls.Add(this.lstPdvOff);
            this.tbExecucao.Location = new System.Drawing.Point(4, 22);
            this.tbExecucao.Name = "tbExecucao";
            this.tbExecucao.Padding = new System.Windows.Forms.Padding(3);
            this.tbExecucao.Size = new System.Drawing.Size(533, 449);
            this.tbExecucao.TabIndex = 0;
            this.tbExecucao.Text = "Execução";
            this.tbExecucao.UseVisualStyleBackColor = true;
            // 
            // lstPdvOff
            // 
            this.lstPdvOff.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lstPdvOff.HorizontalScrollbar = true;
            this.lstPdvOff.Location = new System.Drawing.Point(3, 3);
            this.lstPdvOff.Name = "lstPdvOff";
            this.lstPdvOff.RightToLeft = System.Windows.Forms.RightToLeft.No;
            this.lstPdvOff.Size = new System.Drawing.Size(527, 444);
            this.lstPdvOff.TabIndex = 1;
            // 
            // tbExecutados
            // 
            this.tbExecutados.Controls.Add(this.lstProcessos);
            this.tbExecutados.Location = new System.Drawing.Point(4, 22);
            this.tbExecutados.Name = "tbExecutados";
            this.tbExecutados.Padding = new System.Windows.Forms.Padding(3);
            this.tbExecutados.Size = new System.Drawing.Size(533, 449);
            this.tbExecutados.TabIndex = 1;
            this.tbExecutados.Text = "Executados";
            this.tbExecutados.UseVisualStyleBackColor = true;
            // 
            // lstProcessos
            // 
            this.lstProcessos.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lstProcessos.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstProcessos.HorizontalScrollbar = true;
            this.lstProcessos.Location = new System.Drawing.Point(3, 3);
            this.lstProcessos.Name = "lstProcessos";
            this.lstProcessos.Size = new System.Drawing.Size(527, 443);
            this.lstProcessos.TabIndex = 4;
            // 
            // tbNaoExecutados
            // 
            this.tbNaoExecutados.Controls.Add(this.lstErros);
            this.tbNaoExecutados.Location = new System.Drawing.Point(4, 22);
            this.tbNaoExecutados.Name = "tbNaoExecutados";
            this.tbNaoExecutados.Size = new System.Drawing.Size(533, 449);
            this.tbNaoExecutados.TabIndex = 2;
            this.tbNaoExecutados.Text = "Não Executados";
            this.tbNaoExecutados.UseVisualStyleBackColor = true;
            // 
            // lstErros
            // 
            this.lstErros.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lstErros.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lstErros.HorizontalScrollbar = true;
            this.lstErros.Location = new System.Drawing.Point(0, 0);
            this.lstErros.Name = "lstErros";
            this.lstErros.Size = new System.Drawing.Size(533, 449);
            this.lstErros.TabIndex = 5;
            // 
            // pnlDatabase
            // 
            this.pnlDatabase.Controls.Add(this.lblBD);
            this.pnlDatabase.Controls.Add(this.lblDatabase);
            this.pnlDatabase.Location = new System.Drawing.Point(4, 481);
            this.pnlDatabase.Name = "pnlDatabase";
            this.pnlDatabase.Size = new System.Drawing.Size(411, 16);
            this.pnlDatabase.TabIndex = 8;
            // 
            // lblBD
            // 
            this.lblBD.AutoSize = true;
            this.lblBD.Dock = System.Windows.Forms.DockStyle.Left;
            this.lblBD.Location = new System.Drawing.Point(94, 0);
            this.lblBD.Name = "lblBD";
            this.lblBD.Size = new System.Drawing.Size(77, 13);
            this.lblBD.TabIndex = 7;
            this.lblBD.Text = "Desconectado";
            // 
            // lblDatabase
            // 
            this.lblDatabase.AutoSize = true;
            this.lblDatabase.Dock = System.Windows.Forms.DockStyle.Left;
            this.lblDatabase.Location = new System.Drawing.Point(0, 0);
            this.lblDatabase.Name = "lblDatabase";
            this.lblDatabase.Size = new System.Drawing.Size(94, 13);
            this.lblDatabase.TabIndex = 6;
            this.lblDatabase.Text = "Banco de dados : ";
            // 
            // pnlPastaServer
            // 
            this.pnlPastaServer.Controls.Add(this.lblServerFiles);
            this.pnlPastaServer.Controls.Add(this.lblPastaServer);
            this.pnlPastaServer.Location = new System.Drawing.Point(4, 500);
            this.pnlPastaServer.Name = "pnlPastaServer";
            this.pnlPastaServer.Size = new System.Drawing.Size(411, 18);
            this.pnlPastaServer.TabIndex = 9;
            // 
            // lblServerFiles
            // 
            this.lblServerFiles.AutoSize = true;
            this.lblServerFiles.Dock = System.Windows.Forms.DockStyle.Left;
            this.lblServerFiles.Location = new System.Drawing.Point(95, 0);
            this.lblServerFiles.Name = "lblServerFiles";
            this.lblServerFiles.Size = new System.Drawing.Size(0, 13);
            this.lblServerFiles.TabIndex = 7;
            // 
            // lblPastaServer
            // 
            this.lblPastaServer.AutoSize = true;
            this.lblPastaServer.Dock = System.Windows.Forms.DockStyle.Left;
            this.lblPastaServer.Location = new System.Drawing.Point(0, 0);
            this.lblPastaServer.Name = "lblPastaServer";
            this.lblPastaServer.Size = new System.Drawing.Size(95, 13);
            this.lblPastaServer.TabIndex = 6;
            this.lblPastaServer.Text = "Pasta ServerFiles :";
            // 
            // niPDV
            // 
            this.niPDV.ContextMenu = this.cmRelogio;
            this.niPDV.Icon = ((System.Drawing.Icon)(resources.GetObject("niPDV.Icon")));
            this.niPDV.Text = "STV - Desconectado";
            this.niPDV.Visible = true;
            // 
            // frmPrincipal
            // 
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
            this.ClientSize = new System.Drawing.Size(553, 543);
            this.Controls.Add(this.pnlPrincipal);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Menu = this.mnMenu;
            this.Name = "frmPrincipal";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "STV - Solus Transações de Vendas";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmPrincipal_FormClosing);
            this.Load += new System.EventHandler(this.frmPrincipal_Load);
            this.Resize += new System.EventHandler(this.frmPrincipal_Resize);
            this.pnlPrincipal.ResumeLayout(false);
            this.pnlReprocessar.ResumeLayout(false);
            this.pnlReprocessar.PerformLayout();
            this.tbcSTV.ResumeLayout(false);
            this.tbExecucao.ResumeLayout(false);
            this.tbExecutados.ResumeLayout(false);
            this.tbNaoExecutados.ResumeLayout(false);
            this.pnlDatabase.ResumeLayout(false);
            this.pnlDatabase.PerformLayout();
            this.pnlPastaServer.ResumeLayout(false);
            this.pnlPastaServer.PerformLayout();
            this.ResumeLayout(false);

        }
        #endregion 

        private void mnConectar_Click(object sender, EventArgs e)
        {

            // Manual start: asks for a login if needed and does not minimize. The same menu item
            // also stops a running cycle.
            iniciarProcessamento(false, true);

        }


        private void mnProdutos_Click(object sender, EventArgs e)
        {
        }


        private void mnConfigurar_Click(object sender, EventArgs e)
        {
            Informa("Iniciando ... ");
            // The configuration dialog opens only when ProcessoInicio(false) succeeds. Afterwards
            // Informa("") resets the tooltip to the status text.
            if (Functions2.ProcessoInicio(false))
            {
                frmCfg frmC = new frmCfg();
                frmC.ShowDialog();
                frmC.Dispose();
                lstPdvOff.Items.Clear();
                Informa("");
                Functions2.PreenchelstProcessos("ALTERAÇÃO DE CONFIGURAÇÕES");
            }
        }


        private void mnSair_Click(object sender, EventArgs e)
        {
            // Closing from here needs a login when the database object exists but is disconnected.
            if (DataManager.MainDatabase != null && DataManager.MainDatabase.Status == enmDatabaseStatus.Disconnected)
            {
                if (!frmLogin.Login(DataManager.MainDatabase))
                {
                    return;
                }
            }
            this.Close();
        }


        private void mnRestaurar_Click(object sender, EventArgs e)
        {
            try
            {
                // Hiding and showing again brings back a window that Resize hid; Normal then
                // undoes the minimize.
                Visible = false;
                Visible = true;
                WindowState = FormWindowState.Normal;
            }
            catch
            {
                Informa("Falha na conexão");
            }
        }


        private void frmPrincipal_Load(object sender, EventArgs e)
        {


            // Only the first instance runs; any later one closes itself at once.
            if (!Utils.RunningInstance())
            {
                AssemblyInfo asmInfo = new AssemblyInfo();
                Versao = asmInfo.Version;
                this.Text += " - " + Versao;
                setNotify(_Status.Desconectado);
                if (frmPrincipal.IniciarConectado)
                {
                    setStatusControles(false);
                    // Waits about ten seconds with controls locked, pumping messages each second,
                    // before the automatic connect.
                    for (int i = 0; i < 10; i++)
                    {
                        Thread.Sleep(1000);
                        Application.DoEvents();
                    }
                    setStatusControles(true);
                }
                if (frmPrincipal.IniciarConectado)
                {
                    //Ira iniciar o processo de conectar.
                    iniciarProcessamento(true, false);
                }
                else
                {
                    WindowState = FormWindowState.Normal;
                }
            }
            else
            {
                this.Close();
            }
        }


        /// <summary>
        /// Hides the window only while a cycle is running, so that only the tray icon remains;
        /// Restaurar in its menu shows the window again.
        /// </summary>
        private void frmPrincipal_Resize(object sender, EventArgs e)
        {
            if (WindowState == FormWindowState.Minimized)
            {
                if (!Parar)
                {

                    lstPdvOff.Items.Clear();
                    Visible = false;
                }
            }
        }

        /// <summary>
        /// Set by FormClosing after a successful login; a later tick that finds Parar set closes
        /// the form.
        /// </summary>
        private bool TentouFechar = false;
        /// <summary>
        /// The timer is disabled first so that DoEvents calls inside this tick cannot start another
        /// tick. Only the processing branch and the catch turn it back on, so the stop branch
        /// leaves the cycle halted.
        /// </summary>
        private void tmrSTV_Tick(object sender, EventArgs e)
        {
            try
            {
                tmrSTV.Enabled = false;
                if (Parar)
                {
                    mnConfigurar.Enabled = true;
                    mnConectar.Text = "Conectar";
                    lstPdvOff.Items.Clear();
                    MudaStatus(_Status.Desconectado);
                    if (TentouFechar)
                    {
                        this.Close();
                    }
                }
                else if (Functions2.Reiniciar)
                {
                    Reiniciar();
                }
                else
                {
                    MudaStatus(_Status.Processando);
                    lstPdvOff.Items.Clear();
                    Processa();
                    Informa("Processamento de " + DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss"));

                    if (Functions2.ProcessoTransferencia())
                    {
                        // lstErros still holds the entries from the previous tick's rebuild below,
                        // so this checks errors known before this transfer.
                        if (this.lstErros.Items.Count > 0)
                        {
                            // A missing folder counts as zero files. With three files the label
                            // reads "3 Arquivos não processados" and the reprocess panel is shown.
                            string[] files = Directory.Exists(DataManager.Parameters.Stv.PastaServer + @"\NaoProcessados") ? Directory.GetFiles(DataManager.Parameters.Stv.PastaServer + @"\NaoProcessados") : new string[0];
                            this.lblNaoProcessado.Text = files.Length.ToString() + " Arquivos não processados";
                            this.lblNaoProcessado.ForeColor = Color.Red;
                            if (files.Length > 0)
                            {
                                this.pnlReprocessar.Visible = true;
                            }
                            else
                            {
                                this.pnlReprocessar.Visible = false;
                            }
                        }
                        else
                        {
                            this.pnlReprocessar.Visible = false;
                        }
                        MudaStatus(_Status.Conectado);
                        lstPdvOff.Items.Clear();
                    }
                    else
                    {
                        Functions2.PreenchelstErros("TRANSFERENCIA NÃO CONCLUÍDA");
                        MudaStatus(_Status.Desconectado);
                        // A failed transfer sets Parar and nulls the database. Tempo then returns
                        // at once and the timer is re-enabled. The next tick takes the stop
                        // branch, resets the menu and adds the warning lines again, because
                        // MainDatabase is still null.
                        this.Parar = true;
                        DataManager.MainDatabase = null;
                    }

                    if (Functions2.Reiniciar)
                    {
                        Informa("Preparando - se para reiniciar ");
                    }

                    Application.DoEvents();
                    // The tick blocks here for the whole pause between cycles; the timer is
                    // re-enabled only afterwards.
                    Tempo(DataManager.Parameters.Stv.TmpEntreCiclos);
                    tmrSTV.Enabled = true;
                }



                #region Listas
                try
                {
                    // Both lists are rebuilt on every tick from Functions2.listaErros and
                    // listaProcessos, so they mirror those collections.
                    lstErros.Items.Clear();
                    lstProcessos.Items.Clear();
                }
                catch (Exception)
                {
                }

                //input erros
                for (int i = 0; i < Functions2.listaErros.Count; ++i)
                {
                    lstErros.Items.Add(Functions2.listaErros[i].ToString());
                }
                for (int i = 0; i < Functions2.listaProcessos.Count; ++i)
                {
                    lstProcessos.Items.Add(Functions2.listaProcessos[i].ToString());
                }
                #endregion

                // A null database means the last transfer failed; these lines stay visible after
                // the stop branch clears lstPdvOff.
                if (DataManager.MainDatabase == null)
                {
                    lstPdvOff.Items.Add("Problemas com a conexão!");
                    lstPdvOff.Items.Add("Você foi desconectado por segurança!");
                }

            }
            catch (Exception a)
            {
                Functions2.Log.logEv.Save("Erro de execução.", a);
                // Any exception in a tick, including one in the stop branch, leaves the timer
                // running.
                tmrSTV.Enabled = true;
            }
        }

		/// <summary>
		/// Este método é responsável por solicitar login para o usuario verificar
        /// caso haja arquivos nao processados.
		/// </summary>
		private void btnReprocessar_Click(object sender, EventArgs e)
		{
            this.reprocessarArquivos();
		}

        private void frmPrincipal_FormClosing(object sender, FormClosingEventArgs e)
        {
            // While a non-disconnected status is shown and the database is disconnected, closing
            // needs a login. A failed login cancels the close; a successful one sets Parar and
            // TentouFechar.
            if (DataManager.MainDatabase != null && DataManager.MainDatabase.Status == enmDatabaseStatus.Disconnected)
            {
                if (StatusAtual != _Status.Desconectado)
                {
                    if (frmLogin.Login(DataManager.MainDatabase))
                    {
                        TentouFechar = true;
                        Parar = true;
                    }
                    else
                    {
                        e.Cancel = true;
                    }
                }
            }
            if (!e.Cancel && !Functions2.Reiniciar) Environment.Exit(0); // sob o mono o Application.Run não volta quando se fecha dentro do DoEvents do Tempo
        }

        #endregion

        /// <summary>
        /// setNotify maps each value to a tray image: red for Desconectado, green for Conectado and
        /// yellow for Processando.
        /// </summary>
        private enum _Status
        {
            Desconectado,
            Conectado,
            Processando
        }
	}


}
