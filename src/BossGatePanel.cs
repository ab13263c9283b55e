/*
 * Builds and runs an in-game settings window for the mod's config entries, drawn from OnGUI while
 * open. A static model of pages and settings is built once and its texts resolved per language;
 * edits live only in a draft keyed by setting and compared against Current, the server's reported
 * value on a remote game or the entry's own value otherwise. Every change bumps _version, which
 * makes Recompute rebuild alerts, examples, tables and counts and makes cached layouts measure
 * again. Saving applies the draft locally through PanelAdmin or sends one request answered in
 * OnAdminResult, while Update re-reads the rights every second.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using BepInEx.Configuration;
using UnityEngine;

namespace BossGate
{
    /// <summary>
    /// The in-game settings panel: every setting explains what it does, the admin's changes are saved
    /// for real (writing the config files and updating what the game applies), what the bosses are doing
    /// right now is shown as well, and non-admins see a read-only summary.
    ///
    /// Everything is drawn with the built-in IMGUI (no Unity UI objects, no assets).
    /// </summary>
    internal sealed partial class BossGatePanel : MonoBehaviour
    {
        /// <summary>
        /// The component whose enabled flag Open and Close switch; IsOpen and Open need it to be
        /// set.
        /// </summary>
        internal static BossGatePanel Instance;
        /// <summary>
        /// True from Open to Close; Update and OnGUI do nothing while it is false.
        /// </summary>
        private static bool _open;
        /// <summary>
        /// Index into _pages of the page shown; ShowAllowedPage moves it back to 0 when the player
        /// may not see that page.
        /// </summary>
        private static int _pageIndex;
        /// <summary>
        /// Time of opening, used to ignore an Escape within 0.2 seconds of it.
        /// </summary>
        private static float _openedAt;

        // Rights of the local player, as last read by ReadRights.
        private static bool _isRemote;
        /// <summary>
        /// Last value of Terminal.m_cheat read by ReadRights; false when reading it throws.
        /// </summary>
        private static bool _cheat;
        /// <summary>
        /// True on the server itself, or when the remote server reports a panel protocol of at
        /// least PanelAdmin.Protocol.
        /// </summary>
        private static bool _serverSupports;
        /// <summary>
        /// The edit right as decided by ReadRights; Open resets it to false until the first read.
        /// </summary>
        private static bool _canEdit;
        private static int _serverAnswer;     // 1: the server answered, 0: no answer yet, -1: refused
        /// <summary>
        /// Set once a server answer carried values; a remote player cannot edit before that, since
        /// Current would have nothing from the server.
        /// </summary>
        private static bool _valuesKnown;
        /// <summary>
        /// Asks ReadRights to send a Read request as soon as its half-second spacing allows.
        /// </summary>
        private static bool _readWanted;
        /// <summary>
        /// Starts in the past so a rights check is due at once.
        /// </summary>
        private static float _rightsCheckedAt = -10f;
        /// <summary>
        /// -100 lets the first Read go out without waiting for the 0.5 and 5 second spacing.
        /// </summary>
        private static float _readSentAt = -100f;
        /// <summary>
        /// Values reported by the server, keyed by entry; only used on a remote game, where Current
        /// reads them first.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, object> _serverValues =
            new Dictionary<ConfigEntryBase, object>();

        // The draft: what the admin typed and has not saved yet.
        private static readonly Dictionary<Setting, object> _draft = new Dictionary<Setting, object>();
        /// <summary>
        /// Raw text of a number box while it is being edited; its presence also marks that an edit
        /// has started (see DrawNumber).
        /// </summary>
        private static readonly Dictionary<Setting, string> _fieldText = new Dictionary<Setting, string>();
        /// <summary>
        /// Settings whose box holds text that is not a whole number in range; each counts as an
        /// error until fixed or left.
        /// </summary>
        private static readonly HashSet<Setting> _fieldInvalid = new HashSet<Setting>();
        /// <summary>
        /// The setting whose number box has keyboard focus, kept up to date by TrackFocus.
        /// </summary>
        private static Setting _focusedField;
        /// <summary>
        /// Whether a draft existed, and its value, when typing in the focused box began; LeaveField
        /// restores them.
        /// </summary>
        private static bool _focusStartHad;
        private static object _focusStartValue;
        /// <summary>
        /// Change counter that layouts, tables and Recompute compare against; starting at 1 against
        /// _computedVersion -1 makes the first Recompute run.
        /// </summary>
        private static int _version = 1;
        private static int _computedVersion = -1;
        /// <summary>
        /// Errors on settings the save would change, recounted by Recompute; _warningCount below
        /// counts all warnings.
        /// </summary>
        private static int _errorCount;
        private static int _warningCount;

        /// <summary>
        /// The dialog shown over the panel, if any; while set, clicks only reach the dialog.
        /// </summary>
        private static Overlay _overlay;
        private static string _toast = "";
        /// <summary>
        /// 0 neutral, 1 success, 2 failure; DrawFooter picks the text style from it.
        /// </summary>
        private static int _toastLevel;
        private static float _toastUntil;
        /// <summary>
        /// Id of the request sent to the server and not yet answered, 0 when none; CanEdit requires
        /// 0.
        /// </summary>
        private static int _pendingId;
        /// <summary>
        /// Send time of that request; Update gives up on it after 10 seconds.
        /// </summary>
        private static float _pendingSince;
        /// <summary>
        /// The setting and value pairs sent with the pending Set; OnAdminResult drops only these
        /// from the draft.
        /// </summary>
        private static readonly List<KeyValuePair<Setting, object>> _pendingSettings =
            new List<KeyValuePair<Setting, object>>();
        /// <summary>
        /// Scroll offset of the page content, clamped each frame by DrawContent.
        /// </summary>
        private static float _scroll;
        /// <summary>
        /// Full height of the page content, set by DrawContent for the scroll bar's thumb size.
        /// </summary>
        private static float _contentHeight;
        /// <summary>
        /// Distance from the thumb's top to the mouse when a scroll bar drag began.
        /// </summary>
        private static float _thumbGrab;
        /// <summary>
        /// Scroll offset of the list in the save confirmation; reset when it opens.
        /// </summary>
        private static float _confirmScroll;

        /// <summary>True while our window is visible.</summary>
        internal static bool IsOpen { get { return _open && Instance != null; } }

        // ---------------------------------------------------------------- the model

        /// <summary>One text: the key used to look it up and the English fallback.</summary>
        private static PanelText PT(string key, string english)
        {
            return new PanelText(key, english);
        }

        /// <summary>
        /// One editable config entry with its texts, plus the positions and heights LayoutCard
        /// caches for drawing its card.
        /// </summary>
        private sealed class Setting
        {
            internal ConfigEntryBase Entry;
            internal Kind Kind;

            // Texts of this setting, looked up once per language (ResolveTexts).
            internal PanelText Name;
            internal PanelText Desc;
            internal string NameText = "";
            internal string DescText = "";
            /// <summary>Section and key written in brackets under the name (nothing to translate).</summary>
            internal string KeyText = "";
            internal Page Page;
            internal BossGatePlugin.BossInfo Boss;
            /// <summary>
            /// Allowed range of the number box; Day takes it from the entry's AcceptableValueRange
            /// or uses 0 to 9999.
            /// </summary>
            internal float Min, Max;     // Day bosses only
            internal float SliderMax;    // the slider stops at this number; the box goes to Max
            /// <summary>
            /// Unique IMGUI control name of the number box, mapped back through _byFieldName.
            /// </summary>
            internal string FieldName;

            // Filled in by the layout pass (LayoutCard):
            internal float LayoutWidth = -1f;
            internal int LayoutVersion = -1;
            internal float Height;
            internal float NameH, DescY, DescH, MetaY, MetaH;   // MetaH: the default + range row,
                                                                // which wraps when the window is narrow
            internal float ExampleY, ExampleH;             // one example sentence
            internal string ExampleCache;
            internal float AlertsY;
            /// <summary>
            /// Never null: empty arrays when there are no alerts.
            /// </summary>
            internal float[] AlertH = new float[0];
            internal string[] AlertCache = new string[0];

            // The same strings joined with their rich-text tags, built once per layout pass:
            internal string NameCache = "", KeyCache = "", MetaCache = "";
        }

        /// <summary>
        /// Toggle is a bool entry drawn as an ON/OFF button; Day is an int entry drawn as slider
        /// and box.
        /// </summary>
        private enum Kind { Toggle, Day }
        /// <summary>
        /// NoEffect greys the card, Warning and Error give orange or red; only errors on settings
        /// the save would change block saving.
        /// </summary>
        private enum AlertLevel { NoEffect, Warning, Error }
        /// <summary>
        /// Confirm is the save dialog, Discard the close-without-saving dialog, Reload the .cfg
        /// reload dialog.
        /// </summary>
        private enum Overlay { None, Confirm, Discard, Reload }

        private sealed class Alert
        {
            internal AlertLevel Level;
            internal string Text;
        }

        /// <summary>
        /// One sidebar entry: its settings in display order, its header texts and the header sizes
        /// cached by PageHeaderHeight.
        /// </summary>
        private sealed class Page
        {
            internal string Id;
            /// <summary>
            /// Item ids tried in order for the sidebar icon (IconFor).
            /// </summary>
            internal string[] Icon;
            internal PanelText Title;
            internal PanelText Intro;
            // The paragraph a player without edit rights reads (only the Overview has its own):
            internal PanelText IntroView;
            /// <summary>
            /// When false, IntroViewText is simply IntroText.
            /// </summary>
            internal bool HasIntroView;
            internal readonly List<Setting> Settings = new List<Setting>();

            // The page's content above the cards, measured once per width/version (PageHeaderHeight):
            internal float HeaderWidth = -1f;
            internal int HeaderVersion = -1;
            internal float HeaderH;
            internal float IntroH;
            internal string TitleText = "";
            internal string IntroText = "";
            internal string IntroViewText = "";
            internal string BannerText;     // the admin notice under the paragraph
            internal float BannerH;
            internal string BoxText;        // the status box (Overview), the day (Days) or the portal note
            internal float BoxH;
            internal Table Table;           // the Overview and Portals tables

            internal float TitleW = -1f;    // Measure(TitleText): decides whether the sidebar title wraps
            internal float TitleWrapH;      // the title on two lines
            internal float TitleLineH;      // one line of the title
        }
        /// <summary>
        /// A table in a page header: head texts, column fractions, rows with one icon each, and the
        /// heights LayoutTable caches.
        /// </summary>
        private sealed class Table
        {
            // Column heads and rows are measured like every other text (HeadH, RowH/CellH) and the
            // column widths are fractions of the table (Cols).
            internal string[] Head = new string[0];
            /// <summary>
            /// Fraction of the inner width per column; the tables built in ComputeExamples use
            /// fractions adding up to 1.
            /// </summary>
            internal float[] Cols = new float[0];
            internal readonly List<string[]> Rows = new List<string[]>();
            internal readonly List<Sprite> Icons = new List<Sprite>();

            internal float Width = -1f;     // width the heights were measured for
            internal int Version = -1;
            internal float HeadH;
            internal float[] RowH = new float[0];
            internal float[][] CellH = new float[0][];
            internal float Height;
        }

        /// <summary>
        /// Pages in sidebar order; BuildModel adds the Overview first, so index 0 is where
        /// ShowAllowedPage falls back to.
        /// </summary>
        private static readonly List<Page> _pages = new List<Page>();
        /// <summary>
        /// Setting for each bound entry, used by ValueOf, AddAlert, Example and QuickPlan.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, Setting> _byEntry =
            new Dictionary<ConfigEntryBase, Setting>();
        /// <summary>
        /// Setting by number box control name, used by TrackFocus.
        /// </summary>
        private static readonly Dictionary<string, Setting> _byFieldName =
            new Dictionary<string, Setting>(StringComparer.Ordinal);

        // Texts of this panel.
        private static readonly PanelText D_Day = PT("D_Day", "The game day from which {Boss} can be summoned " +
            "(the day number the game shows on screen). Before that day the offering is refused, is not " +
            "consumed, and the player sees the unlock day on screen. 0 = no day limit.");

        /// <summary>
        /// Each text pairs a lookup key with an English fallback; brace placeholders such as
        /// {Count} or {Boss} are filled by Replace where the text is used.
        /// </summary>
        private static readonly PanelText Ui_Title = PT("Ui_Title", "BossGate - Boss settings");
        private static readonly PanelText Ui_SubServer = PT("Ui_SubServer",
            "You are changing this server's settings: once saved, they apply to every player at once.");
        private static readonly PanelText Ui_SubWorld = PT("Ui_SubWorld",
            "You are changing this world's settings: once saved, they apply at once.");
        private static readonly PanelText Ui_SubReadOnly = PT("Ui_SubReadOnly",
            "Read only for now: see the notice on the page.");
        private static readonly PanelText Ui_BannerNeedDev = PT("Ui_BannerNeedDev",
            "devcommands is off. Only an admin with devcommands on can change these settings: " +
            "close this panel, open the console (F5), type devcommands and open it again.");
        private static readonly PanelText Ui_BannerOldServer = PT("Ui_BannerOldServer",
            "This server runs an older BossGate without the in-game panel. Update BossGate on the server " +
            "to change its settings here.");
        private static readonly PanelText Ui_BannerChecking = PT("Ui_BannerChecking",
            "Asking the server for its settings and checking that you are in its admin list...");
        private static readonly PanelText Ui_Unsaved = PT("Ui_Unsaved", "{Count} unsaved change(s)");
        private static readonly PanelText Ui_NoChanges = PT("Ui_NoChanges", "No unsaved changes");
        private static readonly PanelText Ui_Save = PT("Ui_Save", "Save and apply");
        private static readonly PanelText Ui_Discard = PT("Ui_Discard", "Discard changes");
        private static readonly PanelText Ui_PageDefaults = PT("Ui_PageDefaults", "Page defaults");
        private static readonly PanelText Ui_Reload = PT("Ui_Reload", "Reload .cfg");
        private static readonly PanelText Ui_Close = PT("Ui_Close", "Close");
        private static readonly PanelText Ui_On = PT("Ui_On", "ON");
        private static readonly PanelText Ui_Off = PT("Ui_Off", "OFF");
        private static readonly PanelText Ui_Default = PT("Ui_Default", "Default: {Value}");
        private static readonly PanelText Ui_Range = PT("Ui_Range", "Range: {Min} to {Max}");
        private static readonly PanelText Ui_ToDefault = PT("Ui_ToDefault", "Default");
        private static readonly PanelText Ui_Undo = PT("Ui_Undo", "Undo");
        private static readonly PanelText Ui_Changed = PT("Ui_Changed", "changed");
        private static readonly PanelText Ui_NoDayLimit = PT("Ui_NoDayLimit", "no day limit");
        private static readonly PanelText Ui_LabelWarning = PT("Ui_LabelWarning", "Warning:");
        private static readonly PanelText Ui_LabelError = PT("Ui_LabelError", "Error:");
        private static readonly PanelText Ui_LabelNoEffect = PT("Ui_LabelNoEffect", "No effect now:");
        private static readonly PanelText Ui_LabelExample = PT("Ui_LabelExample", "In practice:");
        private static readonly PanelText Ui_ConfirmTitle = PT("Ui_ConfirmTitle", "Save these changes?");
        private static readonly PanelText Ui_ConfirmServer = PT("Ui_ConfirmServer",
            "The new settings take effect at once for every player and are written to the server's .cfg file.");
        private static readonly PanelText Ui_ConfirmWorld = PT("Ui_ConfirmWorld",
            "They take effect at once and are written to the .cfg file.");
        private static readonly PanelText Ui_ConfirmWarnings = PT("Ui_ConfirmWarnings",
            "{Count} warning(s) are shown on the pages. You can save anyway.");
        private static readonly PanelText Ui_ConfirmSave = PT("Ui_ConfirmSave", "Save");
        private static readonly PanelText Ui_Back = PT("Ui_Back", "Back");
        private static readonly PanelText Ui_HasErrors = PT("Ui_HasErrors",
            "Fix the {Count} error(s) marked in red before saving.");
        private static readonly PanelText Ui_Saving = PT("Ui_Saving", "Saving...");
        private static readonly PanelText Ui_SavedServer = PT("Ui_SavedServer",
            "Saved: the new settings are in effect for every player.");
        private static readonly PanelText Ui_Saved = PT("Ui_Saved", "Saved.");
        private static readonly PanelText Ui_SaveFailed = PT("Ui_SaveFailed", "Not saved: {Reason}");
        private static readonly PanelText Ui_NoAnswer = PT("Ui_NoAnswer",
            "The server did not answer; nothing was changed.");
        private static readonly PanelText Ui_NotAdmin = PT("Ui_NotAdmin",
            "The server says you are not in its admin list.");
        private static readonly PanelText Ui_ReloadTitle = PT("Ui_ReloadTitle", "Reload the .cfg file?");
        private static readonly PanelText Ui_ReloadText = PT("Ui_ReloadText",
            "The .cfg file is read again and applied to every player. Use it after editing the file by hand. " +
            "Unsaved changes here are dropped.");
        private static readonly PanelText Ui_ReloadDo = PT("Ui_ReloadDo", "Reload");
        private static readonly PanelText Ui_Reloaded = PT("Ui_Reloaded", "The .cfg file was read again and applied.");
        private static readonly PanelText Ui_DiscardTitle = PT("Ui_DiscardTitle", "Close without saving?");
        private static readonly PanelText Ui_DiscardText = PT("Ui_DiscardText", "{Count} unsaved change(s) will be lost.");
        private static readonly PanelText Ui_DiscardClose = PT("Ui_DiscardClose", "Discard and close");
        private static readonly PanelText Ui_KeepEditing = PT("Ui_KeepEditing", "Keep editing");
        private static readonly PanelText Ui_ServerUpdated = PT("Ui_ServerUpdated",
            "An admin just changed the settings; the panel shows the new values.");
        private static readonly PanelText Ui_ConsoleOpen = PT("Ui_ConsoleOpen", "Opening the BossGate settings.");
        private static readonly PanelText Ui_ConsoleNoWorld = PT("Ui_ConsoleNoWorld", "Enter a world first.");
        private static readonly PanelText Ui_ConsoleNoServerMod = PT("Ui_ConsoleNoServerMod",
            "This server does not run BossGate, so there are no settings to change.");
        private static readonly PanelText Ui_StatusMode = PT("Ui_StatusMode", "Game: {Mode}");
        private static readonly PanelText Ui_ModeSingle = PT("Ui_ModeSingle", "single player");
        private static readonly PanelText Ui_ModeHost = PT("Ui_ModeHost", "you host this world");
        private static readonly PanelText Ui_ModeClient = PT("Ui_ModeClient", "connected to a server");
        private static readonly PanelText Ui_StatusRights = PT("Ui_StatusRights", "You: {Rights}");
        private static readonly PanelText Ui_RightsEdit = PT("Ui_RightsEdit",
            "admin, you can change the settings");
        private static readonly PanelText Ui_RightsWait = PT("Ui_RightsWait",
            "waiting for the server's answer");
        private static readonly PanelText Ui_RightsNone = PT("Ui_RightsNone",
            "you cannot change the settings right now");
        private static readonly PanelText Ui_RightsView = PT("Ui_RightsView",
            "player, you can see the bosses' status");
        private static readonly PanelText Ui_StatusHelpView = PT("Ui_StatusHelpView",
            "Only an admin with devcommands on can change these settings. The table below follows the server's rules and updates by itself.");
        private static readonly PanelText Ui_PortalWorld = PT("Ui_PortalWorld",
            "World progress: a boss killed by anyone in this world releases its items for every player.");
        private static readonly PanelText Ui_PortalPersonal = PT("Ui_PortalPersonal",
            "Personal progress: the table counts only the bosses you took part in killing in this world (hit it, or were within 40 m when it died). Each player sees their own.");
        private static readonly PanelText Ui_SubView = PT("Ui_SubView",
            "The bosses of this world today. The settings can only be changed by an admin with devcommands on.");
        private static readonly PanelText Ui_StatusServer = PT("Ui_StatusServer",
            "Server: runs BossGate with the in-game panel");
        private static readonly PanelText Ui_StatusDay = PT("Ui_StatusDay", "Today: day {Day}");
        private static readonly PanelText Ui_StatusHelp = PT("Ui_StatusHelp",
            "Every setting explains what it does in the game. Changes are only a draft until you press " +
            "\"Save and apply\"; then they take effect at once, without a restart.");
        private static readonly PanelText Ui_QuickPlan = PT("Ui_QuickPlan",
            "Quick plan (fills in the days as a draft; nothing is saved until you press \"Save and apply\"):");
        private static readonly PanelText Ui_Every = PT("Ui_Every", "Every {N} days");
        private static readonly PanelText Ui_ClearDays = PT("Ui_ClearDays", "All 0");
        private static readonly PanelText Tb_Boss = PT("Tb_Boss", "Boss");
        private static readonly PanelText Tb_Day = PT("Tb_Day", "Unlock day");
        private static readonly PanelText Tb_Defeated = PT("Tb_Defeated", "Defeated");
        private static readonly PanelText Tb_Today = PT("Tb_Today", "Today (day {Day})");
        private static readonly PanelText Tb_Items = PT("Tb_Items", "Items");
        private static readonly PanelText Tb_Needs = PT("Tb_Needs", "Released by");
        private static readonly PanelText Tb_Now = PT("Tb_Now", "Now");
        private static readonly PanelText St_Yes = PT("St_Yes", "yes");
        private static readonly PanelText St_No = PT("St_No", "no");
        private static readonly PanelText St_World = PT("St_World", "world");
        private static readonly PanelText St_You = PT("St_You", "you");
        private static readonly PanelText St_CanSummon = PT("St_CanSummon", "can be summoned");
        private static readonly PanelText St_LockedUntil = PT("St_LockedUntil",
            "locked until day {Day} ({N} left)");
        private static readonly PanelText St_WaitFor = PT("St_WaitFor", "waits for {Boss}");
        private static readonly PanelText St_MasterLock = PT("St_MasterLock", "master lock");
        private static readonly PanelText St_Released = PT("St_Released", "released");
        private static readonly PanelText St_Blocked = PT("St_Blocked", "blocked");
        private static readonly PanelText St_RuleOff = PT("St_RuleOff", "blocked (rule off)");
        private static readonly PanelText Ex_LockOn = PT("Ex_LockOn",
            "Every altar refuses the offering and players see: \"{Msg}\"");
        private static readonly PanelText Ex_LockOff = PT("Ex_LockOff",
            "The altars follow the unlock days and the progression rules (see the table above).");
        private static readonly PanelText Ex_DayNone = PT("Ex_DayNone",
            "No day limit: the day never stops {Boss}.");
        private static readonly PanelText Ex_DayOpen = PT("Ex_DayOpen",
            "Today is day {Today}: {Boss} is already unlocked by the day.");
        private static readonly PanelText Ex_DayLocked = PT("Ex_DayLocked",
            "Today is day {Today}: {Boss} unlocks in {N} day(s). Until then players see: \"{Msg}\"");
        private static readonly PanelText Ex_PrevNext = PT("Ex_PrevNext",
            "In this world {N} of {Total} bosses are defeated; the next one in the order is {Boss}. " +
            "A player who skips ahead sees: \"{Msg}\"");
        private static readonly PanelText Ex_PrevAll = PT("Ex_PrevAll",
            "Every boss has been defeated in this world, so this rule blocks nothing right now.");
        private static readonly PanelText Ex_PerPlayer = PT("Ex_PerPlayer",
            "Bosses defeated: {World} of {Total} in the world, {You} of {Total} with your own participation.");
        private static readonly PanelText Ex_PerPlayerOn = PT("Ex_PerPlayerOn",
            "A player who joins later, or missed a fight, has to take part in killing that boss to progress.");
        private static readonly PanelText Ex_PortalOn = PT("Ex_PortalOn",
            "Released today: {N} of {Total} groups of items (see the table above).");
        private static readonly PanelText Ex_PortalOff = PT("Ex_PortalOff",
            "Vanilla: ores and metals never go through portals.");
        private static readonly PanelText Ex_KickOn = PT("Ex_KickOn",
            "A player without BossGate is disconnected about 20 seconds after joining.");
        private static readonly PanelText W_LockOn = PT("W_LockOn",
            "Every boss is blocked right now, whatever the other settings say.");
        private static readonly PanelText W_LockNoEffect = PT("W_LockNoEffect",
            "The master lock is on (Overview), so no boss can be summoned.");
        private static readonly PanelText W_DayBeforePrev = PT("W_DayBeforePrev",
            "{Boss} can be summoned before {Prev} (day {PrevDay}), which comes earlier in the progression. " +
            "Turn on \"Previous bosses first\" (Progression) to force the order.");
        private static readonly PanelText W_PerPlayerUnused = PT("W_PerPlayerUnused",
            "\"Previous bosses first\" and \"Ores through portals after the boss\" are both off: " +
            "nothing uses this setting.");
        private static readonly PanelText W_KickOff = PT("W_KickOff",
            "Players without BossGate can join and summon any boss: the rules are checked by each player's own game.");
        private static readonly PanelText E_BadNumber = PT("E_BadNumber",
            "Type a whole number from {Min} to {Max}.");
        private static readonly PanelText E_Invalid = PT("E_Invalid", "This value cannot be used ({Reason}).");

        /// <summary>Every panel text, cached for the current language (cleared by ResolveTexts).</summary>
        private static readonly Dictionary<string, string> _textCache =
            new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Pages show in the sidebar in the order they are added.
        /// </summary>
        private static Page AddPage(string id, string[] icon, PanelText title, PanelText intro)
        {
            var page = new Page { Id = id, Icon = icon, Title = title, Intro = intro };
            _pages.Add(page);
            return page;
        }

        /// <summary>
        /// Binds one entry to a page; a null entry adds nothing and returns null, which Day checks.
        /// FieldName uses the number of bound entries so far, so the third setting added gets
        /// suffix 2.
        /// </summary>
        private static Setting Add(Page page, ConfigEntryBase entry, Kind kind, PanelText name, PanelText desc)
        {
            if (entry == null) return null;
            var setting = new Setting
            {
                Entry = entry,
                Kind = kind,
                Name = name,
                Desc = desc,
                Page = page,
                FieldName = "BossGateCfg_" + _byEntry.Count.ToString(CultureInfo.InvariantCulture),
            };
            page.Settings.Add(setting);
            _byEntry[entry] = setting;
            _byFieldName[setting.FieldName] = setting;
            return setting;
        }

        private static void Toggle(Page page, ConfigEntry<bool> entry, PanelText name, PanelText desc)
        {
            Add(page, entry, Kind.Toggle, name, desc);
        }

        /// <summary>
        /// A day setting for one boss; its range comes from the entry's AcceptableValueRange when
        /// it has one.
        /// </summary>
        private static void Day(Page page, BossGatePlugin.BossInfo boss)
        {
            var setting = Add(page, boss.Day, Kind.Day, PT("S_Day", "{Boss}"), D_Day);
            if (setting == null) return;
            setting.Boss = boss;
            setting.Min = 0f;
            setting.Max = 9999f;
            if (boss.Day.Description != null && boss.Day.Description.AcceptableValues is AcceptableValueRange<int> range)
            {
                setting.Min = range.MinValue;
                setting.Max = range.MaxValue;
            }
            // The slider stops at 300 even for a larger range: 0 to 9999 gives a 0 to 300 slider
            // while the box still takes up to 9999, and a smaller Max such as 120 is kept.
            setting.SliderMax = Mathf.Min(setting.Max, 300f);
        }

        /// <summary>
        /// Builds the pages once; later calls return at once because _pages is filled.
        /// </summary>
        private static void BuildModel()
        {
            if (_pages.Count > 0) return;

            var overview = AddPage("Overview", new[] { "TrophyEikthyr" },
                PT("Page_Overview", "Overview"), PT("Page_Overview_Intro",
                    "How every boss stands today in this world with the values shown in this panel " +
                    "(your unsaved changes included), and the master lock that closes every altar at once."));
            overview.IntroView = PT("Page_Overview_IntroView",
                "How every boss stands today in this world: its unlock day, whether it has been defeated and whether it can be summoned now.");
            overview.HasIntroView = true;
            Toggle(overview, BossGatePlugin.LockAllBosses, PT("S_LockAllBosses", "Master lock"), PT("D_LockAllBosses",
                "On: NO boss can be summoned, on any day, whatever the other settings say. The offering " +
                "is refused and not consumed. Off: the bosses follow the unlock days and the progression rules."));

            var days = AddPage("Days", new[] { "TrophyTheElder" }, PT("Page_Days", "Unlock days"),
                PT("Page_Days_Intro",
                    "One day per boss, in progression order. A boss can be summoned once the game day shown on screen " +
                    "reaches its value. Bosses already alive are not touched: only placing the offering is blocked."));
            // One card per boss that has a day entry, in the plugin's boss order.
            foreach (var boss in BossGatePlugin.Bosses)
                if (boss.Day != null) Day(days, boss);

            var progression = AddPage("Progression", new[] { "TrophyBonemass" }, PT("Page_Progression", "Progression"),
                PT("Page_Progression_Intro",
                    "The boss order and whose kills count. Bosses killed before a rule was turned on count too: " +
                    "the world already keeps that record."));
            Toggle(progression, BossGatePlugin.RequirePreviousBossDefeated, PT("S_RequirePreviousBossDefeated",
                "Previous bosses first"), PT("D_RequirePreviousBossDefeated",
                "On: a boss can only be summoned after ALL the bosses before it ({Order}) have been defeated. " +
                "Works together with the unlock days: both must allow it. Eikthyr is never affected."));
            Toggle(progression, BossGatePlugin.PerPlayerProgress, PT("S_PerPlayerProgress", "Personal progress"),
                PT("D_PerPlayerProgress",
                    "Whose kills count for \"Previous bosses first\" and for the portal items. Off: a boss killed " +
                    "by anyone counts for every player. On: each player only counts the bosses they took part in " +
                    "killing in THIS world (hit it, or were within 40 m when it died)."));

            var portals = AddPage("Portals", new[] { "CopperOre", "Copper" }, PT("Page_Portals", "Portal items"),
                PT("Page_Portals_Intro",
                    "Ores, metals and other items the game blocks from portals, released biome by biome as their " +
                    "boss dies. The table shows what is released today in this world."));
            Toggle(portals, BossGatePlugin.PortalItemsRequireBossKill, PT("S_PortalItemsRequireBossKill", "Ores through portals after the boss"),
                PT("D_PortalItemsRequireBossKill",
                    "On: the blocked items of a biome can go through portals once the boss of that biome is dead " +
                    "(Hildir's chests: the miniboss that guards the chest AND the boss of its biome). One item " +
                    "still blocked keeps the whole inventory from teleporting. Off: vanilla, ores and metals " +
                    "never go through portals."));

            var server = AddPage("Server", new[] { "Hammer" }, PT("Page_Server", "Server"),
                PT("Page_Server_Intro",
                    "Players who join without BossGate. Every change saved from this panel is written to the " +
                    "server's log with the admin's name."));
            Toggle(server, BossGatePlugin.KickClientsWithoutMod, PT("S_KickClientsWithoutMod", "Kick players without BossGate"),
                PT("D_KickClientsWithoutMod",
                    "On: a player who joins without BossGate (or with an incompatible version) is disconnected " +
                    "about 20 seconds after joining. Off: they can play, and their own game does not check any " +
                    "rule, so they can summon any boss. Only used when other players join this world."));
        }

        /// <summary>
        /// Linear search by id; null when no page has it.
        /// </summary>
        private static Page PageById(string id)
        {
            foreach (var page in _pages) if (page.Id == id) return page;
            return null;
        }

        /// <summary>Looks up every page and setting text for the current language.</summary>
        private static void ResolveTexts()
        {
            // Cleared first, so Tx looks every panel text up again in the new language.
            _textCache.Clear();
            var names = new List<string>();
            foreach (var boss in BossGatePlugin.Bosses) names.Add(BossGatePlugin.BossName(boss));
            // The names of all bosses joined in order, filled into {Order} in descriptions.
            string order = string.Join(", ", names.ToArray());

            foreach (var page in _pages)
            {
                page.TitleText = page.Title.Get();
                page.IntroText = page.Intro.Get();
                page.IntroViewText = page.HasIntroView ? page.IntroView.Get() : page.IntroText;
                page.HeaderWidth = -1f;  // layout is redone next frame (new strings)
                page.TitleW = -1f;
                foreach (var setting in page.Settings)
                {
                    string bossName = setting.Boss != null ? BossGatePlugin.BossName(setting.Boss) : "";
                    setting.NameText = setting.Name.Get().Replace("{Boss}", bossName);
                    setting.DescText = setting.Desc.Get().Replace("{Boss}", bossName).Replace("{Order}", order);
                    // Section and key are shown as written in the config, untranslated.
                    setting.KeyText = "[" + setting.Entry.Definition.Section + "] " + setting.Entry.Definition.Key;
                    // Forces LayoutCard to measure the new strings.
                    setting.LayoutWidth = -1f;
                }
            }
        }

        /// <summary>A panel text, localized (cached).</summary>
        private static string Tx(PanelText text)
        {
            string value;
            // Each text is looked up once per key until ResolveTexts clears the cache.
            if (!_textCache.TryGetValue(text.Key, out value))
            {
                value = text.Get();
                _textCache[text.Key] = value;
            }
            return value;
        }

        // Numbers are shown with the invariant culture.
        private static string Num(int value) { return value.ToString(CultureInfo.InvariantCulture); }

        /// <summary>
        /// Whether the local player may change the settings: devcommands on AND, on a remote server,
        /// a server that runs the panel protocol, has answered and has sent its values.
        /// </summary>
        private static void ReadRights()
        {
            // The time is stamped first; Update runs this again once a second after it.
            _rightsCheckedAt = Time.unscaledTime;
            var znet = ZNet.instance;
            bool cheat = false;
            // Read inside a try, so a failure leaves editing off.
            try { cheat = Terminal.m_cheat; } catch { }
            _cheat = cheat;
            // No network object means no world is loaded, so nothing can be edited.
            if (znet == null)
            {
                _isRemote = false;
                _serverSupports = false;
                _canEdit = false;
                return;
            }
            _isRemote = !znet.IsServer();
            // On the server itself support is assumed; a remote server must report a protocol of
            // at least PanelAdmin.Protocol.
            _serverSupports = !_isRemote || BossGatePlugin.ServerPanelProtocol >= PanelAdmin.Protocol;
            // On a remote game the server must have answered positively.
            bool adminOk = !_isRemote || _serverAnswer > 0;
            bool was = _canEdit;
            // All parts must hold: a remote admin with the cheat flag on whose server answered but
            // has sent no values yet still cannot edit.
            _canEdit = _cheat && _serverSupports && adminOk && (!_isRemote || _valuesKnown);
            // RightsChanged runs only on a change, not on every read.
            if (was != _canEdit) RightsChanged();

            // While the panel is open on a server, ask it for its values (and thereby the right):
            // when asked for, or again every 5 seconds while none have arrived.
            if (_open && _isRemote && _serverSupports && _cheat && _serverAnswer >= 0 && _pendingId == 0)
            {
                // Sends when asked, or every 5 seconds until values arrive; never while refused
                // (_serverAnswer -1) or while a request is pending.
                if (_readWanted || (!_valuesKnown && Time.unscaledTime - _readSentAt > 5f))
                {
                    // At most one request per half second; a refused send is retried later.
                    if (Time.unscaledTime - _readSentAt > 0.5f && PanelAdmin.Send(PanelAdmin.OpRead, null, out int requestId))
                    {
                        // The timestamp and the wish are updated only after a successful send, so
                        // a failed send is tried again.
                        _readSentAt = Time.unscaledTime;
                        _readWanted = false;
                    }
                }
            }
        }

        private static bool PageShown(Page page)
        {
            // A player without the right sees the Overview and Portals pages, without any edit control.
            return _canEdit || page.Id == "Overview" || page.Id == "Portals";
        }

        /// <summary>
        /// The right changed while the panel is open: on losing it, whatever the player typed is
        /// thrown away (nothing was saved).
        /// </summary>
        private static void RightsChanged()
        {
            // Bumped on any change so notices, layouts and counts refresh.
            _version++;
            if (_canEdit) return;
            // Leaving the field first restores or drops its draft before everything is cleared.
            LeaveField();
            ResetInputFocus();
            _overlay = Overlay.None;
            _draft.Clear();
            _fieldText.Clear();
            _fieldInvalid.Clear();
            ShowAllowedPage();
        }

        private static void ShowAllowedPage()
        {
            // Keeps the current page when its index is valid and the player may see it.
            if (_pageIndex >= 0 && _pageIndex < _pages.Count && PageShown(_pages[_pageIndex])) return;
            // Landing on the Overview: the player sees the bosses and the lock without having to
            // discover the menu on their own.
            _pageIndex = 0;
            _scroll = 0f;
        }

        // ---------------------------------------------------------------- rights and draft

        /// <summary>
        /// Whether this machine looks like the admin of the server/world: the server itself, a server
        /// that answered, or (no answer yet) the game's own admin check.
        /// </summary>
        private static bool LooksLikeAdmin()
        {
            // Any exception from the game's calls counts as not admin.
            try
            {
                var znet = ZNet.instance;
                // A refused answer (-1) rules the admin check out; with no answer yet, the game's
                // own admin check decides.
                return znet != null && (znet.IsServer() || _serverAnswer > 0 ||
                                        (_serverAnswer == 0 && znet.LocalPlayerIsAdminOrHost()));
            }
            catch { return false; }
        }

        /// <summary>Whether changes can be typed in and saved right now (no request waiting).</summary>
        private static bool CanEdit()
        {
            // While a request is pending nothing can be typed or saved, so the draft cannot change
            // under an answer.
            return _canEdit && _pendingId == 0;
        }

        /// <summary>
        /// The value an entry has right now: on a remote server what the server sent (or the synced
        /// value), otherwise the entry's own value.
        /// </summary>
        private static object Current(Setting s)
        {
            // A remote player's config is the client's own file: they only have what the server said.
            if (_isRemote)
            {
                // The server's reported value first, otherwise the synced value the plugin holds.
                object fromServer;
                return _serverValues.TryGetValue(s.Entry, out fromServer) ? fromServer : SyncedValue(s);
            }
            return s.Entry.BoxedValue;
        }

        private static object SyncedValue(Setting s)
        {
            var entry = s.Entry;
            // Each bool rule maps to its synced field, a day entry reads SyncedDays by the boss
            // key, and anything else falls back to its default.
            if (entry == BossGatePlugin.LockAllBosses) return BossGatePlugin.SyncedLock;
            if (entry == BossGatePlugin.RequirePreviousBossDefeated) return BossGatePlugin.SyncedPreviousRule;
            if (entry == BossGatePlugin.PerPlayerProgress) return BossGatePlugin.SyncedPerPlayer;
            if (entry == BossGatePlugin.PortalItemsRequireBossKill) return BossGatePlugin.SyncedPortalRule;
            int day;
            if (s.Boss != null && BossGatePlugin.SyncedDays.TryGetValue(s.Boss.Key, out day)) return day;
            return s.Entry.DefaultValue;
        }

        /// <summary>What the settings would become if saved right now (the draft, or the current value).</summary>
        private static object Shown(Setting s)
        {
            object draft;
            return _draft.TryGetValue(s, out draft) ? draft : Current(s);
        }

        private static bool SameValue(object a, object b)
        {
            // Null equals only null; otherwise boxed Equals, so two boxed ints compare by value.
            return a == null || b == null ? a == b : a.Equals(b);
        }

        private static bool IsChanged(Setting s)
        {
            object draft;
            // A draft equal to the current value is not a change, for example after the server
            // took that same value.
            return _draft.TryGetValue(s, out draft) && !SameValue(draft, Current(s));
        }

        private static void SetDraft(Setting s, object value)
        {
            // Ignored without the edit right or with a pending request; a value equal to the
            // current one removes the draft instead of storing it.
            if (s == null || value == null || !CanEdit()) return;
            if (SameValue(value, Current(s))) _draft.Remove(s);
            else _draft[s] = value;
            _version++;
        }

        /// <summary>How many settings would actually change right now.</summary>
        private static int ChangeCount()
        {
            // Counts only drafts that still differ, since Current can move under a draft when the
            // server sends new values.
            int count = 0;
            foreach (var pair in _draft)
                if (!SameValue(pair.Value, Current(pair.Key))) count++;
            return count;
        }

        /// <summary>Every setting that would actually change, in page order.</summary>
        private static List<Setting> ChangedSettings()
        {
            var list = new List<Setting>();
            foreach (var page in _pages)
                foreach (var setting in page.Settings)
                    if (IsChanged(setting)) list.Add(setting);
            return list;
        }

        /// <summary>
        /// The shown value of any entry: the panel's value for bound settings, the entry's own value otherwise.
        /// </summary>
        private static object ValueOf(ConfigEntryBase entry)
        {
            if (entry == null) return null;
            Setting setting;
            // Entries bound to no setting are read directly.
            return _byEntry.TryGetValue(entry, out setting) ? Shown(setting) : entry.BoxedValue;
        }

        private static bool BoolOf(ConfigEntryBase entry)
        {
            object value = ValueOf(entry);
            // Anything that is not a bool counts as false; IntOf likewise gives 0 for anything
            // that is not an int.
            return value is bool && (bool)value;
        }

        private static int IntOf(ConfigEntryBase entry)
        {
            object value = ValueOf(entry);
            return value is int ? (int)value : 0;
        }

        // ---------------------------------------------------------------- the live status

        private const string HexOk = "#8CE673";
        private const string HexWarn = "#FFA840";
        private const string HexError = "#FF6657";
        private const string HexDim = "#9E9480";

        private static string FormatValue(Setting s, object value)
        {
            // Toggles become ON or OFF; numbers become their digits, with 0 written as 0 followed
            // by the no-day-limit text in brackets.
            if (value == null) return "?";
            if (s.Kind == Kind.Toggle) return value is bool && (bool)value ? Tx(Ui_On) : Tx(Ui_Off);
            int n = value is int ? (int)value : 0;
            return n == 0 ? "0 (" + Tx(Ui_NoDayLimit) + ")" : Num(n);
        }

        private static bool WorldDefeated(BossGatePlugin.BossInfo boss)
        {
            // Defeated in the world when any of the boss's defeat keys is set as a global key; a
            // missing zone system or an exception counts as not defeated.
            try
            {
                var zone = ZoneSystem.instance;
                if (zone == null || boss == null) return false;
                foreach (var key in boss.DefeatKeys) if (zone.GetGlobalKey(key)) return true;
            }
            catch { }
            return false;
        }

        private static bool PersonalDefeated(BossGatePlugin.BossInfo boss)
        {
            // Personal credit from PlayerProgress; an exception counts as not defeated.
            try { return boss != null && PlayerProgress.HasCredit(boss); } catch { return false; }
        }

        private static bool Defeated(BossGatePlugin.BossInfo boss, bool perPlayer)
        {
            return perPlayer ? PersonalDefeated(boss) : WorldDefeated(boss);
        }

        /// <summary>First boss before "boss" (same order as the gate) that is not shown as defeated yet.</summary>
        private static BossGatePlugin.BossInfo FirstMissingBefore(BossGatePlugin.BossInfo boss, bool perPlayer)
        {
            // Walks the bosses in order and stops at the given one: with order A, B, C, A defeated
            // and B not, asking for C returns B, and asking for A returns null.
            foreach (var other in BossGatePlugin.Bosses)
            {
                if (other == boss) return null;
                if (!Defeated(other, perPlayer)) return other;
            }
            return null;
        }

        // ---------------------------------------------------------------- items and icons (Sprites)

        private static readonly Dictionary<string, ItemDrop> _itemsById =
            new Dictionary<string, ItemDrop>(StringComparer.Ordinal);
        /// <summary>
        /// Lowercase item ids in ObjectDB order; BossIcon scans it for trophy names.
        /// </summary>
        private static readonly List<string> _itemIds = new List<string>();
        /// <summary>
        /// Display name per item name token, for the current language.
        /// </summary>
        private static readonly Dictionary<string, string> _nameCache =
            new Dictionary<string, string>(StringComparer.Ordinal);

        // The trophy item of each boss (tried in order); bosses not listed fall back to their prefab hints.
        private static readonly Dictionary<string, string[]> TrophyIds =
            new Dictionary<string, string[]>
            {
                { "Eikthyr", new[] { "TrophyEikthyr" } },
                { "TheElder", new[] { "TrophyTheElder" } },
                { "Bonemass", new[] { "TrophyBonemass" } },
                { "Moder", new[] { "TrophyDragonQueen" } },
                { "Yagluth", new[] { "TrophyGoblinKing" } },
                { "TheQueen", new[] { "TrophySeekerQueen" } },
                { "Fader", new[] { "TrophyFader" } },
                { "Kall", new[] { "TrophyFrozenKing", "TrophyKall", "TrophyFimbulbringer" } },
            };

        /// <summary>
        /// Icon per boss key, including null for misses, so the search and its log line run once
        /// per catalog.
        /// </summary>
        private static readonly Dictionary<string, Sprite> _bossIcons =
            new Dictionary<string, Sprite>(StringComparer.Ordinal);

        /// <summary>
        /// The ObjectDB and language the catalog was built for; a change of either rebuilds it.
        /// </summary>
        private static ObjectDB _catalogDb;
        private static string _catalogLanguage;
        /// <summary>
        /// The catalog the boss icons were found in; when _catalogDb changes, the icon cache is
        /// cleared.
        /// </summary>
        private static ObjectDB _bossIconsDb;

        /// <summary>Reads every item in the ObjectDB once (re-read when the language changes).</summary>
        private static void EnsureCatalog()
        {
            var db = ObjectDB.instance;
            string language = BossGatePlugin.CurrentLanguage();
            // Returns without work when no ObjectDB exists yet, or when neither the database nor
            // the language changed.
            if (db == null || (db == _catalogDb && string.Equals(language, _catalogLanguage, StringComparison.Ordinal))) return;
            _catalogDb = db;
            _catalogLanguage = language;
            _itemsById.Clear();
            _itemIds.Clear();
            _nameCache.Clear();
            try
            {
                foreach (var prefab in db.m_items)
                {
                    if (prefab == null) continue;
                    var drop = prefab.GetComponent<ItemDrop>();
                    if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) continue;
                    // Ids are lowercased, and the first prefab with a given id wins.
                    string id = prefab.name.ToLowerInvariant();
                    if (_itemsById.ContainsKey(id)) continue;
                    _itemsById[id] = drop;
                    _itemIds.Add(id);
                }
            }
            catch (Exception e)  // keep the panel usable (plain text) if a game update changes these fields
            {
                BossGatePlugin.Log.LogWarning("Settings panel: the game's items could not be read (no icons): " + e.Message);
            }
        }

        /// <summary>The game's own item by its prefab name (case-insensitive), or null when it does not exist.</summary>
        private static ItemDrop FindItem(string id)
        {
            // A null or empty id gives null; the id is lowercased the same way EnsureCatalog
            // stored it.
            if (string.IsNullOrEmpty(id)) return null;
            ItemDrop drop;
            return _itemsById.TryGetValue(id.ToLowerInvariant(), out drop) ? drop : null;
        }

        private static Sprite IconOf(ItemDrop drop)
        {
            try
            {
                // The item's first icon, or null when it has none or its fields cannot be read.
                var icons = drop != null ? drop.m_itemData.m_shared.m_icons : null;
                return icons != null && icons.Length > 0 ? icons[0] : null;
            }
            catch { return null; }
        }

        private static string NameOf(ItemDrop drop)
        {
            if (drop == null) return "";
            // Names are cached by the item's name token; a localization that is empty or starts
            // with a bracket falls back to the prefab's name.
            string key = drop.m_itemData.m_shared.m_name ?? "";
            string name;
            if (!_nameCache.TryGetValue(key, out name))
            {
                name = LocHelper.Localize(key);
                if (string.IsNullOrEmpty(name) || name.StartsWith("[")) name = drop.gameObject.name;
                _nameCache[key] = name;
            }
            return name;
        }

        private static Sprite IconFor(string[] candidates)
        {
            // Tries each id in order and returns the first one whose item has an icon.
            if (candidates == null) return null;
            foreach (string candidate in candidates)
            {
                var sprite = IconOf(FindItem(candidate));
                if (sprite != null) return sprite;
            }
            return null;
        }

        /// <summary>The boss's trophy icon, or null.</summary>
        private static Sprite BossIcon(BossGatePlugin.BossInfo boss)
        {
            if (boss == null) return null;
            if (_bossIconsDb != _catalogDb) { _bossIconsDb = _catalogDb; _bossIcons.Clear(); }
            Sprite icon;
            if (_bossIcons.TryGetValue(boss.Key, out icon)) return icon;

            string[] ids;
            // First the listed trophy ids; then, for each prefab hint in order, the first catalog
            // id that starts with trophy and contains the hint.
            icon = TrophyIds.TryGetValue(boss.Key, out ids) ? IconFor(ids) : null;
            if (icon == null)
                foreach (string hint in boss.PrefabHints)
                {
                    foreach (string candidate in _itemIds)
                        if (candidate.StartsWith("trophy", StringComparison.Ordinal) && candidate.Contains(hint))
                        { icon = IconOf(FindItem(candidate)); break; }
                    if (icon != null) break;
                }
            // When nothing matched and the catalog has items, the trophy ids that exist are
            // logged; the miss is cached below, so this logs once.
            if (icon == null && _itemIds.Count > 0)
            {
                var names = new List<string>();
                foreach (string candidate in _itemIds) if (candidate.StartsWith("trophy", StringComparison.Ordinal)) names.Add(candidate);
                BossGatePlugin.Log.LogInfo("Settings panel: no trophy icon found for " + boss.FallbackName +
                                           " (a \"?\" is shown). Trophies in this game: " + string.Join(", ", names.ToArray()));
            }
            _bossIcons[boss.Key] = icon;  // caches misses too (null icons are drawn as a "?" elsewhere)
            return icon;
        }

        /// <summary>
        /// Per-setting alerts and example sentence, and per-page box text, all rebuilt by
        /// Recompute.
        /// </summary>
        private static readonly Dictionary<Setting, List<Alert>> _alerts = new Dictionary<Setting, List<Alert>>();
        private static readonly Dictionary<Setting, string> _examples = new Dictionary<Setting, string>();
        private static readonly Dictionary<Page, string> _pageBox = new Dictionary<Page, string>();

        private static void AddAlert(ConfigEntryBase entry, AlertLevel level, string text)
        {
            Setting setting;
            // Empty texts and entries without a setting are skipped.
            if (entry == null || string.IsNullOrEmpty(text) || !_byEntry.TryGetValue(entry, out setting)) return;
            List<Alert> list;
            if (!_alerts.TryGetValue(setting, out list)) _alerts[setting] = list = new List<Alert>();
            if (level == AlertLevel.NoEffect)
                foreach (var item in list) if (item.Level == AlertLevel.NoEffect) return;  // the reason is told once
            list.Add(new Alert { Level = level, Text = text });
        }

        private static bool HasNoEffect(Setting s)
        {
            List<Alert> list;
            if (!_alerts.TryGetValue(s, out list)) return false;
            foreach (var alert in list) if (alert.Level == AlertLevel.NoEffect) return true;
            return false;
        }

        private static void Example(ConfigEntryBase entry, string text)
        {
            Setting setting;
            // A later call for the same setting replaces the earlier sentence.
            if (entry != null && !string.IsNullOrEmpty(text) && _byEntry.TryGetValue(entry, out setting))
                _examples[setting] = text;
        }

        /// <summary>
        /// The message a player sees when a summon is refused, on one line (newlines turned into " / ").
        /// </summary>
        private static string Msg(string key)
        {
            // The refusal message in the current language, with newlines turned into slashes so it
            // fits in one sentence.
            return BossGatePlugin.T(key).Replace("\n", " / ");
        }

        private static void Recompute()
        {
            // Runs once per _version, so everything below is rebuilt after each change and reused
            // otherwise.
            if (_computedVersion == _version) return;
            _computedVersion = _version;
            _alerts.Clear();
            _examples.Clear();
            _pageBox.Clear();
            // Each part runs in its own try, so a failing check still leaves the examples and the
            // counts.
            try { ComputeAlerts(); }
            catch (Exception e) { BossGatePlugin.Log.LogWarning("Settings panel: the checks failed: " + e.Message); }
            try { ComputeExamples(); }
            catch (Exception e) { BossGatePlugin.Log.LogWarning("Settings panel: the examples failed: " + e.Message); }
            // Needs the alerts just computed, for the page dot levels.
            CountPages();
            // Errors only count on settings the save would change (or boxes holding a wrong number);
            // every warning counts.
            _errorCount = 0;
            _warningCount = 0;
            foreach (var kv in _alerts)
            {
                // An error counts when the setting would change on save or its box holds invalid
                // text; an error on an untouched setting does not block saving.
                bool willChange = IsChanged(kv.Key) || _fieldInvalid.Contains(kv.Key);
                foreach (var alert in kv.Value)
                {
                    if (alert.Level == AlertLevel.Error && willChange) _errorCount++;
                    else if (alert.Level == AlertLevel.Warning) _warningCount++;
                }
            }
        }

        private static void ComputeAlerts()
        {
            // These read the shown values, so the alerts follow the draft.
            bool locked = BoolOf(BossGatePlugin.LockAllBosses);
            bool previous = BoolOf(BossGatePlugin.RequirePreviousBossDefeated);
            bool portals = BoolOf(BossGatePlugin.PortalItemsRequireBossKill);

            if (locked)
            {
                AddAlert(BossGatePlugin.LockAllBosses, AlertLevel.Warning, Tx(W_LockOn));
                AddAlert(BossGatePlugin.RequirePreviousBossDefeated, AlertLevel.NoEffect, Tx(W_LockNoEffect));
            }

            // Tracks the latest unlock day so far in boss order, and the boss that has it.
            int highest = 0;
            BossGatePlugin.BossInfo highestBoss = null;
            foreach (var boss in BossGatePlugin.Bosses)
            {
                if (boss.Day == null) continue;
                // Under the master lock every day setting is marked as having no effect.
                if (locked) AddAlert(boss.Day, AlertLevel.NoEffect, Tx(W_LockNoEffect));
                int day = IntOf(boss.Day);
                // Warns when a boss unlocks before an earlier boss and the order is not enforced:
                // days 10, 30, 20 warn on the third boss, naming the second and day 30.
                if (!previous && !locked && highestBoss != null && day < highest)
                    AddAlert(boss.Day, AlertLevel.Warning,
                        Tx(W_DayBeforePrev)
                            .Replace("{Boss}", BossGatePlugin.BossName(boss))
                            .Replace("{Prev}", BossGatePlugin.BossName(highestBoss))
                            .Replace("{PrevDay}", Num(highest)));
                // Only a strictly later day moves the mark, so on equal days the first of them
                // stays the reference.
                if (day > highest) { highest = day; highestBoss = boss; }
            }

            // Personal progress only feeds the previous-boss rule and the portal rule, so with
            // both off it has no effect.
            if (!previous && !portals)
                AddAlert(BossGatePlugin.PerPlayerProgress, AlertLevel.NoEffect, Tx(W_PerPlayerUnused));

            if (!BoolOf(BossGatePlugin.KickClientsWithoutMod))
                AddAlert(BossGatePlugin.KickClientsWithoutMod, AlertLevel.Warning, Tx(W_KickOff));

            // Anything that cannot be applied: the same checker the save uses, run on the value
            // that would actually be stored.
            foreach (var page in _pages)
                foreach (var setting in page.Settings)
                {
                    string error;
                    // Only changed values are checked, with the same checker the save uses; a null
                    // reason shows a question mark.
                    if (IsChanged(setting) && !PanelAdmin.CheckValue(setting.Entry, Shown(setting), out error))
                        AddAlert(setting.Entry, AlertLevel.Error,
                            Tx(E_Invalid).Replace("{Reason}", error ?? "?"));
                    if (_fieldInvalid.Contains(setting))
                        AddAlert(setting.Entry, AlertLevel.Error,
                            Tx(E_BadNumber).Replace("{Min}", Num((int)setting.Min)).Replace("{Max}", Num((int)setting.Max)));
                }
        }

        private static string Colored(string hex, string text) { return "<color=" + hex + ">" + text + "</color>"; }

        /// <summary>
        /// The status box, the Overview and Portals tables, and ONE example sentence per setting: the
        /// one this configuration produces today.
        /// </summary>
        private static void ComputeExamples()
        {
            // Builds the Overview status box and table, the Days box, the Portals table and box,
            // and one example per setting, all from the shown values and today's day.
            bool locked = BoolOf(BossGatePlugin.LockAllBosses);
            bool previous = BoolOf(BossGatePlugin.RequirePreviousBossDefeated);
            bool perPlayer = BoolOf(BossGatePlugin.PerPlayerProgress);
            bool portals = BoolOf(BossGatePlugin.PortalItemsRequireBossKill);
            int day = BossGatePlugin.GetCurrentDay();
            int total = BossGatePlugin.Bosses.Count;

            var overview = PageById("Overview");
            if (overview != null)
            {
                var znet = ZNet.instance;
                // A dash without a network object; not the server means client; a server is
                // hosting when it has peers, otherwise single player.
                string mode = znet == null ? "-" :
                    !znet.IsServer() ? Tx(Ui_ModeClient) : (IsHosting() ? Tx(Ui_ModeHost) : Tx(Ui_ModeSingle));
                // Edit right; else waiting while a supporting remote server has not answered; else
                // cannot-change for someone who looks like the admin and was not refused; else
                // plain viewer.
                string rights = _canEdit ? Tx(Ui_RightsEdit)
                    : (_isRemote && _cheat && _serverSupports && _serverAnswer == 0 ? Tx(Ui_RightsWait)
                    : (LooksLikeAdmin() && _serverAnswer >= 0 ? Tx(Ui_RightsNone) : Tx(Ui_RightsView)));
                var sb = new StringBuilder();
                sb.Append(Tx(Ui_StatusMode).Replace("{Mode}", mode)).Append('\n');
                sb.Append(Tx(Ui_StatusRights).Replace("{Rights}", rights)).Append('\n');
                if (_isRemote && _serverSupports) sb.Append(Tx(Ui_StatusServer)).Append('\n');
                sb.Append(Tx(Ui_StatusDay).Replace("{Day}", Num(day))).Append('\n');
                sb.Append(_canEdit ? Tx(Ui_StatusHelp) : Tx(Ui_StatusHelpView));
                _pageBox[overview] = sb.ToString();

                // The table is built in the gate's order, so "waits for X" is the first boss before
                // this one that is NOT shown as defeated.
                var t = overview.Table ?? (overview.Table = new Table());
                // The Today head carries the day number.
                t.Head = new[] { Tx(Tb_Boss), Tx(Tb_Day), Tx(Tb_Defeated), Tx(Tb_Today).Replace("{Day}", Num(day)) };
                t.Cols = new[] { 0.28f, 0.14f, 0.24f, 0.34f };
                t.Rows.Clear();
                t.Icons.Clear();
                foreach (var boss in BossGatePlugin.Bosses)
                {
                    // A boss without a day entry counts as day 0.
                    int bossDay = boss.Day != null ? IntOf(boss.Day) : 0;
                    string dayText = bossDay > 0 ? Num(bossDay) : Colored(HexDim, "0");
                    bool worldDone = WorldDefeated(boss);
                    string defeatedText = worldDone ? Colored(HexOk, Tx(St_Yes)) : Tx(St_No);
                    // With personal progress on, the cell shows both the world result and the
                    // local player's own.
                    if (perPlayer)
                    {
                        bool you = PersonalDefeated(boss);
                        defeatedText = Tx(St_World) + ": " + defeatedText + "  ·  " + Tx(St_You) + ": " + (you ? Colored(HexOk, Tx(St_Yes)) : Tx(St_No));
                    }

                    string today;
                    // Order of causes: master lock, then the day, then the previous-boss rule; on
                    // day 12 with an unlock day of 20 the cell says locked until day 20 with 8
                    // left.
                    if (locked) today = Colored(HexError, Tx(St_MasterLock));
                    else if (bossDay > 0 && day < bossDay) today = Colored(HexWarn, Tx(St_LockedUntil).Replace("{Day}", Num(bossDay)).Replace("{N}", Num(bossDay - day)));
                    else
                    {
                        BossGatePlugin.BossInfo missing;
                        // FirstMissingBefore runs only when the rule is on; its result names the
                        // boss to wait for.
                        today = (previous && (missing = FirstMissingBefore(boss, perPlayer)) != null)
                            ? Colored(HexWarn, Tx(St_WaitFor).Replace("{Boss}", BossGatePlugin.BossName(missing)))
                            : Colored(HexOk, Tx(St_CanSummon));
                    }
                    t.Rows.Add(new[] { BossGatePlugin.BossName(boss), dayText, defeatedText, today });
                    t.Icons.Add(BossIcon(boss));
                }
                // Forces LayoutTable to measure the new rows.
                t.Version = -1;
            }

            // ONE example per setting: the sentence that THIS configuration produces today, quoting
            // the message the gate shows.
            Example(BossGatePlugin.LockAllBosses, locked ? Tx(Ex_LockOn).Replace("{Msg}", Msg("msg_locked")) : Tx(Ex_LockOff));

            foreach (var boss in BossGatePlugin.Bosses)
            {
                if (boss.Day == null) continue;
                string bossName = BossGatePlugin.BossName(boss);
                int bossDay = IntOf(boss.Day);
                string text;
                // A day of 0 or less means no limit; on day 12 with an unlock day of 20 the
                // example says it unlocks in 8 days and quotes the refusal message.
                if (bossDay <= 0) text = Tx(Ex_DayNone).Replace("{Boss}", bossName);
                else if (day >= bossDay) text = Tx(Ex_DayOpen).Replace("{Today}", Num(day)).Replace("{Boss}", bossName);
                else
                {
                    // The same {boss}/{day}/{current} substitution the gate uses for the message itself.
                    string message = Msg("msg_locked_day")
                        .Replace("{boss}", bossName).Replace("{day}", Num(bossDay)).Replace("{current}", Num(day));
                    text = Tx(Ex_DayLocked).Replace("{Today}", Num(day)).Replace("{Boss}", bossName).Replace("{N}", Num(bossDay - day)).Replace("{Msg}", message);
                }
                Example(boss.Day, text);
            }

            // The Days page shows today's day above its cards.
            var days = PageById("Days");
            if (days != null) _pageBox[days] = Tx(Ui_StatusDay).Replace("{Day}", Num(day));

            // Counts both kinds of defeats for the examples; the first boss not defeated under the
            // counting rule in force is the next in the order.
            int defeatedWorld = 0, defeatedMine = 0;
            BossGatePlugin.BossInfo firstNotDefeated = null;
            foreach (var boss in BossGatePlugin.Bosses)
            {
                bool worldOne = WorldDefeated(boss), mineOne = PersonalDefeated(boss);
                if (worldOne) defeatedWorld++;
                if (mineOne) defeatedMine++;
                if (firstNotDefeated == null && !(perPlayer ? mineOne : worldOne)) firstNotDefeated = boss;
            }
            int defeatedYours = perPlayer ? defeatedMine : defeatedWorld;
            Example(BossGatePlugin.RequirePreviousBossDefeated, firstNotDefeated == null
                ? Tx(Ex_PrevAll)
                : Tx(Ex_PrevNext).Replace("{N}", Num(defeatedYours)).Replace("{Total}", Num(total)).Replace("{Boss}", BossGatePlugin.BossName(firstNotDefeated))
                    .Replace("{Msg}", Msg("msg_previous_boss")));

            string perPlayerText = Tx(Ex_PerPlayer).Replace("{World}", Num(defeatedWorld)).Replace("{You}", Num(defeatedMine)).Replace("{Total}", Num(total));
            if (perPlayer) perPlayerText = perPlayerText + " " + Tx(Ex_PerPlayerOn);
            Example(BossGatePlugin.PerPlayerProgress, perPlayerText);

            // Released or blocked, per group of portal items.
            var portalPage = PageById("Portals");
            if (portalPage != null)
            {
                var pt = portalPage.Table ?? (portalPage.Table = new Table());
                pt.Head = new[] { Tx(Tb_Items), Tx(Tb_Needs), Tx(Tb_Now) };
                pt.Cols = new[] { 0.42f, 0.33f, 0.25f };
                pt.Rows.Clear();
                pt.Icons.Clear();
                int releasedToday = 0;
                // One table row per portal group: item names, the bosses it needs, and whether it
                // is released.
                foreach (var group in PortalGate.Groups)
                {
                    var names = new List<string>();
                    Sprite icon = null;
                    foreach (var id in group.ItemIds)
                    {
                        // Ore, scrap and pit variants are left out of the table; long lists do not
                        // fit the cell.
                        if (id.Contains("ore") || id.EndsWith("scrap", StringComparison.Ordinal) ||
                            id.EndsWith("pit", StringComparison.Ordinal)) continue;
                        // Items missing from the catalog are skipped; the first item found gives
                        // the row its icon.
                        var drop = FindItem(id);
                        if (drop == null) continue;
                        string name = NameOf(drop);
                        if (!names.Contains(name)) names.Add(name);
                        if (icon == null) icon = IconOf(drop);
                    }
                    // With no name left, the group's first raw id is shown, or a question mark for
                    // an empty group.
                    if (names.Count == 0) names.Add(group.ItemIds.Length > 0 ? group.ItemIds[0] : "?");

                    var missing = new List<string>();
                    bool released = true;
                    // Released only when every required boss is defeated under the active counting
                    // rule; defeated bosses are colored green.
                    foreach (var boss in group.Required)
                    {
                        bool done = Defeated(boss, perPlayer);
                        released &= done;
                        string bossName = BossGatePlugin.BossName(boss);
                        missing.Add(done ? Colored(HexOk, bossName) : bossName);
                    }

                    string state;
                    // With the portal rule off each group reads as blocked by the rule and none
                    // counts as released.
                    if (!portals) state = Colored(HexDim, Tx(St_RuleOff));
                    else if (released) { state = Colored(HexOk, Tx(St_Released)); releasedToday++; }
                    else state = Colored(HexWarn, Tx(St_Blocked));

                    pt.Rows.Add(new[] { string.Join(", ", names.ToArray()), string.Join(" + ", missing.ToArray()), state });
                    pt.Icons.Add(icon);
                }
                pt.Version = -1;  // every group can change when a player progresses
                _pageBox[portalPage] = perPlayer ? Tx(Ui_PortalPersonal) : Tx(Ui_PortalWorld);
                Example(BossGatePlugin.PortalItemsRequireBossKill, portals
                    ? Tx(Ex_PortalOn).Replace("{N}", Num(releasedToday)).Replace("{Total}", Num(PortalGate.Groups.Count)) : Tx(Ex_PortalOff));
            }

            // The kick example exists only when the setting is on; when it is off the warning from
            // ComputeAlerts explains the effect instead.
            if (BoolOf(BossGatePlugin.KickClientsWithoutMod))
                Example(BossGatePlugin.KickClientsWithoutMod, Tx(Ex_KickOn));
        }

        /// <summary>
        /// Hosting means this machine is the server and has at least one connected peer.
        /// </summary>
        private static bool IsHosting()
        {
            try
            {
                var znet = ZNet.instance;
                return znet != null && znet.IsServer() && znet.GetPeers() != null && znet.GetPeers().Count > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Unsaved change count and worst alert level (0 none, 1 warning, 2 error) per page, for
        /// the sidebar.
        /// </summary>
        private static readonly Dictionary<Page, int> _pageChanges = new Dictionary<Page, int>();
        private static readonly Dictionary<Page, int> _pageLevel = new Dictionary<Page, int>();

        private static void CountPages()
        {
            _pageChanges.Clear();
            _pageLevel.Clear();
            foreach (var page in _pages)
            {
                int changes = 0, level = 0;
                foreach (var setting in page.Settings)
                {
                    if (IsChanged(setting)) changes++;
                    List<Alert> alerts;
                    if (!_alerts.TryGetValue(setting, out alerts)) continue;
                    foreach (var alert in alerts)
                    {
                        if (alert.Level == AlertLevel.Error) level = 2;
                        else if (alert.Level == AlertLevel.Warning && level < 1) level = 1;
                    }
                }
                _pageChanges[page] = changes;
                _pageLevel[page] = level;
            }
        }

        // ---------------------------------------------------------------- open, close, save

        /// <summary>Called by the player command: only when a world is loaded.</summary>
        internal static string TryOpenFromCommand()
        {
            // Returns the console reply; the panel opens only in a loaded world and, on a remote
            // server, only when BossGatePlugin.HasServerConfig is set.
            if (Player.m_localPlayer == null || ZNet.instance == null) return Ui_ConsoleNoWorld.Get();
            // On a remote server the panel only opens when the server runs BossGate.
            if (!ZNet.instance.IsServer() && !BossGatePlugin.HasServerConfig) return Ui_ConsoleNoServerMod.Get();
            Open();
            return Ui_ConsoleOpen.Get();
        }

        internal static void Open()
        {
            // Already open, or no component, player or network object: nothing happens.
            if (_open || Instance == null || Player.m_localPlayer == null || ZNet.instance == null) return;
            try
            {
                EnsureCatalog();
                BuildModel();
                ResolveTexts();
                // What was known about the server is reset, so rights and values are asked for
                // again.
                _serverAnswer = 0;
                _valuesKnown = false;
                _serverValues.Clear();
                _readSentAt = -100f;
                _readWanted = true;             // the first Read goes out when the panel opens
                _draft.Clear();
                _fieldText.Clear();
                _fieldInvalid.Clear();
                _focusedField = null;
                _overlay = Overlay.None;
                _toast = "";
                _scroll = 0f;
                _pendingId = 0;
                _pendingSettings.Clear();
                // A stored page index out of range goes back to the first page.
                if (_pageIndex < 0 || _pageIndex >= _pages.Count) _pageIndex = 0;
                // The right stays unknown until ReadRights decides it.
                _canEdit = false;
                _open = true;
                _openedAt = Time.unscaledTime;
                Instance.enabled = true;
                _version++;
                ResetInputFocus();
                try
                {
                    // Hides the inventory so it does not sit over the panel; failures are ignored.
                    if (InventoryGui.IsVisible() && InventoryGui.instance != null) InventoryGui.instance.Hide();
                }
                catch { }
                // Rights are read right away, then the page is corrected for them.
                ReadRights();
                ShowAllowedPage();
            }
            catch (Exception e)
            {
                BossGatePlugin.Log.LogWarning("The settings panel could not open: " + e);
                // Any failure leaves the panel closed.
                Close();
            }
        }

        internal static void Close()
        {
            // Drops the draft and any pending request; server values stay until the next Open
            // clears them.
            _open = false;
            _overlay = Overlay.None;
            _draft.Clear();
            _fieldText.Clear();
            _fieldInvalid.Clear();
            _focusedField = null;
            _pendingId = 0;
            _pendingSettings.Clear();
            ResetInputFocus();
            if (Instance != null) Instance.enabled = false;
        }

        /// <summary>Esc / Close: close the panel, unless unsaved changes have to be confirmed first.</summary>
        private static void RequestClose()
        {
            ResetInputFocus();
            // LeaveField runs first, so the text of a box is settled before the unsaved changes
            // are counted.
            LeaveField();
            // Unsaved changes are never dropped without asking.
            if (ChangeCount() > 0) { _overlay = Overlay.Discard; return; }
            Close();
        }

        /// <summary>
        /// Gives the keyboard back to the game: no text box keeps typing and no control stays grabbed.
        /// </summary>
        private static void ResetInputFocus()
        {
            // Clears keyboard focus and any grabbed control; exceptions are ignored.
            try
            {
                GUIUtility.keyboardControl = 0;
                GUIUtility.hotControl = 0;
            }
            catch { }
        }

        private static void Toast(string text, int level, float seconds = 6f)
        {
            // The message shows in the footer until the time runs out, 6 seconds by default.
            _toast = text ?? "";
            _toastLevel = level;
            _toastUntil = Time.unscaledTime + seconds;
        }

        /// <summary>Shows a message in the middle of the player's screen.</summary>
        private static void Notify(string text)
        {
            try
            {
                // Shows the text centered through MessageHud when it exists; exceptions are
                // ignored.
                var hud = MessageHud.instance;
                if (hud != null) hud.ShowMessage(MessageHud.MessageType.Center, text, 0, null, false, true);
            }
            catch { }
        }

        /// <summary>Called after the config values changed (rejoin, reload).</summary>
        internal static void OnValuesChanged()
        {
            // Only bumps the version, so the next frame recomputes with the new values.
            _version++;
        }

        // ---------------------------------------------------------------- the server and other players

        /// <summary>
        /// The server's config arrived: while the panel is open, its values are asked for again.
        /// </summary>
        internal static void OnServerConfigReceived()
        {
            // Ignored while closed; the Read goes out at the next ReadRights.
            if (!_open) return;
            _readWanted = true;
            _version++;
        }

        /// <summary>The server's answer to a Read / Set / Reload (status 1: refused).</summary>
        internal static void OnAdminResult(int requestId, int op, int status, string message, Dictionary<string, string> values)
        {
            try
            {
                if (!_open) return;
                if (status == PanelAdmin.StatusNotAdmin)  // the server refuses this player
                {
                    // Only a refusal of our own pending request is told to the player.
                    bool ours = requestId != 0 && requestId == _pendingId;
                    // A refusal marks the server as refusing; ReadRights then takes the edit right
                    // away and sends no further Reads.
                    _serverAnswer = -1;
                    _pendingId = 0;
                    _pendingSettings.Clear();
                    ReadRights();
                    _version++;
                    if (ours) Toast(Tx(Ui_NotAdmin), 2);
                    return;
                }
                if (status == PanelAdmin.StatusOk) _serverAnswer = 1;  // it runs BossGate: take its word for admin status

                if (values != null && values.Count > 0)
                {
                    // Whether values were known before this answer; only then can a difference
                    // mean another admin changed them.
                    bool knowledgeChanged = _valuesKnown;
                    bool someoneElse = false;
                    foreach (var entry in PanelAdmin.Entries())
                    {
                        string text;
                        // Values arrive keyed by section, a newline and key, as text converted
                        // with the entry's type; missing or unconvertible entries are skipped.
                        if (!values.TryGetValue(entry.Definition.Section + "\n" + entry.Definition.Key, out text)) continue;
                        try
                        {
                            var value = TomlTypeConverter.ConvertToValue(text, entry.SettingType);
                            if (value == null) continue;
                            object before;
                            // A value differing from the last one received counts as someone
                            // else's change.
                            if (_serverValues.TryGetValue(entry, out before) && !SameValue(before, value)) someoneElse = true;
                            _serverValues[entry] = value;
                        }
                        catch { }
                    }
                    _valuesKnown = true;
                    // The toast is skipped for the first values, for our own request and while a
                    // request is pending.
                    if (knowledgeChanged && someoneElse && requestId != _pendingId && _pendingId == 0)
                        Toast(Tx(Ui_ServerUpdated), 0);
                }
                // Rights are recomputed with the new answer and values.
                ReadRights();
                _version++;

                if (requestId == 0 || requestId != _pendingId) return;  // not the answer to our pending request
                _pendingId = 0;
                if (status == PanelAdmin.StatusOk)
                {
                    // Only drafts still equal to what was sent are removed, so edits made after
                    // sending stay.
                    if (op == PanelAdmin.OpSet)
                    {
                        // A change typed while the answer was waiting stays a draft; only the values
                        // that were actually sent are dropped from the draft.
                        foreach (var pair in _pendingSettings)
                        {
                            object draft;
                            if (_draft.TryGetValue(pair.Key, out draft) && SameValue(draft, pair.Value))
                                _draft.Remove(pair.Key);
                        }
                        // A Set with an OK status but a message still reports failure with that
                        // message.
                        Toast(string.IsNullOrEmpty(message) ? Tx(Ui_SavedServer) : Tx(Ui_SaveFailed).Replace("{Reason}", message),
                              string.IsNullOrEmpty(message) ? 1 : 2);
                    }
                    else if (op == PanelAdmin.OpReload)
                    {
                        // A reload drops the whole draft and all box text.
                        _draft.Clear();
                        _fieldText.Clear();
                        _fieldInvalid.Clear();
                        Toast(Tx(Ui_Reloaded), 1);
                    }
                }
                else
                    Toast(Tx(Ui_SaveFailed).Replace("{Reason}", string.IsNullOrEmpty(message) ? "?" : message), 2);
                // The pending list is cleared and _version bumped for every answer to our request.
                _pendingSettings.Clear();
                _version++;
            }
            catch (Exception e)
            {
                BossGatePlugin.Log.LogWarning("Settings panel: could not handle the server's answer: " + e.Message);
            }
        }

        private static string LocalPlayerName()
        {
            // A question mark when there is no player or its name cannot be read.
            try { var p = Player.m_localPlayer; return p != null ? p.GetPlayerName() : "?"; } catch { return "?"; }
        }

        private static void DoSave()
        {
            // Errors are counted fresh; any error stops the save with a message.
            Recompute();
            if (_errorCount > 0) { Toast(Tx(Ui_HasErrors).Replace("{Count}", Num(_errorCount)), 2); return; }
            var changed = ChangedSettings();
            // Nothing to save, a request already pending, or no edit right: nothing happens.
            if (changed.Count == 0 || _pendingId != 0 || !_canEdit) return;
            var pairs = new List<KeyValuePair<ConfigEntryBase, object>>();
            var shown = new List<KeyValuePair<Setting, object>>();
            foreach (var s in changed)
            {
                // ChangedSettings only returns settings with a draft, so this lookup finds a
                // value.
                pairs.Add(new KeyValuePair<ConfigEntryBase, object>(s.Entry, _draft[s]));
                shown.Add(new KeyValuePair<Setting, object>(s, _draft[s]));
            }
            if (!_isRemote)
            {
                // Single player / hosting: applied here directly.
                string error;
                // Local game: applied directly, naming the host for the log.
                bool ok = PanelAdmin.Apply(pairs, "the host '" + LocalPlayerName() + "'", out error);
                foreach (var s in changed) if (ok || !IsChanged(s)) _draft.Remove(s);  // a value not applied stays a draft
                _version++;
                Toast(ok ? Tx(Ui_Saved) : Tx(Ui_SaveFailed).Replace("{Reason}", error ?? "?"), ok ? 1 : 2);
                return;
            }
            int requestId;
            // A failed send is reported as no answer and nothing becomes pending.
            if (!PanelAdmin.Send(PanelAdmin.OpSet, pairs, out requestId)) { Toast(Tx(Ui_NoAnswer), 2); return; }
            _pendingId = requestId;
            _pendingSince = Time.unscaledTime;
            _pendingSettings.Clear();
            // Kept so the answer removes only these values from the draft.
            _pendingSettings.AddRange(shown);
            // 15 seconds outlasts the 10 second timeout in Update, which then replaces it with the
            // no-answer message.
            Toast(Tx(Ui_Saving), 0, 15f);
        }

        private static void DoReload()
        {
            // Same guards as saving: edit right and no pending request.
            if (!_canEdit || _pendingId != 0) return;
            if (!_isRemote)
            {
                string error;
                bool ok = PanelAdmin.Reload("the host '" + LocalPlayerName() + "'", out error);
                // The draft is dropped whether or not the reload worked.
                _draft.Clear();
                _fieldText.Clear();
                _fieldInvalid.Clear();
                _version++;
                Toast(ok ? Tx(Ui_Reloaded) : Tx(Ui_SaveFailed).Replace("{Reason}", error ?? "?"), ok ? 1 : 2);
                return;
            }
            int requestId;
            if (!PanelAdmin.Send(PanelAdmin.OpReload, null, out requestId)) { Toast(Tx(Ui_NoAnswer), 2); return; }
            _pendingId = requestId;
            _pendingSince = Time.unscaledTime;
            _pendingSettings.Clear();
            Toast(Tx(Ui_Saving), 0, 15f);
        }

        /// <summary>
        /// Puts every setting of the page back to its default value, as a draft (Save applies it for real).
        /// </summary>
        private static void PageDefaults(Page page)
        {
            // SetDraft removes the draft where the default equals the current value, and does
            // nothing without the edit right.
            foreach (var setting in page.Settings)
            {
                SetDraft(setting, setting.Entry.DefaultValue);
                _fieldText.Remove(setting);
                _fieldInvalid.Remove(setting);
            }
            _version++;
        }

        private static void DiscardAll()
        {
            _draft.Clear();
            _fieldText.Clear();
            _fieldInvalid.Clear();
            GUIUtility.keyboardControl = 0;
            _version++;
        }

        /// <summary>Spreads the bosses "every" days apart in progression order (0, every, 2*every...), as a draft only.</summary>
        private static void QuickPlan(int every)
        {
            // n counts only bosses with a day setting: every 10 for four such bosses drafts 0, 10,
            // 20 and 30, each clamped to its setting's range.
            int n = 0;
            foreach (var boss in BossGatePlugin.Bosses)
            {
                Setting setting;
                if (boss.Day == null || !_byEntry.TryGetValue(boss.Day, out setting)) continue;
                SetDraft(setting, Mathf.Clamp(n * every, (int)setting.Min, (int)setting.Max));
                _fieldText.Remove(setting);
                _fieldInvalid.Remove(setting);
                n++;
            }
            GUIUtility.keyboardControl = 0;
            _version++;
        }

        // ---------------------------------------------------------------- MonoBehaviour

        private void Awake()
        {
            // OnGUI then gets no Layout events; the panel places every rect itself and uses no
            // GUILayout.
            useGUILayout = false;
        }

        private void Update()
        {
            if (!_open) return;
            try
            {
                var player = Player.m_localPlayer;
                // The panel closes when the player dies or leaves the world.
                if (player == null || player.IsDead() || ZNet.instance == null) { Close(); return; }
                // The rights are read again every second while open, and at once when a Read is wanted.
                if (Time.unscaledTime - _rightsCheckedAt > 1f) { ReadRights(); _version++; }
                else if (_readWanted) ReadRights();
                // A request without an answer for 10 seconds is given up.
                if (_pendingId != 0 && Time.unscaledTime - _pendingSince > 10f)
                {
                    // An unanswered request is dropped after 10 seconds, so editing is possible
                    // again.
                    _pendingId = 0;
                    _pendingSettings.Clear();
                    Toast(Tx(Ui_NoAnswer), 2);
                }
            }
            catch { Close(); }
        }

        // ---------------------------------------------------------------- styles and texture

        private static float _scale = 1f;
        /// <summary>
        /// Scale the styles were built for; -1 forces the first build.
        /// </summary>
        private static float _builtScale = -1f;

        /// <summary>
        /// Text colors of the styles; the hex strings above color rich-text status words.
        /// </summary>
        private static readonly Color ColGold = new Color(1f, 0.72f, 0.1f, 1f);
        private static readonly Color ColText = new Color(0.9f, 0.87f, 0.8f, 1f);
        private static readonly Color ColDim = new Color(0.62f, 0.58f, 0.5f, 1f);
        private static readonly Color ColExample = new Color(0.62f, 0.82f, 1f, 1f);
        private static readonly Color ColWarn = new Color(1f, 0.66f, 0.25f, 1f);
        private static readonly Color ColError = new Color(1f, 0.4f, 0.34f, 1f);
        private static readonly Color ColGrey = new Color(0.66f, 0.66f, 0.66f, 1f);
        private static readonly Color ColOk = new Color(0.55f, 0.9f, 0.45f, 1f);

        /// <summary>
        /// Flat textures created once by EnsureStyles.
        /// </summary>
        private static Texture2D _texBg, _texSide, _texSideSel, _texSideHover, _texCard, _texBox, _texLine;
        private static Texture2D _texBtn, _texBtnHover, _texPrimary, _texPrimaryHover;
        private static Texture2D _texOn, _texOnHover, _texOff, _texOffHover;
        private static Texture2D _texField, _texFieldFocus, _texTrack, _texFill, _texKnob, _texKnobHot;
        private static Texture2D _texShade, _texGold, _texRed, _texOrange, _texGrey, _texChip, _texRowHover;

        /// <summary>
        /// Styles rebuilt by EnsureStyles whenever the scale changes.
        /// </summary>
        private static GUIStyle _sHit, _sTitle, _sSub, _sPageTitle, _sIntro, _sName, _sKey, _sDesc, _sMeta;
        private static GUIStyle _sExample, _sWarn, _sError, _sNoEffect, _sBtnText, _sBtnTextHover, _sBtnTextOff;
        private static GUIStyle _sSmall, _sField, _sSide, _sSideSel, _sSideWrap, _sSideWrapSel, _sBadge;
        private static GUIStyle _sBox, _sGold, _sOk, _sCell, _sHead, _sUnknown;

        /// <summary>
        /// A 1x1 texture of one color that DrawTexture stretches over any rect; HideAndDontSave
        /// keeps it out of the scene and from being unloaded with it.
        /// </summary>
        private static Texture2D Solid(Color color)
        {
            var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            texture.SetPixel(0, 0, color);
            texture.Apply();
            texture.hideFlags = HideFlags.HideAndDontSave;
            return texture;
        }

        /// <summary>
        /// Font size follows the scale and is at least 8: 11.5 at scale 0.72 gives 8.28, rounded to
        /// 8. Rich text is on for every style.
        /// </summary>
        private static GUIStyle Style(float size, Color color, bool wrap)
        {
            return new GUIStyle
            {
                fontSize = Mathf.Max(8, Mathf.RoundToInt(size * _scale)),
                wordWrap = wrap,
                richText = true,
                normal = { textColor = color, background = null },
            };
        }

        private static void EnsureStyles()
        {
            // Rebuilt only when the scale changed or nothing was built yet.
            if (_builtScale == _scale && _sTitle != null && _texBg != null) return;
            _builtScale = _scale;
            // Textures do not depend on the scale, so they are created only once.
            if (_texBg == null)
            {
                _texBg = Solid(new Color(0.07f, 0.06f, 0.05f, 0.97f));
                _texSide = Solid(new Color(0.10f, 0.085f, 0.065f, 1f));
                _texSideSel = Solid(new Color(0.24f, 0.19f, 0.12f, 1f));
                _texSideHover = Solid(new Color(0.16f, 0.13f, 0.09f, 1f));
                _texCard = Solid(new Color(0.12f, 0.10f, 0.08f, 0.94f));
                _texBox = Solid(new Color(0.17f, 0.14f, 0.10f, 0.96f));
                _texLine = Solid(new Color(0.83f, 0.65f, 0.25f, 0.55f));
                _texBtn = Solid(new Color(0.18f, 0.15f, 0.11f, 0.97f));
                _texBtnHover = Solid(new Color(0.30f, 0.25f, 0.16f, 0.98f));
                _texPrimary = Solid(new Color(0.52f, 0.36f, 0.08f, 1f));
                _texPrimaryHover = Solid(new Color(0.66f, 0.47f, 0.11f, 1f));
                _texOn = Solid(new Color(0.20f, 0.44f, 0.18f, 1f));
                _texOnHover = Solid(new Color(0.26f, 0.55f, 0.23f, 1f));
                _texOff = Solid(new Color(0.40f, 0.15f, 0.12f, 1f));
                _texOffHover = Solid(new Color(0.52f, 0.19f, 0.15f, 1f));
                _texField = Solid(new Color(0.04f, 0.035f, 0.03f, 1f));
                _texFieldFocus = Solid(new Color(0.10f, 0.085f, 0.06f, 1f));
                _texTrack = Solid(new Color(0.26f, 0.22f, 0.16f, 1f));
                _texFill = Solid(new Color(0.80f, 0.58f, 0.16f, 1f));
                _texKnob = Solid(new Color(1f, 0.80f, 0.36f, 1f));
                _texKnobHot = Solid(new Color(1f, 0.92f, 0.62f, 1f));
                _texShade = Solid(new Color(0f, 0f, 0f, 0.62f));
                _texGold = Solid(ColGold);
                _texRed = Solid(ColError);
                _texOrange = Solid(ColWarn);
                _texGrey = Solid(new Color(0.45f, 0.45f, 0.45f));
                _texChip = Solid(new Color(0.20f, 0.17f, 0.12f, 1f));
                _texRowHover = Solid(new Color(1f, 1f, 1f, 0.05f));
            }

            // An empty style for the invisible hit buttons placed over painted controls.
            _sHit = new GUIStyle();
            _sTitle = Style(24, ColGold, false);
            _sSub = Style(13, ColDim, true);
            _sPageTitle = Style(21, ColGold, false);
            _sIntro = Style(14, ColText, true);
            _sName = Style(16, new Color(0.97f, 0.88f, 0.62f), true);
            _sKey = Style(11.5f, ColDim, false);
            _sDesc = Style(13.5f, ColText, true);
            _sMeta = Style(12f, ColDim, true);
            _sExample = Style(13f, ColExample, true);
            _sWarn = Style(13f, ColWarn, true);
            _sError = Style(13f, ColError, true);
            _sNoEffect = Style(13f, ColGrey, true);
            _sBtnText = Style(14, ColText, false);
            _sBtnTextHover = Style(14, ColGold, false);
            _sBtnTextOff = Style(14, Color.white, false);
            _sSmall = Style(12.5f, ColText, false);
            _sSide = Style(15f, ColText, false);
            _sSideSel = Style(15f, ColGold, false);
            _sSideWrap = Style(12.5f, ColText, true);
            _sSideWrapSel = Style(12.5f, ColGold, true);
            _sBadge = Style(12f, ColGold, false);
            _sBox = Style(13.5f, ColText, true);
            _sGold = Style(14f, ColGold, true);
            _sOk = Style(13.5f, ColOk, true);
            _sCell = Style(13f, ColText, true);
            _sHead = Style(12.5f, ColGold, true);
            _sUnknown = Style(17f, ColGold, false);

            _sField = Style(14, ColText, false);
            // Rich text is off in the number box, so typed angle brackets appear as typed.
            _sField.richText = false;
            _sField.normal.background = _texField;
            _sField.hover.background = _texFieldFocus;
            _sField.hover.textColor = ColText;
            _sField.focused.background = _texFieldFocus;
            _sField.focused.textColor = Color.white;
            _sField.active.background = _texFieldFocus;
            _sField.active.textColor = Color.white;
            // The inner padding scales too: 6 and 4 at scale 1.
            int hp = Mathf.RoundToInt(6 * _scale), vp = Mathf.RoundToInt(4 * _scale);
            _sField.padding = new RectOffset(hp, hp, vp, vp);

            // New font sizes change every measured height, so all cached layouts are marked stale.
            foreach (var page in _pages)
            {
                page.HeaderWidth = -1f;  // cached heights belong to the old sizes
                page.TitleW = -1f;
                if (page.Table != null) page.Table.Width = -1f;
                foreach (var setting in page.Settings) setting.LayoutWidth = -1f;
            }
        }

        // ---------------------------------------------------------------- drawing helpers

        // One shared GUIContent for measuring, so measuring does not allocate a new one each call.
        private static readonly GUIContent _content = new GUIContent();

        private static void Fill(Rect rect, Texture2D texture)
        {
            // Draws only on Repaint; a null texture is skipped.
            if (texture != null && Event.current.type == EventType.Repaint)
                GUI.DrawTexture(rect, texture);
        }

        private static void Frame(Rect rect, float thickness, Texture2D texture)
        {
            // The four edges are drawn inside the rect, so a frame never grows it.
            Fill(new Rect(rect.x, rect.y, rect.width, thickness), texture);
            Fill(new Rect(rect.x, rect.yMax - thickness, rect.width, thickness), texture);
            Fill(new Rect(rect.x, rect.y, thickness, rect.height), texture);
            Fill(new Rect(rect.xMax - thickness, rect.y, thickness, rect.height), texture);
        }

        private static Vector2 Measure(string text, GUIStyle style)
        {
            // The GUIContent is shared, so the returned size must be used before the next measure.
            _content.text = text ?? "";
            return style.CalcSize(_content);
        }

        private static float HeightOf(string text, GUIStyle style, float width)
        {
            _content.text = text ?? "";
            // Widths under 10 are raised to 10.
            return style.CalcHeight(_content, Mathf.Max(10f, width));
        }

        private static void Label(Rect rect, string text, GUIStyle style)
        {
            // Labels are only drawn on Repaint, and empty ones not at all.
            if (!string.IsNullOrEmpty(text) && Event.current.type == EventType.Repaint) GUI.Label(rect, text, style);
        }

        private static void Centered(Rect rect, string text, GUIStyle style)
        {
            if (string.IsNullOrEmpty(text) || Event.current.type != EventType.Repaint) return;
            // The text sits centered in the rect (clicks go to the empty hit button on top).
            var size = Measure(text, style);
            // Centered but never left of the rect; text wider than the rect is cut to it.
            float x = rect.x + Mathf.Max(0f, (rect.width - size.x) * 0.5f);
            float y = rect.y + Mathf.Max(0f, (rect.height - size.y) * 0.5f);
            GUI.Label(new Rect(x, y, Mathf.Min(size.x, rect.width), size.y), text, style);
        }

        /// <summary>
        /// Paints a button and returns whether it was clicked: kind 0 plain with a frame, 1
        /// primary, 2 on, 3 off; with visible false it paints nothing but still places its hit
        /// area.
        /// </summary>
        private static bool Button(Rect rect, string text, int kind, bool enabled, bool visible = true)
        {
            bool wasEnabled = GUI.enabled;
            // Disabled by the caller's flag, by being invisible, or by an outer GUI.enabled of
            // false.
            GUI.enabled = wasEnabled && enabled && visible;
            bool hover = GUI.enabled && rect.Contains(Event.current.mousePosition);
            if (visible && Event.current.type == EventType.Repaint)
            {
                Texture2D fill;
                switch (kind)
                {
                    case 1: fill = hover ? _texPrimaryHover : _texPrimary; break;
                    case 2: fill = hover ? _texOnHover : _texOn; break;
                    case 3: fill = hover ? _texOffHover : _texOff; break;
                    default: fill = hover ? _texBtnHover : _texBtn; break;
                }
                var color = GUI.color;
                // Disabled buttons are drawn at 45% opacity.
                if (!GUI.enabled) GUI.color = new Color(color.r, color.g, color.b, color.a * 0.45f);
                Fill(rect, fill);
                if (kind == 0) Frame(rect, 1f, _texLine);
                // Primary, on and off buttons use white text; plain buttons turn gold on hover.
                Centered(rect, text, kind >= 1 ? _sBtnTextOff : (hover ? _sBtnTextHover : _sBtnText));
                GUI.color = color;
            }
            // The invisible hit button is always placed (disabled when the button is), so the
            // control ids stay stable between frames.
            bool pressed = GUI.Button(rect, GUIContent.none, _sHit);
            GUI.enabled = wasEnabled;
            // A click counts only when the button is enabled and visible.
            return pressed && enabled && visible;
        }

        private static void Icon(Rect rect, Sprite sprite)
        {
            // Repaint only; a sprite without a texture draws nothing.
            if (sprite == null || Event.current.type != EventType.Repaint) return;
            var texture = sprite.texture;
            if (texture == null) return;
            Rect uv;
            // The sprite's part of its texture is computed once and cached.
            if (!_uvCache.TryGetValue(sprite, out uv)) _uvCache[sprite] = uv = SpriteUv(sprite, texture);
            GUI.DrawTextureWithTexCoords(rect, texture, uv);
        }

        /// <summary>An icon, or a square with a big "?" when the item is missing (a game update renamed it).</summary>
        private static void IconOrUnknown(Rect rect, Sprite sprite)
        {
            if (sprite != null) { Icon(rect, sprite); return; }
            Fill(rect, _texChip);
            Frame(rect, Mathf.Max(1f, _scale), _texLine);
            Centered(rect, "<b>?</b>", _sUnknown);
        }

        /// <summary>A Sprite's UV inside its shared texture (cached per sprite).</summary>
        private static readonly Dictionary<Sprite, Rect> _uvCache = new Dictionary<Sprite, Rect>();

        /// <summary>A Sprite's UV inside its (possibly shared) texture.</summary>
        private static Rect SpriteUv(Sprite sprite, Texture2D texture)
        {
            try
            {
                // From the sprite's rect in pixels: (64, 128, 64, 64) in a 512 x 512 texture gives
                // (0.125, 0.25, 0.125, 0.125).
                var r = sprite.textureRect;
                if (texture.width > 0 && texture.height > 0)
                    return new Rect(r.x / texture.width, r.y / texture.height, r.width / texture.width, r.height / texture.height);
            }
            catch { }
            try
            {
                // Otherwise the bounding box of the sprite's UV points, at least 0.001 wide and
                // tall.
                var points = sprite.uv;
                if (points != null && points.Length > 0)
                {
                    float x0 = 1f, y0 = 1f, x1 = 0f, y1 = 0f;
                    foreach (var p in points) { x0 = Mathf.Min(x0, p.x); y0 = Mathf.Min(y0, p.y); x1 = Mathf.Max(x1, p.x); y1 = Mathf.Max(y1, p.y); }
                    return new Rect(x0, y0, Mathf.Max(0.001f, x1 - x0), Mathf.Max(0.001f, y1 - y0));
                }
            }
            catch { }
            // Last fallback: the whole texture.
            return new Rect(0f, 0f, 1f, 1f);
        }

        // ---------------------------------------------------------------- the window

        private void OnGUI()
        {
            if (!_open) return;
            try
            {
                // GUI with a lower depth is drawn on top of GUI with a higher one.
                GUI.depth = -1100;
                // Scale follows the screen height against 1000: 1080 gives 1.08, 600 is raised to
                // 0.72 and 2160 is capped at 1.7.
                _scale = Mathf.Clamp(Screen.height / 1000f, 0.72f, 1.7f);
                // Styles and the recomputed model are ready before anything is drawn or measured.
                EnsureStyles();
                Recompute();

                var ev = Event.current;
                if (ev.type == EventType.KeyDown && ev.keyCode == KeyCode.Escape)
                {
                    // Esc closes an open dialog first, then the panel.
                    if (_overlay != Overlay.None) { _overlay = Overlay.None; ResetInputFocus(); }
                    else if (Time.unscaledTime - _openedAt > 0.2f) RequestClose();  // not the same press that opened us
                    else ResetInputFocus();
                    ev.Use();
                    return;
                }
                // Enter leaves a focused number box; TrackFocus then sees the focus gone and
                // settles the box.
                if (ev.type == EventType.KeyDown && (ev.keyCode == KeyCode.Return || ev.keyCode == KeyCode.KeypadEnter) && _focusedField != null)
                { GUIUtility.keyboardControl = 0; ev.Use(); }

                // At most 1180 x 800 scaled and at least 20 in from the screen edges: 1920 x 1080
                // at scale 1.08 gives about 1274 x 864.
                float width = Mathf.Min(1180f * _scale, Screen.width - 40f);
                float height = Mathf.Min(800f * _scale, Screen.height - 40f);
                var panel = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);

                // A dialog open: every click goes to the dialog only.
                bool inDialog = _overlay != Overlay.None;

                bool guiOn = GUI.enabled;
                // With a dialog open the panel behind is drawn disabled, so its controls ignore
                // clicks.
                if (inDialog) GUI.enabled = false;
                Fill(panel, _texBg);
                Frame(panel, Mathf.Max(1f, 2f * _scale), _texLine);
                DrawHeader(panel);

                float top = 66f * _scale, bottom = 58f * _scale;
                float sideWidth = 240f * _scale;
                var side = new Rect(panel.x + 2f, panel.y + top, sideWidth, panel.height - top - bottom);
                DrawSidebar(side);

                var view = new Rect(side.xMax + 14f * _scale, panel.y + top + 8f * _scale,
                                    panel.xMax - side.xMax - 24f * _scale, panel.height - top - bottom - 12f * _scale);
                // The page content is skipped entirely while a dialog is open.
                if (!inDialog) DrawContent(view);
                DrawFooter(new Rect(panel.x, panel.yMax - bottom, panel.width, bottom));
                GUI.enabled = guiOn;

                if (inDialog)
                {
                    Fill(panel, _texShade);  // dim the panel behind the dialog
                    switch (_overlay)
                    {
                        case Overlay.Confirm: DrawConfirm(panel); break;
                        case Overlay.Discard: DrawDialog(panel, Tx(Ui_DiscardTitle), Tx(Ui_DiscardText).Replace("{Count}", Num(ChangeCount())), Tx(Ui_DiscardClose), Tx(Ui_KeepEditing), 1); break;
                        case Overlay.Reload: DrawDialog(panel, Tx(Ui_ReloadTitle), Tx(Ui_ReloadText), Tx(Ui_ReloadDo), Tx(Ui_Back), 2); break;
                    }
                }
                // Focus is checked after every control has been drawn, so the focused name is
                // current.
                TrackFocus();
            }
            catch (Exception e)
            {
                // An exception mid-draw would leave the GUI unbalanced; the game's own UI has to work.
                BossGatePlugin.Log.LogWarning("The settings panel hit an error and was closed: " + e);
                Close();
            }
        }

        /// <summary>
        /// Keeps track of which number box has keyboard focus: leaving one drops a wrong number it holds
        /// (see LeaveField).
        /// </summary>
        private static void TrackFocus()
        {
            // Controls that are not number boxes map to null.
            Setting focused = null;
            string name = GUI.GetNameOfFocusedControl();
            if (!string.IsNullOrEmpty(name)) _byFieldName.TryGetValue(name, out focused);
            // A change of focus settles the box that was left.
            if (focused != _focusedField) { LeaveField(); _focusedField = focused; }
        }

        private static void LeaveField()
        {
            var previous = _focusedField;
            _focusedField = null;
            if (previous == null) return;
            // Its typed text is dropped in every case.
            bool had = _fieldText.Remove(previous);
            if (_fieldInvalid.Remove(previous))
            {
                // Focus left while the box held a wrong number: the draft goes back to what it was
                // before typing started, and what the player typed is forgotten.
                if (had && _focusStartHad) _draft[previous] = _focusStartValue;
                else if (had) _draft.Remove(previous);
                _version++;
            }
        }

        private static void DrawHeader(Rect panel)
        {
            float pad = 20f * _scale;
            Label(new Rect(panel.x + pad, panel.y + 10f * _scale, panel.width * 0.6f, 32f * _scale),
                  Tx(Ui_Title), _sTitle);
            // For a read-only player, a page showing a notice (BannerText, set by
            // PageHeaderHeight) gets a sub line pointing to it.
            string sub = !_canEdit
                ? (_pages[_pageIndex].BannerText != null ? Tx(Ui_SubReadOnly) : Tx(Ui_SubView))
                : (_isRemote ? Tx(Ui_SubServer) : Tx(Ui_SubWorld));
            Label(new Rect(panel.x + pad, panel.y + 40f * _scale, panel.width - pad * 2f - 140f * _scale, 22f * _scale),
                  sub, _sSub);
            float closeWidth = 110f * _scale;
            if (Button(new Rect(panel.xMax - pad - closeWidth, panel.y + 14f * _scale, closeWidth, 30f * _scale), Tx(Ui_Close), 0, true)) RequestClose();
            Fill(new Rect(panel.x + 2f, panel.y + 64f * _scale, panel.width - 4f, Mathf.Max(1f, _scale)), _texLine);
        }

        private static void DrawSidebar(Rect side)
        {
            Fill(side, _texSide);
            float itemH = 42f * _scale;
            float y = side.y + 8f * _scale;
            for (int i = 0; i < _pages.Count; i++)
            {
                var page = _pages[i];
                // A hidden page still places a zero-size hit button, keeping control ids stable as
                // pages appear or vanish.
                if (!PageShown(page)) { GUI.Button(new Rect(0, 0, 0, 0), GUIContent.none, _sHit); continue; }
                var rect = new Rect(side.x, y, side.width, itemH);
                bool selected = i == _pageIndex;
                bool hover = GUI.enabled && rect.Contains(Event.current.mousePosition);
                if (selected) { Fill(rect, _texSideSel); Fill(new Rect(rect.x, rect.y, 4f * _scale, rect.height), _texGold); }
                else if (hover) Fill(rect, _texSideHover);
                float icon = 28f * _scale;
                Icon(new Rect(rect.x + 12f * _scale, rect.y + (itemH - icon) * 0.5f, icon, icon), IconFor(page.Icon));
                float textX = rect.x + 48f * _scale;
                float textW = rect.width - 48f * _scale - 40f * _scale;
                // The title is measured once until TitleW is reset; its wrapped height is capped
                // at the item height.
                if (page.TitleW < 0f)
                {
                    var size = Measure(page.TitleText, _sSide);
                    page.TitleW = size.x;
                    page.TitleLineH = size.y;
                    page.TitleWrapH = Mathf.Min(itemH, HeightOf(page.TitleText, _sSideWrap, textW));
                }
                // Titles wider than the text space use the smaller wrapping style.
                if (page.TitleW > textW)
                    Label(new Rect(textX, rect.y + (itemH - page.TitleWrapH) * 0.5f, textW, page.TitleWrapH), page.TitleText, selected ? _sSideWrapSel : _sSideWrap);
                else
                    Label(new Rect(textX, rect.y + (itemH - page.TitleLineH) * 0.5f, textW, page.TitleLineH + 2f), page.TitleText, selected ? _sSideSel : _sSide);
                int count;
                _pageChanges.TryGetValue(page, out count);
                // Right to left: a dot for warnings or errors (only the admin has them), then the
                // count of unsaved changes.
                float x = rect.xMax - 12f * _scale;
                int level;
                // The dot only shows for a player who can edit.
                if (_canEdit && _pageLevel.TryGetValue(page, out level) && level > 0)
                {
                    float dot = 9f * _scale;
                    x -= dot;
                    Fill(new Rect(x, rect.y + (itemH - dot) * 0.5f, dot, dot), level >= 2 ? _texRed : _texOrange);
                    x -= 6f * _scale;
                }
                if (count > 0)
                {
                    string badge = Num(count);
                    var size = Measure(badge, _sBadge);
                    x -= size.x;
                    Label(new Rect(x, rect.y + (itemH - size.y) * 0.5f, size.x + 2f, size.y), badge, _sBadge);
                }
                // The whole item is one invisible button; switching pages resets scroll and focus.
                if (GUI.Button(rect, GUIContent.none, _sHit))
                { if (i != _pageIndex) { _pageIndex = i; _scroll = 0f; GUIUtility.keyboardControl = 0; } }
                y += itemH;
            }
        }

        /// <summary>
        /// Buttons are placed right to left from the footer's end, each as wide as its label needs.
        /// </summary>
        private static void DrawFooter(Rect footer)
        {
            Fill(new Rect(footer.x + 2f, footer.y, footer.width - 4f, Mathf.Max(1f, _scale)), _texLine);
            float pad = 20f * _scale, buttonH = 34f * _scale;
            float y = footer.y + (footer.height - buttonH) * 0.5f;
            int changed = ChangeCount();
            var page = _pages[_pageIndex];
            bool can = CanEdit();
            bool editShown = _canEdit;   // Page defaults / Reload / Save only exist when changes are possible
            float x = footer.xMax - pad;
            // The buttons are placed right to left, each as wide as its text needs.
            float saveWidth = Mathf.Max(160f * _scale, Measure(Tx(Ui_Save), _sBtnText).x + 30f * _scale);
            // Without the edit right no space is taken, so x stays at the right edge and the
            // status text gets the full width.
            x -= editShown ? saveWidth : 0f;
            // Save needs at least one change; errors are checked again before the confirmation
            // opens.
            if (Button(new Rect(x, y, saveWidth, buttonH), Tx(Ui_Save), 1, changed > 0 && can, editShown))
            {
                Recompute();
                if (_errorCount > 0) Toast(Tx(Ui_HasErrors).Replace("{Count}", Num(_errorCount)), 2);
                else
                {
                    // Focus leaves the number boxes before the confirmation opens.
                    LeaveField();
                    _overlay = Overlay.Confirm;
                    _confirmScroll = 0f;
                    ResetInputFocus();
                }
            }
            float bw = Mathf.Max(120f * _scale, Measure(Tx(Ui_Discard), _sBtnText).x + 24f * _scale);
            x -= (editShown ? 10f * _scale + bw : 0f);
            // Discard checks only that no request is pending, not the rest of CanEdit.
            if (Button(new Rect(x, y, bw, buttonH), Tx(Ui_Discard), 0, changed > 0 && _pendingId == 0, editShown)) DiscardAll();
            bw = Mathf.Max(120f * _scale, Measure(Tx(Ui_PageDefaults), _sBtnText).x + 24f * _scale);
            x -= (editShown ? 10f * _scale + bw : 0f);
            // Page defaults needs the edit right and at least one setting on the page.
            if (Button(new Rect(x, y, bw, buttonH), Tx(Ui_PageDefaults), 0, can && page.Settings.Count > 0, editShown)) PageDefaults(page);
            bw = Mathf.Max(110f * _scale, Measure(Tx(Ui_Reload), _sBtnText).x + 24f * _scale);
            x -= (editShown ? 10f * _scale + bw : 0f);
            if (Button(new Rect(x, y, bw, buttonH), Tx(Ui_Reload), 0, can, editShown))
            { _overlay = Overlay.Reload; ResetInputFocus(); }

            string status;
            GUIStyle style;
            // A live toast wins over the regular status line.
            if (!string.IsNullOrEmpty(_toast) && Time.unscaledTime < _toastUntil)
            {
                status = _toast;
                style = _toastLevel == 2 ? _sError : (_toastLevel == 1 ? _sOk : _sBox);
            }
            else
            {
                // Regular status: the day for viewers, the unsaved count in gold, or no changes.
                if (!editShown) { status = Tx(Ui_StatusDay).Replace("{Day}", Num(BossGatePlugin.GetCurrentDay())); style = _sMeta; }
                else if (changed > 0) { status = Tx(Ui_Unsaved).Replace("{Count}", Num(changed)); style = _sGold; }
                else { status = Tx(Ui_NoChanges); style = _sMeta; }
            }
            // The status text fills the space left of the leftmost button, vertically centered.
            var statusRect = new Rect(footer.x + pad, footer.y + 6f * _scale, x - footer.x - pad * 2f, footer.height - 12f * _scale);
            float textH = HeightOf(status, style, statusRect.width);
            Label(new Rect(statusRect.x, statusRect.y + Mathf.Max(0f, (statusRect.height - textH) * 0.5f), statusRect.width, textH), status, style);
        }

        /// <summary>The page: its header and, for the admin, one card per setting, scrolled as a whole.</summary>
        private static void DrawContent(Rect view)
        {
            // Header, then one card per setting for a player who can edit, all inside one scrolled
            // group.
            var page = _pages[_pageIndex];
            float barW = 8f * _scale;
            // The content width leaves room for the 8 wide scroll bar and a gap.
            float width = view.width - barW - 8f * _scale;
            float headerH = PageHeaderHeight(page, width);
            float gap = 10f * _scale;
            float total = headerH;
            // Cards are only laid out and drawn for a player who can edit.
            bool cards = _canEdit;
            if (cards)
            {
                foreach (var setting in page.Settings)
                {
                    LayoutCard(setting, width);
                    total += setting.Height + gap;
                }
            }
            _contentHeight = total + 10f * _scale;
            // 1500 of content in a 700 tall view scrolls from 0 to 800.
            float maxScroll = Mathf.Max(0f, _contentHeight - view.height);
            var ev = Event.current;
            if (ev.type == EventType.ScrollWheel && GUI.enabled && view.Contains(ev.mousePosition))
            {
                // Wheel steps of 24, scaled, per delta unit.
                _scroll += ev.delta.y * 24f * _scale;
                ev.Use();
            }
            _scroll = Mathf.Clamp(_scroll, 0f, maxScroll);
            bool guiOn = GUI.enabled;
            // Clicks outside the view do not reach the cards scrolled out of sight.
            if (ev.isMouse && !view.Contains(ev.mousePosition) && GUIUtility.hotControl == 0) GUI.enabled = false;
            // Inside the group positions are relative to the view and drawing is clipped to it.
            GUI.BeginGroup(view);
            try
            {
                float y = -_scroll;
                DrawPageHeader(page, new Rect(0f, y, width, headerH));
                y += headerH;
                if (cards)
                {
                    foreach (var setting in page.Settings)
                    {
                        DrawCard(setting, new Rect(0f, y, width, setting.Height));
                        y += setting.Height + gap;
                    }
                }
            }
            finally
            {
                // EndGroup and the enabled flag are restored even if drawing throws.
                GUI.EndGroup();
                GUI.enabled = guiOn;
            }
            // Drawn after the group, so it is not clipped and sits over the content's right edge.
            ScrollBar(view, barW, maxScroll);
        }
    }
}
