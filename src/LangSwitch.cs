/*
 * Draws two fixed-size language boxes and reports clicks on them through Picked: false for RU,
 * true for EN. A click does not change the marked box itself. Only the English setter does that,
 * so the control shows whatever its owner last set. Clicking the box that is already marked raises
 * Picked again with the same value.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObbeDor
{
    // RU and EN at the top left; the current one is marked, a click on the other picks it.
    sealed class LangSwitch : Control
    {
        /// <summary>
        /// The boxes are fixed in pixels with a 4-pixel gap from x 40 to 44; a click in the gap or
        /// outside both boxes raises nothing.
        /// </summary>
        static readonly Rectangle RuBox = new Rectangle(0, 0, 40, 24);
        static readonly Rectangle EnBox = new Rectangle(44, 0, 40, 24);

        bool english;

        internal event Action<bool> Picked;

        internal LangSwitch()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            Font = new Font("Georgia", 10f, FontStyle.Bold);
            Cursor = Cursors.Hand;
        }

        /// <summary>
        /// The setter is write-only; the value is read back only when painting.
        /// </summary>
        internal bool English
        {
            set
            {
                english = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Mark(e.Graphics, "RU", RuBox, !english);
            Mark(e.Graphics, "EN", EnBox, english);
        }

        void Mark(Graphics g, string text, Rectangle box, bool current)
        {
            if (current)
            {
                using (SolidBrush back = new SolidBrush(Color.FromArgb(150, 6, 14, 29)))
                {
                    g.FillRectangle(back, box);
                }
                using (Pen line = new Pen(Color.FromArgb(240, 205, 126)))
                {
                    // The width and height are reduced by one because DrawRectangle draws one
                    // pixel past the given size, which would clip the right and bottom edges.
                    g.DrawRectangle(line, box.X, box.Y, box.Width - 1, box.Height - 1);
                }
            }
            Color ink = current ? Color.FromArgb(240, 205, 126) : Color.FromArgb(198, 224, 252);
            TextRenderer.DrawText(g, text, Font, box, ink,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            // With no subscriber, a click does nothing.
            if (Picked == null)
            {
                return;
            }
            if (RuBox.Contains(e.Location))
            {
                Picked(false);
            }
            else if (EnBox.Contains(e.Location))
            {
                Picked(true);
            }
        }
    }
}
