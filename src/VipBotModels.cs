/*
 * Plain data types for the VIP bot: catalog entries and skill items with paired Tc and En texts,
 * plus the per-character config, free-tier quota and state response objects. The display
 * properties hand both texts to L10n.T on every read rather than storing a chosen one. List and
 * object fields start non-null with defaults, so callers can read them before anything fills them.
 */
using System;
using System.Collections.Generic;

namespace IxdeVio
{
    public sealed class VipCatalogEntry
    {
        public readonly int Id;
        public readonly string NameTc, NameEn;
        public readonly string SubInfoTc, SubInfoEn;
        public readonly HotbarDragKind Kind;

        public string Name { get { return L10n.T(NameTc, NameEn); } }
        public string SubInfo { get { return L10n.T(SubInfoTc, SubInfoEn); } }

        /// <summary>
        /// Missing English texts fall back to the Tc text, and a null subInfo becomes "", so no
        /// SubInfo field is null and NameEn is null only when name is.
        /// </summary>
        public VipCatalogEntry(int id, string name, string subInfo, HotbarDragKind kind,
            string nameEn = null, string subInfoEn = null)
        {
            Id = id;
            NameTc = name;
            NameEn = string.IsNullOrEmpty(nameEn) ? name : nameEn;
            SubInfoTc = subInfo ?? "";
            SubInfoEn = !string.IsNullOrEmpty(subInfoEn) ? subInfoEn : (subInfo ?? "");
            Kind = kind;
        }

        /// <summary>
        /// Invariant culture keeps the id digits independent of the machine's locale; id 42 gives
        /// "42 " followed by the name.
        /// </summary>
        public override string ToString()
        {
            return Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + Name;
        }
    }

    public sealed class VipSkillItem
    {
        public readonly int Id;
        public readonly string NameTc, NameEn;

        public string Name { get { return L10n.T(NameTc, NameEn); } }

        /// <summary>
        /// A null or empty nameEn reuses name.
        /// </summary>
        public VipSkillItem(int id, string name, string nameEn = null)
        {
            Id = id;
            NameTc = name;
            NameEn = string.IsNullOrEmpty(nameEn) ? name : nameEn;
        }

        public override string ToString()
        {
            return Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " + Name;
        }
    }

    /// <summary>
    /// Starting values for a config no one has filled: Radius 1000, SkillsMode "auto", LootMode
    /// "all" with five categories, and HpPct 60, SpPct 20, FairyFoodPct 50.
    /// </summary>
    public sealed class VipBotConfigDto
    {
        public int NormalId;
        public int HpItemId, SpItemId, FairyFoodId, FairyFruitId;
        public int FairyFruitAuto;
        public int Autohunt, Radius = 1000;
        public string SkillsMode = "auto";
        public List<int> Skills = new List<int>();
        public string LootMode = "all";
        public List<string> LootCats = new List<string> { "gem", "coin", "seal", "equip", "quest" };
        public List<int> LootIds = new List<int>();
        public int HpPct = 60, SpPct = 20, FairyFoodPct = 50;
        public string Origin = "";
    }

    /// <summary>
    /// The defaults describe an unused quota: a 3600-second limit with all 3600 seconds remaining.
    /// </summary>
    public sealed class VipFreeTierDto
    {
        public int UsedSec;
        public bool Enabled = true;
        public int DailyLimitSec = 3600, RemainingSec = 3600;
        public string ResetAt = "";
    }

    public sealed class VipBotCharInfo
    {
        public int CharId, Level;
        public bool Online, IsVip;

        /// <summary>
        /// Builds "name (Lv.n)", then appends the online tag and a star when Name matches
        /// boundLiveCharName after trimming, ignoring case. For Name "abc", Level 12, online and
        /// bound, this gives "abc (Lv.12)" followed by the tag and " ★". An empty boundLiveCharName
        /// never adds the star.
        /// </summary>
        public string FormatOptionText(string boundLiveCharName = "")
        {
            var row = Name + " (Lv." + Level.ToString(System.Globalization.CultureInfo.InvariantCulture) + ")";
            bool bound = !string.IsNullOrEmpty(boundLiveCharName)
                && string.Equals((Name ?? "").Trim(), boundLiveCharName.Trim(), StringComparison.OrdinalIgnoreCase);
            if (Online) row += " " + L10n.T("[在線]", "[Online]");
            if (bound) row += " ★";
            return row;
        }

        public override string ToString() { return FormatOptionText(""); }
        public string Name = "", Job = "", Map = "";
        public string VipExp = "", VipExpDisplay = "";
        public VipBotConfigDto Config = new VipBotConfigDto();
        public VipFreeTierDto FreeTier = new VipFreeTierDto();
    }

    /// <summary>
    /// Ok, Code and Message carry the outcome; Chars and FreeTier start empty rather than null.
    /// </summary>
    public sealed class VipBotStateResponse
    {
        public bool Ok;
        public string Code = "", Message = "", User = "";
        public VipFreeTierDto FreeTier = new VipFreeTierDto();
        public List<VipBotCharInfo> Chars = new List<VipBotCharInfo>();
    }
}
