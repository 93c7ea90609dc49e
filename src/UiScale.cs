using System;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using System.IO.Compression;
using System.Security.Cryptography;

namespace IxdeVio {
// High-DPI UI scaling. The factor follows the DPI the screen reports; an
// optional boost can be set through the MIDEVAN_DPI_SCALE environment variable.
// It is applied to font sizes and fixed pixel dimensions.
public static class UiScale {
    private static bool inited = false;
    private static float actualDpiScale = 1.0f;
    private static float factor = 1.0f;

    /// <summary>
    /// Runs once. A later change to MIDEVAN_DPI_SCALE has no effect after the first call.
    /// </summary>
    public static void Init() {
        if (inited) return;
        inited = true;
        // Detect the DPI the screen actually reports, distinct from the boost
        // factor below. FontMul divides by this so only the boost changes fonts.
        try {
            using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) {
                // Values below 96 DPI clamp to 1, so the factor never shrinks the UI.
                if (g.DpiX > 0f) actualDpiScale = Math.Max(1f, g.DpiX / 96f);
            }
        } catch { actualDpiScale = 1f; }
        factor = actualDpiScale;  // default: same as actual DPI = no scale change
        // Optional boost, opt-in via MIDEVAN_DPI_SCALE:
        //   unset / out of range -> factor == actual DPI
        //   MIDEVAN_DPI_SCALE=1.5    -> 1.5x
        try {
            string env = Environment.GetEnvironmentVariable("MIDEVAN_DPI_SCALE");
            float opt;
            // Parsed with invariant culture, so "1.5" works on locales that use a comma decimal.
            // Values outside 1.0–2.5 are ignored.
            if (!string.IsNullOrEmpty(env) &&
                float.TryParse(env, System.Globalization.NumberStyles.Float,
                               System.Globalization.CultureInfo.InvariantCulture, out opt) &&
                opt >= 1.0f && opt <= 2.5f)
                factor = opt;
        } catch { /* default stays actualDpiScale */ }
    }
    public static float Factor { get { Init(); return factor; } }
    // Font scale = boost / actual DPI; 1.0 unless the boost is set.
    public static float FontMul { get { Init(); return factor / actualDpiScale; } }
    // Scale an integer pixel metric (font sizes, control Size/MinimumSize/heights),
    // rounded to nearest.
    public static int S(int v) { Init(); return (int)Math.Round(v * factor); }
    public static float Sf(float v) { Init(); return v * factor; }
}
}
