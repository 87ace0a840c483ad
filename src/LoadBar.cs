/*
 * Paints a bar that fills from the left edge. The width is Width times amount in ForeColor, over
 * BackColor. Setting Amount stores the value and repaints.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ObbeDor
{
    // The thin progress bar on the deck: Amount, 0 to 1, is the filled part.
    sealed class LoadBar : Control
    {
        float amount;

        internal LoadBar()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            BackColor = Color.FromArgb(22, 34, 56);
            ForeColor = Color.FromArgb(240, 205, 126);
        }

        internal float Amount
        {
            set
            {
                amount = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(BackColor);
            using (SolidBrush fill = new SolidBrush(ForeColor))
            {
                // Example: with Width 200 and amount 0.25, the filled part is 50 pixels wide.
                e.Graphics.FillRectangle(fill, 0, 0, Width * amount, Height);
            }
        }
    }
}
