/*
 * A ComboBox that repaints its value area itself after the base control has handled each message.
 * It fills that area with BackColor and draws Text in ForeColor. For message 0xF it paints through
 * the window handle. For 791 or 792 with a nonzero WParam it paints into the device context that
 * WParam carries.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxriRia.DebugViewer {
    internal sealed class DarkComboBox : ComboBox {
        protected override void WndProc(ref Message message) {
            base.WndProc(ref message);
            if (message.Msg == 0xF && IsHandleCreated) {
                using (Graphics graphics = Graphics.FromHwnd(Handle)) {
                    PaintValue(graphics);
                }
            } else if ((message.Msg == 791 || message.Msg == 792) && message.WParam != IntPtr.Zero) {
                using (Graphics graphics = Graphics.FromHdc(message.WParam)) {
                    PaintValue(graphics);
                }
            }
        }

        private void PaintValue(Graphics graphics) {
            // The rectangle keeps a 1-pixel margin and leaves the scroll-bar-width strip on the
            // right unpainted. Math.Max keeps each size at least 1, so a 10-pixel-wide client
            // gives width 1 instead of a negative value.
            Rectangle value = new Rectangle(1, 1, Math.Max(1, ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2),
                Math.Max(1, ClientSize.Height - 2));
            using (Brush background = new SolidBrush(BackColor)) {
                graphics.FillRectangle(background, value);
            }
            // The text starts 4 pixels inside the filled area.
            value.X += 4;
            value.Width -= 4;
            TextRenderer.DrawText(graphics, Text, Font, value, ForeColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
    }
}
