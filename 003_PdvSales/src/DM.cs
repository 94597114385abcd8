/*
 * Keeps the program's shared database state in static properties: the main connection, query
 * builder, utilities, parameter groups, supervisor connection and company record. ConectarServidor
 * picks a connection constructor from the command-line arguments in Start.Args. Once connected, it
 * builds the helpers on that connection, makes sure CFG_STV has a row, opens the parameter groups
 * and looks for a supervisor database. The Functions2 routines read these properties directly, so
 * ConectarServidor has to succeed before any of them run. A connection built once is kept, and
 * later calls only report its status.
 */
using Draberix.Class;
using Draberix.Database;
using Draberix.Sql_Assistant;
using Draberix.Solus.Param;
using Draberix.Solus.Structs;
using System;
using System.Windows.Forms;

namespace PdvSales
{
    public class DataManager
    {
        private static string extParBase;
        private static string extParDataBase;
        private static string extParServerName;


        #region Instanciando os objetos utilizados

        //Classe para construção de querys
        public static SqlAssistant SqlAssistant { get; set; }

        //Objetos de conexão e utilitários de banco de dados
        public static Parametros Parameters { get; set; }
        /// <summary>
        /// Stays null until ConectarServidor creates it, and is set back to null if building it
        /// throws. While it is non-null, ConectarServidor skips construction and only returns
        /// whether its Status is Connected.
        /// </summary>
        public static DatabaseConnection MainDatabase { get; set; }
        public static DatabaseConnection dbSupervisorPdv { get; set; }
        /// <summary>
        /// Both suffixes are set only when a supervisor connection is found. Each is the second
        /// entry of the matching connection's ConnectionParams followed by two dots.
        /// </summary>
        public static string BdSupervisorComplemento { get; set; }
        public static string BdSolusComplemento { get; set; }
        public static dbUtils DatabaseUtils { get; set; }

        /// <summary>
        /// Filled by CarregaParam in Functions2 from the EMPRESA query; it keeps its previous value
        /// when that query returns no rows.
        /// </summary>
        public static stcEmpresa Empresa { get; set; }

        #endregion
        
        public static string ExtParBase
        {
            get { return DataManager.extParBase; }
            set { DataManager.extParBase = value; }
        }

        public static string ExtParServerName
        {
            get { return DataManager.extParServerName; }
            set { DataManager.extParServerName = value; }
        }

        public static string ExtParDataBase
        {
            get { return DataManager.extParDataBase; }
            set { DataManager.extParDataBase = value; }
        }
            
        /// <summary>
        /// Returns true only when MainDatabase ends up Connected. Reiniciar is cleared whenever the
        /// method gets past the connection block, and is set only when something outside the inner
        /// try throws.
        /// </summary>
        public static bool ConectarServidor ()
        {
            try
            {
                //cria as conexões
                if (Functions2.Log == null)
                {
                    Functions2.Log = new AppLog();
                }

                if (MainDatabase == null)
                {
                    try
                    {
                        // The argument count selects the constructor. A leading "C" in any case is
                        // dropped and the rest passed on, so "C a b c" builds the same
                        // three-argument connection as "a b c"; Start.Main reads that same leading
                        // C as supervisor mode. With 1, 2 or more than 6 arguments no case
                        // matches, MainDatabase stays null, the Status check below throws and the
                        // inner catch returns false.
                        switch (Start.Args.Length)
                        {
                            case 0:
                                MainDatabase = new DatabaseConnection();
                                break;
                            case 3:
                                MainDatabase = new DatabaseConnection(Start.Args[0], Start.Args[1], Start.Args[2]);
                                break;
                            case 4:
                                if (Start.Args[0].ToUpper() == "C")
                                {
                                    MainDatabase = new DatabaseConnection(Start.Args[1], Start.Args[2], Start.Args[3]);
                                }
                                else
                                {
                                    MainDatabase = new DatabaseConnection(Start.Args[0], Start.Args[1], Start.Args[2], Start.Args[3]);
                                }
                                break;
                            case 5:
                                if (Start.Args[0].ToUpper() == "C")
                                {
                                    MainDatabase = new DatabaseConnection(Start.Args[1], Start.Args[2], Start.Args[3], Start.Args[4]);
                                }
                                else
                                {
                                    MainDatabase = new DatabaseConnection(Start.Args[0], Start.Args[1], Start.Args[2], Start.Args[3], Start.Args[4]);
                                }
                                break;
                            case 6:
                                if (Start.Args[0].ToUpper() == "C")
                                {
                                    MainDatabase = new DatabaseConnection(Start.Args[1], Start.Args[2], Start.Args[3], Start.Args[4], Start.Args[5]);
                                }
                                else
                                {
                                    MainDatabase = new DatabaseConnection(Start.Args[0], Start.Args[1], Start.Args[2], Start.Args[3], Start.Args[4]);
                                }
                                break;
                        }

                        if (MainDatabase.Status == enmDatabaseStatus.Connected)
                        {
                            DatabaseUtils = new dbUtils(MainDatabase);

                            SqlAssistant = new SqlAssistant(MainDatabase);

                            // When CFG_STV is empty it is seeded with one row: server time in both
                            // DH_ANTERIOR and DH_ATUAL, a default share path and PROCESSAPROD off.
                            // This runs before the parameter groups are opened below.
                            if (MainDatabase.SQL("select count(*) from CFG_STV").ToInt() == 0)
                            {
                                DateTime dt = MainDatabase.DateTimeServer();
                                

                                SqlAssistant.Clear();
                                SqlAssistant.Table = "CFG_STV";
                                SqlAssistant.AddField("DH_ANTERIOR", enmTypeDateField.Complete, dt);
                                SqlAssistant.AddField("DH_ATUAL", enmTypeDateField.Complete, dt);
                                SqlAssistant.AddField("PASTA_SERVER", @"\\SERVIDOR\ServerFiles");
                                SqlAssistant.AddField("PROCESSAPROD", false);

                                SqlAssistant.Insert();
                            }

                            // The six parameter groups are opened in this order. An exception in
                            // any of them lands in the inner catch, which nulls MainDatabase.
                            Parameters = new Parametros(MainDatabase);

                            //Carrega todos parametros do banco de dados
                            Parameters.Vendas.Open();
                            Parameters.Stv.Open();
                            Parameters.PdvGeral.Open();
                            Parameters.Geral.Open();
                            Parameters.Financeiro.Open();
                            Parameters.Pdv.Open();

                            dbSupervisorPdv = MainDatabase.FindDbSupervisorPdv();
                            if (dbSupervisorPdv != null)
                            {
                                BdSupervisorComplemento = dbSupervisorPdv.ConnectionParams[1] + @"..";
                                BdSolusComplemento = MainDatabase.ConnectionParams[1] + @"..";
                            }
                        }
                        else
                        {
                            // A connection object that is not Connected is kept in MainDatabase.
                            // After logging the server and database names and warning the user,
                            // control reaches the final status check, which returns false.
                            Functions2.Log.logEv.Save("Erro ao conectar no banco de dados.  Server = " + MainDatabase.ServerName + "  Banco = " + MainDatabase.Database);
                            Draberix.Dialog.Msg.Warning("Não foi possível conectar ao servidor! Um log de erro foi gerado.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Clearing MainDatabase lets the next call retry construction instead of
                        // reusing this object.
                        Functions2.Log.ExibeErro(ex.Message);
                        MainDatabase = null;
                        return false;
                    }
                }

                Functions2.Reiniciar = false;
                return MainDatabase.Status == enmDatabaseStatus.Connected;
            }
            catch
            {
                // Only errors outside the inner try reach here, such as a failure while creating
                // the AppLog; the caller sees false with Reiniciar set.
                Functions2.Reiniciar = true;
                return false;
            }
        }
        
        #region Funções Banco Dados

        /// <summary>
        /// Retorna a data e hora atual
        /// </summary>
        /// <returns>Data e hora atual</returns>
        public static DateTime DtHrAtual()
        {
            // Uses the local machine clock, unlike MainDatabase.DateTimeServer used elsewhere;
            // ProcessoTransferencia stores this value as the Stv current date.
            return DateTime.Now;
        }

        #endregion
    }
}
