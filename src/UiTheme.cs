using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxdeVio
{
    // 深色主題:深藍底、卡片藍、金色強調;與遊戲內網頁注入的 CSS 同一套顏色。
    // 控件繪製時每次讀 UiTheme.Current,不快取顏色。
    public sealed class UiTheme
    {
        /// <summary>
        /// Bg is the window body, BgDeep the darkest layer (headers, wells), Panel and Card the
        /// raised surfaces, CardEdge their border. SelBack/SelEdge mark a selected item.
        /// </summary>
        public readonly Color Bg, BgDeep, Panel, Card, CardEdge;
        public readonly Color SelBack, SelEdge;
        /// <summary>
        /// Gold accent: Accent is the base, AccentDark the shaded end of gradients, AccentGlow the
        /// bright tone used for highlighted text and hover edges.
        /// </summary>
        public readonly Color Accent, AccentDark, AccentGlow;
        public readonly Color Text, TextDim;
        public readonly Color Ok, Bad;

        private static readonly UiTheme dark = new UiTheme(
            Color.FromArgb(11, 28, 46), Color.FromArgb(8, 22, 38), Color.FromArgb(14, 34, 55),
            Color.FromArgb(18, 40, 62), Color.FromArgb(77, 111, 140),
            Color.FromArgb(29, 59, 88), Color.FromArgb(107, 155, 195),
            Color.FromArgb(201, 162, 39), Color.FromArgb(122, 94, 18), Color.FromArgb(242, 216, 136),
            Color.FromArgb(232, 240, 247), Color.FromArgb(143, 166, 187),
            Color.FromArgb(96, 208, 138), Color.FromArgb(255, 110, 110));

        private UiTheme(Color bg, Color bgDeep, Color panel, Color card, Color cardEdge,
            Color selBack, Color selEdge, Color accent, Color accentDark, Color accentGlow,
            Color text, Color textDim, Color ok, Color bad)
        {
            Bg = bg; BgDeep = bgDeep; Panel = panel; Card = card; CardEdge = cardEdge;
            SelBack = selBack; SelEdge = selEdge;
            Accent = accent; AccentDark = accentDark; AccentGlow = accentGlow;
            Text = text; TextDim = textDim; Ok = ok; Bad = bad;
        }

        /// <summary>
        /// The launcher has one theme (Cfg.Theme "A"), so this is always the same instance.
        /// </summary>
        public static UiTheme Current { get { return dark; } }
    }

    public static class UiStyle
    {
        /// <summary>
        /// Gives a native TextBox the dark card look used by the numeric inputs beside it.
        /// </summary>
        public static void DarkText(TextBox t)
        {
            if (t == null) return;
            UiTheme th = UiTheme.Current;
            t.BackColor = UiPaint.Mix(th.Card, th.BgDeep, 0.25);
            t.ForeColor = th.Text;
            t.BorderStyle = BorderStyle.FixedSingle;
        }
    }

    // 無邊框視窗的拖曳:按住控件拖動時移動它所在的 Form。
    // 不用 ReleaseCapture + WM_NCLBUTTONDOWN(Mono 下沒有),改為自己跟滑鼠移動位置。
    public static class WinDrag
    {
        public static void Attach(Control c)
        {
            if (c == null) return;
            bool dragging = false;
            Point startMouse = Point.Empty;
            Point startForm = Point.Empty;
            c.MouseDown += delegate(object s, MouseEventArgs e)
            {
                if (e.Button != MouseButtons.Left) return;
                Form f = c.FindForm();
                if (f == null) return;
                // Screen coordinates are used because the control moves with the form, so its
                // client coordinates would shift under the pointer while dragging.
                dragging = true;
                startMouse = Control.MousePosition;
                startForm = f.Location;
            };
            c.MouseMove += delegate(object s, MouseEventArgs e)
            {
                if (!dragging) return;
                // A release that happened outside (capture lost) ends the drag on the next move.
                if ((Control.MouseButtons & MouseButtons.Left) == 0) { dragging = false; return; }
                Form f = c.FindForm();
                if (f == null) return;
                Point now = Control.MousePosition;
                f.Location = new Point(startForm.X + now.X - startMouse.X, startForm.Y + now.Y - startMouse.Y);
            };
            c.MouseUp += delegate(object s, MouseEventArgs e)
            {
                if (e.Button == MouseButtons.Left) dragging = false;
            };
        }
    }
}
