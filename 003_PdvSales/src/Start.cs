using Draberix.Solus;
using System;
using System.Windows.Forms;

namespace PdvSales
{
    public class Start
    {
        /// <summary>
        /// Read by DataManager.ConectarServidor to choose the connection constructor.
        /// </summary>
        public static String[] Args { get; set; }

        /// <summary>
        /// Windows Forms requires a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main (string[] args)
        {
            //Guarda os argumentos iniciais numa variavel
            //para usar em outros metodos da aplicação
            //sem que tenha que passa-los como parametro
            Args = args;

            //Enable visual styles
            Application.EnableVisualStyles();

            //padrão para não usar a nova API de renderização de texto
            Application.SetCompatibleTextRenderingDefault(false);

            //Verifica se foi iniciado em modo supervisor
            bool isSupervisor = (args.Length > 0 && args[0].ToUpper() == "C");

            // Configura padrão para acessar a Ajuda
            Draberix.Help.WebHelp.Path = "Solus";

            // Cria e exibe a Splash
            mdlLoginSolus launcher = new mdlLoginSolus();
            launcher.Size = new System.Drawing.Size(495, 425);

            AssemblyInfo assinfo = new AssemblyInfo();
            launcher.Exibir(
                3,
                assinfo.Title,
                "Versão " + assinfo.Version,
                assinfo.Product,
                Properties.Resources.SplashSTV,
                false);
            launcher.AddProgress("Conectando banco de dados...");

            // If the connection fails, Main ends without opening the main form.
            if (DataManager.ConectarServidor())
            {
                launcher.atribuiDB(DataManager.MainDatabase);
                string empresa = DataManager.MainDatabase.SQL("SELECT RAZAOSOCIAL FROM EMPRESA WHERE CODLOJA = 1").ToString();
                launcher.Empresa(empresa);
                launcher.AddProgress("Verificando Pré-Requisitos do Sistema...");
                if (!SolusApplication.VerificarPreRequisitoSistema(DataManager.MainDatabase))
                {          
                    // If the prerequisites fail, the application ends before the main form is
                    // created.
                    return;
                }
                launcher.AddProgress("Carregando STV...");
                launcher.Esconder();
                // Cria e exibe o principal
                Functions2.Principal = new frmPrincipal(isSupervisor);
                Application.Run(Functions2.Principal);
            }
        }
    }
}
