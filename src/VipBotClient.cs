/*
 * Keeps bilingual catalogs of skills, normal attacks and consumable items, and talks JSON over
 * HTTP to a backend that stores each character's automatic-hunting settings. HttpRequest is the
 * single transport: Login, RefreshToken, GetState, SaveConfig and SaveHunt build a URL from
 * apiBase, send through it, and pass the returned body to JsonMini. ParseStateResponse,
 * ParseConfigDict and ParseFreeTierDict then turn the parsed dictionaries into DTOs, and
 * BuildConfigPayloadJson and BuildHuntPayloadJson go the other way. Login supplies the bearer
 * token that later calls need, TryGetTokenRemainingSeconds reads its expiry locally, and
 * RefreshToken exchanges it for a new one. The catalogs back the name lookups and the ID-list
 * helpers used for the settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace IxdeVio
{
    /// <summary>
    /// Holds no instance state: every member is static, and the catalogs are readonly arrays built
    /// once when the class is first used.
    /// </summary>
    public static class VipBotClient
    {
        // --------------------------------------------------------------
        // 技能與道具目錄
        // --------------------------------------------------------------
        public static readonly VipSkillItem[] SkillCatalog = new VipSkillItem[]
        {
            new VipSkillItem(1, "十字斬", "Cross Slash"), new VipSkillItem(2, "烈焰斬", "Flame Slash"),
            new VipSkillItem(3, "二刀流·幻影斬", "Dual Sword Shadow Slash"), new VipSkillItem(4, "二刀流·飛凰斬", "Dual Sword Phoenix Slash"),
            new VipSkillItem(5, "熾熱之箭", "Fiery Arrow"), new VipSkillItem(6, "霜凍之箭", "Frost Arrow"), new VipSkillItem(7, "散彈", "Scatter Shot"), new VipSkillItem(8, "暴裂彈", "Explosive Shot"),
            new VipSkillItem(17, "聖光", "Holy Light"), new VipSkillItem(19, "祝福", "Blessing"), new VipSkillItem(20, "祈禱", "Prayer"), new VipSkillItem(47, "鬼斬", "Ghost Slash"),
            new VipSkillItem(48, "解毒", "Detoxify"), new VipSkillItem(49, "終極刺盲術", "Ultimate Blind"), new VipSkillItem(61, "火焰噴射", "Flame Jet"), new VipSkillItem(81, "幻影斬", "Illusion Slash"),
            new VipSkillItem(82, "重擊", "Heavy Strike"), new VipSkillItem(83, "獸王擊", "Beast Strike"),
            new VipSkillItem(85, "背刺", "Backstab"), new VipSkillItem(86, "鬼舞斬", "Shadow Dance"), new VipSkillItem(87, "毒鏢", "Poison Dart"), new VipSkillItem(88, "麻痹", "Paralyze"),
            new VipSkillItem(90, "連擊箭", "Combo Arrow"), new VipSkillItem(91, "獵刀刺", "Hunter Stab"), new VipSkillItem(92, "彗星強擊", "Comet Strike"), new VipSkillItem(93, "冰凍箭", "Ice Arrow"),
            new VipSkillItem(94, "腿狙", "Leg Shot"), new VipSkillItem(95, "手狙", "Arm Shot"), new VipSkillItem(96, "暴頭", "Headshot"),
            new VipSkillItem(99, "心靈衝撞", "Soul Blast"), new VipSkillItem(104, "賢者封印", "Sage Seal"), new VipSkillItem(105, "暗影之章", "Shadow Sigil"),
            new VipSkillItem(107, "狼嚎", "Wolf Howl"), new VipSkillItem(108, "野蠻碎裂", "Savage Shatter"), new VipSkillItem(111, "迴旋盾擊", "Shield Spin"),
            new VipSkillItem(112, "流星箭雨", "Meteor Shower"), new VipSkillItem(113, "燃燒彈", "Incendiary Shot"), new VipSkillItem(114, "散射彈", "Spread Shot"), new VipSkillItem(115, "穿透彈", "Piercing Shot"),
            new VipSkillItem(116, "聖眼之翼", "Holy Eye Wings"), new VipSkillItem(119, "詛咒之火", "Cursed Fire"), new VipSkillItem(121, "深淵泥沼", "Abyss Mire"), new VipSkillItem(127, "虎嘯", "Tiger Roar"),
            new VipSkillItem(213, "颶風", "Tempest"), new VipSkillItem(214, "雷擊", "Lightning Bolt"), new VipSkillItem(215, "海藻纏繞", "Algae Entangle"), new VipSkillItem(216, "貝殼衝擊", "Conch Ray"),
            new VipSkillItem(218, "漩渦", "Vortex"), new VipSkillItem(219, "迷霧", "Fog"), new VipSkillItem(220, "雷幕", "Thunder Curtain"),
            new VipSkillItem(222, "破甲", "Armor Break"), new VipSkillItem(224, "毒箭", "Venom Arrow"),
            new VipSkillItem(242, "嘲諷", "Taunt"), new VipSkillItem(243, "咆哮", "Roar"),
            new VipSkillItem(453, "無影斬", "Shadowless Slash"), new VipSkillItem(454, "超意念", "Psychic Surge"), new VipSkillItem(455, "百獸擊", "Hundred Beasts"), new VipSkillItem(456, "紅雷炮", "Crimson Cannon"), new VipSkillItem(457, "惡魔詛咒", "Demon Curse"),
            new VipSkillItem(460, "冰凍環", "Frost Ring"), new VipSkillItem(473, "爆裂宙斯", "Zeus Blast"), new VipSkillItem(475, "新手重擊", "Novice Strike"), new VipSkillItem(494, "波動斬", "Wave Slash"), new VipSkillItem(497, "能量之網", "Energy Web")
        };

        /// <summary>
        /// Entries are NormalAttack kinds with IDs 25 and 28 to 38. None of these IDs appear in
        /// SkillCatalog, so FindSkillName gives the same result whichever array it searches first.
        /// </summary>
        public static readonly VipCatalogEntry[] NormalCatalog = new VipCatalogEntry[]
        {
            new VipCatalogEntry(25, "徒手攻擊", "空手普攻", HotbarDragKind.NormalAttack, "Unarmed Attack", "Barehand"),
            new VipCatalogEntry(28, "單手劍攻擊", "單手劍普攻", HotbarDragKind.NormalAttack, "1H Sword Attack", "1H Sword"), new VipCatalogEntry(29, "雙手巨劍攻擊", "巨劍普攻", HotbarDragKind.NormalAttack, "2H Sword Attack", "Greatsword"),
            new VipCatalogEntry(30, "弓箭射擊", "弓普攻", HotbarDragKind.NormalAttack, "Bow Shot", "Bow"), new VipCatalogEntry(31, "火繩槍射擊", "槍普攻", HotbarDragKind.NormalAttack, "Musket Shot", "Musket"),
            new VipCatalogEntry(32, "法杖攻擊", "法杖普攻", HotbarDragKind.NormalAttack, "Staff Attack", "Staff"), new VipCatalogEntry(33, "拳套攻擊", "拳套普攻", HotbarDragKind.NormalAttack, "Fist Attack", "Gauntlet"),
            new VipCatalogEntry(34, "匕首攻擊", "匕首普攻", HotbarDragKind.NormalAttack, "Dagger Attack", "Dagger"), new VipCatalogEntry(35, "單手斧攻擊", "斧普攻", HotbarDragKind.NormalAttack, "1H Axe Attack", "1H Axe"),
            new VipCatalogEntry(36, "單手錘攻擊", "錘普攻", HotbarDragKind.NormalAttack, "1H Hammer Attack", "1H Hammer"), new VipCatalogEntry(37, "雙手錘攻擊", "雙手錘普攻", HotbarDragKind.NormalAttack, "2H Hammer Attack", "2H Hammer"),
            new VipCatalogEntry(38, "雙劍攻擊", "雙刀流普攻", HotbarDragKind.NormalAttack, "Dual Sword Attack", "Dual Sword")
        };

        /// <summary>
        /// Percentage heals are listed first, then flat heals in descending order of amount.
        /// Checked entry by entry, no ID here is repeated in the SP, fairy food or fairy fruit
        /// catalogs, so FindItemName's search order never changes which name it returns.
        /// </summary>
        public static readonly VipCatalogEntry[] HpPotionCatalog = new VipCatalogEntry[]
        {
            new VipCatalogEntry(7634, "超人餃子", "HP +35%", HotbarDragKind.HpPotion, "Super Dumpling", "HP +35%"), new VipCatalogEntry(8118, "自動食神水餃", "HP +30%", HotbarDragKind.HpPotion, "Auto Gourmet Dumpling", "HP +30%"), new VipCatalogEntry(3909, "食神水餃", "HP +30%", HotbarDragKind.HpPotion, "Gourmet Dumpling", "HP +30%"),
            new VipCatalogEntry(7631, "超級體力恢復藥劑", "HP +1500", HotbarDragKind.HpPotion, "Super HP Potion", "HP +1500"), new VipCatalogEntry(8159, "自動強力體力恢復劑", "HP +1000", HotbarDragKind.HpPotion, "Auto Strong HP Potion", "HP +1000"), new VipCatalogEntry(3098, "強力體力恢復劑", "HP +1000", HotbarDragKind.HpPotion, "Strong HP Potion", "HP +1000"), new VipCatalogEntry(263, "粽子", "HP +1000", HotbarDragKind.HpPotion, "Zongzi", "HP +1000"), new VipCatalogEntry(1083, "春捲", "HP +1000", HotbarDragKind.HpPotion, "Spring Roll", "HP +1000"),
            new VipCatalogEntry(1082, "油條", "HP +800", HotbarDragKind.HpPotion, "Fried Dough", "HP +800"), new VipCatalogEntry(3848, "體力恢復劑", "HP +800", HotbarDragKind.HpPotion, "HP Recovery Potion", "HP +800"),
            new VipCatalogEntry(1080, "大餅", "HP +600", HotbarDragKind.HpPotion, "Flatbread", "HP +600"), new VipCatalogEntry(3128, "綜合果汁", "HP +550", HotbarDragKind.HpPotion, "Mixed Juice", "HP +550"), new VipCatalogEntry(3461, "綜合果汁(綁)", "HP +550", HotbarDragKind.HpPotion, "Mixed Juice (Bound)", "HP +550"),
            new VipCatalogEntry(3127, "五彩琉璃汁", "HP +500", HotbarDragKind.HpPotion, "Rainbow Juice", "HP +500"), new VipCatalogEntry(3126, "冰激凌", "HP +450", HotbarDragKind.HpPotion, "Ice Cream", "HP +450"),
            new VipCatalogEntry(1079, "包子", "HP +400", HotbarDragKind.HpPotion, "Steamed Bun", "HP +400"), new VipCatalogEntry(3125, "曼陀羅果汁", "HP +400", HotbarDragKind.HpPotion, "Mandrake Juice", "HP +400"),
            new VipCatalogEntry(3124, "蘑菇湯", "HP +350", HotbarDragKind.HpPotion, "Mushroom Soup", "HP +350"), new VipCatalogEntry(3123, "沙棗茶", "HP +300", HotbarDragKind.HpPotion, "Jujube Tea", "HP +300"), new VipCatalogEntry(6204, "烤乳豬", "HP +280", HotbarDragKind.HpPotion, "Roast Pig", "HP +280"),
            new VipCatalogEntry(3122, "精靈果汁", "HP +250", HotbarDragKind.HpPotion, "Fairy Juice", "HP +250"), new VipCatalogEntry(6203, "漢堡", "HP +235", HotbarDragKind.HpPotion, "Burger", "HP +235"),
            new VipCatalogEntry(1078, "饅頭", "HP +200", HotbarDragKind.HpPotion, "Mantou", "HP +200"), new VipCatalogEntry(1849, "蛋糕", "HP +180", HotbarDragKind.HpPotion, "Cake", "HP +180"), new VipCatalogEntry(3460, "蛋糕(綁)", "HP +180", HotbarDragKind.HpPotion, "Cake (Bound)", "HP +180"),
            new VipCatalogEntry(3121, "五彩果", "HP +108", HotbarDragKind.HpPotion, "Rainbow Fruit", "HP +108"), new VipCatalogEntry(1848, "麵包", "HP +80", HotbarDragKind.HpPotion, "Bread", "HP +80"),
            new VipCatalogEntry(3120, "冰果", "HP +50", HotbarDragKind.HpPotion, "Ice Fruit", "HP +50"), new VipCatalogEntry(3119, "曼陀羅果", "HP +40", HotbarDragKind.HpPotion, "Mandrake Fruit", "HP +40"), new VipCatalogEntry(3118, "蘑菇", "HP +35", HotbarDragKind.HpPotion, "Mushroom", "HP +35"),
            new VipCatalogEntry(1847, "蘋果", "HP +20", HotbarDragKind.HpPotion, "Apple", "HP +20"), new VipCatalogEntry(3117, "沙棗", "HP +20", HotbarDragKind.HpPotion, "Jujube", "HP +20"),
            new VipCatalogEntry(3116, "精靈果", "HP +15", HotbarDragKind.HpPotion, "Fairy Fruit", "HP +15")
        };

        /// <summary>
        /// Entries are listed strictly from the largest SP amount (600) down to the smallest (4).
        /// Items with equal amounts, such as the two at SP +150, sit next to each other.
        /// </summary>
        public static readonly VipCatalogEntry[] SpPotionCatalog = new VipCatalogEntry[]
        {
            new VipCatalogEntry(1090, "虎骨酒", "SP +600", HotbarDragKind.SpPotion, "Tiger Bone Wine", "SP +600"), new VipCatalogEntry(1089, "人蔘酒", "SP +500", HotbarDragKind.SpPotion, "Ginseng Wine", "SP +500"),
            new VipCatalogEntry(1087, "茅臺", "SP +400", HotbarDragKind.SpPotion, "Moutai", "SP +400"), new VipCatalogEntry(1088, "杜康", "SP +300", HotbarDragKind.SpPotion, "Dukang Wine", "SP +300"),
            new VipCatalogEntry(7632, "魔力聖水", "SP +250", HotbarDragKind.SpPotion, "Mana Holy Water", "SP +250"), new VipCatalogEntry(3140, "魔幻藥水", "SP +201", HotbarDragKind.SpPotion, "Mystic Potion", "SP +201"),
            new VipCatalogEntry(1085, "狀元紅", "SP +200", HotbarDragKind.SpPotion, "Champion Red", "SP +200"), new VipCatalogEntry(8160, "自動SP神仙水", "SP +150", HotbarDragKind.SpPotion, "Auto SP Elixir", "SP +150"), new VipCatalogEntry(3099, "SP神仙水", "SP +150", HotbarDragKind.SpPotion, "SP Elixir", "SP +150"),
            new VipCatalogEntry(3139, "提神劑", "SP +141", HotbarDragKind.SpPotion, "Refresh Tonic", "SP +141"), new VipCatalogEntry(3138, "神祕果", "SP +111", HotbarDragKind.SpPotion, "Mystery Fruit", "SP +111"),
            new VipCatalogEntry(3137, "提馬拉果子", "SP +100", HotbarDragKind.SpPotion, "Timara Fruit", "SP +100"), new VipCatalogEntry(1084, "女兒紅", "SP +100", HotbarDragKind.SpPotion, "Daughter Red", "SP +100"),
            new VipCatalogEntry(3136, "冰芽酥", "SP +59", HotbarDragKind.SpPotion, "Ice Bud Crisp", "SP +59"), new VipCatalogEntry(3135, "祕製奇異膏", "SP +41", HotbarDragKind.SpPotion, "Secret Exotic Paste", "SP +41"),
            new VipCatalogEntry(3134, "醒神花茶", "SP +38", HotbarDragKind.SpPotion, "Awakening Tea", "SP +38"), new VipCatalogEntry(3133, "甘草藥水", "SP +33", HotbarDragKind.SpPotion, "Licorice Potion", "SP +33"),
            new VipCatalogEntry(3132, "冰封草芽", "SP +22", HotbarDragKind.SpPotion, "Frozen Sprout", "SP +22"), new VipCatalogEntry(3131, "奇異果實", "SP +18", HotbarDragKind.SpPotion, "Exotic Berry", "SP +18"),
            new VipCatalogEntry(3130, "夢幻花瓣", "SP +8", HotbarDragKind.SpPotion, "Dream Petal", "SP +8"), new VipCatalogEntry(3129, "藥用草葉", "SP +4", HotbarDragKind.SpPotion, "Herbal Leaf", "SP +4")
        };
        /// <summary>
        /// Seven fairy-food entries. Their sub-info strings are display text only and are never
        /// parsed anywhere in this class.
        /// </summary>
        public static readonly VipCatalogEntry[] FairyFoodCatalog = new VipCatalogEntry[]
        {
            new VipCatalogEntry(227, "守護精靈飼料", "Type 57 精靈糧食", HotbarDragKind.FairyFood, "Fairy Ration", "Type 57 Fairy Food"),
            new VipCatalogEntry(2312, "自動餵食飼料", "Type 57 精靈糧食", HotbarDragKind.FairyFood, "Auto Fairy Ration", "Type 57 Fairy Food"),
            new VipCatalogEntry(3152, "寵物飼料", "Type 57 精靈糧食", HotbarDragKind.FairyFood, "Pet Food", "Type 57 Fairy Food"),
            new VipCatalogEntry(5644, "精靈的雞腿", "Type 57 (Lv<=53)", HotbarDragKind.FairyFood, "Fairy Drumstick", "Type 57 (Lv<=53)"),
            new VipCatalogEntry(5645, "自動精靈雞腿", "Type 57 (Lv<=53)", HotbarDragKind.FairyFood, "Auto Fairy Drumstick", "Type 57 (Lv<=53)"),
            new VipCatalogEntry(6700, "精靈的雞腿(高)", "Type 57 精靈糧食", HotbarDragKind.FairyFood, "Fairy Drumstick (Hi)", "Type 57 Fairy Food"),
            new VipCatalogEntry(6701, "超級精靈飼料", "Type 57 精靈糧食", HotbarDragKind.FairyFood, "Super Fairy Ration", "Type 57 Fairy Food")
        };
        /// <summary>
        /// Stat-growth fruits in several tiers per stat: +1, +2, refined, high and super, and
        /// improved items with a level requirement. As with the other item catalogs, the level text
        /// is shown to the user and is not enforced by any code here.
        /// </summary>
        public static readonly VipCatalogEntry[] FairyFruitCatalog = new VipCatalogEntry[]
        {
            new VipCatalogEntry(222, "聖雪山龍果", "力量 +1", HotbarDragKind.FairyFruit, "Snow Dragon Fruit", "STR +1"),
            new VipCatalogEntry(223, "冰極爽口梅", "敏捷 +1", HotbarDragKind.FairyFruit, "Icy Plum", "AGI +1"),
            new VipCatalogEntry(224, "海風鱈魚絲", "命中 +1", HotbarDragKind.FairyFruit, "Zephyr Fish Floss", "ACC +1"),
            new VipCatalogEntry(225, "白銀城果脯", "體質 +1", HotbarDragKind.FairyFruit, "Argent Candied Fruit", "CON +1"),
            new VipCatalogEntry(226, "新沙嵐米餅", "精靈 +1", HotbarDragKind.FairyFruit, "Shaitan Rice Cake", "SPR +1"),
            new VipCatalogEntry(276, "高級聖雪山龍果", "力量 +2", HotbarDragKind.FairyFruit, "Hi Snow Dragon Fruit", "STR +2"),
            new VipCatalogEntry(277, "高級冰極爽口梅", "敏捷 +2", HotbarDragKind.FairyFruit, "Hi Icy Plum", "AGI +2"),
            new VipCatalogEntry(278, "高級海風鱈魚絲", "命中 +2", HotbarDragKind.FairyFruit, "Hi Zephyr Fish Floss", "ACC +2"),
            new VipCatalogEntry(279, "高級白銀城果脯", "體質 +2", HotbarDragKind.FairyFruit, "Hi Argent Candied Fruit", "CON +2"),
            new VipCatalogEntry(280, "高級新沙嵐米餅", "精靈 +2", HotbarDragKind.FairyFruit, "Hi Shaitan Rice Cake", "SPR +2"),
            new VipCatalogEntry(6363, "精緻聖雪山龍果", "精緻力量果", HotbarDragKind.FairyFruit, "Refined Snow Dragon Fruit", "Refined STR"),
            new VipCatalogEntry(6364, "精緻冰極爽口梅", "精緻敏捷果", HotbarDragKind.FairyFruit, "Refined Icy Plum", "Refined AGI"),
            new VipCatalogEntry(6365, "精緻海風鱈魚絲", "精緻命中果", HotbarDragKind.FairyFruit, "Refined Zephyr Fish Floss", "Refined ACC"),
            new VipCatalogEntry(6366, "精緻白銀城果脯", "精緻體質果", HotbarDragKind.FairyFruit, "Refined Argent Fruit", "Refined CON"),
            new VipCatalogEntry(6367, "精緻新沙嵐米餅", "精緻精靈果", HotbarDragKind.FairyFruit, "Refined Shaitan Cake", "Refined SPR"),
            new VipCatalogEntry(6702, "高級力量果實", "高級力量", HotbarDragKind.FairyFruit, "Hi STR Fruit", "High STR"),
            new VipCatalogEntry(6703, "超級力量果實", "超級力量", HotbarDragKind.FairyFruit, "Super STR Fruit", "Super STR"),
            new VipCatalogEntry(6704, "高級敏捷果實", "高級敏捷", HotbarDragKind.FairyFruit, "Hi AGI Fruit", "High AGI"),
            new VipCatalogEntry(6705, "超級敏捷果實", "超級敏捷", HotbarDragKind.FairyFruit, "Super AGI Fruit", "Super AGI"),
            new VipCatalogEntry(6706, "高級命中果實", "高級命中", HotbarDragKind.FairyFruit, "Hi ACC Fruit", "High ACC"),
            new VipCatalogEntry(6707, "超級命中果實", "超級命中", HotbarDragKind.FairyFruit, "Super ACC Fruit", "Super ACC"),
            new VipCatalogEntry(6708, "高級體質果實", "高級體質", HotbarDragKind.FairyFruit, "Hi CON Fruit", "High CON"),
            new VipCatalogEntry(6709, "超級體質果實", "超級體質", HotbarDragKind.FairyFruit, "Super CON Fruit", "Super CON"),
            new VipCatalogEntry(6710, "高級精靈果實", "高級精神", HotbarDragKind.FairyFruit, "Hi SPR Fruit", "High SPR"),
            new VipCatalogEntry(6711, "超級精靈果實", "超級精神", HotbarDragKind.FairyFruit, "Super SPR Fruit", "Super SPR"),
            new VipCatalogEntry(7003, "毒蘑菇", "改良力量 (Lv>=42)", HotbarDragKind.FairyFruit, "Venom Mushroom", "Improved STR (Lv>=42)"),
            new VipCatalogEntry(7004, "竹筍", "改良敏捷 (Lv>=42)", HotbarDragKind.FairyFruit, "Bamboo Shoot", "Improved AGI (Lv>=42)"),
            new VipCatalogEntry(7005, "貓魂草", "改良命中 (Lv>=42)", HotbarDragKind.FairyFruit, "Cat Soul Herb", "Improved ACC (Lv>=42)"),
            new VipCatalogEntry(7006, "改良體質果實", "改良體質 (Lv>=42)", HotbarDragKind.FairyFruit, "Improved CON Fruit", "Improved CON (Lv>=42)"),
            new VipCatalogEntry(7007, "曼陀羅刺", "改良精靈 (Lv>=42)", HotbarDragKind.FairyFruit, "Mandrake Thorn", "Improved SPR (Lv>=42)")
        };

        /// <summary>
        /// Never returns null. An unknown ID falls back to a localized label plus the number, so
        /// 999 becomes "Skill #999" when L10n picks the English text.
        /// </summary>
        public static string FindSkillName(int skillId)
        {
            // Linear scans return the first match, checking SkillCatalog before NormalCatalog.
            // With a few dozen entries, a linear scan is enough.
            for (int i = 0; i < SkillCatalog.Length; i++)
                if (SkillCatalog[i].Id == skillId) return SkillCatalog[i].Name;
            for (int i = 0; i < NormalCatalog.Length; i++)
                if (NormalCatalog[i].Id == skillId) return NormalCatalog[i].Name;
            // Invariant-culture formatting keeps the ID digits the same regardless of the
            // machine's regional settings.
            return L10n.T("技能 #", "Skill #") + skillId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Searches the HP, SP, fairy-food and fairy-fruit catalogs in turn. An unknown ID gives a
        /// label such as "Item #4242" instead of null.
        /// </summary>
        public static string FindItemName(int itemId)
        {
            // The array of arrays is rebuilt on every call. It only groups the four catalogs so
            // one nested loop can walk all of them.
            VipCatalogEntry[][] cats = new VipCatalogEntry[][] { HpPotionCatalog, SpPotionCatalog, FairyFoodCatalog, FairyFruitCatalog };
            for (int c = 0; c < cats.Length; c++)
                for (int i = 0; i < cats[c].Length; i++)
                    if (cats[c][i].Id == itemId) return cats[c][i].Name;
            return L10n.T("道具 #", "Item #") + itemId.ToString(CultureInfo.InvariantCulture);
        }

        // 依目錄找道具副標（HP 量/SP 量/成長屬性），找不到回空字串
        public static string FindItemSubInfo(int itemId)
        {
            // Walks the same four catalogs as FindItemName. Unlike FindItemName, it returns an
            // empty string on a miss, so a caller can leave the subtitle out.
            VipCatalogEntry[][] cats = new VipCatalogEntry[][] { HpPotionCatalog, SpPotionCatalog, FairyFoodCatalog, FairyFruitCatalog };
            for (int c = 0; c < cats.Length; c++)
                for (int i = 0; i < cats[c].Length; i++)
                    if (cats[c][i].Id == itemId) return cats[c][i].SubInfo;
            return "";
        }

        // --------------------------------------------------------------
        // 清單格式：以逗號、分號或空白分隔
        // --------------------------------------------------------------
        public static List<int> ParseIdCsv(string text)
        {
            // The result is never null. An empty list stands for null, empty or fully invalid
            // input.
            List<int> list = new List<int>();
            if (string.IsNullOrEmpty(text)) return list;
            // Tabs and newlines are not separators. "1\n2" stays one piece, int.TryParse rejects
            // it, and it is dropped. RemoveEmptyEntries drops the empty pieces that "1,,2" or runs
            // of spaces would produce.
            string[] parts = text.Split(new char[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                int n;
                // Keeps only positive, first-seen values, in input order. For "5, 3;5 x -2 0" the
                // pieces are 5, 3, 5, x, -2 and 0, and the result is [5, 3]. Out-of-range numbers
                // like "99999999999" fail TryParse and are skipped.
                if (int.TryParse(parts[i].Trim(), out n))
                    if (n > 0 && !list.Contains(n)) list.Add(n);
            }
            return list;
        }

        /// <summary>
        /// Writes IDs separated by commas only, for example [4, 12] becomes "4,12". ParseIdCsv
        /// reads that back unchanged, as long as the IDs are positive and unique.
        /// </summary>
        public static string FormatIdCsv(List<int> ids)
        {
            if (ids == null || ids.Count == 0) return "";
            string[] parts = new string[ids.Count];
            for (int i = 0; i < ids.Count; i++) parts[i] = ids[i].ToString(CultureInfo.InvariantCulture);
            return string.Join(",", parts);
        }

        // --------------------------------------------------------------
        // JSON 層
        // --------------------------------------------------------------
        public static VipBotConfigDto ParseConfigDict(Dictionary<string, object> d)
        {
            // A null dictionary returns a freshly constructed DTO untouched. Otherwise each field
            // is read with its own default when its key is missing.
            VipBotConfigDto c = new VipBotConfigDto();
            if (d == null) return c;
            // Radius defaults to 1000 and is clamped to the range 200 to 5000. For example, 150
            // becomes 200 and 8000 becomes 5000.
            int r = JsonMini.Int(d, "radius", 1000);
            if (r < 200) r = 200;
            if (r > 5000) r = 5000;
            c.Radius = r;
            // The mode strings here and for loot_mode are copied as given, with no check against a
            // fixed set of values.
            c.SkillsMode = JsonMini.Str(d, "skills_mode", "auto");
            // Clearing first makes the list hold exactly what this payload lists, whatever the new
            // DTO started with. The loot lists below are cleared for the same reason.
            c.Skills.Clear();
            List<object> l = JsonMini.AsList(d.ContainsKey("skills") ? d["skills"] : null);
            if (l != null)
                foreach (object o in l)
                    if (o is double) { int n = (int)(double)o; if (n > 0 && !c.Skills.Contains(n)) c.Skills.Add(n); }
            // The normal-attack ID is not checked against NormalCatalog. Any integer the backend
            // sends is kept.
            c.NormalId = JsonMini.Int(d, "normal_id", 0);
            c.LootMode = JsonMini.Str(d, "loot_mode", "all");
            c.LootCats.Clear();
            List<object> lc = JsonMini.AsList(d.ContainsKey("loot_cats") ? d["loot_cats"] : null);
            if (lc != null)
                foreach (object o in lc) if (o is string && !c.LootCats.Contains((string)o)) c.LootCats.Add((string)o);
            c.LootIds.Clear();
            List<object> li = JsonMini.AsList(d.ContainsKey("loot_ids") ? d["loot_ids"] : null);
            if (li != null)
                foreach (object o in li)
                    if (o is double) { int n = (int)(double)o; if (n > 0 && !c.LootIds.Contains(n)) c.LootIds.Add(n); }
            // Unlike radius and the fairy-food percentage, these thresholds are stored without
            // clamping, so their defaults of 60 and 20 are the only shaping applied.
            c.HpPct = JsonMini.Int(d, "hp_pct", 60);
            c.SpPct = JsonMini.Int(d, "sp_pct", 20);
            // Negative item IDs are raised to 0, the same value used when the key is missing.
            c.HpItemId = Math.Max(0, JsonMini.Int(d, "hp_item_id", 0));
            c.SpItemId = Math.Max(0, JsonMini.Int(d, "sp_item_id", 0));
            c.FairyFoodId = Math.Max(0, JsonMini.Int(d, "fairy_food_id", 0));
            // Defaults to 50 and is kept between 0 and 95. For example, 120 becomes 95 and -5
            // becomes 0.
            int ffp = JsonMini.Int(d, "fairy_food_pct", 50); if (ffp < 0) ffp = 0; if (ffp > 95) ffp = 95;
            c.FairyFoodPct = ffp;
            c.FairyFruitId = Math.Max(0, JsonMini.Int(d, "fairy_fruit_id", 0));
            // Normalizes to 0 or 1. Only an exact 1 gives 1; a value such as 2 gives 0.
            c.FairyFruitAuto = (JsonMini.Int(d, "fairy_fruit_auto", 0) == 1) ? 1 : 0;
            c.Autohunt = (JsonMini.Int(d, "autohunt", 0) == 1) ? 1 : 0;
            // Origin and autohunt are read here but are not written back by
            // BuildConfigPayloadJson. Only BuildHuntPayloadJson sends them.
            c.Origin = JsonMini.Str(d, "origin", "");
            return c;
        }

        /// <summary>
        /// Uses the same key names ParseConfigDict reads, plus char_id, but leaves out autohunt and
        /// origin. This keeps saving settings separate from starting or stopping the hunt. Values
        /// are sent as they are, without the clamping ParseConfigDict applies.
        /// </summary>
        public static string BuildConfigPayloadJson(int charId, VipBotConfigDto cfg)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["char_id"] = charId;
            d["radius"] = cfg.Radius;
            d["skills_mode"] = cfg.SkillsMode;
            // The ID lists are copied into List<object> so that every value matches the
            // object-valued dictionary that JsonMini.Write serializes.
            List<object> sk = new List<object>();
            foreach (int id in cfg.Skills) sk.Add(id);
            d["skills"] = sk;
            d["normal_id"] = cfg.NormalId;
            d["loot_mode"] = cfg.LootMode;
            List<object> lc = new List<object>();
            foreach (string s in cfg.LootCats) lc.Add(s);
            d["loot_cats"] = lc;
            List<object> li = new List<object>();
            foreach (int id in cfg.LootIds) li.Add(id);
            d["loot_ids"] = li;
            d["hp_pct"] = cfg.HpPct;
            d["sp_pct"] = cfg.SpPct;
            // 補血/補魔/餵食精靈道具，精靈果實
            d["hp_item_id"] = cfg.HpItemId;
            d["sp_item_id"] = cfg.SpItemId;
            d["fairy_food_id"] = cfg.FairyFoodId;
            d["fairy_food_pct"] = cfg.FairyFoodPct;
            d["fairy_fruit_id"] = cfg.FairyFruitId;
            d["fairy_fruit_auto"] = cfg.FairyFruitAuto;
            return JsonMini.Write(d);
        }

        /// <summary>
        /// A null dictionary returns a fresh DTO. Otherwise the defaults are: enabled, a
        /// 3600-second daily limit and 0 seconds used. Every count is kept at zero or above.
        /// </summary>
        public static VipFreeTierDto ParseFreeTierDict(Dictionary<string, object> d)
        {
            VipFreeTierDto t = new VipFreeTierDto();
            if (d == null) return t;
            t.Enabled = JsonMini.Bool(d, "enabled", true);
            t.DailyLimitSec = Math.Max(0, JsonMini.Int(d, "daily_limit_sec", 3600));
            t.UsedSec = Math.Max(0, JsonMini.Int(d, "used_sec", 0));
            // A remaining_sec value sent by the server wins. Without it, the value is the limit
            // minus the time used, floored at 0. For example, a limit of 3600 with 4000 used gives
            // max(0, -400) = 0.
            t.RemainingSec = Math.Max(0, JsonMini.Int(d, "remaining_sec", Math.Max(0, t.DailyLimitSec - t.UsedSec)));
            t.ResetAt = JsonMini.Str(d, "reset_at", "");
            return t;
        }

        /// <summary>
        /// Works on raw response text. If the text does not parse to a JSON object, the result
        /// carries only the localized format-error message.
        /// </summary>
        public static VipBotStateResponse ParseStateResponse(string json)
        {
            VipBotStateResponse r = new VipBotStateResponse();
            Dictionary<string, object> d = JsonMini.AsObj(JsonMini.Parse(json));
            if (d == null) { r.Message = L10n.T("回應格式錯誤", "Invalid response format"); return r; }
            r.Ok = JsonMini.Bool(d, "ok", false);
            r.Code = JsonMini.Str(d, "code", "");
            r.Message = JsonMini.Str(d, "message", "");
            r.User = JsonMini.Str(d, "user", "");
            // The top-level free tier must be parsed before the character loop, because each
            // character without its own tier falls back to this one.
            Dictionary<string, object> ft = JsonMini.AsObj(d.ContainsKey("free_tier") ? d["free_tier"] : null);
            if (ft != null) r.FreeTier = ParseFreeTierDict(ft);
            List<object> cl = JsonMini.AsList(d.ContainsKey("chars") ? d["chars"] : null);
            if (cl != null)
                foreach (object o in cl)
                {
                    Dictionary<string, object> cd = JsonMini.AsObj(o);
                    // Non-object array entries are skipped instead of causing a failure.
                    if (cd == null) continue;
                    VipBotCharInfo ci = new VipBotCharInfo();
                    ci.CharId = JsonMini.Int(cd, "char_id", 0);
                    ci.Name = JsonMini.Str(cd, "name", "");
                    ci.Level = JsonMini.Int(cd, "level", 0);
                    ci.Job = JsonMini.Str(cd, "job", "");
                    ci.Map = JsonMini.Str(cd, "map", "");
                    ci.Online = JsonMini.Bool(cd, "online", false);
                    ci.IsVip = JsonMini.Bool(cd, "is_vip", false);
                    ci.VipExp = JsonMini.Str(cd, "vip_exp", "");
                    ci.VipExpDisplay = JsonMini.Str(cd, "vip_exp_display", "");
                    // A missing config key passes null, so ParseConfigDict returns a default DTO
                    // for that character.
                    ci.Config = ParseConfigDict(JsonMini.AsObj(cd.ContainsKey("config") ? cd["config"] : null));
                    Dictionary<string, object> cft = JsonMini.AsObj(cd.ContainsKey("free_tier") ? cd["free_tier"] : null);
                    ci.FreeTier = (cft != null) ? ParseFreeTierDict(cft) : r.FreeTier;
                    // Characters with a missing or non-positive char_id are dropped after being
                    // parsed.
                    if (ci.CharId > 0) r.Chars.Add(ci);
                }
            return r;
        }

        // --------------------------------------------------------------
        // HTTP
        // --------------------------------------------------------------
        public static string HttpRequest(string method, string url, string bearerToken, string jsonBody, out int statusCode)
        {
            // Stays 0 when no HTTP response is received. In that case the method throws anyway.
            statusCode = 0;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            // A 10-second limit on both waiting for the response and stream reads or writes, so a
            // stalled backend cannot block the caller indefinitely.
            req.Timeout = 10000;
            req.ReadWriteTimeout = 10000;
            req.UserAgent = "IxdeVio/2.0";
            if (!string.IsNullOrEmpty(bearerToken))
                req.Headers["Authorization"] = "Bearer " + bearerToken;
            // A null body sends no content, which is how GetState issues a GET. RefreshToken
            // passes "{}" to send an empty JSON object.
            if (jsonBody != null)
            {
                req.ContentType = "application/json; charset=utf-8";
                byte[] body = Encoding.UTF8.GetBytes(jsonBody);
                req.ContentLength = body.Length;
                // The body is written outside the try block. A failure while connecting or
                // uploading therefore propagates directly, without the error-body handling below.
                using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
            }
            // HttpWebRequest throws WebException for non-success statuses. Catching it lets an
            // error response's JSON (ok, code, message) reach the caller like a normal body, with
            // statusCode set to the real status.
            try
            {
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                {
                    statusCode = (int)resp.StatusCode;
                    using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        return sr.ReadToEnd();
                }
            }
            catch (WebException wex)
            {
                HttpWebResponse resp = wex.Response as HttpWebResponse;
                if (resp != null)
                {
                    statusCode = (int)resp.StatusCode;
                    // If the error body cannot be read, the code falls through to the rethrow. The
                    // same happens when no response exists at all, such as a timeout or a refused
                    // connection.
                    try { using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return sr.ReadToEnd(); }
                    catch (Exception) { }
                }
                throw;
            }
        }

        /// <summary>
        /// POSTs the user and password to the login endpoint. A trailing slash on apiBase is
        /// trimmed, so "base/" and "base" build the same URL. Transport exceptions are not caught.
        /// The result is true only when ok is true and a non-empty token came back; message is
        /// filled either way.
        /// </summary>
        public static bool Login(string apiBase, string user, string pass, out string token, out string message)
        {
            token = ""; message = "";
            Dictionary<string, object> body = new Dictionary<string, object>();
            body["user"] = user; body["pass"] = pass;
            int st;
            // The status code is ignored. Success is judged only from the ok flag and the token in
            // the body.
            string resp = HttpRequest("POST", apiBase.TrimEnd('/') + "/api/login", null, JsonMini.Write(body), out st);
            Dictionary<string, object> d = JsonMini.AsObj(JsonMini.Parse(resp));
            if (d == null) { message = L10n.T("登入回應格式錯誤", "Invalid login response"); return false; }
            bool ok = JsonMini.Bool(d, "ok", false);
            message = JsonMini.Str(d, "message", "");
            token = JsonMini.Str(d, "token", "");
            return ok && token.Length > 0;
        }

        // 解析 token 的剩餘秒數。無法解析時回傳 false。
        public static bool TryGetTokenRemainingSeconds(string token, out long remainingSec)
        {
            // Reads the expiry locally, without a network call. The part before the first dot is
            // decoded from base64url into JSON, and "e" is taken as Unix seconds.
            remainingSec = 0;
            if (string.IsNullOrEmpty(token)) return false;
            int dot = token.IndexOf('.');
            // A token with no dot, or one starting with a dot, has no leading segment to decode.
            if (dot <= 0) return false;
            try
            {
                // Maps the URL-safe alphabet back to standard base64 before decoding.
                string seg = token.Substring(0, dot).Replace('-', '+').Replace('_', '/');
                // Restores the stripped padding. A 10-character segment (remainder 2) gets "==", a
                // remainder of 3 gets "=", and a remainder of 1 can never be valid base64.
                int mod = seg.Length % 4;
                if (mod == 2) seg += "==";
                else if (mod == 3) seg += "=";
                else if (mod == 1) return false;
                string json = Encoding.UTF8.GetString(Convert.FromBase64String(seg));
                Dictionary<string, object> d = JsonMini.AsObj(JsonMini.Parse(json));
                if (d == null || !d.ContainsKey("e")) return false;
                long exp = JsonMini.Int(d, "e", 0);
                // If JsonMini.Int gave nothing positive but the raw value is a double, that number
                // is cast directly instead.
                if (exp <= 0 && d["e"] is double) exp = (long)(double)d["e"];
                if (exp <= 0) return false;
                long nowSec = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                // Can be negative. An expiry 120 seconds away gives 120, and one already passed
                // gives a negative number, yet the method still returns true, so callers must
                // check the sign.
                remainingSec = exp - nowSec;
                return true;
            }
            catch (Exception)
            {
                // Any decoding or parsing failure, such as invalid base64, becomes a plain false.
                return false;
            }
        }

        // 用舊 token 向後端換發新 token；失敗時回傳 false。
        public static bool RefreshToken(string apiBase, string oldToken, out string newToken)
        {
            // The old token is sent as the bearer credential with an empty JSON object as the
            // body. newToken stays empty unless the response has ok true and a non-empty token.
            newToken = "";
            if (string.IsNullOrEmpty(apiBase) || string.IsNullOrEmpty(oldToken)) return false;
            try
            {
                int st;
                string resp = HttpRequest("POST", apiBase.TrimEnd('/') + "/api/token_refresh", oldToken, "{}", out st);
                Dictionary<string, object> d = JsonMini.AsObj(JsonMini.Parse(resp));
                if (d == null || !JsonMini.Bool(d, "ok", false)) return false;
                string t = JsonMini.Str(d, "token", "");
                if (string.IsNullOrEmpty(t)) return false;
                newToken = t;
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// The char_id query is added only for a positive ID, so null or 0 asks for the default
        /// state. Exceptions from HttpRequest propagate to the caller.
        /// </summary>
        public static VipBotStateResponse GetState(string apiBase, string bearerToken, int? charId)
        {
            string url = apiBase.TrimEnd('/') + "/api/vipbot/state";
            if (charId.HasValue && charId.Value > 0)
                url += "?char_id=" + charId.Value.ToString(CultureInfo.InvariantCulture);
            int st;
            string resp = HttpRequest("GET", url, bearerToken, null, out st);
            // HTTP error statuses are not checked. The caller learns of failure through Ok and
            // Message as parsed from the body.
            return ParseStateResponse(resp);
        }

        // 儲存目前角色的 VIP 掛機設定；順便回傳後端寫回的 config/vip_exp_display
        public static VipBotStateResponse SaveConfig(string apiBase, string bearerToken, int charId, VipBotConfigDto cfg,
            out VipBotConfigDto savedCfg, out bool isVip, out string vipExpDisplay)
        {
            // The out values are reset first, so a response missing is_vip or config leaves them
            // false, empty or null.
            savedCfg = null; isVip = false; vipExpDisplay = "";
            int st;
            string body = BuildConfigPayloadJson(charId, cfg);
            string resp = HttpRequest("POST", apiBase.TrimEnd('/') + "/api/vipbot/config", bearerToken, body, out st);
            VipBotStateResponse r = ParseStateResponse(resp);
            // The same body is parsed a second time, because is_vip, vip_exp_display and config
            // sit at the top level of this response, outside what ParseStateResponse collects.
            Dictionary<string, object> d = JsonMini.AsObj(JsonMini.Parse(resp));
            if (d != null)
            {
                isVip = JsonMini.Bool(d, "is_vip", false);
                vipExpDisplay = JsonMini.Str(d, "vip_exp_display", "");
                Dictionary<string, object> cd = JsonMini.AsObj(d.ContainsKey("config") ? d["config"] : null);
                if (cd != null) savedCfg = ParseConfigDict(cd);
            }
            return r;
        }

        // autohunt 開/關：start=true 為「開始掛機」，false 為「停止掛機」。
        // 開始時 origin 送 "here"，停止時送空字串。
        public static string BuildHuntPayloadJson(int charId, bool start)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d["char_id"] = charId;
            d["autohunt"] = start ? 1 : 0;
            d["origin"] = start ? "here" : "";
            return JsonMini.Write(d);
        }

        /// <summary>
        /// Mirrors SaveConfig against the hunt endpoint, sending only char_id, autohunt and origin.
        /// It returns the same parsed state and extracted fields, and savedCfg stays null when no
        /// config object comes back.
        /// </summary>
        public static VipBotStateResponse SaveHunt(string apiBase, string bearerToken, int charId, bool start,
            out VipBotConfigDto savedCfg, out bool isVip, out string vipExpDisplay)
        {
            savedCfg = null; isVip = false; vipExpDisplay = "";
            int st;
            string body = BuildHuntPayloadJson(charId, start);
            string resp = HttpRequest("POST", apiBase.TrimEnd('/') + "/api/vipbot/hunt", bearerToken, body, out st);
            VipBotStateResponse r = ParseStateResponse(resp);
            // As in SaveConfig, a second parse is needed to read the top-level VIP fields and the
            // returned config.
            Dictionary<string, object> d = JsonMini.AsObj(JsonMini.Parse(resp));
            if (d != null)
            {
                isVip = JsonMini.Bool(d, "is_vip", false);
                vipExpDisplay = JsonMini.Str(d, "vip_exp_display", "");
                Dictionary<string, object> cd = JsonMini.AsObj(d.ContainsKey("config") ? d["config"] : null);
                if (cd != null) savedCfg = ParseConfigDict(cd);
            }
            return r;
        }
    }
}
