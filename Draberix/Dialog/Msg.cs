/*
 * Static wrappers around MessageBox.Show that use one fixed title for warnings, information
 * messages and yes/no questions.
 */
using System.Windows.Forms;

namespace Draberix.Dialog
{
    public static class Msg
    {
        const string Titulo = "Solus";

        public static void Warning(string texto)
        {
            MessageBox.Show(texto, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        public static void Information(string texto)
        {
            MessageBox.Show(texto, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static bool Question(string texto)
        {
            // Returns true only when the user picks Yes.
            return MessageBox.Show(texto, Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        }
    }
}
