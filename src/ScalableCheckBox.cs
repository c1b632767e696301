/*
 * A CheckBox whose square glyph grows with the main window's scaling: GlyphScale 1 draws the
 * ordinary box, a larger value draws the glyph that many times bigger, with the text after it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RandomNamePicker
{
    public class ScalableCheckBox : CheckBox
    {
        private float glyphScale = 1f;

        /// <summary>勾选框放大倍数（1 为系统默认大小）</summary>
        public float GlyphScale
        {
            get { return glyphScale; }
            set { glyphScale = value > 0 ? value : 1f; Invalidate(); }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            if (Math.Abs(glyphScale - 1f) < 0.01f)
            {
                base.OnPaint(e);
                return;
            }

            e.Graphics.Clear(BackColor);
            int size = (int)Math.Round(13 * glyphScale);
            var box = new Rectangle(0, Math.Max(0, (Height - size) / 2), size, size);
            ControlPaint.DrawCheckBox(e.Graphics, box, (Checked ? ButtonState.Checked : ButtonState.Normal) | (Enabled ? 0 : ButtonState.Inactive));
            int textLeft = size + Math.Max(4, (int)Math.Round(6f * glyphScale));
            var textRect = new Rectangle(textLeft, 0, Math.Max(0, Width - textLeft), Height);
            TextRenderer.DrawText(e.Graphics, Text, Font, textRect, Enabled ? ForeColor : SystemColors.GrayText,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }
}
