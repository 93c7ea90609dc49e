/*
 * Maps skill and item ids to string keys and keys to base64 PNG text, decoding each image on first
 * request and keeping the bitmap in a shared cache, so later lookups of that key return the same
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace IxdeVio
{
    /// <summary>
    /// Lazy-decode cache for skill-icon and item-icon PNGs.
    /// PNGs are decoded on first lookup and cached as Bitmap so the
    /// round card refresh stays cheap.
    /// </summary>
    public static partial class VipIconAssets
    {
        private static readonly Dictionary<string, Image> Cache = new Dictionary<string, Image>();
        private static readonly Dictionary<string, string> B64 = Build(SKILL_B64_PART_A, SKILL_B64_PART_B, ITEM_B64_PART_A, ITEM_B64_PART_B);
        private static readonly Dictionary<int, string> SkillToKey = BuildKeys(SKILL_KEY_PART_A, SKILL_KEY_PART_B, SKILL_KEY_PART_C);
        private static readonly Dictionary<int, string> ItemToKey = BuildKeys(ITEM_KEY_PART_A, ITEM_KEY_PART_B);

        public static Image GetSkillIcon(int skillId)
        {
            string key;
            return SkillToKey.TryGetValue(skillId, out key) ? GetByKey(key) : null;
        }

        public static Image GetItemIcon(int itemId)
        {
            string key;
            return ItemToKey.TryGetValue(itemId, out key) ? GetByKey(key) : null;
        }

        public static Image GetByKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            Image cached;
            // Only successful decodes are cached, so a key whose data fails to decode is decoded
            // again on every call.
            if (Cache.TryGetValue(key, out cached)) return cached;

            string b64;
            if (!B64.TryGetValue(key, out b64)) return null;

            try
            {
                var raw = Convert.FromBase64String(b64);
                using (var ms = new MemoryStream(raw))
                using (var src = Image.FromStream(ms))
                {
                    // Copying into a new Bitmap frees the image from the stream, which GDI+ needs
                    // kept open for images loaded by Image.FromStream, so the copy outlives both
                    // using blocks.
                    var bmp = new Bitmap(src);
                    Cache[key] = bmp;
                    return bmp;
                }
            }
            catch (Exception)
            {
                // Bad base64 or unreadable image data yields null, as does an unknown id or key.
                return null;
            }
        }

        /// <summary>
        /// Counts keys with encoded data, not the ids mapped to them.
        /// </summary>
        public static int UniqueIconCount { get { return B64.Count; } }
        public static int SkillIconCount { get { return SkillToKey.Count; } }
        public static int ItemIconCount { get { return ItemToKey.Count; } }
    }
}
