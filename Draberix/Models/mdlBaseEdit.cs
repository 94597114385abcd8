/*
 * A base dialog form that lays out a tab control with a General page, a Confirm button and a
 * Cancel button at fixed positions and a fixed size. Derived forms add controls to tbGeneral or
 * tcEdit. They change what confirming does by overriding ToConfirm.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Draberix.Models
{
    public class mdlBaseEdit : Form
    {
        protected TabControl tcEdit = new TabControl();
        protected TabPage tbGeneral = new TabPage("Geral");
        protected Button btnConfirmar = new Button();
        protected Button btnCancelar = new Button();

        public mdlBaseEdit()
        {
            tcEdit.Location = new Point(7, 5);
            tcEdit.Size = new Size(405, 300);
            tcEdit.TabPages.Add(tbGeneral);
            btnConfirmar.Text = "&Confirmar";
            btnConfirmar.Size = new Size(90, 25);
            btnConfirmar.Location = new Point(214, 311);
            // The button calls the virtual method, so an override in a derived form decides
            // whether the dialog closes.
            btnConfirmar.Click += delegate { ToConfirm(); };
            btnCancelar.Text = "&Cancelar";
            btnCancelar.Size = new Size(90, 25);
            btnCancelar.Location = new Point(322, 311);
            // The Cancel result combined with CancelButton makes Escape and the button both close
            // the dialog with DialogResult.Cancel.
            btnCancelar.DialogResult = DialogResult.Cancel;
            btnCancelar.Click += delegate { Close(); };
            Controls.AddRange(new Control[] { tcEdit, btnConfirmar, btnCancelar });
            CancelButton = btnCancelar;
            ClientSize = new Size(420, 342);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
        }

        /// <summary>
        /// Overrides that validate can return without calling base, and the dialog then stays open.
        /// Calling base sets OK and closes the form.
        /// </summary>
        public virtual void ToConfirm()
        {
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
