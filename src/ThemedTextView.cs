/*
 * Read-only multi-line text panel that wraps Text into rows itself, scrolls with the mouse wheel,
 * and paints only the visible rows plus a scroll thumb. Reflow rebuilds the row list whenever the
 * text, font or size changes and pulls the scroll offset back into range. OnMouseWheel moves the
 * top row by two. OnPaint draws rows from that top row down. Scrolling is only by wheel; there is
 * no keyboard or thumb dragging.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace IxdeVio
{
    // 多行文本只读展示:绘制型、始终深色、完全自己接滚轮+自绘滑块。
    public sealed class ThemedTextView : Control
    {
        private readonly List<string> lines = new List<string>();
        private int scroll;
        private string body = "";

        public ThemedTextView()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        public override string Text
        {
            get { return body; }
            // Null is stored as an empty string. Rows are rebuilt before the repaint so OnPaint
            // never sees stale rows.
            set { body = value ?? ""; Reflow(); Invalidate(); }
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            Reflow();
            Invalidate();
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            Reflow();
            Invalidate();
        }

        private int LineHeight()
        {
            // Each row is the font height plus at least 3 px of spacing. The same value sizes rows
            // in Reflow, OnMouseWheel and OnPaint.
            return Font.Height + Math.Max(3, UiScale.S(4));
        }

        // 自己折行:实际可用宽度已知,用量好的一行填满,不依赖原生控件的换行语义
        private void Reflow()
        {
            lines.Clear();
            // CRLF and lone CR are turned into LF so the split yields exactly one entry per source
            // line.
            string src = body.Replace("\r\n", "\n").Replace('\r', '\n');
            // Rows are wrapped to the width OnPaint draws them in: both side pads and the thumb margin.
            int pad = UiScale.S(8) * 2 + UiScale.S(8);
            int usable = ClientSize.Width - pad;
            if (usable < 40) usable = 40;
            // Reflow runs outside painting, so it needs its own Graphics for measuring.
            using (Graphics g = CreateGraphics())
            {
                foreach (string raw in src.Split('\n'))
                {
                    // Empty source lines are kept as blank rows so paragraph spacing survives.
                    if (raw.Length == 0) { lines.Add(""); continue; }
                    StringBuilder cur = new StringBuilder();
                    foreach (char c in raw)
                    {
                        cur.Append(c);
                        Size s = TextRenderer.MeasureText(g, cur.ToString(), Font);
                        // Wrapping is per character, not per word. When adding a character makes
                        // the row too wide, the row without it is emitted and that character
                        // starts the next row. A single character wider than usable ends up alone
                        // on its row, and the Length check avoids emitting an empty row before it.
                        if (s.Width > usable)
                        {
                            cur.Length -= 1;
                            if (cur.Length > 0) lines.Add(cur.ToString());
                            cur.Length = 0;
                            cur.Append(c);
                        }
                    }
                    lines.Add(cur.ToString());
                }
            }
            // The visible-row count matches OnPaint. Clamping keeps a shorter text or taller view
            // from leaving the scroll offset past the last full page.
            int visible = Math.Max(1, (ClientSize.Height - UiScale.S(4)) / LineHeight());
            int max = Math.Max(0, lines.Count - visible);
            if (scroll > max) scroll = max;
            if (scroll < 0) scroll = 0;
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // Only the sign of Delta counts: wheel up moves back two rows and wheel down moves
            // forward two, whatever the notch size.
            int step = e.Delta > 0 ? -2 : 2;
            int visible = Math.Max(1, (ClientSize.Height - UiScale.S(4)) / LineHeight());
            int max = Math.Max(0, lines.Count - visible);
            scroll += step;
            if (scroll < 0) scroll = 0;
            if (scroll > max) scroll = max;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            UiTheme th = UiTheme.Current;
            Graphics g = e.Graphics;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            using (SolidBrush fill = new SolidBrush(UiPaint.Mix(th.Card, th.BgDeep, 0.18)))
                g.FillRectangle(fill, ClientRectangle);

            int lh = LineHeight();
            int padTop = UiScale.S(4);
            int padX = UiScale.S(8);
            int visible = Math.Max(1, (ClientSize.Height - padTop) / lh);
            int textWidth = Math.Max(20, ClientSize.Width - padX * 2 - UiScale.S(8));

            // Rows are drawn from the scroll offset for at most visible rows. Each gets its own
            // line-high rectangle, advanced by lh.
            for (int i = scroll; i < lines.Count && (i - scroll) < visible; i++)
            {
                TextRenderer.DrawText(g, lines[i], Font,
                    new Rectangle(padX, padTop, textWidth, lh),
                    th.Text, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding
                        | TextFormatFlags.EndEllipsis);
                padTop += lh;
            }

            // The thumb appears only when rows overflow the view and the control is taller than 20
            // px.
            if (lines.Count > visible && ClientSize.Height > 20)
            {
                int barX = ClientSize.Width - UiScale.S(6);
                int barH = ClientSize.Height - UiScale.S(8);
                // The thumb length is proportional to the visible share, with an 18 px minimum.
                // Example at scale 1: height 200 gives barH=192. With 10 visible of 40 rows,
                // thumbH=48 and max=30, so scroll 30 puts thumbY at 4+144 = 148.
                int thumbH = Math.Max(UiScale.S(18), barH * visible / lines.Count);
                int max = Math.Max(1, lines.Count - visible);
                int thumbY = UiScale.S(4) + (barH - thumbH) * scroll / max;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                UiPaint.FillRound(g, new Rectangle(barX, thumbY, Math.Max(3, UiScale.S(4)), thumbH),
                    2, Color.FromArgb(120, th.TextDim));
            }
        }
    }
}
