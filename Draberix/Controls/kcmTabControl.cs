/*
 * A tab control that paints each tab itself: the selected tab on the window background colour, the
 * others on the control colour, with the tab text centred in both directions.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Draberix.Controls
{
    public class kcmTabControl : TabControl
    {
        /// <summary>
        /// TabControl raises OnDrawItem only when DrawMode is OwnerDrawFixed, so whoever uses this
        /// control has to set that mode.
        /// </summary>
        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            e.Graphics.FillRectangle(e.Index == SelectedIndex ? SystemBrushes.Window : SystemBrushes.Control, e.Bounds);
            TextRenderer.DrawText(e.Graphics, TabPages[e.Index].Text, Font, e.Bounds, SystemColors.ControlText,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            base.OnDrawItem(e);
        }
    }
}
