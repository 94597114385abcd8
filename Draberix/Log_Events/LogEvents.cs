/*
 * Appends timestamped messages to one log file per executable per day, stored in a Log folder
 * under the application base directory.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace Draberix.Log_Events
{
    public class LogEvents
    {
        public void Save(string msg)
        {
            try
            {
                string pasta = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
                Directory.CreateDirectory(pasta);
                // The file name joins the executable name to the day stamp, so each day begins a
                // new file.
                string arquivo = Path.Combine(pasta, Path.GetFileNameWithoutExtension(Application.ExecutablePath) + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                File.AppendAllText(arquivo, DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + " - " + msg + Environment.NewLine);
            }
            catch { }
        }

        public void Save(string msg, Exception ex)
        {
            // A null exception adds only the separator. Otherwise ex.ToString() adds the stack
            // trace.
            Save(msg + " - " + (ex == null ? "" : ex.ToString()));
        }
    }
}
