/*
 * Routes status and error messages to the main form through Functions2.Principal and saves error
 * messages to the event log. Every method catches its own exceptions and returns false instead of
 * throwing.
 */
using System;
using Draberix.Solus.MovEstoque;
using Draberix.Class;

namespace PdvSales
{
    public class AppLog
    {
        public Draberix.Log_Events.LogEvents logEv = new Draberix.Log_Events.LogEvents();

        public bool Informacoes(string Msg)
        {
            try
            {
                Functions2.Principal.Informa(Msg);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool ExibeErro(System.Exception E, string Msg)
        {
            try
            {
                string r = E.Message + "\n" + Msg;
                return ExibeErro(r);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Informa runs before Save, so if it throws, for example while Principal is not yet set,
        /// the message is not saved and false is returned.
        /// </summary>
        public bool ExibeErro(string Msg)
        {
            try
            {
                Functions2.Principal.Informa(Msg);
                logEv.Save(Msg);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public bool ExibeErroSQL()
        {
            try
            {
                // Reports the SQL text last run on the main connection as an error.
                ExibeErro("SQL Servidor : " + DataManager.MainDatabase.LastSql);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
