/*
 * A TextBox that switches its background colour when focus enters and leaves, can limit typed keys
 * to digits, and can show negative amounts in red. It also exposes its Text as int, decimal or
 * DateTime through ConvertType. Every conversion reads or writes Text, so there is no separate
 * stored value.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Draberix.Framework.Core;

namespace Draberix.Controls
{
    public enum enmAutoTypeValue { Text, Number }

    public class kcmTextBox : TextBox
    {
        public kcmTextBox() { }

        /// <summary>
        /// Adding the control to the designer container makes the container dispose it along with
        /// the other components.
        /// </summary>
        public kcmTextBox(IContainer container)
        {
            container.Add(this);
        }

        public enmAutoTypeValue AutoTypeValue { get; set; }
        public bool DestacaValorNegativo { get; set; }
        public Color SelectedColor { get; set; } = SystemColors.Info;
        public Color UnSelectedColor { get; set; } = SystemColors.Window;

        /// <summary>
        /// Each getter parses the current Text on every call, and each setter replaces Text. That
        /// replacement raises OnTextChanged in turn.
        /// </summary>
        public int AsInt
        {
            get { return ConvertType.ToInt32(Text); }
            set { Text = value.ToString(); }
        }

        public decimal AsDecimal
        {
            get { return ConvertType.ToDecimal(Text); }
            set { Text = ConvertType.ToString(value); }
        }

        public DateTime AsDateTime
        {
            get { return ConvertType.ToDateTime(Text); }
            set { Text = ConvertType.ToString(value); }
        }

        protected override void OnEnter(EventArgs e)
        {
            BackColor = SelectedColor;
            base.OnEnter(e);
        }

        protected override void OnLeave(EventArgs e)
        {
            BackColor = UnSelectedColor;
            base.OnLeave(e);
        }

        protected override void OnKeyPress(KeyPressEventArgs e)
        {
            // Only typed characters are filtered. Digits and control keys such as Backspace pass,
            // which blocks a minus sign or a decimal separator. Pasted text and Text set in code
            // are not checked.
            if (AutoTypeValue == enmAutoTypeValue.Number && !char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar))
                e.Handled = true;
            base.OnKeyPress(e);
        }

        protected override void OnTextChanged(EventArgs e)
        {
            // Runs on every change, including changes made through the As* setters. The colour
            // depends on AsDecimal parsing the new text.
            if (DestacaValorNegativo)
                ForeColor = AsDecimal < 0 ? Color.Red : SystemColors.WindowText;
            base.OnTextChanged(e);
        }
    }
}
