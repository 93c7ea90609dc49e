using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace IxdeVio
{
    /// <summary>
    /// One top-up gift tier: the amount in USD, its crystal value (1 USD = 7.8 crystals), the
    /// gift text and short tag in both languages, the row's accent colour and its icon keys (the
    /// first one is drawn).
    /// </summary>
    public sealed class TopupTierSpec
    {
        public readonly int Usd;
        public readonly string CrystalsTextTc, CrystalsTextEn;
        public readonly string RewardTc, RewardEn;
        public readonly string TagTc, TagEn;
        public readonly Color AccentColor;
        public readonly string[] IconKeys;

        public TopupTierSpec(int usd, string rewardTc, string rewardEn, string tagTc, string tagEn,
            Color accentColor, params string[] iconKeys)
        {
            Usd = usd;
            // The crystal amount follows the 7.8 rate shown on the rail, rounded down to whole
            // crystals, without group separators to keep the amount line short.
            string crystals = (usd * 78 / 10).ToString(CultureInfo.InvariantCulture);
            CrystalsTextTc = crystals + " 水晶";
            CrystalsTextEn = crystals + " Crystals";
            RewardTc = rewardTc;
            RewardEn = rewardEn;
            TagTc = tagTc;
            TagEn = tagEn;
            AccentColor = accentColor;
            IconKeys = (iconKeys != null && iconKeys.Length > 0) ? iconKeys : new string[] { "" };
        }
    }

    // 儲值豪禮:五檔金額與贈品、字體挑選、開啟儲值頁、檔位小圖示。
    public static class TopupGiftCatalog
    {
        public static readonly TopupTierSpec[] Tiers = new TopupTierSpec[]
        {
            new TopupTierSpec(50, "新手補給：強力體力恢復劑 ×50、SP神仙水 ×50", "Starter supplies: 50 Strong HP Potions + 50 SP Elixirs",
                "入門", "Starter", Color.FromArgb(64, 200, 180), "crystal"),
            new TopupTierSpec(100, "精靈照護包：超級精靈飼料 ×30、高級力量果實 ×5", "Fairy care: 30 Super Fairy Rations + 5 Hi STR Fruits",
                "熱門", "Popular", Color.FromArgb(96, 160, 240), "gift"),
            new TopupTierSpec(300, "守護者之盾（30 天）、經驗加倍卷軸 ×10", "Guardian Shield (30 days) + 10 Double-EXP Scrolls",
                "超值", "Value", Color.FromArgb(176, 124, 240), "shield"),
            new TopupTierSpec(500, "王者冠冕時裝、強化保護符 ×20", "Royal Crown outfit + 20 Enchant Guards",
                "豪華", "Deluxe", Color.FromArgb(240, 150, 70), "crown"),
            new TopupTierSpec(1000, "神武兌換券 ×1、至尊稱號「海上霸主」", "Divine Weapon voucher + title \"Lord of the Seas\"",
                "至尊", "Top", Color.FromArgb(242, 216, 136), "sword")
        };

        /// <summary>
        /// First installed family from the preferred list, sized by UiScale.FontMul; the system
        /// default family when none is installed.
        /// </summary>
        public static Font PickFont(float size, FontStyle style)
        {
            string[] prefer = { "Microsoft JhengHei", "PMingLiU", "SimSun", "Segoe UI" };
            float sz = size * UiScale.FontMul;
            using (System.Drawing.Text.InstalledFontCollection ifc = new System.Drawing.Text.InstalledFontCollection())
            {
                foreach (string pref in prefer)
                    foreach (FontFamily fam in ifc.Families)
                        if (fam.Name == pref) return new Font(fam.Name, sz, style);
            }
            return new Font(SystemFonts.DefaultFont.Name, sz, style);
        }

        /// <summary>
        /// Opens the top-up gift page in the default browser. A failure is logged, never thrown,
        /// because this runs straight from a click.
        /// </summary>
        public static void OpenTopupPage(Cfg cfg, Log log)
        {
            string url = cfg == null ? "" : cfg.ResolveTopupGiftUrl();
            try
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                if (log != null) log.Say("WARN 儲值豪禮頁開啟失敗: " + url + " " + ex.Message);
            }
        }

        /// <summary>
        /// Draws the icon stored under key in VipIconAssets, pixel-aligned; a key without stored
        /// art draws nothing.
        /// </summary>
        public static void DrawIconCrisp(Graphics g, string key, Rectangle r)
        {
            Image img = VipIconAssets.GetByKey(key);
            if (img == null || r.Width <= 0 || r.Height <= 0) return;
            GraphicsState st = g.Save();
            try
            {
                // Whole-number scale factors use nearest-neighbour so pixel art stays sharp;
                // other sizes are smoothed.
                bool whole = img.Width > 0 && img.Height > 0 && r.Width % img.Width == 0 && r.Height % img.Height == 0;
                g.InterpolationMode = whole ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.Half;
                g.DrawImage(img, r);
            }
            finally { g.Restore(st); }
        }
    }
}
