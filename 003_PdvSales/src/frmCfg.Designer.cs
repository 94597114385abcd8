namespace PdvSales
{
    partial class frmCfg
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmCfg));
            this.lblDtUltimoEnvioProdutos = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.chkProcessaDado = new System.Windows.Forms.CheckBox();
            this.label10 = new System.Windows.Forms.Label();
            this.lblDtUltimoEnvioDado = new System.Windows.Forms.Label();
            this.chkProcessaProd = new System.Windows.Forms.CheckBox();
            this.ckbRefazer = new System.Windows.Forms.CheckBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.btnPathServerFiles = new System.Windows.Forms.Button();
            this.label6 = new System.Windows.Forms.Label();
            this.txtPathServer = new System.Windows.Forms.TextBox();
            this.txtDiasDB = new System.Windows.Forms.TextBox();
            this.label4 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.dtAtual = new System.Windows.Forms.DateTimePicker();
            this.dtAnterior = new System.Windows.Forms.DateTimePicker();
            this.txtNrCiclo = new System.Windows.Forms.TextBox();
            this.label5 = new System.Windows.Forms.Label();
            this.grpStv = new System.Windows.Forms.GroupBox();
            this.label14 = new System.Windows.Forms.Label();
            this.label15 = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this.label13 = new System.Windows.Forms.Label();
            this.label11 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.txtCupons = new Draberix.Controls.kcmTextBox(this.components);
            this.txtProc = new Draberix.Controls.kcmTextBox(this.components);
            this.txtCiclo = new Draberix.Controls.kcmTextBox(this.components);
            this.label7 = new System.Windows.Forms.Label();
            this.tkbTmpCiclo = new System.Windows.Forms.TrackBar();
            this.tkbTmpProcess = new System.Windows.Forms.TrackBar();
            this.label8 = new System.Windows.Forms.Label();
            this.label16 = new System.Windows.Forms.Label();
            this.tkbNrCupons = new System.Windows.Forms.TrackBar();
            this.tbGeneral.SuspendLayout();
            this.tcEdit.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.grpStv.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.tkbTmpCiclo)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tkbTmpProcess)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.tkbNrCupons)).BeginInit();
            this.SuspendLayout();
            // 
            // tbGeneral
            // 
            this.tbGeneral.Controls.Add(this.grpStv);
            this.tbGeneral.Controls.Add(this.groupBox2);
            this.tbGeneral.Controls.Add(this.groupBox1);
            this.tbGeneral.Size = new System.Drawing.Size(397, 515);
            // 
            // tcEdit
            // 
            this.tcEdit.Size = new System.Drawing.Size(405, 541);
            this.tcEdit.TabIndex = 0;
            // 
            // btnCancelar
            // 
            this.btnCancelar.Location = new System.Drawing.Point(322, 552);
            this.btnCancelar.TabIndex = 2;
            // 
            // btnConfirmar
            // 
            this.btnConfirmar.Location = new System.Drawing.Point(214, 552);
            this.btnConfirmar.TabIndex = 1;
            // 
            // lblDtUltimoEnvioProdutos
            // 
            this.lblDtUltimoEnvioProdutos.AutoSize = true;
            this.lblDtUltimoEnvioProdutos.ForeColor = System.Drawing.Color.Red;
            this.lblDtUltimoEnvioProdutos.Location = new System.Drawing.Point(200, 23);
            this.lblDtUltimoEnvioProdutos.Name = "lblDtUltimoEnvioProdutos";
            this.lblDtUltimoEnvioProdutos.Size = new System.Drawing.Size(0, 13);
            this.lblDtUltimoEnvioProdutos.TabIndex = 1;
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label9.ForeColor = System.Drawing.Color.Red;
            this.label9.Location = new System.Drawing.Point(25, 23);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(166, 13);
            this.label9.TabIndex = 0;
            this.label9.Text = "Data do último envio de produtos:";
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.panel1);
            this.groupBox1.Controls.Add(this.chkProcessaDado);
            this.groupBox1.Controls.Add(this.label10);
            this.groupBox1.Controls.Add(this.lblDtUltimoEnvioDado);
            this.groupBox1.Controls.Add(this.chkProcessaProd);
            this.groupBox1.Controls.Add(this.label9);
            this.groupBox1.Controls.Add(this.lblDtUltimoEnvioProdutos);
            this.groupBox1.Location = new System.Drawing.Point(14, 391);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(369, 118);
            this.groupBox1.TabIndex = 2;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Atualização de Dados";
            // 
            // panel1
            // 
            this.panel1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.panel1.Location = new System.Drawing.Point(28, 66);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(310, 1);
            this.panel1.TabIndex = 1;
            // 
            // chkProcessaDado
            // 
            this.chkProcessaDado.AutoSize = true;
            this.chkProcessaDado.Location = new System.Drawing.Point(29, 93);
            this.chkProcessaDado.Name = "chkProcessaDado";
            this.chkProcessaDado.Size = new System.Drawing.Size(229, 17);
            this.chkProcessaDado.TabIndex = 5;
            this.chkProcessaDado.Text = "Enviar atualizações de dados a cada ciclo.";
            this.chkProcessaDado.UseVisualStyleBackColor = true;
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label10.ForeColor = System.Drawing.Color.Red;
            this.label10.Location = new System.Drawing.Point(25, 75);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(154, 13);
            this.label10.TabIndex = 3;
            this.label10.Text = "Data do último envio de dados:";
            // 
            // lblDtUltimoEnvioDado
            // 
            this.lblDtUltimoEnvioDado.AutoSize = true;
            this.lblDtUltimoEnvioDado.ForeColor = System.Drawing.Color.Red;
            this.lblDtUltimoEnvioDado.Location = new System.Drawing.Point(200, 75);
            this.lblDtUltimoEnvioDado.Name = "lblDtUltimoEnvioDado";
            this.lblDtUltimoEnvioDado.Size = new System.Drawing.Size(0, 13);
            this.lblDtUltimoEnvioDado.TabIndex = 4;
            // 
            // chkProcessaProd
            // 
            this.chkProcessaProd.AutoSize = true;
            this.chkProcessaProd.Location = new System.Drawing.Point(29, 41);
            this.chkProcessaProd.Name = "chkProcessaProd";
            this.chkProcessaProd.Size = new System.Drawing.Size(241, 17);
            this.chkProcessaProd.TabIndex = 2;
            this.chkProcessaProd.Text = "Enviar atualizações de produtos a cada ciclo.";
            this.chkProcessaProd.UseVisualStyleBackColor = true;
            // 
            // ckbRefazer
            // 
            this.ckbRefazer.AutoSize = true;
            this.ckbRefazer.Location = new System.Drawing.Point(17, 141);
            this.ckbRefazer.Name = "ckbRefazer";
            this.ckbRefazer.Size = new System.Drawing.Size(152, 17);
            this.ckbRefazer.TabIndex = 11;
            this.ckbRefazer.Text = "Refazer a carga de dados.";
            this.ckbRefazer.UseVisualStyleBackColor = true;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.btnPathServerFiles);
            this.groupBox2.Controls.Add(this.label6);
            this.groupBox2.Controls.Add(this.txtPathServer);
            this.groupBox2.Controls.Add(this.txtDiasDB);
            this.groupBox2.Controls.Add(this.ckbRefazer);
            this.groupBox2.Controls.Add(this.label4);
            this.groupBox2.Controls.Add(this.label3);
            this.groupBox2.Controls.Add(this.label2);
            this.groupBox2.Controls.Add(this.dtAtual);
            this.groupBox2.Controls.Add(this.dtAnterior);
            this.groupBox2.Controls.Add(this.txtNrCiclo);
            this.groupBox2.Controls.Add(this.label5);
            this.groupBox2.Location = new System.Drawing.Point(14, 227);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(369, 163);
            this.groupBox2.TabIndex = 1;
            this.groupBox2.TabStop = false;
            // 
            // btnPathServerFiles
            // 
            this.btnPathServerFiles.Image = ((System.Drawing.Image)(resources.GetObject("btnPathServerFiles.Image")));
            this.btnPathServerFiles.Location = new System.Drawing.Point(296, 78);
            this.btnPathServerFiles.Name = "btnPathServerFiles";
            this.btnPathServerFiles.Size = new System.Drawing.Size(29, 23);
            this.btnPathServerFiles.TabIndex = 12;
            this.btnPathServerFiles.UseVisualStyleBackColor = true;
            this.btnPathServerFiles.Click += new System.EventHandler(this.btnPathServerFiles_Click);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point(12, 64);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(137, 13);
            this.label6.TabIndex = 4;
            this.label6.Text = "Caminho da pasta Servidor:";
            // 
            // txtPathServer
            // 
            this.txtPathServer.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
            this.txtPathServer.Location = new System.Drawing.Point(17, 80);
            this.txtPathServer.MaxLength = 60;
            this.txtPathServer.Name = "txtPathServer";
            this.txtPathServer.Size = new System.Drawing.Size(276, 20);
            this.txtPathServer.TabIndex = 5;
            // 
            // txtDiasDB
            // 
            this.txtDiasDB.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtDiasDB.Location = new System.Drawing.Point(270, 38);
            this.txtDiasDB.MaxLength = 2;
            this.txtDiasDB.Name = "txtDiasDB";
            this.txtDiasDB.Size = new System.Drawing.Size(21, 20);
            this.txtDiasDB.TabIndex = 3;
            this.txtDiasDB.Text = "00";
            this.txtDiasDB.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // label4
            // 
            this.label4.Location = new System.Drawing.Point(12, 41);
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size(326, 20);
            this.label4.TabIndex = 2;
            this.label4.Text = "Executar a manutenção do banco de dados a cada:           (Dias)";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(191, 115);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(62, 13);
            this.label3.TabIndex = 9;
            this.label3.Text = "Data atual :";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(14, 114);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(74, 13);
            this.label2.TabIndex = 7;
            this.label2.Text = "Data anterior :";
            // 
            // dtAtual
            // 
            this.dtAtual.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.dtAtual.Location = new System.Drawing.Point(254, 111);
            this.dtAtual.Name = "dtAtual";
            this.dtAtual.Size = new System.Drawing.Size(96, 20);
            this.dtAtual.TabIndex = 10;
            // 
            // dtAnterior
            // 
            this.dtAnterior.Format = System.Windows.Forms.DateTimePickerFormat.Short;
            this.dtAnterior.Location = new System.Drawing.Point(89, 111);
            this.dtAnterior.Name = "dtAnterior";
            this.dtAnterior.Size = new System.Drawing.Size(96, 20);
            this.dtAnterior.TabIndex = 8;
            // 
            // txtNrCiclo
            // 
            this.txtNrCiclo.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtNrCiclo.Location = new System.Drawing.Point(172, 15);
            this.txtNrCiclo.MaxLength = 2;
            this.txtNrCiclo.Name = "txtNrCiclo";
            this.txtNrCiclo.Size = new System.Drawing.Size(21, 20);
            this.txtNrCiclo.TabIndex = 1;
            this.txtNrCiclo.Text = "00";
            this.txtNrCiclo.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // label5
            // 
            this.label5.Location = new System.Drawing.Point(12, 17);
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size(241, 20);
            this.label5.TabIndex = 0;
            this.label5.Text = "Atualizar os parâmetros a cada:            (Ciclos)";
            // 
            // grpStv
            // 
            this.grpStv.BackColor = System.Drawing.Color.Transparent;
            this.grpStv.Controls.Add(this.label14);
            this.grpStv.Controls.Add(this.label15);
            this.grpStv.Controls.Add(this.label12);
            this.grpStv.Controls.Add(this.label13);
            this.grpStv.Controls.Add(this.label11);
            this.grpStv.Controls.Add(this.label1);
            this.grpStv.Controls.Add(this.txtCupons);
            this.grpStv.Controls.Add(this.txtProc);
            this.grpStv.Controls.Add(this.txtCiclo);
            this.grpStv.Controls.Add(this.label7);
            this.grpStv.Controls.Add(this.tkbTmpCiclo);
            this.grpStv.Controls.Add(this.tkbTmpProcess);
            this.grpStv.Controls.Add(this.label8);
            this.grpStv.Controls.Add(this.label16);
            this.grpStv.Controls.Add(this.tkbNrCupons);
            this.grpStv.Location = new System.Drawing.Point(14, 3);
            this.grpStv.Name = "grpStv";
            this.grpStv.Size = new System.Drawing.Size(369, 223);
            this.grpStv.TabIndex = 3;
            this.grpStv.TabStop = false;
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.BackColor = System.Drawing.SystemColors.Control;
            this.label14.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label14.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.label14.Location = new System.Drawing.Point(327, 204);
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size(31, 13);
            this.label14.TabIndex = 17;
            this.label14.Text = "5000";
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.BackColor = System.Drawing.SystemColors.Control;
            this.label15.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label15.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.label15.Location = new System.Drawing.Point(14, 204);
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size(25, 13);
            this.label15.TabIndex = 16;
            this.label15.Text = "500";
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.BackColor = System.Drawing.SystemColors.Control;
            this.label12.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label12.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.label12.Location = new System.Drawing.Point(333, 135);
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size(25, 13);
            this.label12.TabIndex = 15;
            this.label12.Text = "200";
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.BackColor = System.Drawing.SystemColors.Control;
            this.label13.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label13.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.label13.Location = new System.Drawing.Point(20, 134);
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size(13, 13);
            this.label13.TabIndex = 14;
            this.label13.Text = "1";
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.BackColor = System.Drawing.SystemColors.Control;
            this.label11.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label11.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.label11.Location = new System.Drawing.Point(327, 67);
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size(31, 13);
            this.label11.TabIndex = 13;
            this.label11.Text = "1800";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.BackColor = System.Drawing.SystemColors.Control;
            this.label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 7F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.ForeColor = System.Drawing.SystemColors.ControlDarkDark;
            this.label1.Location = new System.Drawing.Point(20, 67);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(13, 13);
            this.label1.TabIndex = 12;
            this.label1.Text = "1";
            // 
            // txtCupons
            // 
            this.txtCupons.AsDateTime = new System.DateTime(2011, 6, 24, 7, 23, 0, 9);
            this.txtCupons.AsDecimal = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this.txtCupons.AutoTypeValue = Draberix.Controls.enmAutoTypeValue.Number;
            this.txtCupons.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtCupons.DestacaValorNegativo = false;
            this.txtCupons.Location = new System.Drawing.Point(325, 152);
            this.txtCupons.MaxLength = 4;
            this.txtCupons.Name = "txtCupons";
            this.txtCupons.SelectedColor = System.Drawing.SystemColors.Info;
            this.txtCupons.Size = new System.Drawing.Size(34, 20);
            this.txtCupons.TabIndex = 11;
            this.txtCupons.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.txtCupons.UnSelectedColor = System.Drawing.SystemColors.Window;
            this.txtCupons.Enter += new System.EventHandler(this.txtCupons_Enter);
            this.txtCupons.Leave += new System.EventHandler(this.txtCupons_Leave);
            // 
            // txtProc
            // 
            this.txtProc.AsDateTime = new System.DateTime(2011, 6, 24, 7, 21, 54, 601);
            this.txtProc.AsDecimal = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this.txtProc.AutoTypeValue = Draberix.Controls.enmAutoTypeValue.Number;
            this.txtProc.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtProc.DestacaValorNegativo = false;
            this.txtProc.Location = new System.Drawing.Point(324, 84);
            this.txtProc.MaxLength = 4;
            this.txtProc.Name = "txtProc";
            this.txtProc.SelectedColor = System.Drawing.SystemColors.Info;
            this.txtProc.Size = new System.Drawing.Size(34, 20);
            this.txtProc.TabIndex = 10;
            this.txtProc.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.txtProc.UnSelectedColor = System.Drawing.SystemColors.Window;
            this.txtProc.Enter += new System.EventHandler(this.txtProc_Enter);
            this.txtProc.Leave += new System.EventHandler(this.txtProc_Leave);
            // 
            // txtCiclo
            // 
            this.txtCiclo.AsDateTime = new System.DateTime(2011, 6, 24, 7, 20, 44, 47);
            this.txtCiclo.AsDecimal = new decimal(new int[] {
            0,
            0,
            0,
            0});
            this.txtCiclo.AutoTypeValue = Draberix.Controls.enmAutoTypeValue.Number;
            this.txtCiclo.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txtCiclo.DestacaValorNegativo = false;
            this.txtCiclo.Location = new System.Drawing.Point(325, 15);
            this.txtCiclo.MaxLength = 4;
            this.txtCiclo.Name = "txtCiclo";
            this.txtCiclo.SelectedColor = System.Drawing.SystemColors.Info;
            this.txtCiclo.Size = new System.Drawing.Size(34, 20);
            this.txtCiclo.TabIndex = 9;
            this.txtCiclo.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            this.txtCiclo.UnSelectedColor = System.Drawing.SystemColors.Window;
            this.txtCiclo.Enter += new System.EventHandler(this.txtCiclo_Enter);
            this.txtCiclo.Leave += new System.EventHandler(this.txtCiclo_Leave);
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point(10, 17);
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size(123, 13);
            this.label7.TabIndex = 0;
            this.label7.Text = "Tempo entre ciclos (seg)";
            // 
            // tkbTmpCiclo
            // 
            this.tkbTmpCiclo.AutoSize = false;
            this.tkbTmpCiclo.BackColor = System.Drawing.SystemColors.Control;
            this.tkbTmpCiclo.LargeChange = 50;
            this.tkbTmpCiclo.Location = new System.Drawing.Point(13, 37);
            this.tkbTmpCiclo.Maximum = 1800;
            this.tkbTmpCiclo.Minimum = 1;
            this.tkbTmpCiclo.Name = "tkbTmpCiclo";
            this.tkbTmpCiclo.Size = new System.Drawing.Size(346, 45);
            this.tkbTmpCiclo.SmallChange = 5;
            this.tkbTmpCiclo.TabIndex = 1;
            this.tkbTmpCiclo.TickFrequency = 100;
            this.tkbTmpCiclo.Value = 1;
            this.tkbTmpCiclo.ValueChanged += new System.EventHandler(this.tkbTmpCiclo_ValueChanged);
            // 
            // tkbTmpProcess
            // 
            this.tkbTmpProcess.AutoSize = false;
            this.tkbTmpProcess.BackColor = System.Drawing.SystemColors.Control;
            this.tkbTmpProcess.LargeChange = 50;
            this.tkbTmpProcess.Location = new System.Drawing.Point(13, 105);
            this.tkbTmpProcess.Maximum = 200;
            this.tkbTmpProcess.Minimum = 1;
            this.tkbTmpProcess.Name = "tkbTmpProcess";
            this.tkbTmpProcess.Size = new System.Drawing.Size(346, 45);
            this.tkbTmpProcess.SmallChange = 5;
            this.tkbTmpProcess.TabIndex = 4;
            this.tkbTmpProcess.TickFrequency = 10;
            this.tkbTmpProcess.Value = 50;
            this.tkbTmpProcess.ValueChanged += new System.EventHandler(this.tkbTmpProcess_ValueChanged);
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point(9, 86);
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size(124, 13);
            this.label8.TabIndex = 3;
            this.label8.Text = "Delay de processamento";
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point(10, 154);
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size(175, 13);
            this.label16.TabIndex = 6;
            this.label16.Text = "Nr. cupons armazenados em cache";
            // 
            // tkbNrCupons
            // 
            this.tkbNrCupons.AutoSize = false;
            this.tkbNrCupons.BackColor = System.Drawing.SystemColors.Control;
            this.tkbNrCupons.LargeChange = 50;
            this.tkbNrCupons.Location = new System.Drawing.Point(13, 174);
            this.tkbNrCupons.Maximum = 5000;
            this.tkbNrCupons.Minimum = 500;
            this.tkbNrCupons.Name = "tkbNrCupons";
            this.tkbNrCupons.Size = new System.Drawing.Size(346, 45);
            this.tkbNrCupons.SmallChange = 5;
            this.tkbNrCupons.TabIndex = 7;
            this.tkbNrCupons.TickFrequency = 250;
            this.tkbNrCupons.Value = 500;
            this.tkbNrCupons.ValueChanged += new System.EventHandler(this.tkbNrCupons_ValueChanged);
            // 
            // frmCfg
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.ClientSize = new System.Drawing.Size(420, 583);
            this.Name = "frmCfg";
            this.Text = "STV - Configurações";
            this.TopMost = true;
            this.Load += new System.EventHandler(this.frmCfg_Load);
            this.tbGeneral.ResumeLayout(false);
            this.tcEdit.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.grpStv.ResumeLayout(false);
            this.grpStv.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.tkbTmpCiclo)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tkbTmpProcess)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.tkbNrCupons)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Label lblDtUltimoEnvioProdutos;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.CheckBox ckbRefazer;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.CheckBox chkProcessaProd;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.TextBox txtPathServer;
        private System.Windows.Forms.TextBox txtDiasDB;
        private System.Windows.Forms.Label label4;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.DateTimePicker dtAtual;
        private System.Windows.Forms.DateTimePicker dtAnterior;
        private System.Windows.Forms.TextBox txtNrCiclo;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.Button btnPathServerFiles;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.CheckBox chkProcessaDado;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Label lblDtUltimoEnvioDado;
        private System.Windows.Forms.GroupBox grpStv;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Label label1;
        private Draberix.Controls.kcmTextBox txtCupons;
        private Draberix.Controls.kcmTextBox txtProc;
        private Draberix.Controls.kcmTextBox txtCiclo;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.TrackBar tkbTmpCiclo;
        private System.Windows.Forms.TrackBar tkbTmpProcess;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.Label label16;
        private System.Windows.Forms.TrackBar tkbNrCupons;
    }
}
