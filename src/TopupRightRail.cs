/*
 * Draws a clickable side panel that lists the first five entries of TopupGiftCatalog.Tiers as
 * rows, a rate badge, a wide call-to-action button and a smaller details button. ComputeLayout
 * fills rowRects and the two button rectangles, and both painting and mouse hit-testing read them,
 * so it runs on every resize and again at the start of each paint. Mouse moves track which row or
 * button is under the pointer, swap the tooltip and request a repaint only when that changes. Left
 * clicks go to the openDetailTab callback or to TopupGiftCatalog.OpenTopupPage. The fonts and
 * tooltip created here are released in Dispose.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxdeVio
{
    public sealed class TopupRightRail : Control
    {
        readonly Cfg cfg;
        readonly Log log;
        readonly Action openDetailTab;
        readonly ToolTip tip = new ToolTip();
        /// <summary>
        /// Index i of this array lines up with TopupGiftCatalog.Tiers[i] in painting, tooltips and
        /// clicks, and every loop here runs over exactly five entries.
        /// </summary>
        readonly Rectangle[] rowRects = new Rectangle[5];
        /// <summary>
        /// -1 means the pointer is over no row; 0 to 4 picks the highlighted row.
        /// </summary>
        int hotRow = -1;
        Rectangle btnCtaRect, btnDetailRect;
        bool hotCta;
        bool hotDetail;

        Font fHead, fPill, fRowTitle, fRowBody, fTag;

        public TopupRightRail(Cfg cfg, Log log, Action openDetailTab)
        {
            this.cfg = cfg;
            this.log = log;
            this.openDetailTab = openDetailTab;
            // User painting, with double buffering and all drawing done in WM_PAINT, avoids
            // flicker; ResizeRedraw repaints the whole control after a resize.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                | ControlStyles.OptimizedDoubleBuffer, true);
            Cursor = Cursors.Hand;
            fHead = TopupGiftCatalog.PickFont(10f, FontStyle.Bold);
            fPill = TopupGiftCatalog.PickFont(7.8f, FontStyle.Bold);
            fRowTitle = TopupGiftCatalog.PickFont(8.8f, FontStyle.Bold);
            fRowBody = TopupGiftCatalog.PickFont(7.7f, FontStyle.Regular);
            fTag = TopupGiftCatalog.PickFont(7.2f, FontStyle.Bold);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                tip.Dispose();
                fHead.Dispose(); fPill.Dispose(); fRowTitle.Dispose(); fRowBody.Dispose(); fTag.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Visible text is looked up through L10n.T during painting, so a repaint is enough to show
        /// a newly chosen language.
        /// </summary>
        public void RefreshLanguage()
        {
            Invalidate();
        }

        void ComputeLayout()
        {
            // Layout is computed for at least 260 by 240 pixels, so rectangles keep positive sizes
            // when the control is smaller and then run past its client area.
            int W = Math.Max(260, Width);
            int H = Math.Max(240, Height);
            int pad = UiScale.S(8);
            int btnH = UiScale.S(30);
            int btnY = H - pad - btnH;
            int detailW = UiScale.S(92);
            btnDetailRect = new Rectangle(W - pad - detailW, btnY, detailW, btnH);
            // The call-to-action button takes the width left of the details button, minus a gap,
            // and never narrows below 100.
            btnCtaRect = new Rectangle(pad, btnY, Math.Max(100, btnDetailRect.Left - pad - UiScale.S(6)), btnH);
            int rowsAreaTop = UiScale.S(38);
            // Worked example, if UiScale.S returns its argument: H = 240 gives btnY = 240 - 8 - 30
            // = 202 and rowsAreaBottom = max(140, 158) = 158. Then rowH = (158 - 16) / 5 = 28, and
            // the rows sit at y = 38, 70, 102, 134 and 166.
            int rowsAreaBottom = Math.Max(140, btnY - UiScale.S(38) - UiScale.S(6));
            int rowGap = UiScale.S(4);
            int rowH = (rowsAreaBottom - rowGap * 4) / 5;
            int y = rowsAreaTop;
            for (int i = 0; i < 5; i++)
            {
                rowRects[i] = new Rectangle(pad, y, W - pad * 2, rowH);
                y += rowH + rowGap;
            }
        }

        protected override void OnSizeChanged(EventArgs e)
        {
            base.OnSizeChanged(e);
            ComputeLayout();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            int n = -1;
            for (int i = 0; i < 5; i++)
            {
                if (rowRects[i].Contains(e.Location))
                { n = i; break; }
            }

            bool cta = btnCtaRect.Contains(e.Location);
            bool det = btnDetailRect.Contains(e.Location);
            // The tooltip is reset and a repaint requested only when the hovered target changes,
            // not on every pixel of movement.
            if (n != hotRow || cta != hotCta || det != hotDetail)
            {
                hotRow = n; hotCta = cta; hotDetail = det;

                // A row takes precedence for the tooltip, then the call-to-action button, then the
                // details button; any other spot clears it.
                if (n >= 0)
                {
                    TopupTierSpec t = TopupGiftCatalog.Tiers[n];
                    tip.SetToolTip(this, "$" + t.Usd + " USD (" + L10n.T(t.CrystalsTextTc, t.CrystalsTextEn) + "): "
                        + L10n.T(t.RewardTc, t.RewardEn));
                }
                else if (cta)
                    tip.SetToolTip(this, cfg.ResolveTopupGiftUrl());
                else if (det)
                    tip.SetToolTip(this, L10n.T("查看完整儲值豪禮與神武規格", "Open full Top-Up Gifts & Weapon showcase"));
                else
                    tip.SetToolTip(this, null);

                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            base.OnMouseLeave(e);
            // This clears the highlight so that no row or button stays lit after the pointer
            // leaves the control.
            if (hotRow != -1 || hotCta || hotDetail)
            {
                hotRow = -1; hotCta = false; hotDetail = false;
                tip.SetToolTip(this, null);
                Invalidate();
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left)
                return;
            // The details button is checked first, and a null callback makes a click on it do
            // nothing.
            if (btnDetailRect.Contains(e.Location))
            {
                if (openDetailTab != null)
                    openDetailTab();
                return;
            }

            if (btnCtaRect.Contains(e.Location))
            {
                TopupGiftCatalog.OpenTopupPage(cfg, log);
                return;
            }

            // A click on any row opens the same top-up page as the call-to-action button.
            for (int i = 0; i < 5; i++)
            {
                if (rowRects[i].Contains(e.Location))
                {
                    TopupGiftCatalog.OpenTopupPage(cfg, log);
                    return;
                }
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Layout is recomputed here too, so the rectangles are valid even if a paint comes
            // before any size change.
            ComputeLayout();
            UiTheme th = UiTheme.Current;
            Graphics g = e.Graphics;

            UiPaint.FillOpaque(g, this);
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

            // The panel is one pixel smaller than the client area so that its 1-pixel rounded edge
            // stays visible, and never smaller than 4 by 4.
            Rectangle panel = new Rectangle(0, 0, Math.Max(4, Width - 1), Math.Max(4, Height - 1));
            int rc = Math.Max(6, UiScale.S(10));
            UiPaint.FillRoundGrad(g, panel, rc,
                UiPaint.Mix(th.Panel, th.AccentDark, 0.14),
                UiPaint.Mix(th.BgDeep, th.Card, 0.5));
            UiPaint.EdgeRound(g, panel, rc, UiPaint.Mix(th.Accent, th.CardEdge, 0.45), 1);


            int padX = UiScale.S(10);
            string rate = L10n.T("1 USD = 7.8 水晶", "1 USD = 7.8 Crystals");
            Size szR = TextRenderer.MeasureText(g, rate, fPill);
            // The badge is right-aligned: its width is the measured text plus 14 scaled pixels,
            // and its right edge stops padX from the control's edge.
            Rectangle rateBadge = new Rectangle(Width - padX - szR.Width - UiScale.S(14),
                UiScale.S(9), szR.Width + UiScale.S(14), UiScale.S(20));
            Color rateAccent = Color.FromArgb(20, 140, 134);
            UiPaint.FillRound(g, rateBadge, UiScale.S(10), Color.FromArgb(44, rateAccent));
            UiPaint.EdgeRound(g, rateBadge, UiScale.S(10), Color.FromArgb(92, 224, 208), 1);
            TextRenderer.DrawText(g, rate, fPill, rateBadge, Color.FromArgb(140, 245, 232),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

            // The title stops 6 scaled pixels before the badge and keeps at least 80 pixels, and
            // EndEllipsis cuts text that does not fit.
            Rectangle titleR = new Rectangle(padX, UiScale.S(7), Math.Max(80, rateBadge.Left - padX - UiScale.S(6)),
                UiScale.S(24));
            TextRenderer.DrawText(g, L10n.T("✨ 五大儲值豪禮", "✨ Top-Up Gifts"),
                fHead, titleR, th.AccentGlow,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

            int rr = Math.Max(5, UiScale.S(7));
            for (int i = 0; i < 5; i++)
            {
                TopupTierSpec t = TopupGiftCatalog.Tiers[i];
                Rectangle r = rowRects[i];
                bool hot = i == hotRow;
                // The tier whose Usd is exactly 1000 is drawn as featured, with an accent-tinted
                // background, a full accent edge and the glow colour for its price line.
                bool featured = (t.Usd == 1000);
                Color rowBg = featured ? UiPaint.Mix(th.Card, t.AccentColor, 0.16) : UiPaint.Mix(th.Card, th.BgDeep, 0.14);
                // Hovering blends a further 22% of the tier accent into whatever background the
                // row already has, featured or not.
                if (hot)
                    rowBg = UiPaint.Mix(rowBg, t.AccentColor, 0.22);
                Color rowEdge = hot ? th.AccentGlow : (featured ? t.AccentColor : UiPaint.Mix(t.AccentColor, th.CardEdge, 0.6));
                UiPaint.FillRoundGrad(g, r, rr, rowBg, UiPaint.Mix(th.BgDeep, th.Card, 0.25));
                UiPaint.EdgeRound(g, r, rr, rowEdge, 1);
                // A thin accent stripe runs down the row's left edge, inset 6 scaled pixels at the
                // top and bottom and kept at least 10 pixels tall.
                UiPaint.FillRound(g, new Rectangle(r.X + 1, r.Y + UiScale.S(6), Math.Max(2, UiScale.S(3)),
                    Math.Max(10, r.Height - UiScale.S(12))), 1, t.AccentColor);

                // The icon is square, sized by the smaller of 36 and the row height minus 10; for
                // the 28-pixel rows above that gives 18, and the image is drawn 3 pixels inside
                // that frame.
                int ic = Math.Min(UiScale.S(36), r.Height - UiScale.S(10));
                Rectangle iconR = new Rectangle(r.X + UiScale.S(9), r.Y + (r.Height - ic) / 2, ic, ic);
                UiPaint.FillRound(g, iconR, UiScale.S(6), Color.FromArgb(190, 8, 16, 28));
                UiPaint.EdgeRound(g, iconR, UiScale.S(6), Color.FromArgb(160, t.AccentColor), 1);
                // Only the first icon key of each tier is drawn here.
                TopupGiftCatalog.DrawIconCrisp(g, t.IconKeys[0],
                    new Rectangle(iconR.X + 3, iconR.Y + 3, ic - 6, ic - 6));

                int bodyL = iconR.Right + UiScale.S(8);
                int bodyW = Math.Max(60, r.Right - bodyL - UiScale.S(6));
                string tag = L10n.T(t.TagTc, t.TagEn);
                Size tagSz = TextRenderer.MeasureText(g, tag, fTag);
                // The tag badge sits at the row's top-right corner, and the price line's width is
                // cut to end 4 scaled pixels before it.
                Rectangle tagBadge = new Rectangle(r.Right - tagSz.Width - UiScale.S(12), r.Y + UiScale.S(4),
                    tagSz.Width + UiScale.S(8), UiScale.S(15));
                UiPaint.FillRound(g, tagBadge, 4, Color.FromArgb(46, t.AccentColor));
                TextRenderer.DrawText(g, tag, fTag, tagBadge, t.AccentColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

                string money = "$" + t.Usd + " USD (" + L10n.T(t.CrystalsTextTc, t.CrystalsTextEn) + ")";
                Rectangle moneyR = new Rectangle(bodyL, r.Y + UiScale.S(3), Math.Max(40, tagBadge.Left - bodyL - UiScale.S(4)),
                    UiScale.S(17));
                TextRenderer.DrawText(g, money, fRowTitle, moneyR, featured ? th.AccentGlow : t.AccentColor,
                    TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

                // The reward text begins 20 scaled pixels below the row top, under the tag badge
                // that ends at 19, so it can use the full body width; it wraps by word, ends in an
                // ellipsis, and NoPrefix keeps '&' characters literal.
                Rectangle bodyR = new Rectangle(bodyL, r.Y + UiScale.S(20),
                    bodyW,
                    Math.Max(14, r.Height - UiScale.S(22)));
                TextRenderer.DrawText(g, L10n.T(t.RewardTc, t.RewardEn), fRowBody, bodyR, th.Text,
                    TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            }

            int ct = Math.Max(5, UiScale.S(7));
            // The glow is drawn before the button fill so that it appears behind the button.
            UiPaint.Glow(g, btnCtaRect, th.Accent);
            UiPaint.FillRoundGrad(g, btnCtaRect, ct, hotCta ? th.AccentGlow : th.Accent, th.AccentDark);
            UiPaint.EdgeRound(g, btnCtaRect, ct, th.AccentGlow, 1);
            TextRenderer.DrawText(g, L10n.T("🎁 前往儲值豪禮頁面 ↗", "🎁 Open Top-Up Gifts ↗"),
                fRowTitle, btnCtaRect, UiPaint.Mix(th.BgDeep, Color.Black, 0.4),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);

            // When hovered, the details button mixes 25% of the accent colour into its top colour,
            // and its edge and text switch to the glow colour.
            UiPaint.FillRoundGrad(g, btnDetailRect, ct,
                hotDetail ? UiPaint.Mix(th.Card, th.Accent, 0.25) : th.Card,
                UiPaint.Mix(th.Card, th.BgDeep, 0.3));
            UiPaint.EdgeRound(g, btnDetailRect, ct, hotDetail ? th.AccentGlow : th.CardEdge, 1);
            TextRenderer.DrawText(g, L10n.T("📋 完整圖鑑", "📋 Details"),
                fPill, btnDetailRect, hotDetail ? th.AccentGlow : th.Text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
    }
}
