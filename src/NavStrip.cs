/*
 * Draws a horizontal row of text tabs with one selected tab and a hover highlight. SetItems
 * replaces the labels. A mouse click resolves to a tab index and goes through the SelectedIndex
 * setter, which repaints and raises SelectedChanged. Mouse movement only updates the hover index.
 * ItemRect is the one layout routine used by both painting and hit-testing, so clicks always match
 * what is drawn, and it recomputes sizes from UiScale on every call.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace IxdeVio
{
    // 导航带:文字导航、当前项强调
    // 绘制型:整条带和选中项实时跟随 UiScale 换尺寸,像素不固化
    public sealed class NavStrip : Control
    {
        private readonly List<string> items = new List<string>();
        /// <summary>
        /// -1 means no selected tab and no hovered tab.
        /// </summary>
        private int sel = -1;
        private int hotIdx = -1;

        public event Action<int> SelectedChanged;

        public NavStrip()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(UiScale.S(960), UiScale.S(42));
            Cursor = Cursors.Hand;
        }

        public void SetItems(string[] xs)
        {
            items.Clear();
            foreach (string s in xs) items.Add(s);
            // A selection past the new end is pulled back to the last item, or to -1 when the list
            // is empty, without raising SelectedChanged.
            if (sel >= items.Count) sel = items.Count - 1;
            Invalidate();
        }

        public string ItemText(int i)
        {
            // An out-of-range index returns an empty string instead of throwing.
            if (i < 0 || i >= items.Count) return "";
            return items[i];
        }

        public int Count { get { return items.Count; } }

        public int SelectedIndex
        {
            get { return sel; }
            set
            {
                // Out-of-range values are ignored silently, and -1 clears the selection. Setting
                // the current value raises no event. The handler is copied to a local so an
                // unsubscribe between the null check and the call cannot cause a null invocation.
                if (value < -1 || value >= items.Count) return;
                if (sel == value) return;
                sel = value;
                Invalidate();
                Action<int> h = SelectedChanged;
                if (h != null) h(sel);
            }
        }

        // 固定栏宽 130、步距 142(间隔 12),均按 UiScale 换算;
        // 超出可用宽度时收缩栏宽(不小于 72)
        private Rectangle ItemRect(int i)
        {
            int pad = UiScale.S(14);
            int itemW = UiScale.S(130);
            int stride = UiScale.S(142);
            // n is at least 1 so an empty list still yields a sane width requirement.
            int n = Math.Max(1, items.Count);
            int need = pad * 2 + (n - 1) * stride + itemW;
            // Example at scale 1 with 8 items: need = 28+7*142+130 = 1152 > 960. So free=932,
            // itemW=(932-56)/8=109 and stride=117. If the 72 px floor applies, tabs extend past
            // the right edge. Widths of 100 or less skip shrinking.
            if (Width > 100 && need > Width)
            {
                int free = Width - pad * 2;
                int gap = UiScale.S(8);
                itemW = Math.Max(UiScale.S(72), (free - gap * (n - 1)) / n);
                stride = itemW + gap;
            }
            int top = UiScale.S(6);
            // Tab height is the strip height minus top and bottom margins, never below 20 px.
            int h = Math.Max(20, Height - UiScale.S(12));
            return new Rectangle(pad + i * stride, top, itemW, h);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            UiTheme th = UiTheme.Current;
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            using (SolidBrush b = new SolidBrush(th.Bg)) g.FillRectangle(b, ClientRectangle);

            int radius = Math.Max(5, UiScale.S(8));
            for (int i = 0; i < items.Count; i++)
            {
                Rectangle r = ItemRect(i);
                bool isSel = (i == sel);
                // The hover fill is suppressed on the selected tab so its gradient stays visible.
                bool isHot = (i == hotIdx && !isSel);
                if (isSel)
                {
                    UiPaint.FillRoundGrad(g, r, radius, th.SelBack,
                        UiPaint.Mix(th.SelBack, th.BgDeep, 0.35));
                    UiPaint.EdgeRound(g, r, radius, th.SelEdge, 1);
                    // The accent underline is 36 scaled px narrower than the tab (at least 16 px),
                    // centred, and sits 1 px above the tab's bottom.
                    int uW = Math.Max(16, r.Width - UiScale.S(36));
                    int uX = r.X + (r.Width - uW) / 2;
                    int uH = Math.Max(2, UiScale.S(3));
                    UiPaint.FillRound(g,
                        new Rectangle(uX, r.Bottom - uH - 1, uW, uH),
                        2, th.Accent);
                }
                else if (isHot)
                {
                    UiPaint.FillRound(g, r, radius, UiPaint.Mix(th.Bg, th.Card, 0.6));
                }
                Color tc = isSel ? th.AccentGlow : (isHot ? th.Text : th.TextDim);
                TextRenderer.DrawText(g, items[i], Font, r, tc,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.SingleLine);
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            for (int i = 0; i < items.Count; i++)
            {
                if (ItemRect(i).Contains(e.Location))
                {
                    // Going through the setter fires SelectedChanged. Clicks in the gaps between
                    // tabs match nothing and are ignored.
                    SelectedIndex = i;
                    return;
                }
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int h = -1;
            for (int i = 0; i < items.Count; i++)
                if (ItemRect(i).Contains(e.Location)) { h = i; break; }
            // A repaint is requested only when the hovered tab actually changes, not on every
            // mouse move.
            if (h != hotIdx) { hotIdx = h; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            if (hotIdx != -1) { hotIdx = -1; Invalidate(); }
        }
    }
}
