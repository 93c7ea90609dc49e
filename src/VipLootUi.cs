/*
 * Converts between the auto-loot checkbox state and the stored loot mode string, and supplies the
 * checkbox label.
 */
using System;
using IxdeVio;

namespace IxdeVio
{
    public static class VipLootUi
    {
        public static string AllText
        {
            get { return L10n.T("自動撿取小怪所有掉落", "Auto-Loot all monster drops"); }
        }

        // True ⇌ "all"，false ⇌ "off"；lootMode 以 OrdinalIgnoreCase 辨識 "all"。
        public static bool CheckedFromMode(string lootMode)
        {
            return string.Equals(lootMode ?? "", "all", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only "all" maps back to checked, so this round-trips with CheckedFromMode for both
        /// values.
        /// </summary>
        public static string ModeFromChecked(bool on)
        {
            if (!on) return "off";
            return "all";
        }
    }
}
