/*
 * Builds a borderless, always-on-top settings window that attaches to one game window and edits
 * the per-character configuration and auto-hunt switch held by a remote API reached through
 * VipBotClient. The user arranges skill and supply items by dragging icons from a searchable
 * library into slot boxes. OpenForGame picks the account, and AutoLoadBoundAccount then uses a
 * cached token, saved credentials, or an inline password prompt before FetchStateAsync fills the
 * character list. Network calls run on thread-pool threads and come back to the UI thread through
 * BeginInvoke, but only while the form still has a handle. The guard flags vipSyncingUi and
 * vipSyncingCharCombo keep programmatic control updates from re-entering change handlers, and a
 * one-second timer redraws the hunt button and polls the server on every fifth tick.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace IxdeVio
{
    /// <summary>In-game VIP panel: drag-drop icon hotbar + icon library + global UiTheme + shortcut bind.</summary>
    public sealed class InGameVipForm : Form
    {
        /// <summary>
        /// Only ResolveApiBaseUrl is read from this, once per network call, so every request uses
        /// the base URL current at the moment it is queued.
        /// </summary>
        private readonly Cfg cfg;
        private readonly Log log;
        /// <summary>
        /// Read by name with a case-insensitive match when choosing a preferred character, and
        /// written by the quick-bind flow when its save box is ticked; the direct uses here check
        /// it for null.
        /// </summary>
        private readonly AccountStore accountStore;
        /// <summary>
        /// Holds per-user tokens, last chosen character ids and per-window identities; Load is
        /// called at the start of OpenForGame and ManualResyncChars so lookups see the stored state
        /// before identity is resolved.
        /// </summary>
        private readonly VipSessionState session;
        /// <summary>
        /// True when the caller passed the window's account and live character itself. When false,
        /// OpenForGame and ManualResyncChars may resolve the account from the session, and the "not
        /// logged in" message in AutoLoadBoundAccount uses different wording.
        /// </summary>
        private bool openedWithLiveIdentity;

        private Panel headerBar, bodyPanel, pnlQuickBind;
        private Label lblBindPrompt;
        private TextBox txtBindPass;
        private ThemedCheckBox chkBindSave;
        private ThemedButton bQuickBind;

        private Panel pnlSkillsCard, pnlSupplyCard, pnlLootCard, pnlLibraryCard;
        private Panel paletteScrollPanel;
        /// <summary>
        /// Draws the library entries; it sits inside paletteScrollPanel, whose AutoScrollMinSize is
        /// set to the canvas height after each refresh so the panel scrolls vertically.
        /// </summary>
        private IconPaletteCanvas paletteCanvas;

        private Label lblTitle;
        private Label lblOriginHint;
        private Label lblDragTip;
        private ThemedButton bCloseTop;
        private Label vipLblAcc;
        private Label vipLblChar;
        private Label vipBadge;
        private Label vipLblRad;
        private DarkComboBox vipCmbChar;
        private ThemedButton bVipSyncChar;
        /// <summary>
        /// Set while RebuildCharComboItems clears and refills the combo, so the
        /// SelectedIndexChanged handler ignores those programmatic index changes and does not
        /// reselect or reload the character.
        /// </summary>
        private bool vipSyncingCharCombo;
        /// <summary>
        /// The eight ordered skill slots. Array index i equals each box's SlotIndex, which
        /// HandleSlotDrop relies on to swap two slots; an empty slot has ItemId 0.
        /// </summary>
        private readonly HotbarSlotBox[] skillSlots = new HotbarSlotBox[8];

        private Label lblSkillsTitle, lblNormalSlot, lblSkillsSummary, lblSkillBarHint;
        private Label lblSupplyTitle;
        private Label lblHpRow, lblHpLt, lblHpPct, lblHpName;
        private Label lblSpRow, lblSpLt, lblSpPct, lblSpName;
        private Label lblFoodRow, lblFoodLt, lblFoodPct, lblFoodName;
        private Label lblFruitRow, lblFruitName;
        private Label vipStatusLbl;
        private Label lblLibTitle;
        private ThemedButton bRad500, bRad1000, bRad1500, bRad2000, bClearSkills;
        private ThemedButton bVipSave, bVipReset, bVipCloseGame, bLibClear;
        private ThemedButton bTabSkill, bTabNormal, bTabHp, bTabSp, bTabFood, bTabFruit;

        /// <summary>
        /// One tooltip instance shared by every slot, the character combo and the hunt button;
        /// texts are replaced on each refresh rather than added.
        /// </summary>
        private ToolTip slotTip = new ToolTip();
        private NumericUpDown numVipRadius, numVipHp, numVipSp, numFairyFoodPct;
        private GoldSlider sldHp, sldSp, sldFood;
        private TextBox txtLibSearch;
        private ThemedCheckBox chkSkillsAuto, chkSkillsNone, chkFairyFruitAuto, chkLootAll;
        private HotbarSlotBox slotNormal, slotHp, slotSp, slotFairyFood, slotFairyFruit;
        /// <summary>
        /// Which catalog the library shows; SwitchLibraryTab and the test hook set it, and
        /// RefreshLibraryPalette reads it.
        /// </summary>
        private HotbarDragKind activeLibKind = HotbarDragKind.Skill;
        /// <summary>
        /// Re-entrancy guard shared by the skill-mode check boxes, the slider/number pairs and
        /// ApplyConfigToUi. While true, their change handlers return at once, so setting one
        /// control from code does not trigger its partner to write back, which would otherwise loop
        /// or undo the value.
        /// </summary>
        private bool vipSyncingUi;
        /// <summary>
        /// When true, CloseAndReturnToGame closes and disposes the form after hiding it; when false
        /// the form is only hidden and can be shown again by OpenForGame.
        /// </summary>
        public bool ExitOnClose;

        private ThemedButton bVipHunt;
        private Label lblHuntState;
        /// <summary>
        /// Ticks every 1000 ms while the form is visible; OnHuntTimer redraws hunt state each tick
        /// and polls the server every fifth tick.
        /// </summary>
        private System.Windows.Forms.Timer huntUiTimer;
        /// <summary>
        /// Autohunt value last taken from the server or a saved config for the current character;
        /// RefreshHuntUi treats 1 as running.
        /// </summary>
        private int huntServerAutohunt = 0;
        /// <summary>
        /// Once either SetHuntContextForTest or SetFreeTierContextForTest runs, the huntTest fields
        /// replace character data in ResolveHuntContext, ApplyConfigToUi stops overwriting the
        /// server fields, and polling stops. Nothing in this class sets it back to false.
        /// </summary>
        private bool huntTestForce;
        private bool huntTestHasChar;
        private bool huntTestIsVip;
        private bool huntTestFreeEnabled;
        private int huntTestFreeRemainingSec;
        /// <summary>
        /// Counts timer ticks; OnHuntTimer polls when the count is a multiple of 5, so with the
        /// 1000 ms interval the server is asked about every five seconds.
        /// </summary>
        private int huntPollTick;

        /// <summary>
        /// Raised on the UI thread after a quick bind has added or updated the account entry and
        /// saved the store.
        /// </summary>
        public event Action AccountSaved;

        /// <summary>
        /// Game window this panel is attached to: used to place the form, to look up the window's
        /// identity in the session, and to refocus it on close. IntPtr.Zero means none.
        /// </summary>
        private IntPtr boundGameHwnd = IntPtr.Zero;
        /// <summary>
        /// Character logged into the bound window, or empty when unknown or at character select. It
        /// drives PickBoundCharIndex's first choice and is passed to FormatOptionText when combo
        /// items are built.
        /// </summary>
        private string boundLiveCharName = "";

        /// <summary>
        /// The ForTest members below read private controls or drive the same private handlers the
        /// real controls use, without going through mouse or keyboard input.
        /// </summary>
        public HotbarSlotBox[] SkillSlotsForTest { get { return skillSlots; } }
        public HotbarSlotBox NormalSlotForTest { get { return slotNormal; } }
        public HotbarSlotBox HpSlotForTest { get { return slotHp; } }
        public HotbarSlotBox SpSlotForTest { get { return slotSp; } }
        public HotbarSlotBox FairyFoodSlotForTest { get { return slotFairyFood; } }
        public HotbarSlotBox FairyFruitSlotForTest { get { return slotFairyFruit; } }
        public int VisiblePaletteCountForTest { get { return paletteCanvas == null ? 0 : paletteCanvas.EntryCount; } }
        public IntPtr BoundGameHwnd { get { return boundGameHwnd; } }
        public string BoundLiveCharName { get { return boundLiveCharName; } }
        public bool IsQuickBindVisibleForTest { get { return pnlQuickBind != null && pnlQuickBind.Visible; } }
        public string QuickBindButtonTextForTest { get { return bQuickBind == null ? "" : bQuickBind.Text; } }
        public ComboBox CharComboForTest { get { return vipCmbChar; } }
        public VipBotCharInfo CurrentCharForTest { get { return CurrentChar; } }
        public string VipBadgeTextForTest { get { return vipBadge == null ? "" : vipBadge.Text; } }
        public string VipStatusTextForTest { get { return vipStatusLbl == null ? "" : vipStatusLbl.Text; } }
        public string ActiveUserForTest { get { return vipActiveUser; } }
        public string BoundAccountLabelForTest { get { return vipLblAcc == null ? "" : vipLblAcc.Text; } }
        /// <summary>
        /// Mirrors what a user sees in the character row: the label prefix plus the combo's
        /// selected text when one is selected, otherwise the current character formatted the same
        /// way, or a dash when there is no character.
        /// </summary>
        public string BoundCharLabelForTest
        {
            get
            {
                // Falls back to the localized prefix when the label has not been built, so the
                // getter never dereferences a null label.
                string prefix = vipLblChar == null ? L10n.T("角色：", "Char:") : vipLblChar.Text;
                if (vipCmbChar != null && vipCmbChar.SelectedIndex >= 0 && vipCmbChar.SelectedIndex < vipCmbChar.Items.Count)
                    return prefix + " " + vipCmbChar.Items[vipCmbChar.SelectedIndex].ToString();
                VipBotCharInfo ch = CurrentChar;
                return ch != null ? prefix + " " + ch.FormatOptionText(boundLiveCharName) : prefix + " —";
            }
        }

        /// <summary>
        /// Out-of-range indices are ignored; a valid index raises SelectedIndexChanged, which runs
        /// the same character-switch path as a user pick.
        /// </summary>
        public void SelectCharIndexForTest(int idx)
        {
            if (vipCmbChar != null && idx >= 0 && idx < vipCmbChar.Items.Count)
                vipCmbChar.SelectedIndex = idx;
        }

        /// <summary>
        /// Sets the account and live character directly and marks the identity as live, then shows
        /// the password card; no network call is made.
        /// </summary>
        public void ShowQuickBindForTest(string user, string liveCha)
        {
            // Inputs are trimmed and null becomes empty so the prompt text built in
            // UpdateQuickBindPromptText picks the right variant.
            vipActiveUser = (user ?? "").Trim();
            boundLiveCharName = (liveCha ?? "").Trim();
            openedWithLiveIdentity = true;
            if (vipLblAcc != null) vipLblAcc.Text = FormatAccountLabel(vipActiveUser);
            SetQuickBindVisible(true);
            LayoutControls();
        }

        /// <summary>
        /// Replaces the character list with the non-null entries of chars and runs the same
        /// selection path FetchStateAsync uses after a successful load.
        /// </summary>
        public void ApplyCharsForTest(IList<VipBotCharInfo> chars)
        {
            vipChars.Clear();
            if (chars != null)
                foreach (VipBotCharInfo c in chars)
                    if (c != null) vipChars.Add(c);
            if (vipChars.Count > 0)
            {
                // The selected index is chosen by the live-name, online, last-used and
                // preferred-character rules in PickBoundCharIndex, not simply the first entry.
                vipSelectedCharIdx = PickBoundCharIndex(vipActiveUser, vipChars, boundLiveCharName);
                RebuildCharComboItems();
                OnCharSelected();
            }
            else
            {
                vipSelectedCharIdx = -1;
                RebuildCharComboItems();
                // With no characters OnCharSelected would return at once, so the hunt button is
                // refreshed directly to show the no-character state.
                RefreshHuntUi();
            }
            // The first row is relaid because the combo width is measured from the new item texts.
            LayoutRow1();
        }

        public VipBotConfigDto ReadConfigForTest() { return ReadConfigFromUi(); }
        public void ApplyConfigForTest(VipBotConfigDto c) { ApplyConfigToUi(c); }

        /// <summary>
        /// Builds the same payload a drag would carry; sourceSlotIdx of -1 behaves like a drop from
        /// the library, and 0–7 like a drag from that skill slot.
        /// </summary>
        public void SimulateHotbarDropForTest(HotbarDragKind kind, int itemId, int sourceSlotIdx, HotbarSlotBox targetSlot)
        {
            if (targetSlot == null) return;
            var payload = new HotbarDragPayload(kind, itemId, sourceSlotIdx);
            HandleSlotDrop(targetSlot, payload);
        }

        /// <summary>
        /// The slot is emptied before HandleSlotCleared runs, because the handler only refreshes
        /// labels from each slot's current ItemId.
        /// </summary>
        public void SimulateRightClickClearForTest(HotbarSlotBox slot)
        {
            if (slot == null) return;
            slot.ItemId = 0;
            HandleSlotCleared(slot);
        }

        /// <summary>
        /// onlyNormal takes precedence over autoAll; both unchecked means custom order. The guard
        /// keeps the check-box handlers from also running, so RefreshSkillsUiState is called once
        /// afterwards.
        /// </summary>
        public void SetAutoSkillsForTest(bool autoAll, bool onlyNormal)
        {
            vipSyncingUi = true;
            try
            {
                if (onlyNormal) { chkSkillsNone.Checked = true; chkSkillsAuto.Checked = false; }
                else if (autoAll) { chkSkillsAuto.Checked = true; chkSkillsNone.Checked = false; }
                else { chkSkillsAuto.Checked = false; chkSkillsNone.Checked = false; }
            }
            finally { vipSyncingUi = false; }
            // Called outside the guard so dimming and the hint text match the new mode.
            RefreshSkillsUiState();
        }

        public void SelectLibraryTabForTest(HotbarDragKind kind, string search)
        {
            activeLibKind = kind;
            if (txtLibSearch != null) txtLibSearch.Text = search ?? "";
            RefreshLibraryPalette();
        }

        /// <summary>
        /// These hunt-button hooks assume BuildUi has run, since they dereference bVipHunt and
        /// lblHuntState without a null check.
        /// </summary>
        public string HuntButtonTextForTest { get { return bVipHunt.Text; } }
        public Size HuntButtonSizeForTest { get { return bVipHunt.Size; } }
        public void DrawHuntButtonForTest(Bitmap bmp) { bVipHunt.DrawToBitmap(bmp, new Rectangle(0, 0, bVipHunt.Width, bVipHunt.Height)); }
        /// <summary>
        /// Maps the button state to a colour name: disabled or missing gives grey, enabled without
        /// Danger gives gold, and enabled with Danger (set when VipHuntCfg.ButtonTone returns red)
        /// gives red.
        /// </summary>
        public string HuntButtonToneForTest
        {
            get
            {
                if (bVipHunt == null || !bVipHunt.Enabled) return "grey";
                if (!bVipHunt.Danger) return "gold";
                return "red";
            }
        }

        public bool LootAllCheckedForTest { get { return chkLootAll != null && chkLootAll.Checked; } }
        public string LootAllTextForTest { get { return chkLootAll == null ? "" : chkLootAll.Text; } }
        public void SetLootAllForTest(bool on) { if (chkLootAll != null) chkLootAll.Checked = on; }
        public bool HuntButtonEnabledForTest { get { return bVipHunt.Enabled; } }
        public string HuntStatusTextForTest { get { return lblHuntState.Text; } }
        public Rectangle HuntButtonBoundsForTest { get { return bVipHunt.Bounds; } }
        public Rectangle HuntStatusBoundsForTest { get { return lblHuntState.Bounds; } }
        public Rectangle OriginHintBoundsForTest { get { return lblOriginHint.Bounds; } }
        public string OriginHintTextForTest { get { return lblOriginHint == null ? "" : lblOriginHint.Text; } }
        public Rectangle RadiusLabelBoundsForTest { get { return vipLblRad.Bounds; } }

        /// <summary>
        /// Pins the hunt context to fixed values, clears any pending start/stop window and redraws;
        /// free tier is set to disabled with no time left.
        /// </summary>
        public void SetHuntContextForTest(bool hasChar, bool isVip, int serverAutohunt, string origin)
        {
            huntTestForce = true;
            huntTestHasChar = hasChar;
            huntTestIsVip = isVip;
            huntTestFreeEnabled = false;
            huntTestFreeRemainingSec = 0;
            huntServerAutohunt = serverAutohunt;
            huntServerOrigin = origin ?? "";
            huntPendingWant = -1;
            huntPendingUntilUtc = DateTime.MinValue;
            RefreshHuntUi();
        }

        /// <summary>
        /// Same as SetHuntContextForTest but also pins the free-tier flag and remaining seconds, so
        /// every branch of ApplyTierLockUi can be reached.
        /// </summary>
        public void SetFreeTierContextForTest(bool hasChar, bool isVip, bool freeEnabled, int freeRemainingSec, int serverAutohunt, string origin)
        {
            huntTestForce = true;
            huntTestHasChar = hasChar;
            huntTestIsVip = isVip;
            huntTestFreeEnabled = freeEnabled;
            huntTestFreeRemainingSec = freeRemainingSec;
            huntServerAutohunt = serverAutohunt;
            huntServerOrigin = origin ?? "";
            huntPendingWant = -1;
            huntPendingUntilUtc = DateTime.MinValue;
            RefreshHuntUi();
        }

        /// <summary>
        /// Opens a pending window that ends secondsLeft from now; negatives are treated as zero,
        /// which HuntSecondsLeft then clears on its next call.
        /// </summary>
        public void SetHuntPendingForTest(int pendingWant, int secondsLeft)
        {
            huntPendingWant = pendingWant;
            huntPendingUntilUtc = DateTime.UtcNow.AddSeconds(Math.Max(0, secondsLeft));
            RefreshHuntUi();
        }

        /// <summary>
        /// Exercises the toggle through VipHuntCfg's file-based read and write at cfgPath instead
        /// of the API; it does nothing when the button is disabled, matching a real click.
        /// </summary>
        public void ClickHuntForTest(string cfgPath, string charName)
        {
            if (bVipHunt == null || !bVipHunt.Enabled) return;
            // Whether the click means start or stop is taken from the button caption, so the
            // caption must be refreshed before this runs.
            bool start = VipHuntCfg.IsStartAction(bVipHunt.Text);
            VipHuntCfg.WriteToggle(cfgPath, charName, start);
            string origin;
            huntServerAutohunt = VipHuntCfg.ReadAutohunt(cfgPath, charName, out origin);
            huntServerOrigin = origin;
            huntPendingWant = start ? 1 : 0;
            // For the next two seconds RefreshHuntUi shows the requested state with a countdown
            // instead of only the server value.
            huntPendingUntilUtc = DateTime.UtcNow.AddSeconds(2.0);
            RefreshHuntUi();
        }

        /// <summary>
        /// Account the panel currently acts for; empty means none. It selects tokens in the session
        /// and appears in the title and account label.
        /// </summary>
        private string vipActiveUser = "";
        /// <summary>
        /// Characters returned for vipActiveUser, in server order; combo item i always corresponds
        /// to vipChars[i].
        /// </summary>
        private readonly List<VipBotCharInfo> vipChars = new List<VipBotCharInfo>();
        /// <summary>
        /// Index into vipChars, or -1 for none; CurrentChar returns null for any out-of-range
        /// value.
        /// </summary>
        private int vipSelectedCharIdx = -1;
        /// <summary>
        /// End of the pending window opened after a start/stop request; only read while
        /// huntPendingWant is not -1.
        /// </summary>
        private DateTime huntPendingUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Pending request: 1 for start, 0 for stop, -1 for none. HuntSecondsLeft resets it to -1
        /// when the window has passed.
        /// </summary>
        private int huntPendingWant = -1;
        private string huntServerOrigin = "";
        /// <summary>
        /// Account-level free-tier values used when the current character carries no FreeTier data;
        /// they default to enabled with 3600 seconds until the server reports otherwise.
        /// </summary>
        private bool vipFreeEnabled = true;
        private int vipFreeRemainingSec = 3600;

        /// <summary>
        /// Stores the dependencies and builds every control; the form is not shown and no network
        /// call starts until OpenForGame or ManualResyncChars.
        /// </summary>
        public InGameVipForm(Cfg cfg, Log log, AccountStore accountStore, VipSessionState session)
        {
            this.cfg = cfg; this.log = log; this.accountStore = accountStore; this.session = session;
            BuildUi();
        }

        /// <summary>
        /// Walks a fixed preference list in order and, for each name, scans installed families, so
        /// the earliest listed installed font wins regardless of enumeration order; if none is
        /// installed it uses the system default font's family.
        /// </summary>
        private static Font PickFontSafe(float size, FontStyle style)
        {
            string[] prefer = new string[] { "Microsoft JhengHei", "PMingLiU", "SimSun", "Segoe UI" };
            // InstalledFontCollection is disposable, so the enumeration is wrapped in using and
            // released on every return path.
            using (System.Drawing.Text.InstalledFontCollection ifc = new System.Drawing.Text.InstalledFontCollection())
            {
                foreach (string pref in prefer)
                    foreach (var fam in ifc.Families)
                        if (fam.Name == pref) return new Font(fam.Name, size, style);
            }
            return new Font(SystemFonts.DefaultFont.Name, size, style);
        }

        /// <summary>
        /// Every font in the panel goes through here so text size follows UiScale.FontMul; for
        /// example, 9.0 with a multiplier of 1.25 becomes 11.25 points.
        /// </summary>
        private static Font ScaledFont(float size, FontStyle style) { return PickFontSafe(size * UiScale.FontMul, style); }

        /// <summary>
        /// Labels are transparent and vertically centred so they blend with card backgrounds and
        /// line up with slot boxes of the same row.
        /// </summary>
        private Label AddLbl(Control p, string txt)
        { var c = new Label { Text = txt, Font = ScaledFont(8.8f, FontStyle.Regular), ForeColor = UiTheme.Current.Text, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft }; p.Controls.Add(c); return c; }

        private ThemedButton AddBtn(Control p, string txt, EventHandler onClick)
        { var b = new ThemedButton { Text = txt, Font = ScaledFont(8.6f, FontStyle.Regular) }; b.Click += onClick; p.Controls.Add(b); return b; }

        /// <summary>
        /// Minimum and Maximum are assigned before Value in the initializer, which matters because
        /// NumericUpDown throws ArgumentOutOfRangeException for a value outside its current range.
        /// </summary>
        private NumericUpDown AddNum(Control p, int min, int max, int val, int inc)
        {
            var t = UiTheme.Current;
            var n = new NumericUpDown { Minimum = min, Maximum = max, Increment = inc, Value = val, Font = ScaledFont(8.8f, FontStyle.Regular), BackColor = UiPaint.Mix(t.Card, t.BgDeep, 0.25), ForeColor = t.Text, BorderStyle = BorderStyle.FixedSingle, TextAlign = HorizontalAlignment.Center };
            p.Controls.Add(n); return n;
        }

        /// <summary>
        /// New check boxes start checked; callers that need unchecked set Checked afterwards.
        /// </summary>
        private ThemedCheckBox AddChk(Control p, string txt)
        { var c = new ThemedCheckBox { Text = txt, Font = ScaledFont(8.6f, FontStyle.Regular), Checked = true }; p.Controls.Add(c); return c; }

        /// <summary>
        /// Cards are plain panels with a one-pixel border drawn in the current theme's edge colour
        /// on every paint, so a theme change shows up on the next repaint.
        /// </summary>
        private Panel AddCard(Control p, string name)
        {
            var card = new Panel { Name = name, BackColor = UiPaint.Mix(UiTheme.Current.Panel, UiTheme.Current.Card, 0.45) };
            // DoubleBuffered is protected on Control, so it is switched on through reflection to
            // reduce flicker from the custom border painting.
            typeof(Panel).GetProperty("DoubleBuffered", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(card, true, null);
            card.Paint += (s, ea) => {
                var t = UiTheme.Current; var r = new Rectangle(0, 0, card.Width - 1, card.Height - 1);
                using (Pen pen = new Pen(t.CardEdge, 1.0f)) ea.Graphics.DrawRectangle(pen, r);
            };
            p.Controls.Add(card); return card;
        }

        /// <summary>
        /// Creates every control in a fixed order and then lays them out once. Event wiring that
        /// calls refresh methods is attached before the initial refreshes at the end, so those
        /// refreshes see fully built controls.
        /// </summary>
        private void BuildUi()
        {
            var t = UiTheme.Current;
            // Automatic scaling is off because all sizes already pass through UiScale; letting
            // WinForms scale too would apply the factor twice.
            AutoScaleMode = AutoScaleMode.None;
            this.Text = L10n.T("VIP 內掛設定面板", "VIP Auto-Hunt Settings");
            FormBorderStyle = FormBorderStyle.None;
            TopMost = true;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            KeyPreview = true;
            BackColor = t.BgDeep;
            Font = ScaledFont(9.0f, FontStyle.Regular);
            // Base size 920 by 624 scaled; SetQuickBindVisible changes only the height, switching
            // between 624 and 660.
            ClientSize = new Size(UiScale.S(920), UiScale.S(624));
            // Layout runs only after both main panels exist and the client area exceeds 100 pixels
            // each way, which skips resizes during construction and when minimised.
            Resize += (sender, ea) => { if (headerBar != null && bodyPanel != null && ClientSize.Width > 100 && ClientSize.Height > 100) LayoutControls(); };

            slotTip.AutoPopDelay = 8000;
            slotTip.InitialDelay = 200;
            slotTip.ReshowDelay = 100;

            // Draws an accent outer border at least 1.5 pixels wide and a one-pixel inner edge
            // inset by two pixels, so the borderless form still has a visible frame.
            Paint += (s, ea) => {
                var th = UiTheme.Current;
                var r = new Rectangle(0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
                using (Pen p = new Pen(th.Accent, Math.Max(1.5f, UiScale.Sf(2.0f)))) ea.Graphics.DrawRectangle(p, r);
                using (Pen p2 = new Pen(th.CardEdge, 1.0f)) ea.Graphics.DrawRectangle(p2, new Rectangle(2, 2, ClientSize.Width - 5, ClientSize.Height - 5));
            };
            // KeyPreview lets Escape reach the form even when a child control has focus.
            KeyDown += (s, e) => { if (e.KeyCode == Keys.Escape) { e.Handled = true; CloseAndReturnToGame(); } };

            headerBar = new Panel { Name = "headerBar", BackColor = t.BgDeep, Bounds = new Rectangle(3, 3, ClientSize.Width - 6, UiScale.S(36)) };
            headerBar.Paint += (s, ea) => {
                var th = UiTheme.Current;
                var r = headerBar.ClientRectangle;
                using (LinearGradientBrush b = new LinearGradientBrush(r, th.BgDeep, UiPaint.Mix(th.Panel, th.Accent, 0.14), LinearGradientMode.Horizontal)) ea.Graphics.FillRectangle(b, r);
                using (Pen p = new Pen(th.Accent, 1.0f)) ea.Graphics.DrawLine(p, 0, r.Height - 1, r.Width, r.Height - 1);
            };
            Controls.Add(headerBar);

            lblTitle = new Label { Text = L10n.T("⚔ VIP 內掛設定面板（快捷鍵拖曳版）", "⚔ VIP Auto-Hunt Panel (Drag & Drop)"), Font = ScaledFont(10.2f, FontStyle.Bold), ForeColor = t.AccentGlow, BackColor = Color.Transparent, TextAlign = ContentAlignment.MiddleLeft };
            headerBar.Controls.Add(lblTitle);
            bCloseTop = new ThemedButton { Text = "✕", Font = ScaledFont(9.0f, FontStyle.Bold) };
            bCloseTop.Click += (s, e) => CloseAndReturnToGame();
            headerBar.Controls.Add(bCloseTop);
            // The header and title are both attached because the title label covers most of the
            // header and would otherwise swallow the mouse events used for dragging.
            WinDrag.Attach(headerBar); WinDrag.Attach(lblTitle);

            bodyPanel = new Panel { Name = "bodyPanel", BackColor = t.Bg, Bounds = new Rectangle(3, 3 + headerBar.Height, ClientSize.Width - 6, ClientSize.Height - 6 - headerBar.Height) };
            Controls.Add(bodyPanel);

            vipLblAcc = AddLbl(bodyPanel, FormatAccountLabel(""));
            vipLblAcc.ForeColor = t.AccentGlow; vipLblAcc.Font = ScaledFont(9.0f, FontStyle.Bold); vipLblAcc.AutoEllipsis = true;
            vipLblChar = AddLbl(bodyPanel, L10n.T("角色：", "Char:"));
            vipLblChar.ForeColor = t.TextDim; vipLblChar.Font = ScaledFont(8.8f, FontStyle.Bold);

            vipCmbChar = new DarkComboBox();
            vipCmbChar.Name = "vipCmbChar"; vipCmbChar.Font = ScaledFont(8.8f, FontStyle.Regular);
            vipCmbChar.PlaceholderText = "—"; vipCmbChar.Enabled = false;
            // Ignores programmatic changes during combo rebuilds and reselections of the current
            // index, so only a real pick reloads the character's config and badge.
            vipCmbChar.SelectedIndexChanged += (s, e) => {
                if (vipSyncingCharCombo) return;
                int idx = vipCmbChar.SelectedIndex;
                if (idx >= 0 && idx < vipChars.Count && idx != vipSelectedCharIdx)
                {
                    vipSelectedCharIdx = idx;
                    // A pending start/stop belongs to the previous character, so it is cleared
                    // before the new one is shown.
                    huntPendingWant = -1;
                    OnCharSelected();
                    var ch = CurrentChar;
                    if (ch != null && vipStatusLbl != null)
                    {
                        vipStatusLbl.Text = L10n.T("已切換角色：" + ch.Name, "Switched character: " + ch.Name);
                        vipStatusLbl.ForeColor = UiTheme.Current.AccentGlow;
                    }
                }
            };
            bodyPanel.Controls.Add(vipCmbChar);
            slotTip.SetToolTip(vipCmbChar, L10n.T("選擇要套用內掛的同帳號角色（登入中角色會自動優先綁定並標示 [在線]）", "Select character on this account (currently logged-in character is auto-bound and marked [Online])"));

            bVipSyncChar = AddBtn(bodyPanel, L10n.T("↻ 重新同步", "↻ Resync"), (s, e) => ManualResyncChars());
            bVipSyncChar.Font = ScaledFont(8.2f, FontStyle.Regular);
            slotTip.SetToolTip(bVipSyncChar, L10n.T("登入或切換遊戲角色後，點擊重新抓取目前在線角色與設定", "Click after logging in or switching character in-game to resync online character"));
            vipBadge = AddLbl(bodyPanel, L10n.T("狀態：等待同步", "Status: Waiting to Sync")); vipBadge.ForeColor = t.TextDim; vipBadge.AutoEllipsis = true;

            // Quick Bind Card
            pnlQuickBind = AddCard(bodyPanel, "pnlQuickBind");
            // Hidden until AutoLoadBoundAccount, FetchStateAsync or SilentAuthAndFetchAsync finds
            // no usable token or credentials.
            pnlQuickBind.Visible = false;
            lblBindPrompt = AddLbl(pnlQuickBind, L10n.T("🔒 輸入密碼一次綁定此視窗：", "🔒 Password to bind window:"));
            lblBindPrompt.Font = ScaledFont(8.4f, FontStyle.Bold);
            lblBindPrompt.ForeColor = t.AccentGlow;
            lblBindPrompt.AutoEllipsis = true;
            txtBindPass = new TextBox();
            txtBindPass.Font = ScaledFont(8.8f, FontStyle.Regular);
            // Masks the password as typed; the text is cleared when the card hides and after a
            // successful bind.
            txtBindPass.UseSystemPasswordChar = true;
            UiStyle.DarkText(txtBindPass);
            // SuppressKeyPress keeps the Enter key from reaching the text box after submission.
            txtBindPass.KeyDown += (s, ke) => {
                if (ke.KeyCode == Keys.Return) { ke.Handled = true; ke.SuppressKeyPress = true; SubmitQuickBind(); }
            };
            pnlQuickBind.Controls.Add(txtBindPass);
            chkBindSave = AddChk(pnlQuickBind, L10n.T("存入帳號管家", "Save to Accounts"));
            chkBindSave.Checked = true;
            bQuickBind = AddBtn(pnlQuickBind, L10n.T("綁定此視窗", "Bind Window"), (s, e) => SubmitQuickBind());
            bQuickBind.Primary = true;

            // Origin Hint
            lblOriginHint = AddLbl(bodyPanel, VipHuntCfg.EffectHint);
            lblOriginHint.ForeColor = t.AccentGlow;
            lblOriginHint.Font = ScaledFont(8.4f, FontStyle.Regular);
            lblOriginHint.AutoEllipsis = true;

            // The initial caption is the start text; RefreshHuntUi replaces it as soon as the hunt
            // context is known.
            bVipHunt = AddBtn(bodyPanel, VipHuntCfg.StartText, (s, e) => ToggleHunt());
            lblHuntState = AddLbl(bodyPanel, L10n.T("等待同步角色…", "Syncing character..."));
            lblHuntState.ForeColor = t.TextDim; lblHuntState.AutoEllipsis = true;
            slotTip.SetToolTip(bVipHunt, VipHuntCfg.NonVipHint + "。" + VipHuntCfg.EffectTip);

            vipLblRad = AddLbl(bodyPanel, L10n.T("打怪半徑", "Radius"));
            // Radius range 200 to 5000 in steps of 50, default 1000; ApplyConfigToUi clamps server
            // values into the same range.
            numVipRadius = AddNum(bodyPanel, 200, 5000, 1000, 50);
            bRad500 = AddBtn(bodyPanel, "500", (s, e) => numVipRadius.Value = 500);
            bRad1000 = AddBtn(bodyPanel, "1000", (s, e) => numVipRadius.Value = 1000);
            bRad1500 = AddBtn(bodyPanel, "1500", (s, e) => numVipRadius.Value = 1500);
            bRad2000 = AddBtn(bodyPanel, "2000", (s, e) => numVipRadius.Value = 2000);

            lblDragTip = AddLbl(bodyPanel, L10n.T("從右方拖曳圖標入格仔 · 右鍵／拖出清空", "Drag icon from right · Right-click/drag out to clear"));
            lblDragTip.ForeColor = t.TextDim; lblDragTip.Font = ScaledFont(8.4f, FontStyle.Regular);

            // Cards
            pnlSkillsCard = AddCard(bodyPanel, "pnlSkillsCard");
            pnlSupplyCard = AddCard(bodyPanel, "pnlSupplyCard");
            pnlLootCard = AddCard(bodyPanel, "pnlLootCard");
            pnlLibraryCard = AddCard(bodyPanel, "pnlLibraryCard");

            // Skills Contents
            var smallFont = ScaledFont(7.2f, FontStyle.Bold);
            var mono = ScaledFont(7.4f, FontStyle.Regular);
            lblSkillsTitle = AddLbl(pnlSkillsCard, L10n.T("⚔ 技能欄", "⚔ Skills"));
            lblSkillsTitle.Font = ScaledFont(9.0f, FontStyle.Bold);
            lblSkillsTitle.ForeColor = t.AccentGlow;
            // Auto mode is on by default, so an empty skill bar means all skills until the user
            // drops skills in.
            chkSkillsAuto = AddChk(pnlSkillsCard, L10n.T("自動(全部)", "Auto (All)")); chkSkillsAuto.Checked = true;
            // The two mode boxes are mutually exclusive but both may be off: checking one unchecks
            // the other under the guard, and unchecking leaves custom order.
            chkSkillsAuto.CheckedChanged += (s, e) => {
                if (vipSyncingUi) return;
                vipSyncingUi = true;
                try { if (chkSkillsAuto.Checked) chkSkillsNone.Checked = false; }
                finally { vipSyncingUi = false; }
                RefreshSkillsUiState();
            };
            chkSkillsNone = AddChk(pnlSkillsCard, L10n.T("僅普攻", "Basic Only")); chkSkillsNone.Checked = false;
            chkSkillsNone.CheckedChanged += (s, e) => {
                if (vipSyncingUi) return;
                vipSyncingUi = true;
                try { if (chkSkillsNone.Checked) chkSkillsAuto.Checked = false; }
                finally { vipSyncingUi = false; }
                RefreshSkillsUiState();
            };

            lblNormalSlot = AddLbl(pnlSkillsCard, L10n.T("普攻", "Basic"));
            // Single-slot boxes use slot index -1, which HandleSlotDrop never treats as a
            // skill-bar position.
            slotNormal = new HotbarSlotBox(HotbarDragKind.NormalAttack, -1, L10n.T("普", "N"), L10n.T("自動", "Auto"));
            slotNormal.SetFonts(smallFont, mono);
            slotNormal.PayloadDropped += HandleSlotDrop;
            slotNormal.SlotCleared += HandleSlotCleared;
            slotNormal.SlotClicked += s => SwitchLibraryTab(HotbarDragKind.NormalAttack);
            pnlSkillsCard.Controls.Add(slotNormal);

            // Key badges show 1 to 8 while indices stay 0 to 7; each box reports drops and clears
            // to the same shared handlers.
            for (int i = 0; i < 8; i++)
            {
                var box = new HotbarSlotBox(HotbarDragKind.Skill, i, (i + 1).ToString(CultureInfo.InvariantCulture), "");
                box.SetFonts(smallFont, mono);
                box.PayloadDropped += HandleSlotDrop;
                box.SlotCleared += HandleSlotCleared;
                box.SlotClicked += s => SwitchLibraryTab(HotbarDragKind.Skill);
                skillSlots[i] = box;
                pnlSkillsCard.Controls.Add(box);
            }
            // Clears ItemIds directly, which does not go through HandleSlotCleared, so the summary
            // is refreshed here explicitly.
            bClearSkills = AddBtn(pnlSkillsCard, L10n.T("清空欄", "Clear"), (s, e) => { for (int i = 0; i < 8; i++) skillSlots[i].ItemId = 0; RefreshSkillsUiState(); });
            lblSkillsSummary = AddLbl(pnlSkillsCard, L10n.T("目前：自動全技能", "Current: Auto All Skills"));
            lblSkillsSummary.ForeColor = t.AccentGlow; lblSkillsSummary.Font = ScaledFont(8.2f, FontStyle.Regular);
            lblSkillBarHint = AddLbl(pnlSkillsCard, L10n.T("拖入技能至 1–8 格按順序施放；拖曳格仔調序", "Drag skills to slots 1-8 for rotation; drag to reorder"));
            lblSkillBarHint.ForeColor = t.TextDim; lblSkillBarHint.Font = ScaledFont(8.1f, FontStyle.Regular); lblSkillBarHint.AutoEllipsis = true;

            // Supply Contents
            lblSupplyTitle = AddLbl(pnlSupplyCard, L10n.T("◆ 自動藥水 & 精靈照護（拖入道具，留空＝自動／停用）", "◆ Auto-Potions & Fairy Care (drag item; empty = auto/off)"));
            lblSupplyTitle.UseMnemonic = false; lblSupplyTitle.Font = ScaledFont(8.6f, FontStyle.Bold); lblSupplyTitle.ForeColor = t.AccentGlow;

            lblHpRow = AddLbl(pnlSupplyCard, L10n.T("HP 藥水", "HP Pot"));
            slotHp = new HotbarSlotBox(HotbarDragKind.HpPotion, -1, "HP", L10n.T("自動", "Auto")); slotHp.SetFonts(smallFont, mono);
            slotHp.PayloadDropped += HandleSlotDrop; slotHp.SlotCleared += HandleSlotCleared;
            slotHp.SlotClicked += s => SwitchLibraryTab(HotbarDragKind.HpPotion);
            pnlSupplyCard.Controls.Add(slotHp);
            lblHpLt = AddLbl(pnlSupplyCard, L10n.T("低於", "<"));
            // Sliders and number boxes share the range 0 to 95 percent; defaults are HP 60, SP 20
            // and fairy food 50, matching the paired number boxes.
            sldHp = new GoldSlider { Minimum = 0, Maximum = 95, Value = 60, BackColor = pnlSupplyCard.BackColor };
            pnlSupplyCard.Controls.Add(sldHp);
            numVipHp = AddNum(pnlSupplyCard, 0, 95, 60, 5); lblHpPct = AddLbl(pnlSupplyCard, "%");
            lblHpName = AddLbl(pnlSupplyCard, L10n.T("自動(最省)", "Auto (Eco)")); lblHpName.AutoEllipsis = true;
            // Links the pair so moving either one updates the other without a feedback loop.
            BindSliderNum(sldHp, numVipHp);

            lblSpRow = AddLbl(pnlSupplyCard, L10n.T("SP 藥水", "SP Pot"));
            slotSp = new HotbarSlotBox(HotbarDragKind.SpPotion, -1, "SP", L10n.T("自動", "Auto")); slotSp.SetFonts(smallFont, mono);
            slotSp.PayloadDropped += HandleSlotDrop; slotSp.SlotCleared += HandleSlotCleared;
            slotSp.SlotClicked += s => SwitchLibraryTab(HotbarDragKind.SpPotion);
            pnlSupplyCard.Controls.Add(slotSp);
            lblSpLt = AddLbl(pnlSupplyCard, L10n.T("低於", "<"));
            sldSp = new GoldSlider { Minimum = 0, Maximum = 95, Value = 20, BackColor = pnlSupplyCard.BackColor };
            pnlSupplyCard.Controls.Add(sldSp);
            numVipSp = AddNum(pnlSupplyCard, 0, 95, 20, 5); lblSpPct = AddLbl(pnlSupplyCard, "%");
            lblSpName = AddLbl(pnlSupplyCard, L10n.T("自動(最省)", "Auto (Eco)")); lblSpName.AutoEllipsis = true;
            BindSliderNum(sldSp, numVipSp);

            lblFoodRow = AddLbl(pnlSupplyCard, L10n.T("精靈糧食", "Fairy Food"));
            slotFairyFood = new HotbarSlotBox(HotbarDragKind.FairyFood, -1, L10n.T("糧", "F"), L10n.T("無", "Off")); slotFairyFood.SetFonts(smallFont, mono);
            slotFairyFood.PayloadDropped += HandleSlotDrop; slotFairyFood.SlotCleared += HandleSlotCleared;
            slotFairyFood.SlotClicked += s => SwitchLibraryTab(HotbarDragKind.FairyFood);
            pnlSupplyCard.Controls.Add(slotFairyFood);
            lblFoodLt = AddLbl(pnlSupplyCard, L10n.T("體力<", "Stam<"));
            sldFood = new GoldSlider { Minimum = 0, Maximum = 95, Value = 50, BackColor = pnlSupplyCard.BackColor };
            pnlSupplyCard.Controls.Add(sldFood);
            numFairyFoodPct = AddNum(pnlSupplyCard, 0, 95, 50, 5); lblFoodPct = AddLbl(pnlSupplyCard, "%");
            lblFoodName = AddLbl(pnlSupplyCard, L10n.T("不自動餵", "Disabled")); lblFoodName.AutoEllipsis = true;
            BindSliderNum(sldFood, numFairyFoodPct);

            lblFruitRow = AddLbl(pnlSupplyCard, L10n.T("升級果實", "Fairy Fruit"));
            slotFairyFruit = new HotbarSlotBox(HotbarDragKind.FairyFruit, -1, L10n.T("果", "Fr"), L10n.T("無", "Off")); slotFairyFruit.SetFonts(smallFont, mono);
            slotFairyFruit.PayloadDropped += HandleSlotDrop; slotFairyFruit.SlotCleared += HandleSlotCleared;
            slotFairyFruit.SlotClicked += s => SwitchLibraryTab(HotbarDragKind.FairyFruit);
            pnlSupplyCard.Controls.Add(slotFairyFruit);
            // Fruit auto-feed starts off; dropping a fruit into its slot turns it on in
            // HandleSlotDrop.
            chkFairyFruitAuto = AddChk(pnlSupplyCard, L10n.T("成長滿自動餵食升級果", "Auto-feed fruit when growth full")); chkFairyFruitAuto.Checked = false;
            lblFruitName = AddLbl(pnlSupplyCard, L10n.T("未指定果實", "None")); lblFruitName.AutoEllipsis = true;

            chkLootAll = AddChk(pnlLootCard, VipLootUi.AllText); chkLootAll.Checked = true;

            // Library
            lblLibTitle = AddLbl(pnlLibraryCard, L10n.T("📦 圖標庫（拖入左方格仔／雙擊快填）", "📦 Icon Library (drag or double-click)"));
            lblLibTitle.Font = ScaledFont(8.8f, FontStyle.Bold); lblLibTitle.ForeColor = t.AccentGlow;
            bTabSkill = AddBtn(pnlLibraryCard, L10n.T("技能", "Skills"), (s, e) => SwitchLibraryTab(HotbarDragKind.Skill));
            bTabNormal = AddBtn(pnlLibraryCard, L10n.T("普攻", "Basic"), (s, e) => SwitchLibraryTab(HotbarDragKind.NormalAttack));
            bTabHp = AddBtn(pnlLibraryCard, L10n.T("HP水", "HP Pot"), (s, e) => SwitchLibraryTab(HotbarDragKind.HpPotion));
            bTabSp = AddBtn(pnlLibraryCard, L10n.T("SP水", "SP Pot"), (s, e) => SwitchLibraryTab(HotbarDragKind.SpPotion));
            bTabFood = AddBtn(pnlLibraryCard, L10n.T("糧食", "Food"), (s, e) => SwitchLibraryTab(HotbarDragKind.FairyFood));
            bTabFruit = AddBtn(pnlLibraryCard, L10n.T("果實", "Fruit"), (s, e) => SwitchLibraryTab(HotbarDragKind.FairyFruit));
            txtLibSearch = new TextBox { Font = ScaledFont(8.6f, FontStyle.Regular) }; UiStyle.DarkText(txtLibSearch);
            // Every keystroke refilters the current catalog.
            txtLibSearch.TextChanged += (s, e) => RefreshLibraryPalette();
            pnlLibraryCard.Controls.Add(txtLibSearch);
            // Emptying the search box raises TextChanged, which in turn refreshes the palette.
            bLibClear = AddBtn(pnlLibraryCard, L10n.T("清除", "Clear"), (s, e) => txtLibSearch.Text = "");

            // AutoScroll is on because the canvas may be taller than the panel; its minimum scroll
            // size is set from the canvas height after each layout.
            paletteScrollPanel = new Panel { Name = "paletteScrollPanel", AutoScroll = true, BackColor = UiPaint.Mix(t.BgDeep, Color.Black, 0.25), BorderStyle = BorderStyle.FixedSingle };
            pnlLibraryCard.Controls.Add(paletteScrollPanel);
            paletteCanvas = new IconPaletteCanvas { BackColor = paletteScrollPanel.BackColor };
            paletteCanvas.SetFont(ScaledFont(7.6f, FontStyle.Regular));
            paletteCanvas.EntryDoubleClicked += HandleLibraryDoubleClick;
            paletteScrollPanel.Controls.Add(paletteCanvas);

            bVipSave = AddBtn(bodyPanel, L10n.T("套用設定", "Apply Settings"), (s, e) => SaveCurrent()); bVipSave.Primary = true;
            bVipReset = AddBtn(bodyPanel, L10n.T("重設預設", "Reset"), (s, e) => ResetDefaults());
            bVipCloseGame = AddBtn(bodyPanel, L10n.T("關閉回遊戲", "Back to Game"), (s, e) => CloseAndReturnToGame());
            vipStatusLbl = AddLbl(bodyPanel, L10n.T("就緒（與伺服器同步）", "Ready (Synced with server)"));
            vipStatusLbl.ForeColor = t.TextDim; vipStatusLbl.AutoEllipsis = true;

            // Layout comes first so the palette panel has a real width when SwitchLibraryTab
            // measures the canvas.
            LayoutControls();
            SwitchLibraryTab(HotbarDragKind.Skill);
            RefreshSkillsUiState();
            RefreshSupplyLabels();
            RefreshHuntUi();

            // The handler tests for a null timer because it is attached before the timer is
            // created; the timer starts only when the form becomes visible and stops when it
            // hides.
            VisibleChanged += (s, e) => { if (huntUiTimer == null) return; if (Visible) huntUiTimer.Start(); else huntUiTimer.Stop(); };
            huntUiTimer = new System.Windows.Forms.Timer { Interval = 1000 };
            huntUiTimer.Tick += (s, e) => OnHuntTimer();
        }

        /// <summary>
        /// Binds a slider to a number box in both directions through the shared vipSyncingUi guard,
        /// so each programmatic write is not echoed back.
        /// </summary>
        private void BindSliderNum(GoldSlider sld, NumericUpDown num)
        {
            // The slider value is clamped into the number box's range before assignment, since
            // NumericUpDown throws for out-of-range values.
            sld.ValueChanged += (s, e) => { if (vipSyncingUi) return; vipSyncingUi = true; try { num.Value = Math.Max(num.Minimum, Math.Min(num.Maximum, (decimal)sld.Value)); } finally { vipSyncingUi = false; } };
            num.ValueChanged += (s, e) => { if (vipSyncingUi) return; vipSyncingUi = true; try { sld.Value = (int)num.Value; } finally { vipSyncingUi = false; } };
        }

        /// <summary>
        /// Marks only the matching tab button as primary, repaints all six so the old highlight
        /// clears, and reloads the palette for the new kind.
        /// </summary>
        private void SwitchLibraryTab(HotbarDragKind kind)
        {
            activeLibKind = kind;
            bTabSkill.Primary = (kind == HotbarDragKind.Skill); bTabNormal.Primary = (kind == HotbarDragKind.NormalAttack);
            bTabHp.Primary = (kind == HotbarDragKind.HpPotion); bTabSp.Primary = (kind == HotbarDragKind.SpPotion);
            bTabFood.Primary = (kind == HotbarDragKind.FairyFood); bTabFruit.Primary = (kind == HotbarDragKind.FairyFruit);
            bTabSkill.Invalidate(); bTabNormal.Invalidate(); bTabHp.Invalidate(); bTabSp.Invalidate(); bTabFood.Invalidate(); bTabFruit.Invalidate();
            RefreshLibraryPalette();
        }

        /// <summary>
        /// Builds the visible entry list for activeLibKind, filtering by a trimmed,
        /// case-insensitive substring of the name or id (and sub-info for items), then resizes the
        /// canvas. An empty search shows the whole catalog.
        /// </summary>
        private void RefreshLibraryPalette()
        {
            string search = (txtLibSearch != null ? txtLibSearch.Text : "").Trim();
            var entries = new List<VipCatalogEntry>();
            if (activeLibKind == HotbarDragKind.Skill)
            {
                foreach (VipSkillItem s in VipBotClient.SkillCatalog)
                {
                    // Typing 81 matches a skill with id 81 or 181, or any name containing 81,
                    // because ids are matched as text.
                    if (search.Length > 0 && s.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0 && s.Id.ToString(CultureInfo.InvariantCulture).IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    entries.Add(new VipCatalogEntry(s.Id, s.Name, "主動技能", HotbarDragKind.Skill, null, null));
                }
            }
            else
            {
                // NormalAttack and any unlisted kind fall through to the normal-attack catalog.
                VipCatalogEntry[] source = VipBotClient.NormalCatalog;
                if (activeLibKind == HotbarDragKind.HpPotion) source = VipBotClient.HpPotionCatalog;
                else if (activeLibKind == HotbarDragKind.SpPotion) source = VipBotClient.SpPotionCatalog;
                else if (activeLibKind == HotbarDragKind.FairyFood) source = VipBotClient.FairyFoodCatalog;
                else if (activeLibKind == HotbarDragKind.FairyFruit) source = VipBotClient.FairyFruitCatalog;

                foreach (VipCatalogEntry src in source)
                {
                    // Item entries are also searched by SubInfo, which skills lack.
                    if (search.Length > 0 && src.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0 && src.SubInfo.IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0 && src.Id.ToString(CultureInfo.InvariantCulture).IndexOf(search, StringComparison.OrdinalIgnoreCase) < 0) continue;
                    entries.Add(src);
                }
            }
            {
                // The canvas is narrower than the panel by the vertical scroll bar width and two
                // pixels so a scroll bar never hides the last column; it never drops below 120
                // scaled.
                int canvasWidth = Math.Max(UiScale.S(120), paletteScrollPanel.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2);
                paletteCanvas.SetEntries(entries, canvasWidth);
                paletteScrollPanel.AutoScrollMinSize = new Size(0, paletteCanvas.Height);
            }
        }

        /// <summary>
        /// A skill already on the bar is ignored; otherwise it goes to the first empty slot, or
        /// replaces slot 8 when all are full. Any other kind fills its single slot. Every path goes
        /// through HandleSlotDrop so mode and label updates match a real drop.
        /// </summary>
        private void HandleLibraryDoubleClick(VipCatalogEntry entry) { if (entry == null) return; if (entry.Kind == HotbarDragKind.Skill) { for (int i = 0; i < 8; i++) if (skillSlots[i].ItemId == entry.Id) return; for (int i = 0; i < 8; i++) if (skillSlots[i].ItemId == 0) { HandleSlotDrop(skillSlots[i], new HotbarDragPayload(HotbarDragKind.Skill, entry.Id, -1)); return; } HandleSlotDrop(skillSlots[7], new HotbarDragPayload(HotbarDragKind.Skill, entry.Id, -1)); return; } if (entry.Kind == HotbarDragKind.NormalAttack) { HandleSlotDrop(slotNormal, new HotbarDragPayload(HotbarDragKind.NormalAttack, entry.Id, -1)); return; } if (entry.Kind == HotbarDragKind.HpPotion) { HandleSlotDrop(slotHp, new HotbarDragPayload(HotbarDragKind.HpPotion, entry.Id, -1)); return; } if (entry.Kind == HotbarDragKind.SpPotion) { HandleSlotDrop(slotSp, new HotbarDragPayload(HotbarDragKind.SpPotion, entry.Id, -1)); return; } if (entry.Kind == HotbarDragKind.FairyFood) { HandleSlotDrop(slotFairyFood, new HotbarDragPayload(HotbarDragKind.FairyFood, entry.Id, -1)); return; } if (entry.Kind == HotbarDragKind.FairyFruit) { HandleSlotDrop(slotFairyFruit, new HotbarDragPayload(HotbarDragKind.FairyFruit, entry.Id, -1)); return; } }

        /// <summary>
        /// Drops are rejected unless the payload kind matches the slot kind. Skill drops either
        /// swap two slots or place and deduplicate; other kinds simply set the slot's item.
        /// </summary>
        private void HandleSlotDrop(HotbarSlotBox target, HotbarDragPayload payload)
        {
            if (target == null || payload == null || payload.Kind != target.AcceptedKind) return;
            if (target.AcceptedKind == HotbarDragKind.Skill)
            {
                int targetIdx = target.SlotIndex;
                int sourceIdx = payload.SourceSlotIndex;
                // A drag from another skill slot swaps: dragging slot 1 holding 3 onto slot 4
                // holding 81 leaves slot 4 with 3 and slot 1 with 81, and an empty target puts 0
                // back in the source.
                if (sourceIdx >= 0 && sourceIdx < 8 && sourceIdx != targetIdx)
                {
                    int old = skillSlots[targetIdx].ItemId;
                    skillSlots[targetIdx].ItemId = payload.ItemId;
                    skillSlots[sourceIdx].ItemId = old;
                }
                else
                {
                    // A library drop, or a drop onto its own slot, first clears any other slot
                    // with the same id, so if slot 2 holds 81 and 81 is dropped on slot 5, slot 2
                    // becomes 0 and slot 5 holds 81.
                    for (int i = 0; i < 8; i++) { if (i != targetIdx && skillSlots[i].ItemId == payload.ItemId) skillSlots[i].ItemId = 0; }
                    skillSlots[targetIdx].ItemId = payload.ItemId;
                }
                // Any manual skill placement switches to custom order; the guard keeps the
                // check-box handlers from running RefreshSkillsUiState twice.
                vipSyncingUi = true;
                try { chkSkillsAuto.Checked = false; chkSkillsNone.Checked = false; }
                finally { vipSyncingUi = false; }
                RefreshSkillsUiState();
                return;
            }
            target.ItemId = payload.ItemId;
            // Placing a fruit turns on auto-feed; no change handler is attached to that check box,
            // so no guard is needed.
            if (target == slotFairyFruit && payload.ItemId > 0) chkFairyFruitAuto.Checked = true;
            RefreshSupplyLabels();
            // The normal-attack slot also feeds the skill hint text, so its changes refresh both
            // areas.
            if (target == slotNormal) RefreshSkillsUiState();
        }

        /// <summary>
        /// Skill slots refresh only the skill summary; supply slots refresh their labels, and the
        /// normal slot additionally refreshes the skill hint.
        /// </summary>
        private void HandleSlotCleared(HotbarSlotBox slot) { if (slot == null) return; if (slot.AcceptedKind == HotbarDragKind.Skill) { RefreshSkillsUiState(); return; } RefreshSupplyLabels(); if (slot == slotNormal) RefreshSkillsUiState(); }

        /// <summary>
        /// Returns slot ids in slot order, skipping empty slots and repeats, so slots [3, 0, 81, 3]
        /// give [3, 81].
        /// </summary>
        private List<int> CollectHotbarSkills()
        {
            var list = new List<int>();
            for (int i = 0; i < 8; i++)
            {
                int itemId = skillSlots[i].ItemId;
                if (itemId > 0 && !list.Contains(itemId)) list.Add(itemId);
            }
            return list;
        }

        /// <summary>
        /// Dims the skill bar when auto or basic-only is on, rebuilds every slot tooltip, and
        /// writes a mode hint. Basic-only is checked first, then auto or an empty bar, and only
        /// then the custom order list.
        /// </summary>
        private void RefreshSkillsUiState()
        {
            var t = UiTheme.Current;
            bool usesAuto = chkSkillsAuto.Checked;
            bool normalOnly = chkSkillsNone.Checked;
            var skills = CollectHotbarSkills();

            // Dim skill slots if Auto or Normal Only
            for (int i = 0; i < 8; i++)
            {
                // Dimming shows the slots are ignored in those modes; their contents stay and are
                // still sent by ReadConfigFromUi.
                skillSlots[i].Dimmed = usesAuto || normalOnly;
                int itemId = skillSlots[i].ItemId;
                if (itemId > 0) slotTip.SetToolTip(skillSlots[i], L10n.T("格 ", "Slot ") + (i + 1).ToString(CultureInfo.InvariantCulture) + ": #" + itemId.ToString(CultureInfo.InvariantCulture) + " " + VipBotClient.FindSkillName(itemId) + "\n" + L10n.T("拖曳可調序 · 右鍵或拖出清空", "Drag to reorder · Right-click/drag out to clear"));
                else slotTip.SetToolTip(skillSlots[i], L10n.T("技能格 " + (i + 1).ToString(CultureInfo.InvariantCulture) + "（拖曳右側技能圖標到此處）", "Skill Slot " + (i + 1).ToString(CultureInfo.InvariantCulture) + " (drag a skill icon here)"));
            }

            int normalId = slotNormal.ItemId;
            if (normalId > 0) slotTip.SetToolTip(slotNormal, L10n.T("普攻：#", "Basic: #") + normalId.ToString(CultureInfo.InvariantCulture) + " " + VipBotClient.FindSkillName(normalId) + "\n" + L10n.T("右鍵重設為自動探測", "Right-click to reset to auto"));
            else slotTip.SetToolTip(slotNormal, L10n.T("普攻格：自動依裝備武器探測（可拖入指定普攻圖標）", "Basic Slot: Auto-detect from equipped weapon"));

            // Basic-only mode names the chosen normal attack, or says the weapon is auto-detected
            // when the normal slot is empty.
            if (normalOnly)
            {
                lblSkillsSummary.Visible = false;
                lblSkillBarHint.Text = L10n.T("模式：僅普攻", "Mode: Basic Attack Only") + (normalId > 0 ? " (" + VipBotClient.FindSkillName(normalId) + ")" : L10n.T("（自動探測武器）", " (Auto weapon)"));
                lblSkillBarHint.ForeColor = t.TextDim;
                return;
            }
            // An empty bar with auto unchecked is still reported as auto, matching
            // ReadConfigFromUi, which sends "auto" when no skills are set.
            if (usesAuto || skills.Count == 0)
            {
                lblSkillsSummary.Visible = false;
                lblSkillBarHint.Text = usesAuto ? L10n.T("模式：自動(全部) — 自動施放已習得攻擊技能（拖入格仔可改自訂順序）", "Mode: Auto (All) — casts learned attack skills (drag to customize order)") : L10n.T("模式：自動(全部) — 尚未放入技能，將自動全技能施放", "Mode: Auto (All) — empty slots default to all learned skills");
                lblSkillBarHint.ForeColor = t.Ok;
                return;
            }
            // Custom mode lists skills in cast order, for example two skills as "Custom (2) Order:
            // A → B".
            lblSkillsSummary.Visible = false;
            var names = new List<string>();
            foreach (int id in skills) names.Add(VipBotClient.FindSkillName(id));
            lblSkillBarHint.Text = L10n.T("自訂(" + skills.Count.ToString(CultureInfo.InvariantCulture) + "招) 順序：", "Custom (" + skills.Count.ToString(CultureInfo.InvariantCulture) + ") Order: ") + string.Join(" → ", names.ToArray());
            lblSkillBarHint.ForeColor = t.AccentGlow;
        }

        /// <summary>
        /// For each supply slot, a positive id shows "#id name" in accent colour with a detailed
        /// tooltip, and 0 shows the auto or disabled text dimmed.
        /// </summary>
        private void RefreshSupplyLabels()
        {
            var t = UiTheme.Current;
            if (slotHp.ItemId > 0) { string n = VipBotClient.FindItemName(slotHp.ItemId); lblHpName.Text = "#" + slotHp.ItemId.ToString(CultureInfo.InvariantCulture) + " " + n; lblHpName.ForeColor = t.AccentGlow; slotTip.SetToolTip(slotHp, lblHpName.Text + " (" + VipBotClient.FindItemSubInfo(slotHp.ItemId) + ")\n" + L10n.T("用完即停；右鍵清空改回自動(最省)", "Stops when empty; right-click to reset to Auto (Eco)")); }
            else { lblHpName.Text = L10n.T("自動(最省)", "Auto (Eco)"); lblHpName.ForeColor = t.TextDim; slotTip.SetToolTip(slotHp, L10n.T("HP 藥水格：自動(最省)\n可從右側「HP水」拖入指定藥水", "HP Pot Slot: Auto (Eco)\nDrag a potion from the right HP Pot tab")); }

            if (slotSp.ItemId > 0) { string n = VipBotClient.FindItemName(slotSp.ItemId); lblSpName.Text = "#" + slotSp.ItemId.ToString(CultureInfo.InvariantCulture) + " " + n; lblSpName.ForeColor = t.AccentGlow; slotTip.SetToolTip(slotSp, lblSpName.Text + " (" + VipBotClient.FindItemSubInfo(slotSp.ItemId) + ")\n" + L10n.T("用完即停；右鍵清空改回自動(最省)", "Stops when empty; right-click to reset to Auto (Eco)")); }
            else { lblSpName.Text = L10n.T("自動(最省)", "Auto (Eco)"); lblSpName.ForeColor = t.TextDim; slotTip.SetToolTip(slotSp, L10n.T("SP 藥水格：自動(最省)\n可從右側「SP水」拖入指定藥水", "SP Pot Slot: Auto (Eco)\nDrag a potion from the right SP Pot tab")); }

            if (slotFairyFood.ItemId > 0) { string n = VipBotClient.FindItemName(slotFairyFood.ItemId); lblFoodName.Text = "#" + slotFairyFood.ItemId.ToString(CultureInfo.InvariantCulture) + " " + n; lblFoodName.ForeColor = t.AccentGlow; slotTip.SetToolTip(slotFairyFood, lblFoodName.Text + "\n" + L10n.T("精靈體力低於設定 % 自動餵食；右鍵清空停用", "Auto-feeds when stamina drops below %; right-click to disable")); }
            else { lblFoodName.Text = L10n.T("未指定(不餵)", "Disabled"); lblFoodName.ForeColor = t.TextDim; slotTip.SetToolTip(slotFairyFood, L10n.T("精靈糧食格：未指定\n可從右側「糧食」拖入 Type 57 飼料／雞腿", "Fairy Food Slot: None\nDrag Type 57 food from the right Food tab")); }

            if (slotFairyFruit.ItemId > 0) { string n = VipBotClient.FindItemName(slotFairyFruit.ItemId); lblFruitName.Text = "#" + slotFairyFruit.ItemId.ToString(CultureInfo.InvariantCulture) + " " + n; lblFruitName.ForeColor = t.AccentGlow; slotTip.SetToolTip(slotFairyFruit, lblFruitName.Text + " (" + VipBotClient.FindItemSubInfo(slotFairyFruit.ItemId) + ")\n" + L10n.T("成長滿時自動餵食；右鍵清空", "Auto-feeds when growth full; right-click to clear")); }
            else { lblFruitName.Text = L10n.T("未指定果實", "None"); lblFruitName.ForeColor = t.TextDim; slotTip.SetToolTip(slotFairyFruit, L10n.T("精靈升級果格：未指定\n可從右側「果實」拖入 Type 58 升級果", "Fairy Fruit Slot: None\nDrag Type 58 fruit from the right Fruit tab")); }
        }

        /// <summary>
        /// Null whenever the index is -1 or past the end of vipChars, so callers need no separate
        /// bounds check.
        /// </summary>
        private VipBotCharInfo CurrentChar { get { return vipSelectedCharIdx < 0 || vipSelectedCharIdx >= vipChars.Count ? null : vipChars[vipSelectedCharIdx]; } }

        private static string FormatAccountLabel(string user) { string u = (user ?? "").Trim(); return L10n.T("帳號：", "Acc: ") + (u.Length > 0 ? u : "—"); }
        private static string FormatCharLabel(VipBotCharInfo ch) { return ch == null ? L10n.T("角色：—", "Char: —") : L10n.T("角色：", "Char: ") + ch.Name + " (Lv." + ch.Level.ToString(CultureInfo.InvariantCulture) + ")"; }

        /// <summary>
        /// Re-applies every localized caption after a language switch, then rebuilds combo items,
        /// the current character's badge, summaries, palette, hunt state and layout, because text
        /// widths change with language.
        /// </summary>
        public void RefreshLanguage()
        {
            Text = L10n.T("VIP 內掛設定面板", "VIP Auto-Hunt Settings");
            if (lblTitle != null) lblTitle.Text = !string.IsNullOrEmpty(vipActiveUser) ? L10n.T("⚔ VIP 內掛設定面板 — ", "⚔ VIP Auto-Hunt Panel — ") + vipActiveUser : L10n.T("⚔ VIP 內掛設定面板（快捷鍵拖曳版）", "⚔ VIP Auto-Hunt Panel (Drag & Drop)");
            if (vipLblAcc != null) vipLblAcc.Text = FormatAccountLabel(vipActiveUser);
            if (vipLblChar != null) vipLblChar.Text = L10n.T("角色：", "Char:");
            if (bVipSyncChar != null) bVipSyncChar.Text = L10n.T("↻ 重新同步", "↻ Resync");
            // Combo item text is localized by FormatOptionText, so the items are rebuilt rather
            // than left in the old language.
            RebuildCharComboItems();
            if (CurrentChar != null) OnCharSelected();
            if (lblOriginHint != null) lblOriginHint.Text = VipHuntCfg.EffectHint;
            if (vipLblRad != null) vipLblRad.Text = L10n.T("打怪半徑", "Radius");
            if (lblDragTip != null) lblDragTip.Text = L10n.T("從右方拖曳圖標入格仔 · 右鍵／拖出清空", "Drag icon from right · Right-click/drag out to clear");
            if (lblSkillsTitle != null) lblSkillsTitle.Text = L10n.T("⚔ 技能欄", "⚔ Skills");
            if (chkSkillsAuto != null) chkSkillsAuto.Text = L10n.T("自動(全部)", "Auto (All)");
            if (chkSkillsNone != null) chkSkillsNone.Text = L10n.T("僅普攻", "Basic Only");
            if (lblNormalSlot != null) lblNormalSlot.Text = L10n.T("普攻", "Basic");
            if (slotNormal != null) { slotNormal.KeyBadge = L10n.T("普", "N"); slotNormal.EmptyText = L10n.T("自動", "Auto"); slotNormal.Invalidate(); }
            if (bClearSkills != null) bClearSkills.Text = L10n.T("清空欄", "Clear");
            if (lblSupplyTitle != null) lblSupplyTitle.Text = L10n.T("◆ 自動藥水 & 精靈照護（拖入道具，留空＝自動／停用）", "◆ Auto-Potions & Fairy Care (drag item; empty = auto/off)");
            if (lblHpRow != null) lblHpRow.Text = L10n.T("HP 藥水", "HP Pot");
            if (lblHpLt != null) lblHpLt.Text = L10n.T("低於", "<");
            if (slotHp != null) { slotHp.EmptyText = L10n.T("自動", "Auto"); slotHp.Invalidate(); }
            if (lblSpRow != null) lblSpRow.Text = L10n.T("SP 藥水", "SP Pot");
            if (lblSpLt != null) lblSpLt.Text = L10n.T("低於", "<");
            if (slotSp != null) { slotSp.EmptyText = L10n.T("自動", "Auto"); slotSp.Invalidate(); }
            if (lblFoodRow != null) lblFoodRow.Text = L10n.T("精靈糧食", "Fairy Food");
            if (lblFoodLt != null) lblFoodLt.Text = L10n.T("體力<", "Stam<");
            if (slotFairyFood != null) { slotFairyFood.KeyBadge = L10n.T("糧", "F"); slotFairyFood.EmptyText = L10n.T("無", "Off"); slotFairyFood.Invalidate(); }
            if (lblFruitRow != null) lblFruitRow.Text = L10n.T("升級果實", "Fairy Fruit");
            if (slotFairyFruit != null) { slotFairyFruit.KeyBadge = L10n.T("果", "Fr"); slotFairyFruit.EmptyText = L10n.T("無", "Off"); slotFairyFruit.Invalidate(); }
            if (chkFairyFruitAuto != null) chkFairyFruitAuto.Text = L10n.T("成長滿自動餵食升級果", "Auto-feed fruit when growth full");
            if (chkLootAll != null) chkLootAll.Text = VipLootUi.AllText;
            if (lblLibTitle != null) lblLibTitle.Text = L10n.T("📦 圖標庫（拖入左方格仔／雙擊快填）", "📦 Icon Library (drag or double-click)");
            if (bTabSkill != null) bTabSkill.Text = L10n.T("技能", "Skills");
            if (bTabNormal != null) bTabNormal.Text = L10n.T("普攻", "Basic");
            if (bTabHp != null) bTabHp.Text = L10n.T("HP水", "HP Pot");
            if (bTabSp != null) bTabSp.Text = L10n.T("SP水", "SP Pot");
            if (bTabFood != null) bTabFood.Text = L10n.T("糧食", "Food");
            if (bTabFruit != null) bTabFruit.Text = L10n.T("果實", "Fruit");
            if (bLibClear != null) bLibClear.Text = L10n.T("清除", "Clear");
            if (bVipSave != null) bVipSave.Text = L10n.T("套用設定", "Apply Settings");
            if (bVipReset != null) bVipReset.Text = L10n.T("重設預設", "Reset");
            if (bVipCloseGame != null) bVipCloseGame.Text = L10n.T("關閉回遊戲", "Back to Game");
            if (chkBindSave != null) chkBindSave.Text = L10n.T("存入帳號管家", "Save to Accounts");
            if (bQuickBind != null) bQuickBind.Text = L10n.T("綁定此視窗", "Bind Window");
            UpdateQuickBindPromptText();
            // Layout runs last because every measured width depends on the new texts.
            RefreshSkillsUiState(); RefreshSupplyLabels(); RefreshLibraryPalette(); RefreshHuntUi(); LayoutControls();
        }

        /// <summary>
        /// Chooses among three prompts: account and live character both known, account only, or
        /// neither.
        /// </summary>
        private void UpdateQuickBindPromptText()
        {
            if (lblBindPrompt == null) return;
            string user = (vipActiveUser ?? "").Trim();
            string liveCha = (boundLiveCharName ?? "").Trim();
            if (user.Length > 0 && liveCha.Length > 0)
                lblBindPrompt.Text = L10n.T("🔒 輸入「" + user + "」密碼綁定角色「" + liveCha + "」：", "🔒 Password for " + user + " (" + liveCha + "):");
            else if (user.Length > 0)
                lblBindPrompt.Text = L10n.T("🔒 輸入「" + user + "」密碼一次綁定此視窗：", "🔒 Password to bind " + user + ":");
            else
                lblBindPrompt.Text = L10n.T("🔒 輸入密碼一次綁定此視窗：", "🔒 Password to bind window:");
        }

        /// <summary>
        /// Shows or hides the password card and resizes the form: 660 scaled tall when shown versus
        /// 624, which is exactly the 32-unit card plus its 4-unit gap. Nothing happens when both
        /// visibility and height already match.
        /// </summary>
        private void SetQuickBindVisible(bool vis)
        {
            if (pnlQuickBind == null) return;
            UpdateQuickBindPromptText();
            int targetHeight = vis ? UiScale.S(660) : UiScale.S(624);
            bool resize = (ClientSize.Height != targetHeight);
            if (pnlQuickBind.Visible != vis || resize)
            {
                pnlQuickBind.Visible = vis;
                // Hiding always clears the typed password so it does not linger in the control.
                if (!vis && txtBindPass != null) txtBindPass.Text = "";
                if (resize) ClientSize = new Size(ClientSize.Width, targetHeight);
                LayoutControls();
            }
        }

        /// <summary>
        /// Logs in with the typed password on a worker thread; on success it stores the token in
        /// the session, optionally saves the account, hides the card and loads state. Nothing
        /// happens without an active account.
        /// </summary>
        private void SubmitQuickBind()
        {
            string u = (vipActiveUser ?? "").Trim();
            string pw = txtBindPass != null ? txtBindPass.Text : "";
            if (string.IsNullOrEmpty(u)) return;
            if (string.IsNullOrEmpty(pw))
            {
                if (vipStatusLbl != null) { vipStatusLbl.Text = L10n.T("請輸入帳號「" + u + "」的登入密碼", "Please enter password for " + u); vipStatusLbl.ForeColor = UiTheme.Current.Bad; }
                return;
            }
            bool wantSave = (chkBindSave != null && chkBindSave.Checked);
            // The bind button is disabled during the request so a second Enter or click cannot
            // start a parallel login.
            if (bQuickBind != null) bQuickBind.Enabled = false;
            vipStatusLbl.Text = L10n.T("正在驗證並綁定視窗帳號 " + u + "…", "Verifying & binding " + u + "...");
            vipStatusLbl.ForeColor = UiTheme.Current.AccentGlow;

            // The base URL is read on the UI thread before queuing, so the worker never touches
            // cfg.
            string api = cfg.ResolveApiBaseUrl();
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                string tok = "", msg = ""; string err = null; bool ok = false;
                try { ok = VipBotClient.Login(api, u, pw, out tok, out msg); } catch (Exception ex) { err = ex.Message; }
                try
                {
                    // Results are delivered only while the form still has a live handle;
                    // BeginInvoke would throw otherwise, and that throw is caught and dropped.
                    if (!IsDisposed && IsHandleCreated)
                    {
                        BeginInvoke(new MethodInvoker(() =>
                        {
                            if (bQuickBind != null) bQuickBind.Enabled = true;
                            // Failure shows the exception text, else the server message, else a
                            // generic wrong-password text; a missing token counts as failure even
                            // when Login returned true.
                            if (err != null || !ok || string.IsNullOrEmpty(tok))
                            {
                                vipStatusLbl.Text = L10n.T("綁定失敗：", "Bind failed: ") + (err ?? (string.IsNullOrEmpty(msg) ? L10n.T("密碼錯誤", "Invalid password") : msg));
                                vipStatusLbl.ForeColor = UiTheme.Current.Bad;
                                return;
                            }
                            if (txtBindPass != null) txtBindPass.Text = "";
                            // The token is stored in the session before the account store is
                            // touched, so the bind takes effect even if saving the account throws.
                            if (session != null) session.SetToken(u, tok, false, true);
                            if (wantSave && accountStore != null)
                            {
                                try
                                {
                                    AccountStore.Account found = null;
                                    // Matches users case-insensitively; a new account entry is
                                    // added when none exists. The password is stored through
                                    // AccountStore.Protect.
                                    foreach (AccountStore.Account a in accountStore.Items) { if (string.Equals(a.User, u, StringComparison.OrdinalIgnoreCase)) { found = a; break; } }
                                    if (found == null) { found = new AccountStore.Account { User = u }; accountStore.Items.Add(found); }
                                    found.PwB64 = AccountStore.Protect(pw);
                                    // The live character goes to the front of the account's
                                    // character list, once.
                                    if (!string.IsNullOrEmpty(boundLiveCharName) && !found.Chars.Contains(boundLiveCharName)) found.Chars.Insert(0, boundLiveCharName);
                                    accountStore.Save();
                                    if (AccountSaved != null) AccountSaved();
                                }
                                catch (Exception) { }
                            }
                            SetQuickBindVisible(false);
                            // allowReauth is false because the token was just issued; an E_TOKEN
                            // reply then shows the card again instead of logging in again.
                            FetchStateAsync(u, tok, null, false);
                        }));
                    }
                }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// Measured text width plus 4 pixels of slack so labels sized with it do not trigger
        /// ellipsis on their own text.
        /// </summary>
        private static int MeasureW(Label l) { return TextRenderer.MeasureText(l.Text, l.Font).Width + 4; }

        /// <summary>
        /// Refills the combo from vipChars and restores the selection under vipSyncingCharCombo, so
        /// the rebuild never triggers a character switch. The combo is disabled while the list is
        /// empty.
        /// </summary>
        private void RebuildCharComboItems()
        {
            if (vipCmbChar == null) return;
            vipSyncingCharCombo = true;
            try
            {
                vipCmbChar.Items.Clear();
                for (int i = 0; i < vipChars.Count; i++) vipCmbChar.Items.Add(vipChars[i].FormatOptionText(boundLiveCharName));
                if (vipSelectedCharIdx >= 0 && vipSelectedCharIdx < vipCmbChar.Items.Count) vipCmbChar.SelectedIndex = vipSelectedCharIdx;
                else vipCmbChar.SelectedIndex = -1;
                // The placeholder is a dash with no account, a waiting message when an account has
                // no characters yet, and a dash otherwise.
                vipCmbChar.PlaceholderText = vipChars.Count == 0 ? (string.IsNullOrEmpty(vipActiveUser) ? "—" : L10n.T("等待同步 / 無角色", "Syncing / None")) : "—";
                vipCmbChar.Enabled = vipChars.Count > 0;
                vipCmbChar.UpdateDropDownWidth(); vipCmbChar.Invalidate();
            }
            finally { vipSyncingCharCombo = false; }
        }

        /// <summary>
        /// Lays out the account label, character label, combo, resync button and status badge left
        /// to right in one row. When the measured widths do not fit, the account label and combo
        /// share what remains after the fixed parts.
        /// </summary>
        private void LayoutRow1()
        {
            if (bodyPanel == null || vipLblAcc == null || vipLblChar == null || vipCmbChar == null || bVipSyncChar == null || vipBadge == null) return;
            int W = bodyPanel.ClientSize.Width, m = UiScale.S(10), g = UiScale.S(8), rH = UiScale.S(25), fs = UiScale.S(10);
            int pad = UiScale.S(2), btnPad = UiScale.S(6), gap = UiScale.S(10);
            int cY = g, usable = Math.Max(200, W - (m * 2));

            // The account label is measured but held between 84 and 185 scaled, so a long user
            // name is cut with ellipsis rather than pushing the combo away.
            int needAcc = Math.Min(UiScale.S(185), Math.Max(UiScale.S(84), MeasureW(vipLblAcc) + UiScale.S(4)));
            int needCharLbl = MeasureW(vipLblChar);
            int needCombo = UiScale.S(145);
            // The combo is widened to its longest item plus 34 scaled for the arrow and padding,
            // from a base of 145, and then capped to 165–245.
            for (int i = 0; i < vipCmbChar.Items.Count; i++)
            {
                string cit = vipCmbChar.Items[i] != null ? vipCmbChar.Items[i].ToString() : "";
                int cWid = TextRenderer.MeasureText(cit, vipCmbChar.Font).Width + UiScale.S(34);
                if (cWid > needCombo) needCombo = cWid;
            }
            if (vipCmbChar.Items.Count == 0 && !string.IsNullOrEmpty(vipCmbChar.PlaceholderText))
            {
                int phWid = TextRenderer.MeasureText(vipCmbChar.PlaceholderText, vipCmbChar.Font).Width + UiScale.S(34);
                if (phWid > needCombo) needCombo = phWid;
            }
            int needComboCap = Math.Min(UiScale.S(245), Math.Max(UiScale.S(165), needCombo));
            int needSync = Math.Max(UiScale.S(68), TextRenderer.MeasureText(bVipSyncChar.Text, bVipSyncChar.Font).Width + UiScale.S(16));
            int needBadge = UiScale.S(160);
            int minTotal = needCharLbl + needSync + needBadge + fs + pad + btnPad + gap;
            // When crowded, the account label may take at most 38% of the leftover zone, never
            // less than 64, and the combo gets the rest, at least 90; with a 300-unit zone the
            // account gets up to 114 and the combo at least 186.
            if (needAcc + needComboCap + minTotal > usable)
            {
                int charZone = Math.Max(UiScale.S(140), usable - minTotal);
                int accCap = charZone * 38 / 100;
                needAcc = Math.Max(UiScale.S(64), Math.Min(needAcc, accCap));
                needComboCap = Math.Max(UiScale.S(90), charZone - needAcc);
            }
            int xCol = m;
            vipLblAcc.Bounds = new Rectangle(xCol, cY, needAcc, rH);
            xCol += needAcc + gap;
            vipLblChar.Bounds = new Rectangle(xCol, cY, needCharLbl, rH);
            xCol += needCharLbl + pad;
            int itemH = Math.Max(12, rH - 6);
            // Item height follows the row height so the owner-drawn combo matches the 25-unit row;
            // if the control still renders taller, item height is reduced by the excess and the
            // bounds reapplied.
            if (vipCmbChar.ItemHeight != itemH) vipCmbChar.ItemHeight = itemH;
            vipCmbChar.Bounds = new Rectangle(xCol, cY, needComboCap, rH);
            if (vipCmbChar.Height > rH && vipCmbChar.ItemHeight > 12) { vipCmbChar.ItemHeight = Math.Max(12, vipCmbChar.ItemHeight - (vipCmbChar.Height - rH)); vipCmbChar.Bounds = new Rectangle(xCol, cY, needComboCap, rH); }
            // A combo shorter than the row is centred vertically within it.
            if (vipCmbChar.Height < rH) vipCmbChar.Top = cY + (rH - vipCmbChar.Height) / 2;
            vipCmbChar.UpdateDropDownWidth();
            xCol += vipCmbChar.Width + btnPad;
            bVipSyncChar.Bounds = new Rectangle(xCol, cY, needSync, rH);
            xCol += needSync + gap;
            // The badge takes whatever width is left to the right margin, at least 40 pixels.
            vipBadge.Bounds = new Rectangle(xCol, cY, Math.Max(40, W - m - xCol), rH);
        }

        /// <summary>
        /// Positions every control from the current client size: header, first row, optional
        /// quick-bind card, hunt row, radius row, bottom buttons, then a two-column main area with
        /// skills, supply and loot cards on the left and the library on the right.
        /// </summary>
        private void LayoutControls()
        {
            int formW = ClientSize.Width, formH = ClientSize.Height;
            int headerH = UiScale.S(36);
            headerBar.Bounds = new Rectangle(3, 3, formW - 6, headerH);
            int closeW = UiScale.S(32);
            bCloseTop.Bounds = new Rectangle(headerBar.Width - closeW - UiScale.S(4), UiScale.S(4), closeW, headerH - UiScale.S(8));
            lblTitle.Bounds = new Rectangle(UiScale.S(10), 0, bCloseTop.Left - UiScale.S(14), headerH);

            bodyPanel.Bounds = new Rectangle(3, 3 + headerH, formW - 6, formH - 6 - headerH);
            int W = bodyPanel.ClientSize.Width, H = bodyPanel.ClientSize.Height;
            int m = UiScale.S(10), g = UiScale.S(8), usable = W - (m * 2);
            int rH = UiScale.S(25), fs = UiScale.S(10), bH = UiScale.S(28);
            int pad = UiScale.S(5), btnPad = UiScale.S(6);
            int cY = g, cX = m;

            LayoutRow1();

            int curY = cY + rH + UiScale.S(4);
            // The bind card is placed only while visible and pushes every later row down by 36
            // scaled.
            if (pnlQuickBind != null && pnlQuickBind.Visible)
            {
                int cardH = UiScale.S(32);
                pnlQuickBind.Bounds = new Rectangle(m, curY, usable, cardH);
                int cw = pnlQuickBind.ClientSize.Width, ch = pnlQuickBind.ClientSize.Height;
                int gx = UiScale.S(8);
                int wBindBtn = Math.Max(UiScale.S(86), TextRenderer.MeasureText(bQuickBind.Text, bQuickBind.Font).Width + UiScale.S(18));
                int wChkSave = Math.Max(UiScale.S(105), TextRenderer.MeasureText(chkBindSave.Text, chkBindSave.Font).Width + UiScale.S(26));
                int wPass = UiScale.S(150);
                int rightW = wPass + pad + wChkSave + pad + wBindBtn + gx;
                int lblMaxW = Math.Max(UiScale.S(120), cw - gx - rightW - pad);
                int lblY = Math.Max(2, (ch - UiScale.S(24)) / 2);
                lblBindPrompt.Bounds = new Rectangle(gx, lblY, lblMaxW, UiScale.S(24));
                txtBindPass.Bounds = new Rectangle(lblBindPrompt.Right + pad, Math.Max(2, (ch - UiScale.S(23)) / 2), wPass, UiScale.S(23));
                chkBindSave.Bounds = new Rectangle(txtBindPass.Right + pad, lblY, wChkSave, UiScale.S(24));
                bQuickBind.Bounds = new Rectangle(chkBindSave.Right + pad, Math.Max(2, (ch - UiScale.S(24)) / 2), Math.Max(UiScale.S(60), cw - gx - (chkBindSave.Right + pad)), UiScale.S(24));
                curY += cardH + UiScale.S(4);
            }

            int badgeY = curY;
            int originRowH = rH;
            // The hunt button is sized for the wider of its start and stop captions, so toggling
            // never changes its width or moves the labels beside it.
            int wHunt = Math.Max(TextRenderer.MeasureText(VipHuntCfg.StartText, bVipHunt.Font).Width,
                TextRenderer.MeasureText(VipHuntCfg.StopText, bVipHunt.Font).Width) + 18;
            int hintW = UiScale.S(250);
            bVipHunt.Bounds = new Rectangle(m, badgeY, wHunt, rH);
            lblHuntState.Bounds = new Rectangle(bVipHunt.Right + pad, badgeY, hintW, rH);
            int hintX = lblHuntState.Right + pad;
            lblOriginHint.Bounds = new Rectangle(hintX, badgeY, Math.Max(40, W - m - hintX), originRowH);
            int rowY = badgeY + originRowH + UiScale.S(4);
            cX = m;

            int radW = MeasureW(vipLblRad);
            int inpW = UiScale.S(64), quickW = UiScale.S(46);
            vipLblRad.Bounds = new Rectangle(cX, rowY, radW, rH); cX += radW + pad;
            numVipRadius.Bounds = new Rectangle(cX, rowY + 1, inpW, rH); cX += inpW + pad;
            bRad500.Bounds = new Rectangle(cX, rowY, quickW, rH); cX += quickW + pad;
            bRad1000.Bounds = new Rectangle(cX, rowY, quickW, rH); cX += quickW + pad;
            bRad1500.Bounds = new Rectangle(cX, rowY, quickW, rH); cX += quickW + pad;
            bRad2000.Bounds = new Rectangle(cX, rowY, quickW, rH); cX += quickW + pad * 2;
            lblDragTip.Bounds = new Rectangle(cX, rowY, Math.Max(80, W - m - cX), rH);

            int bottomY = H - g - bH;
            int wSave = Math.Max(TextRenderer.MeasureText(bVipSave.Text, bVipSave.Font).Width + 16, UiScale.S(92));
            int wReset = Math.Max(TextRenderer.MeasureText(bVipReset.Text, bVipReset.Font).Width + 16, UiScale.S(82));
            int wClose = Math.Max(TextRenderer.MeasureText(bVipCloseGame.Text, bVipCloseGame.Font).Width + 16, UiScale.S(92));
            bVipSave.Bounds = new Rectangle(m, bottomY, wSave, bH);
            bVipReset.Bounds = new Rectangle(bVipSave.Right + pad * 2, bottomY, wReset, bH);
            bVipCloseGame.Bounds = new Rectangle(bVipReset.Right + pad * 2, bottomY, wClose, bH);
            int cxStatus = bVipCloseGame.Right + pad * 2;
            vipStatusLbl.Bounds = new Rectangle(cxStatus, bottomY, Math.Max(60, W - m - cxStatus), bH);

            // The main area runs from below the radius row to just above the bottom buttons; it is
            // kept at least 260 scaled tall, even if that overlaps the buttons on a very small
            // form.
            int mainY = rowY + rH + UiScale.S(6);
            int mainH = bottomY - UiScale.S(6) - mainY;
            if (mainH < UiScale.S(260)) mainH = UiScale.S(260);

            int innerGap = UiScale.S(10);
            // The left column takes 58% of the width after the gap, using integer division; 880
            // usable units minus a 10-unit gap gives 870 × 58 / 100 = 504.
            int colSkillSupply = (usable - innerGap) * 58 / 100;
            int col2X = m + colSkillSupply + innerGap;
            int col2W = W - m - col2X;

            int cardGap = UiScale.S(5);
            // The skills card takes 28% of the main height clamped to 96–122, so a 400-unit area
            // gives 112; the loot card takes 23% clamped to 82–98.
            int skillsH = Math.Min(UiScale.S(122), Math.Max(UiScale.S(96), mainH * 28 / 100));
            int lootH = Math.Min(UiScale.S(98), Math.Max(UiScale.S(82), mainH * 23 / 100));
            // The supply card receives the remainder but at least 150 scaled, and the loot card
            // then fills down to the bottom buttons.
            int supplyH = Math.Max(UiScale.S(150), mainH - skillsH - lootH - (cardGap * 2));

            pnlSkillsCard.Bounds = new Rectangle(m, mainY, colSkillSupply, skillsH);
            pnlSupplyCard.Bounds = new Rectangle(m, pnlSkillsCard.Bottom + cardGap, colSkillSupply, supplyH);
            pnlLootCard.Bounds = new Rectangle(m, pnlSupplyCard.Bottom + cardGap, colSkillSupply, bottomY - UiScale.S(6) - (pnlSupplyCard.Bottom + cardGap));
            pnlLibraryCard.Bounds = new Rectangle(col2X, mainY, col2W, mainH);

            // Slot size follows the supply card's height: four rows share it after a 34-unit
            // header, clamped between 28 pixels and 36 scaled. A 200-unit card gives (200 − 34) /
            // 4 − 2 = 39, capped at 36.
            int kb = Math.Min(UiScale.S(36), Math.Max(28, (supplyH - UiScale.S(34)) / 4 - 2));
            int cpad = UiScale.S(10);

            {
                int cw = pnlSkillsCard.ClientSize.Width, ch = pnlSkillsCard.ClientSize.Height;
                int sY = UiScale.S(6), sH = UiScale.S(24);
                int wSTitle = MeasureW(lblSkillsTitle);
                lblSkillsTitle.Bounds = new Rectangle(cpad, sY, wSTitle, UiScale.S(24));
                int wChkA = TextRenderer.MeasureText(chkSkillsAuto.Text, chkSkillsAuto.Font).Width + UiScale.S(30);
                int wChkN = TextRenderer.MeasureText(chkSkillsNone.Text, chkSkillsNone.Font).Width + UiScale.S(30);
                chkSkillsAuto.Bounds = new Rectangle(lblSkillsTitle.Right + pad, sY, wChkA, UiScale.S(24));
                chkSkillsNone.Bounds = new Rectangle(chkSkillsAuto.Right + pad, sY, wChkN, UiScale.S(24));
                int xN = cw - cpad - kb;
                int wNLbl = MeasureW(lblNormalSlot);
                slotNormal.Bounds = new Rectangle(xN, UiScale.S(4), kb, kb);
                lblNormalSlot.Bounds = new Rectangle(xN - pad - wNLbl, UiScale.S(10), wNLbl, UiScale.S(22));
                int sumL = chkSkillsNone.Right + pad;
                int sumW = Math.Max(20, lblNormalSlot.Left - pad - sumL);
                lblSkillsSummary.Bounds = new Rectangle(sumL, sY, sumW, sH);

                // The gap between the eight skill slots shrinks with the card width, between 3
                // pixels and 6 scaled, leaving room for the clear button after the last slot.
                int gap = Math.Max(3, Math.Min(UiScale.S(6), (cw - cpad * 2 - UiScale.S(64) - kb * 8) / 7));
                // The skill row sits below the normal-attack slot, which is pinned to the top
                // right, and is roughly centred in the remaining height.
                int yVal = Math.Max(slotNormal.Bottom + UiScale.S(3), Math.Max(UiScale.S(34), (ch - kb - UiScale.S(24)) / 2 + UiScale.S(6)));
                for (int i = 0; i < 8; i++) skillSlots[i].Bounds = new Rectangle(cpad + i * (kb + gap), yVal, kb, kb);
                int afterX = cpad + 8 * (kb + gap);
                bClearSkills.Bounds = new Rectangle(afterX, yVal + Math.Max(0, (kb - UiScale.S(26)) / 2), Math.Max(UiScale.S(44), cw - cpad - afterX), Math.Min(kb, UiScale.S(26)));
                lblSkillBarHint.Bounds = new Rectangle(cpad, Math.Min(ch - UiScale.S(21), yVal + kb + UiScale.S(3)), cw - cpad * 2, UiScale.S(20));
            }

            {
                int cw = pnlSupplyCard.ClientSize.Width, ch = pnlSupplyCard.ClientSize.Height;
                lblSupplyTitle.Bounds = new Rectangle(cpad, UiScale.S(5), cw - cpad * 2, UiScale.S(20));
                
                // Target relative layout:
                // Item 1 (HP): Row Label, Icon, Lt Label, Slider, Num, % Label, Name (All on one horizontal line)
                int supLblW = Math.Max(MeasureW(lblFoodRow), Math.Max(MeasureW(lblFruitRow), UiScale.S(54)));
                int ltLblW = Math.Max(MeasureW(lblFoodLt), Math.Max(MeasureW(lblHpLt), UiScale.S(34)));
                int pctLblW = UiScale.S(16);
                int numInpW = UiScale.S(44);
                int supSldW = Math.Max(UiScale.S(42), Math.Min(UiScale.S(64), cw / 8));
                int slotY0 = UiScale.S(27);
                // Supply rows are spaced evenly across the card, but never closer than one slot
                // plus 2 pixels, so slots cannot overlap on a short card.
                int slotRowGap = Math.Max(kb + 2, (ch - slotY0 - UiScale.S(4)) / 4);
                int[] lineY = new int[] { slotY0, slotY0 + slotRowGap, slotY0 + slotRowGap * 2, slotY0 + slotRowGap * 3 };

                curY = lineY[0];
                int cx = cpad;
                lblHpRow.Bounds = new Rectangle(cx, curY + (kb - UiScale.S(22)) / 2, supLblW, UiScale.S(22));
                cx += supLblW + pad;
                slotHp.Bounds = new Rectangle(cx, curY, kb, kb);
                cx += kb + pad;
                lblHpLt.Bounds = new Rectangle(cx, curY + (kb - UiScale.S(22)) / 2, ltLblW, UiScale.S(22));
                cx += ltLblW + pad;
                sldHp.Bounds = new Rectangle(cx, curY + (kb - UiScale.S(22)) / 2, supSldW, UiScale.S(22));
                cx += supSldW + pad;
                numVipHp.Bounds = new Rectangle(cx, curY + (kb - UiScale.S(23)) / 2, numInpW, UiScale.S(23));
                cx += numInpW + UiScale.S(2);
                lblHpPct.Bounds = new Rectangle(cx, curY + (kb - UiScale.S(22)) / 2, pctLblW, UiScale.S(22));
                cx += pctLblW + pad;
                lblHpName.Bounds = new Rectangle(cx, curY + (kb - UiScale.S(22)) / 2, Math.Max(40, cw - cpad - cx), UiScale.S(22));

                // Item 2 (SP)
                curY = lineY[1];
                cx = cpad;
                lblSpRow.Bounds = new Rectangle(cx, curY + (kb - UiScale.S(22)) / 2, supLblW, UiScale.S(22));
                cx += supLblW + pad;
                slotSp.Bounds = new Rectangle(cx, curY, kb, kb);
                cx += kb + pad;
                lblSpLt.Bounds = new Rectangle(cx, curY + (kb - UiScale.S(22)) / 2, ltLblW, UiScale.S(22));
                cx += ltLblW + pad;
                sldSp.Bounds = new Rectangle(cx, curY + (kb - UiScale.S(22)) / 2, supSldW, UiScale.S(22));
                cx += supSldW + pad;
                numVipSp.Bounds = new Rectangle(cx, curY + (kb - UiScale.S(23)) / 2, numInpW, UiScale.S(23));
                cx += numInpW + UiScale.S(2);
                lblSpPct.Bounds = new Rectangle(cx, curY + (kb - UiScale.S(22)) / 2, pctLblW, UiScale.S(22));
                cx += pctLblW + pad;
                lblSpName.Bounds = new Rectangle(cx, curY + (kb - UiScale.S(22)) / 2, Math.Max(40, cw - cpad - cx), UiScale.S(22));

                // Item 3 (Food)
                curY = lineY[2];
                cx = cpad;
                lblFoodRow.Bounds = new Rectangle(cx, curY + (kb - UiScale.S(22)) / 2, supLblW, UiScale.S(22));
                cx += supLblW + pad;
                slotFairyFood.Bounds = new Rectangle(cx, curY, kb, kb);
                cx += kb + pad;
                lblFoodLt.Bounds = new Rectangle(cx, curY + (kb - UiScale.S(22)) / 2, ltLblW, UiScale.S(22));
                cx += ltLblW + pad;
                sldFood.Bounds = new Rectangle(cx, curY + (kb - UiScale.S(22)) / 2, supSldW, UiScale.S(22));
                cx += supSldW + pad;
                numFairyFoodPct.Bounds = new Rectangle(cx, curY + (kb - UiScale.S(23)) / 2, numInpW, UiScale.S(23));
                cx += numInpW + UiScale.S(2);
                lblFoodPct.Bounds = new Rectangle(cx, curY + (kb - UiScale.S(22)) / 2, pctLblW, UiScale.S(22));
                cx += pctLblW + pad;
                lblFoodName.Bounds = new Rectangle(cx, curY + (kb - UiScale.S(22)) / 2, Math.Max(40, cw - cpad - cx), UiScale.S(22));

                // Item 4 (Fruit)
                curY = lineY[3];
                cx = cpad;
                lblFruitRow.Bounds = new Rectangle(cx, curY + (kb - UiScale.S(22)) / 2, supLblW, UiScale.S(22));
                cx += supLblW + pad;
                slotFairyFruit.Bounds = new Rectangle(cx, curY, kb, kb);
                cx += kb + pad;
                // The fruit row has no threshold; its auto-feed check box takes the space the
                // slider and number use on the other rows.
                int wFairyChk = TextRenderer.MeasureText(chkFairyFruitAuto.Text, chkFairyFruitAuto.Font).Width + UiScale.S(24);
                int actualChkW = Math.Max(wFairyChk, UiScale.S(165));
                chkFairyFruitAuto.Bounds = new Rectangle(cx, curY + (kb - UiScale.S(24)) / 2, actualChkW, UiScale.S(24));
                cx += actualChkW + pad;
                lblFruitName.Bounds = new Rectangle(cx, curY + (kb - UiScale.S(22)) / 2, Math.Max(40, cw - cpad - cx), UiScale.S(22));
            }

            {
                int cw = pnlLootCard.ClientSize.Width, ch = pnlLootCard.ClientSize.Height;
                int wLoot = TextRenderer.MeasureText(chkLootAll.Text, chkLootAll.Font).Width + UiScale.S(28);
                int minChk = UiScale.S(220);
                int actualChkW = Math.Max(wLoot, minChk);
                // The loot check box wants at least 220 scaled but is shrunk to fit the card,
                // never below 40 pixels.
                if (actualChkW > cw - cpad * 2) actualChkW = Math.Max(40, cw - cpad * 2);
                int chkH = Math.Min(UiScale.S(28), Math.Max(18, ch - UiScale.S(12)));
                chkLootAll.Bounds = new Rectangle(cpad, Math.Max(4, (ch - chkH) / 2), actualChkW, chkH);
            }

            {
                int libPad = UiScale.S(8);
                int cw = pnlLibraryCard.ClientSize.Width, ch = pnlLibraryCard.ClientSize.Height;
                int rowW = cw - libPad * 2;
                lblLibTitle.Bounds = new Rectangle(libPad, UiScale.S(6), rowW, UiScale.S(20));
                ThemedButton[] tabs = new ThemedButton[] { bTabSkill, bTabNormal, bTabHp, bTabSp, bTabFood, bTabFruit };
                int tabGap = UiScale.S(3);
                // Six tabs share the row equally; with a 300-unit row and 3-unit gaps each gets
                // (300 − 15) / 6 = 47.
                int tabW = (rowW - tabGap * (tabs.Length - 1)) / tabs.Length;
                int tabY = UiScale.S(30), tabH = UiScale.S(24);
                for (int i = 0; i < tabs.Length; i++)
                {
                    int x = libPad + i * (tabW + tabGap);
                    // The last tab takes whatever remains up to the right padding, absorbing
                    // rounding loss: 50 units in the example, so the row still totals 300.
                    int wAct = (i == tabs.Length - 1) ? (cw - libPad - x) : tabW;
                    tabs[i].Bounds = new Rectangle(x, tabY, wAct, tabH);
                }
                int srhY = tabY + tabH + UiScale.S(5);
                int wClr = Math.Max(TextRenderer.MeasureText(bLibClear.Text, bLibClear.Font).Width + 10, UiScale.S(50));
                txtLibSearch.Bounds = new Rectangle(libPad, srhY, rowW - wClr - pad, UiScale.S(23));
                bLibClear.Bounds = new Rectangle(txtLibSearch.Right + pad, srhY, wClr, UiScale.S(23));
                int tableY = srhY + UiScale.S(28);
                paletteScrollPanel.Bounds = new Rectangle(libPad, tableY, rowW, Math.Max(UiScale.S(80), ch - libPad - tableY));
                if (paletteCanvas != null)
                {
                    int minCanvasW = UiScale.S(120);
                    // The canvas is relaid at the new width, and its resulting height becomes the
                    // panel's scroll extent.
                    int canvasWidth = Math.Max(minCanvasW, paletteScrollPanel.ClientSize.Width - SystemInformation.VerticalScrollBarWidth - 2);
                    paletteCanvas.Relayout(canvasWidth);
                    paletteScrollPanel.AutoScrollMinSize = new Size(0, paletteCanvas.Height);
                }
            }
        }

        /// <summary>
        /// Reports each visible child of scope whose bounds leave the client area, and each pair of
        /// visible children whose bounds intersect; hidden children are skipped entirely.
        /// </summary>
        private void CheckScopeControls(Control scope, System.Collections.Generic.List<string> errs)
        {
            var rects = new System.Collections.Generic.List<Rectangle>();
            var labels = new System.Collections.Generic.List<string>();
            foreach (Control c in scope.Controls)
            {
                if (!c.Visible) continue;
                Rectangle r = c.Bounds;
                if (r.Left < 0 || r.Top < 0 || r.Right > scope.ClientSize.Width || r.Bottom > scope.ClientSize.Height)
                    errs.Add(scope.Name + ": clipped " + c.GetType().Name + "(" + c.Text + ")=" + r + " in " + scope.ClientSize);
                for (int i = 0; i < rects.Count; i++)
                    if (r.IntersectsWith(rects[i])) errs.Add(scope.Name + ": overlap " + c.GetType().Name + "(" + c.Text + ")=" + r + " vs " + labels[i] + "=" + rects[i]);
                rects.Add(r);
                labels.Add(c.GetType().Name + "(" + c.Text + ")");
            }
        }
        /// <summary>
        /// Checks the header and body always, and the five cards only while visible, returning an
        /// empty list when nothing is clipped or overlapping.
        /// </summary>
        public System.Collections.Generic.List<string> ValidateLayoutForTest()
        {
            var errs = new System.Collections.Generic.List<string>();
            var scopes = new Control[] { headerBar, bodyPanel, pnlQuickBind, pnlSkillsCard, pnlSupplyCard, pnlLootCard, pnlLibraryCard };
            foreach (var p in scopes) if (p != null && (p == headerBar || p == bodyPanel || p.Visible)) CheckScopeControls(p, errs);
            return errs;
        }

        /// <summary>
        /// Opens without a live identity and with an empty character name, so the account may be
        /// resolved from the session.
        /// </summary>
        public void OpenForGame(IntPtr gameHwnd, string preferredUser, bool autoFetch) { OpenForGame(gameHwnd, preferredUser, "", autoFetch, false); }
        /// <summary>
        /// Attaches the panel to a game window, positions it, resolves account and live character,
        /// resets or reselects characters as needed, then shows and activates the form. autoFetch
        /// starts the token or credential lookup for the resolved account.
        /// </summary>
        public void OpenForGame(IntPtr gameHwnd, string preferredUser, string liveCharName, bool autoFetch, bool hasLiveIdentity = true, Point? locationOverride = null)
        {
            this.boundGameHwnd = gameHwnd;
            this.openedWithLiveIdentity = hasLiveIdentity;
            // Without an explicit location, WinManager.ComputePopupLocation places the form
            // relative to the game window using the form's current size.
            Location = locationOverride.HasValue ? locationOverride.Value : WinManager.ComputePopupLocation(gameHwnd, Size, true);
            if (session != null) session.Load();

            string u = (preferredUser ?? "").Trim();
            string liveCha = (liveCharName ?? "").Trim();
            // Session fallback applies only when the caller gave neither a live identity nor a
            // user; a caller-supplied character name is kept.
            if (!hasLiveIdentity && string.IsNullOrEmpty(u) && session != null)
            {
                u = session.ResolveAccountForGameHwnd(gameHwnd, accountStore, null);
                VipSessionState.WindowIdentity wid;
                if (string.IsNullOrEmpty(liveCha) && session.TryGetWindowIdentity(gameHwnd, out wid)) liveCha = wid.ChaName ?? "";
            }

            // Both comparisons ignore case, so reopening for the same user with different capitals
            // keeps the loaded characters.
            bool isAccountChange = !string.Equals(vipActiveUser, u, StringComparison.OrdinalIgnoreCase);
            bool isCharSwitch = !string.Equals(boundLiveCharName, liveCha, StringComparison.OrdinalIgnoreCase);
            boundLiveCharName = liveCha;

            // A different account discards the character list, since those characters belong to
            // the old account; the badge waits for the next fetch.
            if (isAccountChange) 
            { 
                vipChars.Clear(); 
                vipSelectedCharIdx = -1; 
                huntPendingWant = -1;
                if (vipBadge != null) { vipBadge.Text = L10n.T("狀態：等待同步", "Status: Waiting to Sync"); vipBadge.ForeColor = UiTheme.Current.TextDim; }
            }
            else if (isCharSwitch && vipChars.Count > 0)
            {
                // Same account, different live character: the loaded list is reused and only the
                // selection is recalculated.
                huntPendingWant = -1;
                vipSelectedCharIdx = PickBoundCharIndex(u, vipChars, boundLiveCharName);
                OnCharSelected();
            }
            
            vipActiveUser = u;
            if (vipLblAcc != null) vipLblAcc.Text = FormatAccountLabel(u);
            if (vipLblChar != null) vipLblChar.Text = L10n.T("角色：", "Char:");
            RebuildCharComboItems();
            // The title shows the account when known; otherwise it keeps the generic caption.
            if (!string.IsNullOrEmpty(u)) lblTitle.Text = L10n.T("⚔ VIP 內掛設定面板 — ", "⚔ VIP Auto-Hunt Panel — ") + u;
            else lblTitle.Text = L10n.T("⚔ VIP 內掛設定面板（快捷鍵拖曳版）", "⚔ VIP Auto-Hunt Panel (Drag & Drop)");
            LayoutRow1();
            // Show is skipped when already visible, but the form is still brought to the front and
            // activated on every call.
            if (!Visible) Show();
            BringToFront(); Activate();
            if (autoFetch) AutoLoadBoundAccount(u);
        }

        /// <summary>
        /// Reloads the session and prefers the bound window's recorded identity over the current
        /// user, then reruns the account load; it works even if the panel was opened without a
        /// user.
        /// </summary>
        public void ManualResyncChars()
        {
            if (session != null) session.Load();
            string u = (vipActiveUser ?? "").Trim();
            if ((!openedWithLiveIdentity) && string.IsNullOrEmpty(u) && session != null)
            {
                u = session.ResolveAccountForGameHwnd(boundGameHwnd, accountStore, null);
            }
            VipSessionState.WindowIdentity wid;
            // A recorded window identity replaces the account when it has one and always replaces
            // the live character name, even with an empty one.
            if (session != null && session.TryGetWindowIdentity(boundGameHwnd, out wid))
            {
                if (!string.IsNullOrEmpty(wid.ActName)) u = wid.ActName;
                boundLiveCharName = wid.ChaName ?? "";
            }
            vipActiveUser = u;
            if (vipLblAcc != null) vipLblAcc.Text = FormatAccountLabel(u);
            RebuildCharComboItems();
            AutoLoadBoundAccount(u);
        }

        /// <summary>
        /// Hides rather than closes by default so state survives between openings, then refocuses
        /// the bound game window if it still exists; focus errors are ignored.
        /// </summary>
        public void CloseAndReturnToGame()
        {
            IntPtr game = boundGameHwnd;
            this.Hide();
            if (game != IntPtr.Zero && WinManager.IsWindow(game)) { try { WinManager.FocusWindow(game); } catch (Exception) { } }
            if (ExitOnClose) Close();
        }

        /// <summary>
        /// Uses the panel's current live character name.
        /// </summary>
        public int PickBoundCharIndex(string user, System.Collections.Generic.List<VipBotCharInfo> chars) { return PickBoundCharIndex(user, chars, boundLiveCharName); }
        /// <summary>
        /// Chooses which character to select, trying in order: an exact name match with the live
        /// character; among online characters, the session's last-used id, else the first online
        /// one; the last-used id among all; the account's preferred character name; and finally
        /// index 0. Returns -1 only for a null or empty list.
        /// </summary>
        public int PickBoundCharIndex(string user, System.Collections.Generic.List<VipBotCharInfo> chars, string liveChaName)
        {
            if (chars == null || chars.Count == 0) return -1;
            string liveName = (liveChaName ?? "").Trim();
            // Names are compared trimmed and case-insensitively, so a live name of seacaptain
            // matches SeaCaptain.
            if (liveName.Length > 0)
            {
                for (int i = 0; i < chars.Count; i++) if (chars[i] != null && string.Equals((chars[i].Name ?? "").Trim(), liveName, StringComparison.OrdinalIgnoreCase)) return i;
            }

            int lastId = 0;
            // hasLast is false without a session or user, or when the session has no entry for
            // this user.
            bool hasLast = session != null && !string.IsNullOrEmpty(user) && session.LastCharIdByUser.TryGetValue(user, out lastId);

            int firstOnline = -1;
            int lastOnlineMatch = -1;
            for (int i = 0; i < chars.Count; i++)
            {
                if (chars[i] == null || !chars[i].Online) continue;
                if (firstOnline < 0) firstOnline = i;
                if (hasLast && chars[i].CharId == lastId) lastOnlineMatch = i;
            }
            // With [offline A, online B, online C] and a last-used id equal to C's, C is chosen;
            // without a matching last id, B is.
            if (firstOnline >= 0)
            {
                int chosen = (lastOnlineMatch >= 0) ? lastOnlineMatch : firstOnline;
                // Online picks are written back as the user's last-used character, so later
                // openings prefer the same one.
                if (session != null && !string.IsNullOrEmpty(user) && chars[chosen] != null) session.SetLastCharId(user, chars[chosen].CharId, true);
                return chosen;
            }

            // Offline fallback: the last-used character is chosen even when it is not online.
            if (hasLast)
            {
                for (int i = 0; i < chars.Count; i++) if (chars[i] != null && chars[i].CharId == lastId) return i;
            }

            // Only the first account whose user matches is consulted; the loop stops after it
            // whether or not its preferred character is found.
            if (accountStore != null && !string.IsNullOrEmpty(user))
            {
                foreach (AccountStore.Account a in accountStore.Items)
                {
                    if (string.Equals(a.User, user, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(a.PreferredChar))
                    {
                        for (int i = 0; i < chars.Count; i++) if (chars[i] != null && string.Equals((chars[i].Name ?? "").Trim(), a.PreferredChar, StringComparison.OrdinalIgnoreCase)) return i;
                        break;
                    }
                }
            }
            // With no other signal the first character is selected.
            return 0;
        }

        /// <summary>
        /// Decides how to authenticate user: no user shows a not-logged-in state; a cached token
        /// loads state at once; saved credentials log in silently; otherwise the password card is
        /// shown.
        /// </summary>
        private void AutoLoadBoundAccount(string user)
        {
            // Clears any loaded characters so the combo and hunt state cannot point at a previous
            // account.
            if (string.IsNullOrEmpty(user))
            {
                SetQuickBindVisible(false);
                if (vipBadge != null) { vipBadge.Text = L10n.T("狀態：尚未登入", "Status: Not Logged In"); vipBadge.ForeColor = UiTheme.Current.TextDim; }
                vipChars.Clear(); vipSelectedCharIdx = -1; RebuildCharComboItems();
                vipStatusLbl.Text = openedWithLiveIdentity ? L10n.T("此遊戲視窗尚未登入帳號，請先登入角色後再按 VIP 內掛", "This game window is not logged in yet; log into a character first") : L10n.T("找不到對應帳號，請先登入遊戲或從「帳號管家」啟動", "No bound account found; log into game or launch from Accounts");
                vipStatusLbl.ForeColor = UiTheme.Current.Bad;
                LayoutRow1();
                return;
            }
            string token;
            // A cached token is used immediately, and a background refresh may run in parallel.
            if (session != null && session.TryGetToken(user, out token) && !string.IsNullOrEmpty(token))
            {
                SetQuickBindVisible(false);
                MaybeRefreshTokenBackground(user, token);
                FetchStateAsync(user, token, null, true);
                return;
            }
            string pw;
            // Saved credentials come from the session together with the account store.
            if (session != null && session.TryGetSavedCredentials(accountStore, user, out pw))
            {
                SetQuickBindVisible(false);
                SilentAuthAndFetchAsync(user, pw);
                return;
            }
            // Reached only when neither a token nor saved credentials exist.
            if (vipBadge != null) { vipBadge.Text = L10n.T("狀態：待綁定密碼", "Status: Needs Bind"); vipBadge.ForeColor = UiTheme.Current.AccentGlow; }
            SetQuickBindVisible(true);
            vipStatusLbl.Text = L10n.T("偵測到視窗帳號「" + user + "」尚未授權，請於上方輸入一次密碼即可綁定（免重開遊戲）", "Detected window account [" + user + "]; enter password above once to bind without restarting");
            vipStatusLbl.ForeColor = UiTheme.Current.AccentGlow;
            LayoutRow1();
        }

        /// <summary>
        /// Refreshes the token on a worker thread when it has between 0 and 12 hours left: 5 hours
        /// (18000 s) triggers a refresh, while 20 hours or an already expired token does not. The
        /// new token goes to the session; this panel's pending requests keep the old one.
        /// </summary>
        private void MaybeRefreshTokenBackground(string user, string currentToken)
        {
            long rem;
            if (!VipBotClient.TryGetTokenRemainingSeconds(currentToken, out rem)) return;
            // 12 × 3600 = 43200 seconds.
            const long coolingMax = 12L * 3600L;
            if (rem <= 0L || rem >= coolingMax) return;
            // TryBeginAuth guards against a second concurrent auth for the same user; EndAuth runs
            // in finally so the guard is released even when the refresh throws.
            if (session == null || !session.TryBeginAuth(user)) return;
            string api = cfg.ResolveApiBaseUrl();
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    string newTok;
                    if (VipBotClient.RefreshToken(api, currentToken, out newTok) && !string.IsNullOrEmpty(newTok))
                        session.SetToken(user, newTok, false, true);
                }
                catch (Exception) { } finally { session.EndAuth(user); }
            });
        }

        /// <summary>
        /// Logs in with stored credentials off the UI thread and, on success, stores the token and
        /// loads state with re-authentication disabled, so an immediate E_TOKEN cannot cause a
        /// login loop. Failure shows the password card.
        /// </summary>
        private void SilentAuthAndFetchAsync(string user, string pass)
        {
            vipStatusLbl.Text = L10n.T("正在同步帳號階段 ", "Syncing session for ") + user + "...";
            vipStatusLbl.ForeColor = UiTheme.Current.Text;
            string api = cfg.ResolveApiBaseUrl();
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                string tok = "", msg = ""; string err = null; bool ok = false;
                try { ok = VipBotClient.Login(api, user, pass, out tok, out msg); } catch (Exception ex) { err = ex.Message; }
                try
                {
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke(new MethodInvoker(() => {
                            // The error text is the exception message when one was thrown,
                            // otherwise the server message.
                            if (err != null || !ok || string.IsNullOrEmpty(tok)) { SetQuickBindVisible(true); vipStatusLbl.Text = L10n.T("帳號階段同步失敗：", "Session sync failed: ") + (err ?? msg); vipStatusLbl.ForeColor = UiTheme.Current.Bad; return; }
                            if (session != null) session.SetToken(user, tok, false, true);
                            FetchStateAsync(user, tok, null, false);
                        }));
                }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// Loads the account's characters and configs with token, optionally for one character id.
        /// On success it refills vipChars, selects a character and updates the status. With
        /// allowReauth, an E_TOKEN reply drops the token and retries once through saved
        /// credentials.
        /// </summary>
        private void FetchStateAsync(string user, string token, int? charId, bool allowReauth = true)
        {
            vipStatusLbl.Text = L10n.T("正在讀取角色與內掛設定…", "Loading characters & settings...");
            vipStatusLbl.ForeColor = UiTheme.Current.Text;
            string api = cfg.ResolveApiBaseUrl();
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                VipBotStateResponse resp = null; string err = null;
                try { resp = VipBotClient.GetState(api, token, charId); } catch (Exception ex) { err = ex.Message; }
                try
                {
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke(new MethodInvoker(() => {
                            // Transport errors leave the current list and token untouched and only
                            // show the message.
                            if (err != null) { vipStatusLbl.Text = L10n.T("讀取失敗：", "Load failed: ") + err; vipStatusLbl.ForeColor = UiTheme.Current.Bad; return; }
                            if (resp == null || !resp.Ok) {
                                // E_TOKEN removes the stored token first. If re-auth is allowed
                                // and credentials exist, the silent login takes over; otherwise
                                // the password card appears and the failure text is still shown.
                                if (resp != null && resp.Code == "E_TOKEN") { if (session != null) session.RemoveToken(user, true); string pw; if (allowReauth && session != null && session.TryGetSavedCredentials(accountStore, user, out pw)) { SilentAuthAndFetchAsync(user, pw); return; } SetQuickBindVisible(true); }
                                vipStatusLbl.Text = L10n.T("讀取失敗：", "Load failed: ") + (resp != null ? resp.Message : L10n.T("未知錯誤", "Unknown error")); vipStatusLbl.ForeColor = UiTheme.Current.Bad; return;
                            }
                            SetQuickBindVisible(false);
                            vipActiveUser = user; if (vipLblAcc != null) vipLblAcc.Text = FormatAccountLabel(user);
                            // Account-level free-tier values from the response become the fallback
                            // for characters without their own.
                            if (resp.FreeTier != null) { vipFreeEnabled = resp.FreeTier.Enabled; vipFreeRemainingSec = resp.FreeTier.RemainingSec; }
                            lblTitle.Text = L10n.T("⚔ VIP 內掛設定面板 — ", "⚔ VIP Auto-Hunt Panel — ") + user;
                            vipChars.Clear();
                            foreach (VipBotCharInfo ci in resp.Chars) vipChars.Add(ci);
                            if (vipChars.Count > 0) 
                            { 
                                vipSelectedCharIdx = PickBoundCharIndex(user, vipChars, boundLiveCharName); 
                                RebuildCharComboItems(); 
                                OnCharSelected(); 
                            }
                            else { 
                                vipSelectedCharIdx = -1; 
                                RebuildCharComboItems(); 
                                vipBadge.Text = L10n.T("此帳號尚無角色", "No characters on this account"); 
                                vipBadge.ForeColor = UiTheme.Current.TextDim; 
                                RefreshHuntUi(); 
                            }
                            LayoutRow1();
                            VipBotCharInfo curCh = CurrentChar;
                            // With a live identity but no character yet and an offline selection,
                            // the window is taken to be at character select, and the status says
                            // the character will lock once in game.
                            if (curCh != null && openedWithLiveIdentity && string.IsNullOrEmpty(boundLiveCharName) && !curCh.Online) {
                                vipStatusLbl.Text = L10n.T("目前位於選角畫面（帳號 " + user + "）· 進場後自動鎖定角色", "At character select (" + user + ") · Auto-locks when entering map");
                                vipStatusLbl.ForeColor = UiTheme.Current.AccentGlow;
                                return;
                            }
                            vipStatusLbl.Text = curCh == null ? L10n.T("已同步 " + user + "（0 個角色）", "Synced " + user + " (0 chars)") : L10n.T("已同步 " + user + " · " + curCh.Name + (curCh.Online ? " [在線]" : ""), "Synced " + user + " · " + curCh.Name + (curCh.Online ? " [Online]" : ""));
                            vipStatusLbl.ForeColor = UiTheme.Current.Ok;
                        }));
                }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// Applies the selected character: records it as last used when appropriate, updates the
        /// badge from VIP or free-tier status, loads its config into the controls and relays the
        /// first row. Does nothing without a character.
        /// </summary>
        private void OnCharSelected()
        {
            VipBotCharInfo ch = CurrentChar;
            if (ch == null) return;
            // Remembers the selection only when no live character is bound, or when it is the live
            // one, so browsing another character while one is logged in does not change the
            // remembered choice.
            if (session != null && !string.IsNullOrEmpty(vipActiveUser) && (string.IsNullOrEmpty(boundLiveCharName) || string.Equals((ch.Name ?? "").Trim(), boundLiveCharName, StringComparison.OrdinalIgnoreCase)))
                session.SetLastCharId(vipActiveUser, ch.CharId, true);
            if (vipLblChar != null) vipLblChar.Text = L10n.T("角色：", "Char:");
            // Rebuilds the combo only when its selection disagrees with vipSelectedCharIdx, as
            // after a programmatic change.
            if (vipCmbChar != null && vipCmbChar.SelectedIndex != vipSelectedCharIdx) RebuildCharComboItems();
            
            if (ch.FreeTier != null) {
                vipFreeEnabled = ch.FreeTier.Enabled;
                vipFreeRemainingSec = ch.FreeTier.RemainingSec;
            }

            // Badge priority is VIP expiry, then free tier with the remaining time (accent colour
            // while time remains, red at zero), then a non-VIP notice.
            if (ch.IsVip) { vipBadge.Text = L10n.T("VIP 有效：", "VIP Active: ") + UiPaint.FormatVipExp(ch.VipExpDisplay); vipBadge.ForeColor = UiTheme.Current.Ok; }
            else if (vipFreeEnabled) { vipBadge.Text = L10n.T("免費版 · 今日剩餘 ", "Free Tier · Left ") + VipHuntCfg.FormatRemaining(vipFreeRemainingSec) + L10n.T(" · 限三幻副本", " · 3 Phantoms"); vipBadge.ForeColor = vipFreeRemainingSec > 0 ? UiTheme.Current.AccentGlow : UiTheme.Current.Bad; }
            else { vipBadge.Text = L10n.T("非 VIP / 已過期", "Non-VIP / Expired"); vipBadge.ForeColor = UiTheme.Current.Bad; }
            ApplyConfigToUi(ch.Config);
            LayoutRow1();
        }

        /// <summary>
        /// Writes a config into every control under the guard, clamping values to control ranges,
        /// then refreshes labels and hunt state once; null is treated as default config.
        /// </summary>
        private void ApplyConfigToUi(VipBotConfigDto c)
        {
            if (c == null) c = new VipBotConfigDto();
            vipSyncingUi = true;
            try
            {
                // Clamped to 200–5000, so a stored radius of 100 shows as 200 and is saved back as
                // 200.
                numVipRadius.Value = Math.Max(200, Math.Min(5000, c.Radius));
                int hp = Math.Max(0, Math.Min(95, c.HpPct));
                int sp = Math.Max(0, Math.Min(95, c.SpPct));
                int ff = Math.Max(0, Math.Min(95, c.FairyFoodPct));
                numVipHp.Value = hp; sldHp.Value = hp;
                numVipSp.Value = sp; sldSp.Value = sp;
                numFairyFoodPct.Value = ff; sldFood.Value = ff;

                // Any mode other than "auto" or "none" unchecks both boxes, which means custom
                // order.
                chkSkillsAuto.Checked = (c.SkillsMode == "auto");
                chkSkillsNone.Checked = (c.SkillsMode == "none");
                slotNormal.ItemId = Math.Max(0, c.NormalId);
                // Slots beyond the config's list are emptied; skills past the eighth are not
                // shown.
                for (int i = 0; i < 8; i++) skillSlots[i].ItemId = (c.Skills != null && i < c.Skills.Count) ? c.Skills[i] : 0;
                slotHp.ItemId = Math.Max(0, c.HpItemId);
                slotSp.ItemId = Math.Max(0, c.SpItemId);
                slotFairyFood.ItemId = Math.Max(0, c.FairyFoodId);
                slotFairyFruit.ItemId = Math.Max(0, c.FairyFruitId);
                chkFairyFruitAuto.Checked = (c.FairyFruitAuto == 1);
                chkLootAll.Checked = VipLootUi.CheckedFromMode(c.LootMode);
            }
            finally { vipSyncingUi = false; }
            RefreshSkillsUiState(); RefreshSupplyLabels();
            // Server autohunt values are taken only when no test context is pinned.
            if (!huntTestForce) { huntServerAutohunt = c.Autohunt; huntServerOrigin = c.Origin ?? ""; }
            RefreshHuntUi();
        }

        /// <summary>
        /// Reads the controls into a new config. Ids below zero become 0, skills come from
        /// CollectHotbarSkills in slot order, and both loot lists are sent empty.
        /// </summary>
        private VipBotConfigDto ReadConfigFromUi()
        {
            var dto = new VipBotConfigDto();
            dto.Radius = (int)numVipRadius.Value;
            dto.HpPct = (int)numVipHp.Value;
            dto.SpPct = (int)numVipSp.Value;
            dto.HpItemId = Math.Max(0, slotHp.ItemId);
            dto.SpItemId = Math.Max(0, slotSp.ItemId);
            dto.FairyFoodId = Math.Max(0, slotFairyFood.ItemId);
            dto.FairyFoodPct = (int)numFairyFoodPct.Value;
            dto.FairyFruitId = Math.Max(0, slotFairyFruit.ItemId);
            dto.FairyFruitAuto = chkFairyFruitAuto.Checked ? 1 : 0;

            dto.Skills = CollectHotbarSkills();
            // Mode precedence: basic-only wins, then auto when checked or when no skills are
            // placed, else custom.
            if (chkSkillsNone.Checked) dto.SkillsMode = "none";
            else if (chkSkillsAuto.Checked || dto.Skills.Count == 0) dto.SkillsMode = "auto";
            else dto.SkillsMode = "custom";

            dto.NormalId = Math.Max(0, slotNormal.ItemId);
            dto.LootMode = VipLootUi.ModeFromChecked(chkLootAll.Checked);
            dto.LootCats.Clear();
            dto.LootIds.Clear();
            return dto;
        }

        /// <summary>
        /// Only resets the controls; nothing is sent until Apply Settings is pressed.
        /// </summary>
        private void ResetDefaults()
        {
            ApplyConfigToUi(new VipBotConfigDto());
            vipStatusLbl.Text = L10n.T("已重設為預設值（請按「套用設定」儲存至伺服器）", "Reset to defaults (click Apply Settings to save)");
            vipStatusLbl.ForeColor = UiTheme.Current.Text;
        }

        /// <summary>
        /// Sends the current controls as the selected character's config and, on success, shows the
        /// config the server returned. It first makes sure a character and a token exist, otherwise
        /// it restarts the account load.
        /// </summary>
        private void SaveCurrent()
        {
            VipBotCharInfo ch = CurrentChar;
            // Without a character, a known account triggers a reload; with no account only a
            // message is shown.
            if (ch == null) { if (!string.IsNullOrEmpty(vipActiveUser)) AutoLoadBoundAccount(vipActiveUser); else { vipStatusLbl.Text = L10n.T("尚未同步到角色資料，請稍候或重開面板", "Character not synced yet; please wait or reopen panel"); vipStatusLbl.ForeColor = UiTheme.Current.Bad; } return; }
            string tok = "";
            if (string.IsNullOrEmpty(vipActiveUser) || session == null || !session.TryGetToken(vipActiveUser, out tok) || string.IsNullOrEmpty(tok)) { AutoLoadBoundAccount(vipActiveUser); return; }
            var dto = ReadConfigFromUi();
            string api = cfg.ResolveApiBaseUrl();
            // Disabled until the reply so a double click cannot send two saves; it is enabled
            // again on every reply path.
            bVipSave.Enabled = false;
            vipStatusLbl.Text = L10n.T("正在儲存 " + ch.Name + " 的內掛設定…", "Saving settings for " + ch.Name + "...");
            vipStatusLbl.ForeColor = UiTheme.Current.Text;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                VipBotStateResponse resp = null; VipBotConfigDto saved = null; bool isVip = false; string vipExpDisp = ""; string err = null;
                try { resp = VipBotClient.SaveConfig(api, tok, ch.CharId, dto, out saved, out isVip, out vipExpDisp); } catch (Exception ex) { err = ex.Message; }
                try
                {
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke(new MethodInvoker(() => {
                            bVipSave.Enabled = true;
                            if (err != null) { vipStatusLbl.Text = L10n.T("儲存失敗：", "Save failed: ") + err; vipStatusLbl.ForeColor = UiTheme.Current.Bad; return; }
                            if (resp == null || !resp.Ok) { if (resp != null && resp.Code == "E_TOKEN" && session != null) session.RemoveToken(vipActiveUser, true); vipStatusLbl.Text = L10n.T("儲存失敗：", "Save failed: ") + (resp != null ? resp.Message : L10n.T("未知錯誤", "Unknown error")); vipStatusLbl.ForeColor = UiTheme.Current.Bad; return; }
                            ch.IsVip = isVip; ch.VipExpDisplay = vipExpDisp;
                            // The returned config replaces the local one and is re-applied, so
                            // values the server changed are visible.
                            if (saved != null) { ch.Config = saved; ApplyConfigToUi(saved); }
                            vipStatusLbl.Text = L10n.T("已儲存「" + ch.Name + "」", "Saved [" + ch.Name + "]") + VipHuntCfg.SavedEffect;
                            vipStatusLbl.ForeColor = UiTheme.Current.Ok;
                        }));
                }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// Collects the inputs for hunt-button state: from pinned test values when set, otherwise
        /// from the current character, falling back to account-level free-tier values. It also
        /// copies the character's autohunt and origin into the hunt fields.
        /// </summary>
        private void ResolveHuntContext(out bool hasChar, out bool isVip, out int serverAh, out bool freeEnabled, out int freeRemSec)
        {
            if (huntTestForce) { hasChar = huntTestHasChar; isVip = huntTestIsVip; serverAh = huntServerAutohunt; freeEnabled = huntTestFreeEnabled; freeRemSec = huntTestFreeRemainingSec; return; }
            VipBotCharInfo ch = CurrentChar;
            hasChar = (ch != null); isVip = false; serverAh = 0;
            freeEnabled = vipFreeEnabled; freeRemSec = vipFreeRemainingSec;
            if (!hasChar) return;
            isVip = ch.IsVip;
            if (ch.FreeTier != null) {
                freeEnabled = ch.FreeTier.Enabled;
                freeRemSec = ch.FreeTier.RemainingSec;
            }
            // A side effect: every RefreshHuntUi call re-reads autohunt from the character's
            // stored config.
            if (ch.Config != null) { huntServerAutohunt = ch.Config.Autohunt; huntServerOrigin = ch.Config.Origin ?? ""; }
            serverAh = huntServerAutohunt;
        }

        /// <summary>
        /// On the free tier, turns off the VIP-only controls and shows lock texts; otherwise turns
        /// them on and restores normal texts.
        /// </summary>
        private void ApplyTierLockUi(bool hasChar, bool isVip, bool freeEnabled, int freeRemSec)
        {
            // freeTier means a non-VIP character with free tier enabled; vipLocked is true
            // whenever freeTier is false and is assigned to each control's Enabled.
            bool freeTier = hasChar && !isVip && freeEnabled;
            bool vipLocked = !freeTier;
            if (numVipRadius != null) numVipRadius.Enabled = vipLocked;
            if (bRad500 != null) bRad500.Enabled = vipLocked;
            if (bRad1000 != null) bRad1000.Enabled = vipLocked;
            if (bRad1500 != null) bRad1500.Enabled = vipLocked;
            if (bRad2000 != null) bRad2000.Enabled = vipLocked;
            if (chkSkillsAuto != null) chkSkillsAuto.Enabled = vipLocked;
            if (chkSkillsNone != null) chkSkillsNone.Enabled = vipLocked;
            if (bClearSkills != null) bClearSkills.Enabled = vipLocked;
            if (sldHp != null) sldHp.Enabled = vipLocked;
            if (numVipHp != null) numVipHp.Enabled = vipLocked;
            if (sldSp != null) sldSp.Enabled = vipLocked;
            if (numVipSp != null) numVipSp.Enabled = vipLocked;
            if (sldFood != null) sldFood.Enabled = vipLocked;
            if (numFairyFoodPct != null) numFairyFoodPct.Enabled = vipLocked;
            if (chkFairyFruitAuto != null) chkFairyFruitAuto.Enabled = vipLocked;
            if (chkLootAll != null) chkLootAll.Enabled = vipLocked;

            // Free tier dims the skill slots; leaving the free tier does not undim them here, so
            // RefreshSkillsUiState restores dimming when it next runs.
            if (freeTier)
            {
                for (int i = 0; i < 8; i++) if (skillSlots[i] != null) skillSlots[i].Dimmed = true;
                if (lblOriginHint != null) lblOriginHint.Text = VipHuntCfg.FreeOriginHint;
                if (lblDragTip != null) { lblDragTip.Text = L10n.T("🔒 半徑/技能/藥水/精靈/拾取為 VIP 專屬（免費版固定半徑1000／僅普攻）", "🔒 Radius/Skills/Potions/Fairy/Loot are VIP Only (Free: R=1000, Basic Only)"); lblDragTip.ForeColor = UiTheme.Current.AccentGlow; }
                if (lblSkillBarHint != null) { lblSkillBarHint.Text = L10n.T("🔒 主動技能為 VIP 專屬（免費版強制僅用普通攻擊）", "🔒 Active skills are VIP Only (Free Tier uses Basic Attack only)"); lblSkillBarHint.ForeColor = UiTheme.Current.AccentGlow; }
                if (lblSupplyTitle != null) lblSupplyTitle.Text = L10n.T("◆ 自動藥水 & 精靈照護 🔒 VIP 專屬（免費版停用）", "◆ Auto-Potions & Fairy Care 🔒 VIP Only (Disabled in Free)");
                if (chkLootAll != null) chkLootAll.Text = L10n.T("自動拾取（所有掉落物）🔒 VIP 專屬", "Auto-Loot (All Drops) 🔒 VIP Only");
                if (vipBadge != null && !huntTestForce) { vipBadge.Text = L10n.T("免費版 · 今日剩餘 ", "Free Tier · Left ") + VipHuntCfg.FormatRemaining(freeRemSec) + L10n.T(" · 限三幻副本", " · 3 Phantoms"); vipBadge.ForeColor = freeRemSec > 0 ? UiTheme.Current.AccentGlow : UiTheme.Current.Bad; }
            }
            else
            {
                if (lblOriginHint != null) lblOriginHint.Text = VipHuntCfg.EffectHint;
                if (lblDragTip != null) { lblDragTip.Text = L10n.T("從右方拖曳圖標入格仔 · 右鍵／拖出清空", "Drag icon from right · Right-click/drag out to clear"); lblDragTip.ForeColor = UiTheme.Current.TextDim; }
                if (lblSupplyTitle != null) lblSupplyTitle.Text = L10n.T("◆ 自動藥水 & 精靈照護（拖入道具，留空＝自動／停用）", "◆ Auto-Potions & Fairy Care (drag item; empty = auto/off)");
                if (chkLootAll != null) chkLootAll.Text = VipLootUi.AllText;
            }
        }

        /// <summary>
        /// Seconds left in the pending start/stop window, rounded up, or 0. A window ending 1.3 s
        /// from now gives 2; a passed window also clears huntPendingWant.
        /// </summary>
        private int HuntSecondsLeft()
        {
            if (huntPendingWant < 0) return 0;
            double left = (huntPendingUntilUtc - DateTime.UtcNow).TotalSeconds;
            if (left <= 0) { huntPendingWant = -1; return 0; }
            return (int)Math.Ceiling(left);
        }

        /// <summary>
        /// Recomputes the hunt button's enabled state, caption and tone and the status text from
        /// the current context and any pending request, then applies the tier lock.
        /// </summary>
        private void RefreshHuntUi()
        {
            if (bVipHunt == null || lblHuntState == null) return;
            bool hasChar, isVip, freeEnabled;
            int serverAh, freeRemSec;
            ResolveHuntContext(out hasChar, out isVip, out serverAh, out freeEnabled, out freeRemSec);
            int left = HuntSecondsLeft();

            // Enabling is decided before text and tone, all by VipHuntCfg from the same inputs.
            bVipHunt.Enabled = VipHuntCfg.ButtonEnabled(hasChar, isVip, freeEnabled, freeRemSec, serverAh);
            bVipHunt.Text = VipHuntCfg.ButtonText(hasChar, isVip, serverAh, huntPendingWant, left, freeEnabled, freeRemSec);
            var tone = VipHuntCfg.ButtonTone(hasChar, isVip, serverAh, huntPendingWant, left, freeEnabled, freeRemSec);
            bVipHunt.Primary = true;
            bVipHunt.Danger = (tone == "red");
            bVipHunt.Invalidate();

            lblHuntState.Text = VipHuntCfg.StatusText(hasChar, isVip, serverAh, huntPendingWant, left, freeEnabled, freeRemSec);
            // && binds tighter than ||, so this is red when there is no character, or for a
            // non-VIP when free tier is off, or when free time is used up and autohunt is not 1.
            if (!hasChar || (!isVip && (!freeEnabled || freeRemSec <= 0 && serverAh != 1)))
                lblHuntState.ForeColor = UiTheme.Current.Bad;
            else if (left > 0) lblHuntState.ForeColor = UiTheme.Current.AccentGlow;
            else if (serverAh == 1) lblHuntState.ForeColor = UiTheme.Current.Ok;
            else if (!isVip && freeEnabled != false) lblHuntState.ForeColor = UiTheme.Current.AccentGlow;
            else lblHuntState.ForeColor = UiTheme.Current.TextDim;

            // Non-VIP characters get the free-tier hint or the non-VIP hint; VIP characters and
            // the no-character case get the general tip.
            if (hasChar && !isVip) {
                slotTip.SetToolTip(bVipHunt, freeEnabled ? VipHuntCfg.FreeOriginHint + "。" + VipHuntCfg.EffectTip : VipHuntCfg.NonVipHint);
            } else {
                slotTip.SetToolTip(bVipHunt, VipHuntCfg.EffectTip);
            }

            ApplyTierLockUi(hasChar, isVip, freeEnabled, freeRemSec);
        }

        /// <summary>
        /// Runs every second while visible: redraws hunt state so countdowns advance, and polls the
        /// server every fifth tick unless a test context is pinned.
        /// </summary>
        private void OnHuntTimer()
        {
            RefreshHuntUi();
            huntPollTick++;
            if (huntTestForce || (huntPollTick % 5) != 0) return;
            PollHuntState();
        }

        /// <summary>
        /// Fetches state for the current character in the background and merges online flags,
        /// level, VIP status and autohunt into the loaded list without replacing the user's unsaved
        /// edits.
        /// </summary>
        private void PollHuntState()
        {
            if (huntTestForce || session == null || string.IsNullOrEmpty(vipActiveUser)) return;
            string tok;
            if (!session.TryGetToken(vipActiveUser, out tok) || string.IsNullOrEmpty(tok)) return;
            VipBotCharInfo ch = CurrentChar;
            if (ch == null) return;
            string api = cfg.ResolveApiBaseUrl();
            int charId = ch.CharId;
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try
                {
                    VipBotStateResponse st = VipBotClient.GetState(api, tok, charId);
                    if (st == null || !st.Ok || st.Chars == null) return;
                    VipBotCharInfo found = null;
                    foreach (VipBotCharInfo x in st.Chars) { if (x != null && x.CharId == charId) { found = x; break; } }
                    if (found == null || found.Config == null) return;
                    // Checked on the worker thread before BeginInvoke, since calling it on a
                    // disposed form throws.
                    if (IsDisposed || !IsHandleCreated) return;
                    BeginInvoke(new MethodInvoker(() => {
                        bool onlineChanged = false;
                        int downToUpIdx = -1;
                        // Matches characters by id; on an online change it records the first
                        // character that came online.
                        for (int i = 0; i < vipChars.Count; i++)
                        {
                            VipBotCharInfo existing = vipChars[i];
                            if (existing == null) continue;
                            for (int j = 0; j < st.Chars.Count; j++)
                            {
                                VipBotCharInfo newStats = st.Chars[j];
                                if (newStats != null && newStats.CharId == existing.CharId)
                                {
                                    if (existing.Online != newStats.Online)
                                    {
                                        onlineChanged = true;
                                        if (!existing.Online && newStats.Online && downToUpIdx < 0) downToUpIdx = i;
                                        existing.Online = newStats.Online;
                                    }
                                    existing.Level = newStats.Level;
                                    existing.IsVip = newStats.IsVip;
                                    existing.VipExpDisplay = newStats.VipExpDisplay;
                                    if (newStats.Config != null) { existing.Config.Autohunt = newStats.Config.Autohunt; existing.Config.Origin = newStats.Config.Origin ?? ""; }
                                    break;
                                }
                            }
                        }
                        // With no live character bound and the current selection offline or
                        // missing, a character that just came online is selected automatically,
                        // unless the combo list is open.
                        if (string.IsNullOrEmpty(boundLiveCharName) && downToUpIdx >= 0)
                        {
                            if (CurrentChar == null || !CurrentChar.Online)
                            {
                                if (vipCmbChar == null || !vipCmbChar.DroppedDown)
                                {
                                    vipSelectedCharIdx = downToUpIdx;
                                    RebuildCharComboItems();
                                    OnCharSelected();
                                    return;
                                }
                            }
                        }
                        if (onlineChanged)
                        {
                            // Online changes alter combo text, so items are rebuilt, but not while
                            // the list is dropped down.
                            if (vipCmbChar == null || !vipCmbChar.DroppedDown) { RebuildCharComboItems(); LayoutRow1(); }
                        }
                        // ch is the character captured when the poll started, so a selection
                        // changed in the meantime does not redirect the update.
                        ch.IsVip = found.IsVip;
                        if (found.FreeTier != null) {
                            ch.FreeTier = found.FreeTier;
                            vipFreeEnabled = found.FreeTier.Enabled;
                            vipFreeRemainingSec = found.FreeTier.RemainingSec;
                        }
                        ch.Config.Autohunt = found.Config.Autohunt;
                        ch.Config.Origin = found.Config.Origin ?? "";
                        if (!huntTestForce) { huntServerAutohunt = found.Config.Autohunt; huntServerOrigin = ch.Config.Origin; }
                        RefreshHuntUi();
                    }));
                }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// Sends a start or stop request for the current character. On success it stores the
        /// returned config and opens a two-second pending window; on failure it shows the server
        /// message and may mark the character non-VIP.
        /// </summary>
        private void ToggleHunt()
        {
            bool hasChar, isVip, freeEnabled;
            int serverAh, freeRemSec;
            ResolveHuntContext(out hasChar, out isVip, out serverAh, out freeEnabled, out freeRemSec);

            // Re-checks eligibility at click time and only redraws when the button should not be
            // usable.
            if (!VipHuntCfg.ButtonEnabled(hasChar, isVip, freeEnabled, freeRemSec, serverAh)) { RefreshHuntUi(); return; }
            string tok = "";
            if (string.IsNullOrEmpty(vipActiveUser) || session == null || !session.TryGetToken(vipActiveUser, out tok) || string.IsNullOrEmpty(tok)) { AutoLoadBoundAccount(vipActiveUser); return; }
            VipBotCharInfo ch = CurrentChar;
            if (ch == null) { AutoLoadBoundAccount(vipActiveUser); return; }
            // The caption decides start versus stop, so it must reflect the last refresh.
            bool start = VipHuntCfg.IsStartAction(bVipHunt.Text);
            string api = cfg.ResolveApiBaseUrl();
            // Disabled until the reply; the later RefreshHuntUi call decides whether it comes back
            // enabled.
            bVipHunt.Enabled = false;
            lblHuntState.Text = start ? L10n.T("正在請求啟動…", "Starting...") : L10n.T("正在請求停止…", "Stopping...");

            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                VipBotStateResponse resp = null; VipBotConfigDto saved = null; bool vip = false; string vipExp = ""; string err = null;
                try { resp = VipBotClient.SaveHunt(api, tok, ch.CharId, start, out saved, out vip, out vipExp); } catch (Exception ex) { err = ex.Message; }
                try
                {
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke(new MethodInvoker(() =>
                        {
                            if (err != null) { lblHuntState.Text = L10n.T("啟動失敗：", "Failed: ") + err; lblHuntState.ForeColor = UiTheme.Current.Bad; RefreshHuntUi(); return; }
                            if (resp == null || !resp.Ok) {
                                if (resp != null && resp.Code == "E_TOKEN" && session != null) session.RemoveToken(vipActiveUser, true);
                                string msg = resp != null && !string.IsNullOrEmpty(resp.Message) ? resp.Message : L10n.T("啟動失敗", "Failed");
                                if (resp != null && resp.FreeTier != null) {
                                    ch.FreeTier = resp.FreeTier;
                                    vipFreeEnabled = resp.FreeTier.Enabled;
                                    vipFreeRemainingSec = resp.FreeTier.RemainingSec;
                                }
                                // A failure message containing "VIP" marks the character non-VIP
                                // locally, so the tier lock applies without waiting for the next
                                // poll.
                                if (resp != null && resp.Message != null && resp.Message.IndexOf("VIP", StringComparison.Ordinal) >= 0) ch.IsVip = false;
                                RefreshHuntUi();
                                lblHuntState.Text = msg; lblHuntState.ForeColor = UiTheme.Current.Bad;
                                if (vipStatusLbl != null) {
                                    vipStatusLbl.Text = msg;
                                    vipStatusLbl.ForeColor = UiTheme.Current.Bad;
                                }
                                return;
                            }
                            ch.IsVip = vip; ch.VipExpDisplay = vipExp;
                            if (resp != null && resp.FreeTier != null) {
                                ch.FreeTier = resp.FreeTier;
                                vipFreeEnabled = resp.FreeTier.Enabled;
                                vipFreeRemainingSec = resp.FreeTier.RemainingSec;
                            }
                            if (saved != null) { ch.Config = saved; huntServerAutohunt = saved.Autohunt; huntServerOrigin = saved.Origin ?? ""; }
                            // The pending window shows the requested state immediately, even
                            // before polling confirms it.
                            huntPendingWant = start ? 1 : 0;
                            huntPendingUntilUtc = DateTime.UtcNow.AddSeconds(2.0);
                            RefreshHuntUi();
                            // A successful non-VIP start also shows the free-tier limits in the
                            // bottom status.
                            if (!vip) {
                                if (start && vipStatusLbl != null) {
                                    vipStatusLbl.Text = L10n.T("【免費內掛】限三幻副本（雷霆/沙嵐/冰狼）· 僅普攻 · 半徑1000 · 不吃水不撿物", "Free Auto-Hunt: 3 Phantoms Only · Basic Only · R=1000 · No Pots/Loot");
                                    vipStatusLbl.ForeColor = UiTheme.Current.AccentGlow;
                                }
                            }
                        }));
                }
                catch (Exception) { }
            });
        }

        /// <summary>
        /// Renders a populated panel to a PNG in the requested language: builds an off-screen form,
        /// fills sample characters, lays out and draws it. The previous language is restored in
        /// finally, even if rendering throws.
        /// </summary>
        public static void RenderPreviewPng(Cfg cfg, Log log, AccountStore accounts, VipSessionState session, string lang, string outPngPath)
        {
            string saved = L10n.Current;
            try
            {
                L10n.Current = L10n.Normalize(lang);
                using (InGameVipForm f = new InGameVipForm(cfg, log, accounts, session))
                {
                    // Placed far off-screen and not topmost so showing it for drawing does not
                    // cover the desktop.
                    f.StartPosition = FormStartPosition.Manual; f.TopMost = false; f.Location = new Point(-32000, -32000);
                    f.vipActiveUser = "captain88";
                    f.boundLiveCharName = L10n.T("海盜船長", "SeaCaptain");
                    if (f.vipLblAcc != null) f.vipLblAcc.Text = FormatAccountLabel("captain88");
                    if (f.lblTitle != null) f.lblTitle.Text = L10n.T("⚔ VIP 內掛設定面板 — ", "⚔ VIP Auto-Hunt Panel — ") + "captain88";
                    var c1 = new VipBotCharInfo { CharId = 101, Name = L10n.T("倉庫小號", "BankAlt"), Level = 45, Online = false, IsVip = false };
                    var c2 = new VipBotCharInfo { CharId = 202, Name = L10n.T("海盜船長", "SeaCaptain"), Level = 85, Online = true, IsVip = true, VipExpDisplay = "2026-12-31 23:59" };
                    c2.Config.Radius = 1500; c2.Config.SkillsMode = "custom"; c2.Config.Skills.Add(3); c2.Config.Skills.Add(81); c2.Config.HpItemId = 852; c2.Config.HpPct = 65; c2.Config.Autohunt = 1;
                    f.Show(); f.ApplyCharsForTest(new List<VipBotCharInfo> { c1, c2 });
                    if (f.vipStatusLbl != null) { f.vipStatusLbl.Text = L10n.T("已即時綁定此視窗角色：海盜船長 (Lv.85) [在線] ★", "Bound window character: SeaCaptain (Lv.85) [Online] ★"); f.vipStatusLbl.ForeColor = UiTheme.Current.Ok; }
                    // DoEvents is pumped twice around Refresh so pending layout and paint messages
                    // are processed before DrawToBitmap.
                    f.LayoutControls(); f.PerformLayout(); Application.DoEvents(); f.Refresh(); Application.DoEvents();
                    using (Bitmap bmp = new Bitmap(f.Width, f.Height)) { f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height)); string d = Path.GetDirectoryName(outPngPath); if (!string.IsNullOrEmpty(d)) Directory.CreateDirectory(d); bmp.Save(outPngPath, System.Drawing.Imaging.ImageFormat.Png); }
                    f.Hide();
                }
            }
            finally { L10n.Current = saved; }
        }

        /// <summary>
        /// Same off-screen rendering as RenderPreviewPng, but with the password card shown and the
        /// awaiting-bind badge and status texts.
        /// </summary>
        public static void RenderQuickBindPreviewPng(Cfg cfg, Log log, AccountStore accounts, VipSessionState session, string lang, string outPngPath)
        {
            string saved = L10n.Current;
            try
            {
                L10n.Current = L10n.Normalize(lang);
                using (InGameVipForm f = new InGameVipForm(cfg, log, accounts, session))
                {
                    f.StartPosition = FormStartPosition.Manual; f.TopMost = false; f.Location = new Point(-32000, -32000);
                    string testUser = "manual99";
                    string testCha = L10n.T("夢之劍聖", "DreamBlade");
                    if (f.lblTitle != null) f.lblTitle.Text = L10n.T("⚔ VIP 內掛設定面板 — ", "⚔ VIP Auto-Hunt Panel — ") + testUser;
                    f.Show();
                    // Called after Show so the form resize from SetQuickBindVisible happens on a
                    // created window before drawing.
                    f.ShowQuickBindForTest(testUser, testCha);
                    if (f.vipBadge != null) { f.vipBadge.Text = L10n.T("狀態：待綁定密碼", "Status: Needs Bind"); f.vipBadge.ForeColor = UiTheme.Current.AccentGlow; }
                    if (f.vipStatusLbl != null) { f.vipStatusLbl.Text = L10n.T("偵測到視窗帳號「" + testUser + "」尚未授權，請於上方輸入一次密碼即可綁定（免重開遊戲）", "Detected window account [" + testUser + "]; enter password above once to bind without restarting"); f.vipStatusLbl.ForeColor = UiTheme.Current.AccentGlow; }
                    f.LayoutControls(); f.PerformLayout(); Application.DoEvents(); f.Refresh(); Application.DoEvents();
                    using (Bitmap bmp = new Bitmap(f.Width, f.Height)) {
                        f.DrawToBitmap(bmp, new Rectangle(0, 0, f.Width, f.Height));
                        string d = Path.GetDirectoryName(outPngPath); if (!string.IsNullOrEmpty(d)) Directory.CreateDirectory(d);
                        bmp.Save(outPngPath, System.Drawing.Imaging.ImageFormat.Png);
                    }
                    f.Hide();
                }
            }
            finally { L10n.Current = saved; }
        }
    }
}
