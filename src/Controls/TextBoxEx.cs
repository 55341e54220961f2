using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Melnozo.Win.Core.Controls
{
    /// <summary>
    /// A TextBox that shows a hint while it is empty; the hint is only painted and never becomes
    /// the Text.
    /// </summary>
    public class TextBoxEx : TextBox
    {
        private const int WM_PAINT = 0x000F;

        private string hint = string.Empty;

        [DefaultValue("")]
        public string Hint
        {
            get { return this.hint; }
            set
            {
                this.hint = value ?? string.Empty;
                this.Invalidate();
            }
        }

        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);

            // Painted over the empty box after the box has painted itself.
            if (m.Msg == WM_PAINT && this.TextLength == 0 && this.hint.Length > 0)
            {
                using (Graphics graphics = this.CreateGraphics())
                {
                    TextRenderer.DrawText(graphics, this.hint, this.Font, this.ClientRectangle, SystemColors.GrayText, this.BackColor,
                        TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
                }
            }
        }
    }
}
