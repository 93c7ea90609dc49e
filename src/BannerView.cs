/*
 * Paints a banner image scaled to cover the whole control and cropped around its centre, or a
 * drawn night scene when there is no usable image. It then lays an accent wash, a bottom fade into
 * the deep background colour and a one-pixel bottom edge on top. SetImage stores the image and
 * asks for a repaint. OnPaint reads UiTheme.Current on every paint, so a theme switch shows up on
 * the next repaint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace IxdeVio
{
    // 主横幅:铺满裁剪显示一张图,底部渐变柔化过渡到正文区
    // 绘制型:初始尺寸按 UiScale 换算
    public sealed class BannerView : Control
    {
        private Image img;

        public BannerView()
        {
            // Double buffering plus AllPaintingInWmPaint keeps the background erase from
            // flickering. ResizeRedraw matters because the crop offsets depend on the current
            // size.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(UiScale.S(960), UiScale.S(112));
        }

        public void SetImage(Image i)
        {
            // Only the reference is kept, and this control never disposes the image. The caller
            // keeps ownership and must keep it alive while it is shown.
            img = i;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            UiTheme th = UiTheme.Current;
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;

            if (img != null && img.Width > 0 && img.Height > 0)
            {
                // 等比放大覆盖裁剪(CoverCrop):居中取图
                float sx = (float)Width / img.Width;
                float sy = (float)Height / img.Height;
                // The larger factor makes both sides cover the control. Example: a 960x112 control
                // and a 1920x1080 image give sx=0.5 and sy≈0.104, so scale=0.5, dw=960, dh=540,
                // dx=0 and dy=(112-540)/2=-214. About 214 px are cut off at the top and again at
                // the bottom.
                float scale = sx > sy ? sx : sy;
                // Rounding up keeps truncation from leaving an unpainted strip along the right or
                // bottom edge.
                int dw = (int)Math.Ceiling(img.Width * scale);
                int dh = (int)Math.Ceiling(img.Height * scale);
                int dx = (Width - dw) / 2;
                int dy = (Height - dh) / 2;
                g.DrawImage(img, dx, dy, dw, dh);
            }
            else
            {
                PaintFallback(g);
            }

            // 图很亮时压一层淡主色,保证正文标题文字的底色稳定
            using (SolidBrush wash = new SolidBrush(Color.FromArgb(32, th.Accent)))
                g.FillRectangle(wash, ClientRectangle);

            // 底部渐变羽化到 BgDeep,下沿再画一条细边线收住
            int fade = Math.Min(Height, UiScale.S(38));
            // The fade is capped at the control height. At 0 the gradient's two points would
            // coincide, and tiny fades are not worth drawing.
            if (fade >= 4)
            {
                // The brush runs from fully transparent BgDeep at the top of the band to opaque
                // BgDeep at the bottom, so the image melts into the area below.
                using (LinearGradientBrush fb = new LinearGradientBrush(
                    new Point(0, Height - fade), new Point(0, Height),
                    Color.FromArgb(0, th.BgDeep), th.BgDeep))
                    g.FillRectangle(fb, 0, Height - fade, Width, fade);
            }
            using (Pen edge = new Pen(th.CardEdge))
                g.DrawLine(edge, 0, Height - 1, Width - 1, Height - 1);
        }

        private void PaintFallback(Graphics g)
        {
            UiTheme th = UiTheme.Current;
            Rectangle r = ClientRectangle;
            using (LinearGradientBrush bg = new LinearGradientBrush(r,
                th.BgDeep, UiPaint.Mix(th.Panel, th.AccentDark, 0.35),
                LinearGradientMode.Vertical))
                g.FillRectangle(bg, r);
            // The fixed seed produces the same star positions on every repaint. A time-seeded
            // generator would make the stars jump on each resize or invalidate.
            Random rnd = new Random(20261114);
            using (SolidBrush star = new SolidBrush(Color.FromArgb(170, 210, 235)))
            {
                for (int i = 0; i < 60; i++)
                {
                    int x = rnd.Next(r.Width);
                    // Stars are kept in the upper three fifths, leaving the lower part for the
                    // waves.
                    int y = rnd.Next(r.Height * 3 / 5);
                    int s = rnd.Next(1, 3);
                    g.FillEllipse(star, x, y, s, s);
                }
            }
            // The moon sits 4/5 across and 1/4 down. Its 68 px halo and 26 px core are not passed
            // through UiScale.
            int mx = r.Width * 4 / 5, my = r.Height / 4;
            using (SolidBrush moon = new SolidBrush(Color.FromArgb(30, th.AccentGlow)))
                g.FillEllipse(moon, mx - 34, my - 34, 68, 68);
            using (SolidBrush moonCore = new SolidBrush(Color.FromArgb(235, th.AccentGlow)))
                g.FillEllipse(moonCore, mx - 13, my - 13, 26, 26);
            using (Pen wave = new Pen(Color.FromArgb(90, th.Accent), 2f))
            {
                for (int k = 0; k < 3; k++)
                {
                    int baseY = r.Height / 2 + 10 + k * 12;
                    for (int x = 0; x < r.Width; x += 6)
                    {
                        // Three sine rows sit 12 px apart with amplitude 5 and a phase offset of
                        // 1.7 rad per row. Each is drawn as 6 px line segments between sampled
                        // points.
                        int y = baseY + (int)(5 * Math.Sin(x / 34.0 + k * 1.7));
                        g.DrawLine(wave, x, y, x + 6,
                            baseY + (int)(5 * Math.Sin((x + 6) / 34.0 + k * 1.7)));
                    }
                }
            }
        }
    }
}
