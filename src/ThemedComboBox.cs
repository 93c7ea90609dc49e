/*
 * Paints a closed drop-down field and, on demand, opens a ContextMenuStrip built fresh from Items,
 * labelling each entry with ToString. All selection changes, from arrow keys or menu clicks, go
 * through the SelectedIndex setter, which repaints and raises SelectedIndexChanged. The hot and
 * menuOpen flags switch the field to accent colours while hovered or open. Each opened menu and
 * its bold font are disposed after the menu closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace IxdeVio
{
    // 深色下拉:不用原生 ComboBox,由自绘控件 + 深色 ContextMenuStrip 承载弹层。
    // 颜色全部实时取 UiTheme.Current。
    public sealed class ThemedComboBox : Control
    {
        /// <summary>
        /// Items is a public, directly editable list. Editing it neither repaints nor adjusts sel,
        /// so SelectedItem range-checks before indexing.
        /// </summary>
        public readonly List<object> Items = new List<object>();
        private int sel = -1;
        private bool hot, menuOpen;

        public event EventHandler SelectedIndexChanged;

        public ThemedComboBox()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.Selectable | ControlStyles.SupportsTransparentBackColor
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // A transparent BackColor is allowed only because SupportsTransparentBackColor is set.
            // OnPaint starts with UiPaint.FillOpaque before drawing the rounded field.
            BackColor = Color.Transparent;
            Cursor = Cursors.Hand;
            Size = new Size(UiScale.S(240), UiScale.S(28));
        }

        public int SelectedIndex
        {
            get { return sel; }
            set
            {
                // Out-of-range values are ignored, -1 clears the selection, and an unchanged value
                // raises no event.
                if (value < -1 || value >= Items.Count) return;
                if (sel == value) return;
                sel = value;
                Invalidate();
                EventHandler h = SelectedIndexChanged;
                if (h != null) h(this, EventArgs.Empty);
            }
        }

        public object SelectedItem
        {
            get
            {
                if (sel < 0 || sel >= Items.Count) return null;
                return Items[sel];
            }
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hot = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hot = false; Invalidate(); }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Taking focus lets the arrow keys and Enter reach OnKeyDown afterwards. Only the left
            // button opens the menu, and only when there are items.
            Focus();
            if (e.Button == MouseButtons.Left && Items.Count > 0) ShowDropDown();
        }

        // Arrow keys and Enter would otherwise go to dialog navigation and never reach OnKeyDown.
        protected override bool IsInputKey(Keys keyData)
        {
            Keys k = keyData & Keys.KeyCode;
            return k == Keys.Up || k == Keys.Down || k == Keys.Return || base.IsInputKey(keyData);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (Items.Count == 0) return;
            // Up and Down move one step without wrapping. Down from -1 selects item 0, while Up at
            // 0 or -1 does nothing. Space and Enter open the menu instead.
            if (e.KeyCode == Keys.Down && sel + 1 < Items.Count) { SelectedIndex = sel + 1; e.Handled = true; }
            else if (e.KeyCode == Keys.Up && sel > 0) { SelectedIndex = sel - 1; e.Handled = true; }
            else if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Return) { ShowDropDown(); e.Handled = true; }
        }

        public void ShowDropDown()
        {
            ContextMenuStrip menu = new ContextMenuStrip();
            menu.ShowImageMargin = false;
            menu.ShowCheckMargin = false;
            menu.Font = Font;
            menu.Renderer = new DarkMenuRenderer();
            // The menu is made at least as wide as the control, so it never looks narrower than
            // the field it drops from.
            menu.MinimumSize = new Size(Width, 0);
            // The selected entry's bold font is not disposed with its item, so it goes with the strip.
            Font bold = null;
            for (int i = 0; i < Items.Count; i++)
            {
                // A C# for loop shares one variable across iterations. Without this copy every
                // click handler would see Items.Count, which the setter rejects.
                int idx = i;
                ToolStripMenuItem it = new ToolStripMenuItem(Items[i].ToString());
                it.ForeColor = UiTheme.Current.Text;
                it.BackColor = UiTheme.Current.Card;
                // Only the currently selected entry gets a bold font, so at most one Font is
                // created per opening.
                if (i == sel) it.Font = bold = new Font(Font, FontStyle.Bold);
                it.Click += delegate { SelectedIndex = idx; };
                menu.Items.Add(it);
            }
            menuOpen = true;
            Invalidate();
            menu.Closed += delegate
            {
                // Disposal is posted with BeginInvoke so the strip is not destroyed inside its own
                // Closed event. It runs after the handler returns and is skipped when this control
                // has no window handle.
                ContextMenuStrip dying = menu;
                menuOpen = false;
                Invalidate();
                if (IsHandleCreated)
                    BeginInvoke(new MethodInvoker(delegate
                    {
                        if (dying != null && !dying.IsDisposed) dying.Dispose();
                        if (bold != null) bold.Dispose();
                    }));
            };
            // The menu opens just below the control, with a one-pixel gap.
            menu.Show(this, new Point(0, Height + 1));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            UiTheme th = UiTheme.Current;
            Graphics g = e.Graphics;
            UiPaint.FillOpaque(g, this);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // Width and height are reduced by one so the 1 px rounded edge stays inside the client
            // area. The minimum of 4 keeps the rounded path valid at tiny sizes.
            Rectangle r = new Rectangle(0, 0, Math.Max(4, Width - 1), Math.Max(4, Height - 1));
            int radius = Math.Max(4, UiScale.S(5));
            Color fill = hot || menuOpen
                ? UiPaint.Mix(th.Card, th.Accent, 0.14) : UiPaint.Mix(th.Card, th.BgDeep, 0.25);
            UiPaint.FillRound(g, r, radius, fill);
            UiPaint.EdgeRound(g, r, radius, (hot || menuOpen) ? th.Accent : th.CardEdge, 1);

            // The text area stops before the arrow column, and EndEllipsis trims long items
            // instead of letting them run under the arrow.
            int arrowW = UiScale.S(26), padX = UiScale.S(10);
            string txt = SelectedItem == null ? "" : SelectedItem.ToString();
            TextRenderer.DrawText(g, txt, Font,
                new Rectangle(padX, 0, Math.Max(10, Width - padX - arrowW), Height),
                Enabled ? th.Text : th.TextDim,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine
                | TextFormatFlags.EndEllipsis);

            int ax = Width - arrowW;
            using (Pen sp = new Pen(Color.FromArgb(90, th.CardEdge)))
                g.DrawLine(sp, ax, UiScale.S(5), ax, Height - UiScale.S(5));
            // The chevron is centred in the arrow column. At scale 1, as_=4 and h=3, so h/2=1 and
            // the points are (cx-4,cy-1), (cx,cy+2) and (cx+4,cy-1).
            int cx = ax + arrowW / 2, cy = Height / 2;
            int as_ = Math.Max(4, UiScale.S(4));
            int h = Math.Max(3, UiScale.S(3));
            using (Pen ap = new Pen(hot || menuOpen ? th.AccentGlow : th.TextDim,
                       Math.Max(1.5f, UiScale.Sf(1.6f))))
            {
                ap.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                ap.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                g.DrawLines(ap, new Point[] {
                    new Point(cx - as_, cy - h / 2), new Point(cx, cy + h / 2 + 1),
                    new Point(cx + as_, cy - h / 2) });
            }
        }

        /// <summary>
        /// The renderer reads UiTheme.Current at render time, so the menu follows the active theme
        /// like the field does.
        /// </summary>
        private sealed class DarkMenuRenderer : ToolStripProfessionalRenderer
        {
            protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e)
            {
                UiTheme th = UiTheme.Current;
                using (SolidBrush b = new SolidBrush(th.Card)) e.Graphics.FillRectangle(b, e.AffectedBounds);
            }

            protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e)
            {
                UiTheme th = UiTheme.Current;
                using (Pen p = new Pen(th.CardEdge))
                    e.Graphics.DrawRectangle(p, 0, 0, e.AffectedBounds.Width - 1,
                        e.AffectedBounds.Height - 1);
            }

            protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
            {
                UiTheme th = UiTheme.Current;
                // A hovered or pressed menu entry uses the selection background. Others use the
                // card colour.
                bool hot = e.Item.Selected || e.Item.Pressed;
                using (SolidBrush b = new SolidBrush(hot ? th.SelBack : th.Card))
                    e.Graphics.FillRectangle(b, new Rectangle(Point.Empty, e.Item.Size));
            }

            protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
            {
                UiTheme th = UiTheme.Current;
                // Only the colour is overridden here, and base still performs the actual text
                // drawing.
                e.TextColor = (e.Item.Selected || e.Item.Pressed) ? th.AccentGlow : th.Text;
                base.OnRenderItemText(e);
            }
        }
    }
}
