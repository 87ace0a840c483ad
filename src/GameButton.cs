/*
 * A custom-painted button that stretches one of three bitmaps over its whole client area and draws
 * its Text centred on top. The mouse overrides only update the hot and pressed flags and call
 * Invalidate. OnPaint then turns those flags and Enabled into the art to show. A disabled button
 * shows the face bitmap under a dark translucent layer, with grey text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ObbeDor
{
    // A button drawn from the launcher's art: face, over (mouse on it) or down (pressed).
    sealed class GameButton : Control
    {
        readonly Bitmap face;
        readonly Bitmap over;
        readonly Bitmap down;
        bool hot;
        bool pressed;

        internal GameButton(Bitmap face, Bitmap over, Bitmap down, string text)
        {
            this.face = face;
            this.over = over;
            this.down = down;
            Text = text;
            // Double buffering with all painting in WM_PAINT avoids flicker, and ResizeRedraw
            // repaints on resize because the art is stretched to the client size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            ForeColor = Color.FromArgb(248, 232, 190);
            Font = new Font("Georgia", 10f, FontStyle.Bold);
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            hot = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hot = false;
            // Leaving also clears pressed, so dragging off the button while holding the mouse
            // shows the face art instead of staying pressed.
            pressed = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Only the left button presses it; a right-button press clears pressed.
            pressed = e.Button == MouseButtons.Left;
            Invalidate();
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            pressed = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        /// <summary>
        /// Text and Enabled both feed OnPaint, so either change needs a repaint.
        /// </summary>
        protected override void OnTextChanged(EventArgs e)
        {
            Invalidate();
            base.OnTextChanged(e);
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            Invalidate();
            base.OnEnabledChanged(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Disabled wins over pressed, and pressed wins over hot; with none of them set, the
            // face art is shown.
            Bitmap art = !Enabled ? face : (pressed ? down : (hot ? over : face));
            e.Graphics.DrawImage(art, ClientRectangle);
            Color ink = ForeColor;
            if (!Enabled)
            {
                // An alpha of 140 out of 255 darkens the art without hiding it.
                using (SolidBrush shade = new SolidBrush(Color.FromArgb(140, 6, 14, 29)))
                {
                    e.Graphics.FillRectangle(shade, ClientRectangle);
                }
                ink = Color.FromArgb(150, 150, 150);
            }
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ink,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
    }
}
