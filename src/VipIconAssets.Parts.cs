using System;
using System.Collections.Generic;
using System.Globalization;

namespace IxdeVio
{
    /// <summary>
    /// Packed data for VipIconAssets. The icon art is not available, so a blank 1x1 transparent
    /// PNG stands in under the key "blank", which every catalog id maps to, and under the top-up
    /// tier keys (TopupGiftCatalog).
    /// Picture parts: "key:base64;" entries. Key parts: "key:id,id,...;" entries. The parts of
    /// one table are joined in order before parsing, so an entry may run across two parts.
    /// </summary>
    public static partial class VipIconAssets
    {
        private const string BLANK_PNG = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR42mNgAAIAAAUAAen63NgAAAAASUVORK5CYII=";
        private const string SKILL_B64_PART_A = "blank:" + BLANK_PNG + ";";
        private const string SKILL_B64_PART_B = "crystal:" + BLANK_PNG + ";gift:" + BLANK_PNG + ";shield:" + BLANK_PNG +
            ";crown:" + BLANK_PNG + ";sword:" + BLANK_PNG + ";";
        private const string ITEM_B64_PART_A = "";
        private const string ITEM_B64_PART_B = "";

        // Skills (VipBotClient.SkillCatalog), then the basic attacks (NormalCatalog), which the
        // slots also look up as skill icons.
        private const string SKILL_KEY_PART_A = "blank:1,2,3,4,5,6,7,8,17,19,20,47,48,49,61,81,82,83,85,86,87,88,90,91,92,93,94,95,96,99,104,105,107,108,111,112,113,114,115,116,119,121,127;";
        private const string SKILL_KEY_PART_B = "blank:213,214,215,216,218,219,220,222,224,242,243,453,454,455,456,457,460,473,475,494,497;";
        private const string SKILL_KEY_PART_C = "blank:25,28,29,30,31,32,33,34,35,36,37,38;";
        // HP and SP potions, then fairy food and fairy fruit.
        private const string ITEM_KEY_PART_A = "blank:7634,8118,3909,7631,8159,3098,263,1083,1082,3848,1080,3128,3461,3127,3126,1079,3125,3124,3123,6204,3122,6203,1078,1849,3460,3121,1848,3120,3119,3118,1847,3117,3116," +
            "1090,1089,1087,1088,7632,3140,1085,8160,3099,3139,3138,3137,1084,3136,3135,3134,3133,3132,3131,3130,3129;";
        private const string ITEM_KEY_PART_B = "blank:227,2312,3152,5644,5645,6700,6701," +
            "222,223,224,225,226,276,277,278,279,280,6363,6364,6365,6366,6367,6702,6703,6704,6705,6706,6707,6708,6709,6710,6711,7003,7004,7005,7006,7007;";

        /// <summary>
        /// key → base64 PNG. Entries without a key or picture are skipped; a repeated key keeps
        /// the last picture.
        /// </summary>
        private static Dictionary<string, string> Build(params string[] parts)
        {
            var map = new Dictionary<string, string>();
            foreach (string entry in string.Concat(parts).Split(';'))
            {
                int colon = entry.IndexOf(':');
                if (colon <= 0) continue;
                string key = entry.Substring(0, colon).Trim();
                string b64 = entry.Substring(colon + 1).Trim();
                if (key.Length == 0 || b64.Length == 0) continue;
                map[key] = b64;
            }
            return map;
        }

        /// <summary>
        /// id → key. Ids that are not whole numbers are skipped; an id listed under two keys keeps
        /// the later key.
        /// </summary>
        private static Dictionary<int, string> BuildKeys(params string[] parts)
        {
            var map = new Dictionary<int, string>();
            foreach (string entry in string.Concat(parts).Split(';'))
            {
                int colon = entry.IndexOf(':');
                if (colon <= 0) continue;
                string key = entry.Substring(0, colon).Trim();
                if (key.Length == 0) continue;
                foreach (string idText in entry.Substring(colon + 1).Split(','))
                {
                    int id;
                    if (int.TryParse(idText.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                        map[id] = key;
                }
            }
            return map;
        }
    }
}
