/*
 * Collects each player's game statistics on every client, sends them to the server over routed
 * RPCs, and keeps them there in a Store that is saved to a tab-separated file. On a client, Update
 * waits until the player has been spawned for 15 seconds and then calls Report on a timer. On the
 * server, OnUp merges those numbers, OnDeathRpc records deaths, and OnReq answers window requests
 * with per-period values, recent deaths, boss kills and, for request version 3, fight and trip
 * history read from the dmgmeter-data files. OnBoard replaces the client's board cache as a whole,
 * and WindowTick redraws the window through Render only when the cache or the view has changed.
 * The stat catalog is built once in Awake and is static and shared by both sides, so every id
 * written on the wire must mean the same statistic at both ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CrewStats {
    /// <summary>
    /// CrewStats: each player's game statistics (kills, ores, logs, food eaten, distance, deaths,
    /// bosses) are sent to the server and shown to the whole crew. Values gained outside of this
    /// server are reported to the server log at the next login.
    /// </summary>
    [BepInPlugin("alrolin.crewstats", "CrewStats", "1.4.1")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The single plugin instance, set first in Awake. It is static so that static members such
        /// as WindowOpen can reach instance state without holding a reference.
        /// </summary>
        internal static Plugin I;

        /// <summary>
        /// These RPC names are registered by Register on every peer. Clients send crew_up, crew_req
        /// and crew_death to the server, and the server answers a crew_req with crew_board to the
        /// requester only.
        /// </summary>
        const string RpcUp = "crew_up";      // client -> server: statistics
        const string RpcReq = "crew_req";    // client -> server: board request
        /// <summary>
        /// crew_board is the server-to-client reply. OnBoard drops it unless the sender's uid
        /// matches the server peer.
        /// </summary>
        const string RpcBoard = "crew_board";
        const string RpcDeath = "crew_death"; // client -> server: where and by what you died

        // statistics counted by this mod itself
        internal const int PotionId = 1000;
        /// <summary>
        /// Only the server counts online time, in ServerTick. ClientCustom rejects 1100, so a
        /// client report can never raise this value.
        /// </summary>
        const int TimeOnlineId = 1100;
        // combat counters
        internal const int IdBlocks = 3001;      // attacks blocked
        internal const int IdParries = 3002;     // perfect blocks
        internal const int IdRolls = 3003;       // dodges
        internal const int IdDmgAll = 3010;      // damage dealt
        internal const int IdDmgPhys = 3011;
        internal const int IdDmgFire = 3012;
        internal const int IdDmgFrost = 3013;
        internal const int IdDmgLightning = 3014;
        internal const int IdDmgPoison = 3015;
        internal const int IdDmgSpirit = 3016;

        // config
        ConfigEntry<Vector2> windowPos;
        /// <summary>
        /// WindowTick reads only MainKey from this shortcut, so any modifier keys set in the config
        /// have no effect.
        /// </summary>
        ConfigEntry<KeyboardShortcut> toggleKey;
        /// <summary>
        /// The config range is 15 to 600 seconds, and Update clamps the value to at least 15 again
        /// before it schedules the next report.
        /// </summary>
        ConfigEntry<float> reportSeconds;
        ConfigEntry<float> windowScale;
        /// <summary>
        /// This is used on the server only. Log appends one timestamped line per offline-progress
        /// report.
        /// </summary>
        ConfigEntry<string> logFile;     // server-side
        string dataDir;

        // client state
        object registeredFor;
        /// <summary>
        /// On the server, every accepted report, death and online tick sets dirty. ServerTick then
        /// saves at most once every 60 seconds, and saveAt holds the earliest time of the next
        /// save.
        /// </summary>
        bool dirty;
        /// <summary>
        /// onlineAt is the realtime of the last online-time credit. Zero means not started yet, and
        /// the first ServerTick fills it in.
        /// </summary>
        float saveAt, onlineAt;
        /// <summary>
        /// These hold the last game and creature values sent. Null forces the next Report to send,
        /// and Update sets them back to null whenever there is no local player.
        /// </summary>
        Dictionary<int, float> lastSent;
        Dictionary<string, float> lastSentCre;
        /// <summary>
        /// loginSent stays false until the first report after a spawn has gone out, so that first
        /// report carries the login flag the server uses for offline-progress logging.
        /// </summary>
        bool loginSent;
        /// <summary>
        /// spawnT is the realtime when a local player was first seen, and it delays reports by 15
        /// seconds. nextReport is when the next report may go out. warnAt throttles Warn.
        /// </summary>
        float spawnT, nextReport, warnAt;
        /// <summary>
        /// True when the last board came as version 3 with history. DrawList uses it to tell an old
        /// server apart from an empty history.
        /// </summary>
        bool historyOk;

        // board cache
        readonly List<BoardPlayer> board = new List<BoardPlayer>();
        readonly Dictionary<int, string> cNames = new Dictionary<int, string>();
        readonly List<DeathLine> deathLines = new List<DeathLine>();
        readonly List<BossLine> bossLines = new List<BossLine>();
        readonly List<CFight> cFights = new List<CFight>();
        readonly List<CTrip> cTrips = new List<CTrip>();
        readonly List<CRec> cRecs = new List<CRec>();
        /// <summary>
        /// OnBoard sets this so that WindowTick re-renders on its next frame. boardAt records when
        /// the last board arrived.
        /// </summary>
        bool boardDirty;
        float boardAt;

        // window
        bool open;
        /// <summary>
        /// tab indexes tabs. period indexes every three-value array: 0 today, 1 last 7 days, 2 all
        /// time, in the order OnReq writes them and Periods labels them. The default of 1 opens the
        /// window on the 7-day view.
        /// </summary>
        int tab = 0, period = 1;
        /// <summary>
        /// The first visible row on table tabs, or the first visible entry on the bosses and trips
        /// pages. Render clamps it before use, so input handlers may push it out of range.
        /// </summary>
        int scroll;
        int detail = -1;     // index of the opened fight or expedition, -1 = list
        string search = "";
        /// <summary>
        /// reqAt is the realtime of the last board request, which WindowTick repeats every 10
        /// seconds while the window is shown. needRender asks the next WindowTick to rebuild the
        /// UI.
        /// </summary>
        float reqAt;
        bool needRender;

        const int MaxRows = 15;   // lines that fit without scrolling
        /// <summary>
        /// The search field and the drag handle are created once and kept. Render's sweep of panel
        /// children skips exactly these two objects.
        /// </summary>
        GameObject searchGo; InputField searchField;
        GameObject dragGo; DragHandle drag;
        GameObject root;
        RectTransform panel;
        Font font;
        /// <summary>
        /// Caches sprite lookups by name. A null entry for a missing sprite is stored but never
        /// counts as a hit.
        /// </summary>
        readonly Dictionary<string, Sprite> sprites = new Dictionary<string, Sprite>();
        /// <summary>
        /// True when Toggle opened the inventory itself, so CloseWindow knows it should hide it
        /// again. openAt starts the 0.5 second grace period in WindowTick.
        /// </summary>
        bool openedInv;
        float openAt;
        /// <summary>
        /// The inventory-screen button is created once by InventoryButtonTick and never rebuilt
        /// while the object exists.
        /// </summary>
        GameObject invBtn;
        /// <summary>
        /// Holds every text and click object created through AddText and AddClick. Render destroys
        /// them all before drawing again.
        /// </summary>
        readonly List<GameObject> dyn = new List<GameObject>();

        /// <summary>
        /// Invariant culture keeps number and date formatting the same on every machine.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// The order must match the period index and the value order that OnReq writes.
        /// </summary>
        static readonly string[] Periods = { "Today", "Last 7 days", "All time" };

        // tab layout built from the game's PlayerStatType enum (exact names come from assembly_valheim)
        class Def { public int id; public string label; public string kind; } // kind: n, km, h
        /// <summary>
        /// page "rows" is the normal table built from defs. The pages creatures, bosses, trips and
        /// awards each take their own path in Render and have no defs of their own.
        /// </summary>
        class Tab { public string name; public string page = "rows"; public List<Def> defs = new List<Def>(); }

        // board data received from the server
        class BoardPlayer {
            public string name; public string nemesis; public bool online; public float bestLife; public int nemesisCount;
            public Dictionary<int, float[]> v = new Dictionary<int, float[]>();
        }
        /// <summary>
        /// ticks are DateTime ticks from the server clock. biome is a single flag value that
        /// BiomeName turns into a name.
        /// </summary>
        class DeathLine { public long ticks; public string player; public string killer; public int biome; }
        class BossLine { public long ticks; public string boss; public string players; }
        /// <summary>
        /// A summary of one recorded boss fight with at most 12 player lines, as accepted by
        /// OnBoard.
        /// </summary>
        class CFight {
            public string time; public string boss; public int stars; public int seconds; public bool killed; public float dealt;
            public List<HPlayer> players = new List<HPlayer>();
        }
        /// <summary>
        /// kind "E" marks an expedition and any other value marks a fight, which DrawList titles
        /// with the humanized location.
        /// </summary>
        class CTrip {
            public string kind; public string time; public string title; public string mobs; public int seconds; public int kills; public float dealt;
            public string bosses = "";
            public List<HPlayer> players = new List<HPlayer>();
        }
        /// <summary>
        /// One damage record: the most damage in one fight against a boss and star level.
        /// </summary>
        class CRec { public string boss; public string player; public string date; public int stars; public float dmg; }

        /// <summary>
        /// The static catalog is built once by BuildCatalog. Its tab order is also the order of the
        /// tab strip and of arrow-key navigation.
        /// </summary>
        static readonly List<Tab> tabs = new List<Tab>();
        /// <summary>
        /// Holds one Def per id even when several tabs list the same statistic, so all tabs share
        /// that Def's label and kind.
        /// </summary>
        static readonly Dictionary<int, Def> byId = new Dictionary<int, Def>();   // shared: one row per statistic
        /// <summary>
        /// Holds game-defined stat ids only. A client sends exactly these in a report, and OnReq
        /// checks them for every player.
        /// </summary>
        static readonly List<int> allIds = new List<int>();      // every vanilla statistic, for the leaderboard
        /// <summary>
        /// Ids counted by this mod (potions, online time, resources, combat). OnReq adds them to
        /// the board after allIds.
        /// </summary>
        static readonly List<int> customIds = new List<int>();
        // picked-up resources, shown on the "Ore & more" tab
        static readonly string[,] Res = {
            {"2001","$item_copperore","Copper ore","ore"}, {"2002","$item_tinore","Tin ore","ore"},
            {"2003","$item_ironore","Iron ore","ore"}, {"2004","$item_ironscrap","Iron scrap","ore"},
            {"2005","$item_silverore","Silver ore","ore"}, {"2006","$item_blackmetalscrap","Black metal scrap","ore"},
            {"2007","$item_flametalore","Flametal ore","ore"}, {"2008","$item_goldore","Gold ore","ore"},
            {"2010","$item_stone","Stone","stone"}, {"2011","$item_flint","Flint","stone"},
            {"2012","$item_coal","Coal","stone"}, {"2013","$item_obsidian","Obsidian","stone"},
            {"2014","$item_crystal","Crystal","stone"}, {"2015","$item_blackmarble","Black marble","stone"},
            {"2016","$item_grausten","Grausten","stone"}, {"2017","$item_sulfurstone","Sulfur stone","stone"},
            {"2018","$item_ice","Ice","ice"},
            {"2020","$item_wood","Wood","wood"}, {"2021","$item_finewood","Fine wood","wood"},
            {"2022","$item_roundlog","Core wood","wood"}, {"2023","$item_elderbark","Elder bark","wood"},
            {"2024","$item_yggdrasilwood","Yggdrasil wood","wood"}, {"2025","$item_blackwood","Ashwood","wood"},
            {"2026","$item_frostwood","Timberwood","wood"}
        };
        /// <summary>
        /// resByToken maps an item token (Res column 1) to its stat id (column 0), and resTokenById
        /// maps back. BuildCatalog fills both from the Res rows, whose columns are id, token, label
        /// and group.
        /// </summary>
        static readonly Dictionary<string, int> resByToken = new Dictionary<string, int>();
        static readonly Dictionary<int, string> resTokenById = new Dictionary<int, string>();
        /// <summary>
        /// A creature token in this set whose kill counter grows in a report is recorded as a boss
        /// kill for that player in OnUp.
        /// </summary>
        static readonly HashSet<string> bossTokens = new HashSet<string> {
            "$enemy_eikthyr", "$enemy_gdking", "$enemy_bonemass", "$enemy_dragon",
            "$enemy_goblinking", "$enemy_seekerqueen", "$enemy_fader", "$enemy_frozenking_p3"
        };
        // PlayerStatType name -> id
        static readonly Dictionary<string, int> sid = new Dictionary<string, int>();
        /// <summary>
        /// Returns -1 when this game version has no such enum name. V turns id -1 into zero, so
        /// awards based on a missing stat simply never appear.
        /// </summary>
        static int Stat(string name) { int s; return sid.TryGetValue(name, out s) ? s : -1; }
        /// <summary>
        /// These are filled at the end of BuildCatalog and stay -1 until then, or for good if the
        /// enum lacks the name.
        /// </summary>
        static int idKills = -1, idDeaths = -1, idBoss = -1;

        // server data
        readonly Store store = new Store();
        /// <summary>
        /// Keyed by player name, this holds the realtime of the last accepted death and drives the
        /// 8 second duplicate filter in OnDeathRpc.
        /// </summary>
        readonly Dictionary<string, float> deathAt = new Dictionary<string, float>();
        // last read of the DamageMeter history (server side, refreshed every 15 s)
        List<HFight> hFights = new List<HFight>();
        List<HTrip> hTrips = new List<HTrip>();
        List<HRecord> hRecs = new List<HRecord>();
        /// <summary>
        /// histAt starts at -100 so that the first WriteHistory call always reads the files. The
        /// lists keep their last good contents when a later read fails.
        /// </summary>
        float histAt = -100f;
        /// <summary>
        /// The client-side ledger of counts not yet sent. Report sends up to 50 entries and
        /// subtracts what it sent, so nothing is lost when a report is skipped.
        /// </summary>
        static readonly Dictionary<int, float> pend = new Dictionary<int, float>();
        /// <summary>
        /// TryGetValue leaves cur at 0 for a new id, so the first call simply stores n.
        /// </summary>
        internal static void AddPend(int id, float n) { float cur; pend.TryGetValue(id, out cur); pend[id] = cur + n; }
        /// <summary>
        /// A null token is looked up as an empty string, so the call never throws and just returns
        /// false.
        /// </summary>
        internal static bool ResId(string token, out int id) { return resByToken.TryGetValue(token ?? "", out id); }

        /// <summary>
        /// BuildCatalog must run before the store is given idKills and idDeaths, because those ids
        /// are set only at the end of BuildCatalog.
        /// </summary>
        void Awake()
        {
            I = this;
            BuildCatalog();
            toggleKey = Config.Bind("Window", "Toggle key", new KeyboardShortcut(KeyCode.F7),
                "Opens and closes the crew statistics window. Left/Right arrows change the tab, Up/Down the period.");
            windowPos = Config.Bind("Window", "Position", Vector2.zero,
                "Offset of the window from the middle of the screen (canvas pixels). Drag the window to move it, double-click an empty part to center it.");
            windowScale = Config.Bind("Window", "Scale", 1f, new ConfigDescription("Size of the window.", new AcceptableValueRange<float>(0.6f, 2.0f)));
            reportSeconds = Config.Bind("Client", "ReportSeconds", 30f,
                new ConfigDescription("How often your game sends its statistics to the server (only when something changed).", new AcceptableValueRange<float>(15f, 600f)));
            logFile = Config.Bind("Server", "LogFile", Path.Combine(Paths.BepInExRootPath, "crewstats.log"),
                "Where the server writes what players gained outside of this server.");
            dataDir = Path.Combine(Paths.BepInExRootPath, "crewstats-data");
            // The store receives the kill and death stat ids so that it can use them without the
            // catalog.
            store.KillsId = idKills; store.DeathsId = idDeaths;
            // A missing data file starts an empty store. One that cannot be read is kept as it
            // is: the server never saves over it this session.
            try { Directory.CreateDirectory(dataDir); store.Load(Path.Combine(dataDir, "stats.tsv")); }
            catch (Exception e) { saveAt = float.MaxValue; Logger.LogWarning("CrewStats could not load its data, so it will not save this session: " + e.Message); }
            var harmony = new Harmony("alrolin.crewstats");
            // Each patch class is applied on its own, so one failing patch only logs a warning and
            // the rest still load.
            foreach (var t in new[] { typeof(RegisterRpc), typeof(ConsumePatch), typeof(CommandPatch), typeof(PickupPatch), typeof(DeathPatch), typeof(LogoutPatch), typeof(TakeInputPatch), typeof(ControllerInputPatch), typeof(BlockPatch), typeof(RollPatch), typeof(DamagePatch) }) {
                try { harmony.CreateClassProcessor(t).Patch(); }
                catch (Exception e) { Logger.LogWarning("CrewStats patch " + t.Name + " failed: " + e.Message); }
            }
            // PrepareAll runs after patching, during loading, before any window code is first
            // used.
            PrepareAll();
            Logger.LogInfo("CrewStats 1.4.1 loaded");
        }

        // JIT everything now, while the loading screen is still up, so that opening the window
        // later does not stall for a moment on the first use.
        static void PrepareAll()
        {
            try {
                foreach (Type type in typeof(Plugin).Assembly.GetTypes()) {
                    // Types with open generic parameters cannot be prepared without concrete type
                    // arguments, so they are skipped.
                    if (type.ContainsGenericParameters) continue;
                    foreach (MethodInfo m in type.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)) {
                        if (m.IsAbstract || m.ContainsGenericParameters) continue;
                        // A method that cannot be prepared is skipped on its own without stopping
                        // the loop.
                        try { System.Runtime.CompilerServices.RuntimeHelpers.PrepareMethod(m.MethodHandle); }
                        catch (Exception) { }
                    }
                }
            } catch (Exception) { }
        }

        // ---------------- helpers ----------------

        // drops control characters and cuts the text to at most max characters
        static string Clean(string s, int max)
        {
            // Null and empty input both give "". Characters below 32 and DEL are dropped, so
            // Clean("A\tB\n", 48) gives "AB".
            if (string.IsNullOrEmpty(s)) return "";
            var sb = new StringBuilder();
            // The text is cut at max kept characters before Trim runs, so the result can be
            // shorter than max but never longer.
            foreach (char c in s) { if (c >= 32 && c != 127) { sb.Append(c); if (sb.Length >= max) break; } }
            return sb.ToString().Trim();
        }

        void Log(string text)
        {
            // Newlines become spaces so that each entry stays on one line, and a failing write is
            // silently lost.
            try { File.AppendAllText(logFile.Value, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text.Replace('\n', ' ') + Environment.NewLine); }
            catch (Exception) { }
        }

        // ---------------- server: receive stats ----------------

        internal void Register()
        {
            // Registering twice on the same instance is avoided. A null instance means the network
            // is not up yet, and the next call retries.
            if (ZRoutedRpc.instance == null || registeredFor == ZRoutedRpc.instance) return;
            registeredFor = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register(RpcUp, new Action<long, ZPackage>(OnUp));
            ZRoutedRpc.instance.Register(RpcReq, new Action<long, ZPackage>(OnReq));
            ZRoutedRpc.instance.Register(RpcBoard, new Action<long, ZPackage>(OnBoard));
            ZRoutedRpc.instance.Register(RpcDeath, new Action<long, ZPackage>(OnDeathRpc));
        }

        /// <summary>
        /// A sender is known only by the name of the connected peer with the matching uid.
        /// Statistics are therefore keyed by cleaned player name, and callers drop the message when
        /// this returns null.
        /// </summary>
        static string PeerName(long sender)
        {
            foreach (ZNetPeer p in ZNet.instance.GetPeers())
                if (p.m_uid == sender) return Clean(p.m_playerName, 48);
            return null;
        }

        void ServerTick(float now)
        {
            if (onlineAt <= 0f) onlineAt = now;
            // Online time is credited in steps of at least 10 seconds. The step is capped at 30
            // seconds, so a 45 second gap between ticks credits only 30.
            if (now - onlineAt >= 10f) {
                float sec = Mathf.Min(now - onlineAt, 30f);
                onlineAt = now;
                var date = DateTime.Now;
                // Every connected peer with a non-empty cleaned name gets the same seconds. Ticks
                // at 0 and 10.02 credit 10.02 seconds each.
                foreach (ZNetPeer p in ZNet.instance.GetPeers()) {
                    string name = Clean(p.m_playerName, 48);
                    if (name.Length > 0) store.AddCustom(name, TimeOnlineId, sec, date);
                }
                dirty = true;
            }
            // Saving is throttled to once a minute. A failed save logs a warning and waits for the
            // next change.
            if (dirty && now >= saveAt) {
                saveAt = now + 60f; dirty = false;
                try { store.Save(Path.Combine(dataDir, "stats.tsv"), DateTime.Now); }
                catch (Exception e) { Logger.LogWarning("CrewStats save failed: " + e.Message); }
            }
        }

        /// <summary>
        /// NaN and infinities from the wire become 0 so that they cannot spread into stored totals.
        /// </summary>
        static float Fin(float v) { return (float.IsNaN(v) || float.IsInfinity(v)) ? 0f : v; }

        /// <summary>
        /// Only the server handles a report, and any parse error is caught and logged with the
        /// sender's uid.
        /// </summary>
        void OnUp(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try {
                string p = PeerName(sender);
                if (string.IsNullOrEmpty(p)) return;
                // 1: stats + pending  2: same + creatures
                int ver = pkg.ReadByte();
                if (ver != 1 && ver != 2) return;
                bool login = pkg.ReadBool();
                int n = pkg.ReadInt();
                // An out-of-range count rejects the whole message before anything is stored.
                if (n < 0 || n > 400) return;
                var abs = new Dictionary<int, float>();
                for (int i = 0; i < n; i++) {
                    int id = pkg.ReadInt(); float v = Fin(pkg.ReadSingle());
                    // Ids that are not known game stats are still read so that the stream stays
                    // aligned, but they are dropped.
                    if (id < PotionId && byId.ContainsKey(id)) abs[id] = v;
                }
                var adds = new Dictionary<int, float>();
                int m = pkg.ReadInt();
                // The client sends at most 50 pending values, so 60 leaves room to spare.
                if (m < 0 || m > 60) return;
                for (int i = 0; i < m; i++) {
                    int id = pkg.ReadInt(); float v = Fin(pkg.ReadSingle());
                    // Only ClientCustom ids pass, which keeps server-only counters such as online
                    // time out of client hands.
                    if (ClientCustom(id)) adds[id] = v;
                }
                if (ver >= 2) {
                    int c = pkg.ReadInt();
                    if (c < 0 || c > 250) return;
                    for (int i = 0; i < c; i++) {
                        string name = Clean(pkg.ReadString(), 48);
                        float v = Fin(pkg.ReadSingle());
                        // Only enemy tokens are taken. Store.CreatureId turns the token into an
                        // id, and the value is kept only when the store holds a name for that id
                        // after NoteName.
                        if (name.Length < 8 || !name.StartsWith("$enemy_", StringComparison.Ordinal)) continue;
                        int cid = Store.CreatureId(name);
                        store.NoteName(cid, name);
                        if (store.names.ContainsKey(cid)) abs[cid] = v;
                    }
                }
                // At most 64 distinct players are stored. A new name beyond that is ignored, while
                // known players keep reporting.
                if (!store.players.ContainsKey(p) && store.players.Count >= 64) return;
                var now = DateTime.Now;
                Dictionary<int, double> growth;
                // credited is logged only on a login report, as progress made outside this server.
                // growth is scanned for boss creatures just below.
                Dictionary<int, double> credited = store.Report(p, abs, adds, login, now, out growth);
                dirty = true;
                foreach (KeyValuePair<int, double> g in growth)
                    if (Store.IsCreature(g.Key) && store.names.TryGetValue(g.Key, out var cn) && bossTokens.Contains(cn)) store.AddBoss(cn, p, now);
                if (login && credited.Count > 0) {
                    var list = new List<KeyValuePair<int, double>>(credited);
                    // Creature kills are left out of the log. The rest is sorted by amount,
                    // largest first, and at most 14 entries are written, e.g. "OFFLINE Ann changed
                    // outside this server: Logs cut +120, Jumps +4".
                    list.RemoveAll(kv => Store.IsCreature(kv.Key));
                    list.Sort((a, b) => b.Value.CompareTo(a.Value));
                    StringBuilder sb = new StringBuilder("OFFLINE " + p + " changed outside this server:");
                    for (int i = 0; i < list.Count && i < 14; i++)
                        sb.Append(i == 0 ? " " : ", ").Append(byId.TryGetValue(list[i].Key, out Def d) ? d.label : list[i].Key.ToString()).Append(" +").Append(list[i].Value.ToString("0.#", Inv));
                    // The list can become empty after creatures are removed, and then no line is
                    // written.
                    if (list.Count > 0) Log(sb.ToString());
                }
            } catch (Exception e) { Logger.LogWarning("CrewStats report from peer " + sender + ": " + e.Message); }
        }

        void OnDeathRpc(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try {
                string p = PeerName(sender);
                if (string.IsNullOrEmpty(p)) return;
                // The version byte must be 1, as SendDeath writes it.
                if (pkg.ReadByte() != 1) return;
                string killer = Clean(pkg.ReadString(), 48);
                int biome = pkg.ReadInt();
                float now = Time.realtimeSinceStartup;
                if (deathAt.TryGetValue(p, out float prev) && now - prev < 8f) return; // one logical death may report twice
                deathAt[p] = now;
                // The killer string is stored as cleaned, for example "player:" names or "$hit_"
                // sources, which KillerName later turns into display text.
                store.AddDeath(p, killer, biome, DateTime.Now);
                dirty = true;
            } catch (Exception e) { Logger.LogWarning("CrewStats death from peer " + sender + ": " + e.Message); }
        }

        void OnReq(long sender, ZPackage pkg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try {
                // request version 3 asks for the encounters, trips and records as well
                bool withHistory = false;
                // A request with no byte, or with a version below 3, gets a version 2 reply
                // without history. A failed read leaves withHistory false.
                try { withHistory = pkg.ReadByte() >= 3; } catch (Exception) { }
                var now = DateTime.Now;
                var online = new HashSet<string>();
                // Online names are cleaned the same way as store keys so that Contains can match
                // them.
                foreach (ZNetPeer p in ZNet.instance.GetPeers()) online.Add(Clean(p.m_playerName, 48));
                // the board shows the ten most recently seen players that have a base
                var withBase = new List<KeyValuePair<string, PlayerData>>(store.players);
                withBase.RemoveAll(kv => !kv.Value.hasBase);
                withBase.Sort((a, b) => b.Value.lastSeen.CompareTo(a.Value.lastSeen));
                // After sorting by lastSeen, newest first, only the first ten rows stay. OnBoard
                // rejects more than 12.
                if (withBase.Count > 10) withBase.RemoveRange(10, withBase.Count - 10);
                // The candidate ids are the game stats, then the mod's own counters, then every
                // creature id the store has a name for.
                var ids = new List<int>(allIds);
                ids.AddRange(customIds);
                ids.AddRange(store.names.Keys);
                var usedMobs = new HashSet<int>();
                var reply = new ZPackage();
                reply.Write(withHistory ? (byte)3 : (byte)2);
                reply.Write(withBase.Count);
                foreach (KeyValuePair<string, PlayerData> row in withBase) {
                    int nemesisCount;
                    string nemesis = store.Nemesis(row.Value, out nemesisCount);
                    reply.Write(row.Key);
                    reply.Write(online.Contains(row.Key));
                    reply.Write((float)row.Value.bestLife);
                    reply.Write(nemesis);
                    reply.Write(nemesisCount);
                    // numbers for the three leaderboard periods, only non-zero ids are sent
                    var sentIds = new List<int>(); var vals = new List<float[]>();
                    foreach (int id in ids) {
                        // The three values use the same period order as Periods: 0 today, 1 last 7
                        // days, 2 all time.
                        float today = (float)store.Value(row.Value, id, 0, now);
                        float week = (float)store.Value(row.Value, id, 1, now);
                        float all = (float)store.Value(row.Value, id, 2, now);
                        // An id that is zero in all three periods is not sent, which keeps the
                        // package small. The client reads a missing id as 0.
                        if (today != 0f || week != 0f || all != 0f) {
                            sentIds.Add(id); vals.Add(new[] { today, week, all });
                            // Only creatures that at least one shown player has a value for get
                            // their names sent below.
                            if (Store.IsCreature(id)) usedMobs.Add(id);
                        }
                    }
                    reply.Write(sentIds.Count);
                    for (int i = 0; i < sentIds.Count; i++) { reply.Write(sentIds[i]); reply.Write(vals[i][0]); reply.Write(vals[i][1]); reply.Write(vals[i][2]); }
                }
                // names of creatures that appear in the tables (their table ids repeat for every player)
                reply.Write(usedMobs.Count);
                // Each creature name goes once for the whole board, not once per player row.
                foreach (int mid in usedMobs) { reply.Write(mid); reply.Write(store.names[mid]); }
                // The first 12 death records in store order are sent. OnBoard accepts up to 20.
                int nd = Math.Min(12, store.deaths.Count);
                reply.Write(nd);
                for (int i = 0; i < nd; i++) {
                    DeathRec dr = store.deaths[i];
                    reply.Write(dr.ticks); reply.Write(dr.player); reply.Write(dr.killer); reply.Write(dr.biome);
                }
                int nb = Math.Min(12, store.bosses.Count);
                reply.Write(nb);
                for (int i = 0; i < nb; i++) {
                    BossRec b = store.bosses[i];
                    // The players of a boss kill go as one comma-joined string, which OnBoard cuts
                    // to 120 characters.
                    reply.Write(b.ticks); reply.Write(b.boss); reply.Write(string.Join(", ", b.players.ToArray()));
                }
                // History comes last and only when it was requested, so the version byte at the
                // front tells OnBoard whether to read it.
                if (withHistory) WriteHistory(reply);
                // The reply is routed to the requesting peer only.
                ZRoutedRpc.instance.InvokeRoutedRPC(sender, RpcBoard, reply);
            } catch (Exception e) { Logger.LogWarning("CrewStats board: " + e.Message); }
        }

        // ---------------- server: boss fight and expedition history ----------------

        static void WriteHPlayer(ZPackage o, HPlayer p)
        {
            // The field order must match ReadHPlayer exactly, because the package has no field
            // tags.
            o.Write(Clean(p.name, 48)); o.Write(p.dealt); o.Write(p.taken); o.Write(p.kills); o.Write(p.deaths);
            o.Write(p.parries); o.Write(p.blocks); o.Write(p.dps); o.Write(p.maxHit); o.Write(Clean(p.weapon, 40));
        }

        static HPlayer ReadHPlayer(ZPackage pkg)
        {
            // Name and weapon are cleaned again on receipt, with the same limits the server uses
            // when writing.
            return new HPlayer { name = Clean(pkg.ReadString(), 48), dealt = pkg.ReadSingle(), taken = pkg.ReadSingle(),
                kills = pkg.ReadInt(), deaths = pkg.ReadInt(), parries = pkg.ReadInt(), blocks = pkg.ReadInt(),
                dps = pkg.ReadSingle(), maxHit = pkg.ReadSingle(), weapon = Clean(pkg.ReadString(), 40) };
        }

        // what DamageMeter has saved on the server, already reduced to short summaries so the
        // package stays small
        void WriteHistory(ZPackage o)
        {
            // The history files are read at most once every 15 seconds, however many clients ask.
            // A failed read keeps the previous lists.
            float now = Time.realtimeSinceStartup;
            if (now - histAt > 15f) {
                histAt = now;
                string dir = Path.Combine(Paths.BepInExRootPath, "dmgmeter-data");
                try {
                    // Up to 12 fights, 12 trips and 16 records are requested, all below the limits
                    // OnBoard accepts (30, 30 and 40).
                    hFights = History.Fights(Path.Combine(dir, "encounters.jsonl"), 12);
                    hTrips = History.Trips(Path.Combine(dir, "expeditions.jsonl"), Path.Combine(dir, "sessions.jsonl"), 12);
                    hRecs = History.Records(Path.Combine(dir, "records.tsv"), 16);
                } catch (Exception e) { Logger.LogWarning("CrewStats history: " + e.Message); }
            }
            o.Write(hFights.Count);
            foreach (HFight f in hFights) {
                o.Write(Clean(f.time, 20)); o.Write(Clean(f.boss, 40)); o.Write(f.stars); o.Write(f.killed);
                o.Write(f.seconds); o.Write(f.dealt);
                // At most 8 players are written per fight, so each entry stays within OnBoard's
                // limit of 12.
                int np = Math.Min(8, f.players.Count); o.Write(np);
                for (int i = 0; i < np; i++) WriteHPlayer(o, f.players[i]);
            }
            o.Write(hTrips.Count);
            foreach (HTrip t in hTrips) {
                // kind is written as it is. The client cuts it to 2 characters and compares it
                // with "E".
                o.Write(t.kind); o.Write(Clean(t.time, 20)); o.Write(Clean(t.title, 40)); o.Write(t.seconds);
                o.Write(t.kills); o.Write(t.dealt); o.Write(Clean(t.mobs, 300)); o.Write(Clean(t.bosses, 100));
                int np = Math.Min(8, t.players.Count); o.Write(np);
                for (int i = 0; i < np; i++) WriteHPlayer(o, t.players[i]);
            }
            o.Write(hRecs.Count);
            foreach (HRecord rc in hRecs) { o.Write(Clean(rc.boss, 40)); o.Write(rc.stars); o.Write(Clean(rc.player, 48)); o.Write(rc.dmg); o.Write(Clean(rc.date, 20)); }
        }

        // ---------------- client: send stats ----------------

        void Update()
        {
            // Nothing runs before the network objects exist, on the server or the client.
            if (ZNet.instance == null || ZRoutedRpc.instance == null) return;
            float now = Time.realtimeSinceStartup;
            // On the server only ServerTick runs, so a server process never shows the window or
            // sends reports.
            if (ZNet.instance.IsServer()) {
                try { ServerTick(now); } catch (Exception) { }
                return;
            }
            // Without a local player the client state is reset, so that the next spawn waits 15
            // seconds again and sends a login report.
            if (Player.m_localPlayer == null) {
                loginSent = false; spawnT = 0f; lastSent = null; lastSentCre = null; HideWindow();
                return;
            }
            if (spawnT <= 0f) spawnT = now;
            try { WindowTick(now); InventoryButtonTick(); } catch (Exception e) { Warn("window: " + e.Message); }
            // Reports wait 15 seconds after spawn and then follow the timer. Window handling above
            // still runs every frame.
            if (now < nextReport || now - spawnT < 15f) return;
            // The next time is set before Report runs, so a report that throws is not retried
            // every frame.
            nextReport = now + Mathf.Max(15f, reportSeconds.Value);
            try { Report(!loginSent); } catch (Exception e) { Warn("report: " + e.Message); }
        }

        /// <summary>
        /// At most one warning is logged every 30 seconds, and the others in between are dropped.
        /// </summary>
        void Warn(string m) { float now = Time.realtimeSinceStartup; if (now < warnAt) return; warnAt = now + 30f; Logger.LogWarning("CrewStats " + m); }

        // Called when the player logs out: send what is still pending before the game leaves.
        internal void FlushNow()
        {
            // This sends only after the login report has gone out, so a quick logout never sends a
            // non-login report first and the server still gets its login flag on the next session.
            try { if (ZNet.instance != null && !ZNet.instance.IsServer() && Player.m_localPlayer != null && loginSent) Report(false); } catch (Exception) { }
        }

        void Report(bool login)
        {
            PlayerProfile prof = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
            if (prof == null) return;
            // Only the first stats entry of the profile is used.
            PlayerProfile.PlayerStats ps = prof.m_playerStats != null && prof.m_playerStats.Length > 0 ? prof.m_playerStats[0] : null;
            if (ps == null || ps.m_stats == null) return;
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null) return;

            var cur = new Dictionary<int, float>();
            // Only ids in allIds are read from the game, and ids missing from the profile are not
            // sent at all.
            foreach (int id in allIds) { float v; if (ps.m_stats.TryGetValue((PlayerStatType)id, out v)) cur[id] = v; }
            var curCre = new Dictionary<string, float>();
            // Only enemy tokens are sent, and at most 240 of them, below the server's limit of
            // 250.
            if (ps.m_enemyStats != null && ps.m_enemyStats.Length > 0 && ps.m_enemyStats[0] != null)
                foreach (KeyValuePair<string, float> en in ps.m_enemyStats[0])
                    if (en.Key != null && en.Key.StartsWith("$enemy_", StringComparison.Ordinal) && curCre.Count < 240)
                        curCre[en.Key] = en.Value;

            // anything changed since last report? always send on login and while something is pending
            bool send = login || pend.Count > 0 || lastSent == null || lastSentCre == null;
            // Any new key or changed value forces a send. Keys that disappeared do not.
            if (!send) foreach (KeyValuePair<int, float> kv in cur) { float p; if (!lastSent.TryGetValue(kv.Key, out p) || p != kv.Value) { send = true; break; } }
            if (!send) foreach (KeyValuePair<string, float> kv in curCre) { float p; if (!lastSentCre.TryGetValue(kv.Key, out p) || p != kv.Value) { send = true; break; } }
            if (!send) return;

            var pkg = new ZPackage();
            pkg.Write((byte)2);
            pkg.Write(login);
            pkg.Write(cur.Count);
            foreach (KeyValuePair<int, float> kv in cur) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            // The pending entries are copied so that the ledger can be changed after the package
            // is written.
            var pSend = new List<KeyValuePair<int, float>>(pend);
            // at most 50 pending values per report
            if (pSend.Count > 50) pSend.RemoveRange(50, pSend.Count - 50);
            pkg.Write(pSend.Count);
            foreach (KeyValuePair<int, float> kv in pSend) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            pkg.Write(curCre.Count);
            foreach (KeyValuePair<string, float> kv in curCre) { pkg.Write(kv.Key); pkg.Write(kv.Value); }
            // The package goes only to the server peer.
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcUp, pkg);
            // cur and curCre are fresh dictionaries on every call, so keeping them as the last
            // sent values is enough.
            lastSent = cur;
            lastSentCre = curCre;
            // only what was sent leaves the pending ledger
            foreach (KeyValuePair<int, float> kv in pSend) {
                // The sent amount is subtracted from the current ledger. An entry drops out once
                // less than 0.001 remains, and entries beyond the first 50 in enumeration order
                // stay for the next report, which pend.Count > 0 then forces.
                float left = pend[kv.Key] - kv.Value;
                if (left > 0.001f) pend[kv.Key] = left; else pend.Remove(kv.Key);
            }
            // From now on reports carry login = false until Update resets this for a new spawn.
            loginSent = true;
        }

        // tells the server what killed the player and in which biome
        internal void SendDeath(string killer, int biome)
        {
            try {
                if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
                ZNetPeer server = ZNet.instance.GetServerPeer();
                if (server == null) return;
                var pkg = new ZPackage();
                // Version byte 1, the killer string and the biome value form the layout OnDeathRpc
                // reads.
                pkg.Write((byte)1); pkg.Write(Clean(killer, 48)); pkg.Write(biome);
                ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcDeath, pkg);
            } catch (Exception) { }
        }

        bool FromServer(long sender)
        {
            // A board is accepted only when the sender is the current server peer, and any failure
            // here counts as not from the server.
            try { ZNetPeer sp = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null; if (sp != null && sp.m_uid == sender) return true; }
            catch (Exception) { }
            return false;
        }

        void OnBoard(long sender, ZPackage p)
        {
            // Only clients accept boards, and only from the server.
            if (ZNet.instance == null || ZNet.instance.IsServer() || !FromServer(sender)) return;
            try {
                int ver = p.ReadByte();
                // Version 2 carries no history and version 3 carries history, matching what OnReq
                // writes.
                if (ver != 2 && ver != 3) return;
                int n = p.ReadInt();
                if (n < 0 || n > 12) return;
                var fresh = new List<BoardPlayer>();
                for (int i = 0; i < n; i++) {
                    var row = new BoardPlayer { name = Clean(p.ReadString(), 48), online = p.ReadBool(), bestLife = p.ReadSingle(), nemesis = Clean(p.ReadString(), 48), nemesisCount = p.ReadInt() };
                    int m = p.ReadInt();
                    // Each limit returns before the cache is touched, so an oversized package
                    // leaves the old board on screen.
                    if (m < 0 || m > 600) return;
                    for (int j = 0; j < m; j++) {
                        int id = p.ReadInt(); float today = p.ReadSingle(), week = p.ReadSingle(), all = p.ReadSingle();
                        // A duplicate id overwrites the earlier value of the same row.
                        row.v[id] = new[] { today, week, all };
                    }
                    fresh.Add(row);
                }
                int nm = p.ReadInt();
                if (nm < 0 || nm > 700) return;
                var names = new Dictionary<int, string>();
                for (int i = 0; i < nm; i++) { int id = p.ReadInt(); names[id] = Clean(p.ReadString(), 48); }
                int nd = p.ReadInt();
                if (nd < 0 || nd > 20) return;
                var deaths = new List<DeathLine>();
                for (int i = 0; i < nd; i++) deaths.Add(new DeathLine { ticks = p.ReadLong(), player = Clean(p.ReadString(), 48), killer = Clean(p.ReadString(), 48), biome = p.ReadInt() });
                int nb = p.ReadInt();
                if (nb < 0 || nb > 20) return;
                var bosses = new List<BossLine>();
                for (int i = 0; i < nb; i++) bosses.Add(new BossLine { ticks = p.ReadLong(), boss = Clean(p.ReadString(), 48), players = Clean(p.ReadString(), 120) });
                // The history lists stay empty for a version 2 board, which clears any history
                // shown before.
                var fights = new List<CFight>(); var trips = new List<CTrip>(); var records = new List<CRec>();
                if (ver >= 3) {
                    int nf = p.ReadInt();
                    if (nf < 0 || nf > 30) return;
                    for (int i = 0; i < nf; i++) {
                        CFight f = new CFight { time = Clean(p.ReadString(), 20), boss = Clean(p.ReadString(), 40),
                            stars = p.ReadInt(), killed = p.ReadBool(), seconds = p.ReadInt(), dealt = p.ReadSingle() };
                        int np = p.ReadInt(); if (np < 0 || np > 12) return;
                        for (int k = 0; k < np; k++) f.players.Add(ReadHPlayer(p));
                        fights.Add(f);
                    }
                    int nt = p.ReadInt();
                    if (nt < 0 || nt > 30) return;
                    for (int i = 0; i < nt; i++) {
                        CTrip t = new CTrip { kind = Clean(p.ReadString(), 2), time = Clean(p.ReadString(), 20), title = Clean(p.ReadString(), 40),
                            seconds = p.ReadInt(), kills = p.ReadInt(), dealt = p.ReadSingle(), mobs = Clean(p.ReadString(), 300), bosses = Clean(p.ReadString(), 100) };
                        int np = p.ReadInt(); if (np < 0 || np > 12) return;
                        for (int k = 0; k < np; k++) t.players.Add(ReadHPlayer(p));
                        trips.Add(t);
                    }
                    int nr = p.ReadInt();
                    if (nr < 0 || nr > 40) return;
                    for (int i = 0; i < nr; i++) records.Add(new CRec { boss = Clean(p.ReadString(), 40), stars = p.ReadInt(), player = Clean(p.ReadString(), 48), dmg = p.ReadSingle(), date = Clean(p.ReadString(), 20) });
                }
                // Everything was parsed into local lists first. Only now is the cache swapped, so
                // a throw or an early return above keeps the previous board complete.
                historyOk = ver >= 3;
                cFights.Clear(); cFights.AddRange(fights);
                cTrips.Clear(); cTrips.AddRange(trips);
                cRecs.Clear(); cRecs.AddRange(records);
                board.Clear(); board.AddRange(fresh);
                cNames.Clear(); foreach (var kv in names) cNames[kv.Key] = kv.Value;
                deathLines.Clear(); deathLines.AddRange(deaths);
                bossLines.Clear(); bossLines.AddRange(bosses);
                // Setting boardDirty makes the next WindowTick re-render.
                boardDirty = true; boardAt = Time.realtimeSinceStartup;
            } catch (Exception e) { Warn("board parse: " + e.Message); }
        }

        /// <summary>
        /// Asking with version 3 requests history too, and servers that predate it answer with
        /// version 2.
        /// </summary>
        void RequestBoard()
        {
            ZNetPeer server = ZNet.instance != null ? ZNet.instance.GetServerPeer() : null;
            if (server == null) return;
            var pkg = new ZPackage();
            // OnReq reads this byte to decide whether to include history.
            pkg.Write((byte)3);
            ZRoutedRpc.instance.InvokeRoutedRPC(server.m_uid, RpcReq, pkg);
        }

        static bool UiBlocked()
        {
            // Each check has its own try, so a failure in one does not skip the console check.
            try { if (Menu.IsVisible() || Minimap.IsOpen() || TextInput.IsVisible()) return true; } catch (Exception) { }
            try { if (Console.IsVisible()) return true; } catch (Exception) { }
            return false;
        }

        // ---------------- stat catalog ----------------
        static void BuildCatalog() {
            // The catalog is static, so it is built only once even if Awake runs again.
            if (tabs.Count > 0) return;
            Tab t = Add("Combat");
            D(t, "EnemyKills", "Enemies killed", "n");
            D(t, "EnemyKillsLastHits", "Killing blows", "n");
            D(t, "BossKills", "Bosses killed", "n");
            D(t, "EnemyHits", "Hits dealt", "n");
            D(t, "HitsTakenEnemies", "Hits taken", "n");
            D(t, "ArrowsShot", "Arrows shot", "n");
            D(t, "Deaths", "Deaths", "n");
            Custom(t, IdBlocks, "Attacks blocked", "n");
            Custom(t, IdParries, "Perfect blocks (parries)", "n");
            Custom(t, IdRolls, "Dodge rolls", "n");
            Custom(t, IdDmgAll, "Damage dealt (all)", "n");
            Custom(t, IdDmgPhys, "Physical damage", "n");
            Custom(t, IdDmgFire, "Fire damage", "n");
            Custom(t, IdDmgFrost, "Frost damage", "n");
            Custom(t, IdDmgLightning, "Lightning damage", "n");
            Custom(t, IdDmgPoison, "Poison damage", "n");
            Custom(t, IdDmgSpirit, "Spirit damage", "n");
            t = Add("Gathering");
            D(t, "Mines", "Rocks mined", "n");
            D(t, "MineHits", "Mining hits", "n");
            D(t, "TreeChops", "Tree hits", "n");
            D(t, "Tree", "Trees felled", "n");
            D(t, "Logs", "Logs cut", "n");
            D(t, "HarvestCrop", "Crops harvested", "n");
            D(t, "HarvestBerry", "Berries picked", "n");
            D(t, "HarvestMushroom", "Mushrooms picked", "n");
            D(t, "FishCaught", "Fish caught", "n");
            t = Add("Ore & more");
            // Each Res row becomes a custom row on the "Ore & more" tab and fills the token maps
            // that ResId and LabelOf use.
            for (int rs = 0; rs < Res.GetLength(0); rs++) {
                int resId = int.Parse(Res[rs,0], Inv);
                Custom(t, resId, Res[rs,2], "n");
                resByToken[Res[rs,1]] = resId;
                resTokenById[resId] = Res[rs,1];
            }
            t = Add("Craft & food");
            D(t, "Crafts", "Items crafted", "n");
            D(t, "Upgrades", "Items upgraded", "n");
            D(t, "CraftFood", "Food cooked", "n");
            D(t, "CraftGrill", "Grilled", "n");
            D(t, "CraftWeapon", "Weapons crafted", "n");
            D(t, "CraftArmor", "Armor crafted", "n");
            D(t, "FoodEaten", "Food eaten", "n");
            Custom(t, PotionId, "Potions drunk", "n");
            D(t, "BuiltPieces", "Pieces built", "n");
            D(t, "CreatureTamed", "Animals tamed", "n");
            t = Add("Travel");
            Custom(t, TimeOnlineId, "Time online", "h");
            D(t, "DistanceWalk", "Walked", "km");
            D(t, "DistanceRun", "Ran", "km");
            D(t, "DistanceSail", "Sailed", "km");
            D(t, "PortalsUsed", "Portals used", "n");
            D(t, "TimeInBase", "Time in base (shelter + fire)", "h");
            D(t, "Sleep", "Nights slept", "n");
            D(t, "Jumps", "Jumps", "n");
            // The pages from here on have no defs. Render builds them from the board and the
            // history.
            t = Add("Creatures"); t.page = "creatures";
            t = Add("Deaths"); D(t, "Deaths", "All deaths", "n");
            D(t, "DeathByEnemyHit", "By enemies", "n"); D(t, "DeathByFall", "Fall", "n");
            D(t, "DeathByDrowning", "Drowning", "n"); D(t, "DeathByBurning", "Burning", "n");
            D(t, "DeathByFreezing", "Freezing", "n"); D(t, "DeathByPoisoned", "Poison", "n");
            D(t, "DeathByAshlandsLava", "Lava", "n"); D(t, "DeathByCinderFire", "Cinder fire", "n");
            D(t, "DeathByBoat", "Boat", "n"); D(t, "TombstonesOpenedOwn", "Own tombstones opened", "n");
            t = Add("Bosses"); t.page = "bosses";
            t = Add("Trips"); t.page = "trips";
            t = Add("Awards"); t.page = "awards";
            // every statistic the game defines is a leaderboard column whether a tab shows it or not
            foreach (Tab tb in tabs) foreach (Def d in tb.defs)
                if (!allIds.Contains(d.id) && !customIds.Contains(d.id) && d.id < PotionId) allIds.Add(d.id);
            // These are set last, after every D call has filled sid.
            idKills = Stat("EnemyKills"); idDeaths = Stat("Deaths"); idBoss = Stat("BossKills");
        }

        /// <summary>
        /// Appends a new tab at the end of the tab order and returns it.
        /// </summary>
        static Tab Add(string name) { var x = new Tab { name = name }; tabs.Add(x); return x; }

        // stat defined by the game's PlayerStatType (skipped if this game version has no such value)
        static void D(Tab t, string enumName, string label, string kind) {
            // Enum.Parse throws for a name this game version lacks, and then the whole row is
            // skipped.
            try { var v = (PlayerStatType)Enum.Parse(typeof(PlayerStatType), enumName); int id = (int)v;
                sid[enumName] = id;
                Def d;
                // The first label registered for an id wins. A later D call for the same id with a
                // different label reuses the earlier Def.
                if (!byId.TryGetValue(id, out d)) { d = new Def { id = id, label = label, kind = kind }; byId[id] = d; }
                t.defs.Add(d);
            } catch (Exception) { }
        }
        // value counted by this mod itself
        static void Custom(Tab t, int id, string label, string kind) {
            Def d;
            if (!byId.TryGetValue(id, out d)) { d = new Def { id = id, label = label, kind = kind }; byId[id] = d; }
            if (!customIds.Contains(id)) customIds.Add(id);
            t.defs.Add(d);
        }

        /// <summary>
        /// Accepts potions and any catalogued id from 2000 to 3999. For example 2010 (stone)
        /// passes, 1100 (online time) fails, and an uncatalogued 3999 fails.
        /// </summary>
        static bool ClientCustom(int id) { return id == PotionId || (id >= 2000 && id < 4000 && byId.ContainsKey(id)); }

        // ---------------- window ----------------

        internal void Toggle()
        {
            // A second toggle closes the window and, if this window opened the inventory, the
            // inventory too.
            if (open) { CloseWindow(); return; }
            open = true; openAt = Time.realtimeSinceStartup;
            // A board is requested at once and then every 10 seconds from WindowTick.
            RequestBoard(); reqAt = openAt; needRender = true;
            // show the inventory so that closing it closes this window too
            try {
                InventoryGui inv = InventoryGui.instance;
                // The inventory is shown only when it is not already visible, and openedInv
                // records that this window did it.
                if (inv != null && !InventoryGui.IsVisible()) { inv.Show(null, 1); openedInv = true; }
            } catch (Exception) { }
        }

        void CloseWindow()
        {
            // open is cleared first, so WindowTick does not show the window again on its next
            // frame.
            open = false;
            HideWindow();
            try { if (openedInv && InventoryGui.instance != null && InventoryGui.IsVisible()) InventoryGui.instance.Hide(); } catch (Exception) { }
            openedInv = false;
        }

        void HideWindow() { if (root != null && root.activeSelf) root.SetActive(false); }

        // keep this window in front of the inventory whatever sorting order that one uses
        void SyncSorting()
        {
            try {
                // The window starts at 41 and goes 10 above the inventory's root canvas when that
                // canvas is higher.
                int order = 41;
                InventoryGui inv = InventoryGui.instance;
                if (inv != null && inv.m_player != null) { Canvas c = inv.m_player.GetComponentInParent<Canvas>(); if (c != null) order = Math.Max(order, c.rootCanvas.sortingOrder + 10); }
                Canvas own = root != null ? root.GetComponent<Canvas>() : null;
                if (own != null && own.sortingOrder != order) own.sortingOrder = order;
            } catch (Exception) { }
        }

        /// <summary>
        /// True only while the window is actually shown, not merely open and hidden by a menu.
        /// </summary>
        internal static bool WindowOpen { get { return I != null && I.open && I.root != null && I.root.activeSelf; } }

        void WindowTick(float now)
        {
            // While chat or the search box has focus, the toggle and arrow keys are ignored so
            // that typing does not change the window.
            bool typing = (Chat.instance != null && Chat.instance.HasFocus()) || (searchField != null && searchField.isFocused);
            KeyCode k = toggleKey.Value.MainKey;
            if (k != KeyCode.None && !typing && Input.GetKeyDown(k)) { Toggle(); }
            // closing the inventory closes this window too
            if (open && openedInv && Time.realtimeSinceStartup - openAt > 0.5f && !InventoryGui.IsVisible()) { open = false; openedInv = false; }
            // The same rule applies when the inventory was already open before the window.
            if (open && !openedInv && Time.realtimeSinceStartup - openAt > 0.5f && !InventoryGui.IsVisible()) { open = false; }
            // A blocking menu, map or console only hides the window. open stays set, so it comes
            // back once they close.
            if (!open || UiBlocked()) { HideWindow(); return; }
            if (!typing) {
                // The tab arrows wrap around and reset scroll and the detail page.
                if (Input.GetKeyDown(KeyCode.RightArrow)) { tab = (tab + 1) % tabs.Count; scroll = 0; detail = -1; needRender = true; }
                if (Input.GetKeyDown(KeyCode.LeftArrow)) { tab = (tab + tabs.Count - 1) % tabs.Count; scroll = 0; detail = -1; needRender = true; }
                // Up moves the period back by adding 2 modulo 3, so period 0 goes to 2.
                if (Input.GetKeyDown(KeyCode.UpArrow)) { period = (period + 2) % 3; needRender = true; }
                if (Input.GetKeyDown(KeyCode.DownArrow)) { period = (period + 1) % 3; needRender = true; }
            }
            float wheel = Input.mouseScrollDelta.y;
            // The wheel moves one entry on the bosses and trips pages and three rows elsewhere.
            // Wheel up lowers scroll, and Render clamps the result.
            if (wheel != 0f) { scroll -= (int)Mathf.Sign(wheel) * (tabs[tab].page == "bosses" || tabs[tab].page == "trips" ? 1 : 3); needRender = true; }
            if (now - reqAt > 10f) { reqAt = now; RequestBoard(); }

            // The canvas is built lazily on first use. If no font can be found the window stays
            // absent and this is retried every frame.
            if (root == null && !CreateWindow()) return;
            if (!root.activeSelf) { root.SetActive(true); needRender = true; }
            SyncSorting();
            // Both flags are cleared before Render, so changes made during Render ask for another
            // pass next frame.
            if (boardDirty || needRender) { boardDirty = false; needRender = false; Render(); }
        }

        static Font ResolveFont()
        {
            // preferred: the game's own bold serif
            foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
                if (f != null && f.name == "AveriaSerifLibre-Bold") return f;
            // The fallback is any loaded font that can draw Č, which keeps accented player names
            // readable.
            foreach (Font f in Resources.FindObjectsOfTypeAll<Font>())
                if (f != null && f.HasCharacter('\u010C')) return f;   // has Č
            try { Font f = Resources.GetBuiltinResource<Font>("Arial.ttf"); if (f != null) return f; } catch (Exception) { }
            try { Font f = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf"); if (f != null) return f; } catch (Exception) { }
            return null;
        }

        /// <summary>
        /// A missing sprite is stored as null but does not count as cached, so every call searches
        /// all loaded sprites again for it.
        /// </summary>
        Sprite FindSprite(string name)
        {
            Sprite cached;
            if (sprites.TryGetValue(name, out cached) && cached != null) return cached;
            try {
                foreach (Sprite sp in Resources.FindObjectsOfTypeAll<Sprite>())
                    if (sp != null && sp.name == name) { cached = sp; break; }
            } catch (Exception) { }
            sprites[name] = cached;
            return cached;
        }

        // ---------------- UI ----------------

        static void SetRect(RectTransform r, float x, float y, float w, float h)
        {
            // The anchor and pivot sit at the top left of the parent, so x runs right and a
            // negative y runs down.
            r.anchorMin = new Vector2(0f, 1f); r.anchorMax = new Vector2(0f, 1f); r.pivot = new Vector2(0f, 1f);
            r.anchoredPosition = new Vector2(x, y); r.sizeDelta = new Vector2(w, h);
        }

        /// <summary>
        /// The image stretches over its whole parent. Images on the panel are removed by Render's
        /// sweep of children rather than through dyn.
        /// </summary>
        Image AddImage(Transform parent, string name, string sprite, Color col, bool sliced, bool fill)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            RectTransform r = (RectTransform)go.transform;
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.offsetMin = Vector2.zero; r.offsetMax = Vector2.zero;
            Image img = go.GetComponent<Image>(); img.raycastTarget = false; img.color = col;
            Sprite sp = sprite != null ? FindSprite(sprite) : null;
            // Sliced sprites get a pixels-per-unit multiplier of 2.5, which draws their borders
            // thinner.
            if (sp != null) { img.sprite = sp; if (sliced) { img.type = Image.Type.Sliced; img.pixelsPerUnitMultiplier = 2.5f; } }
            return img;
        }

        Text AddText(Transform parent, string text, float x, float y, float w, float h, int size, TextAnchor al, FontStyle st, Color col)
        {
            // Each text is recorded in dyn so that Render can destroy it, and each gets a dark
            // one-pixel outline.
            var go = new GameObject("T", typeof(RectTransform), typeof(Text));
            go.transform.SetParent(parent, false);
            SetRect((RectTransform)go.transform, x, y, w, h);
            Text t = go.GetComponent<Text>();
            t.font = font; t.fontSize = size; t.fontStyle = st; t.alignment = al; t.color = col; t.raycastTarget = false;
            t.text = text; t.horizontalOverflow = HorizontalWrapMode.Overflow; t.verticalOverflow = VerticalWrapMode.Truncate;
            Outline o = go.AddComponent<Outline>(); o.effectColor = new Color(0f, 0f, 0f, 0.8f); o.effectDistance = new Vector2(1f, -1f);
            dyn.Add(go);
            return t;
        }

        void AddClick(float x, float y, float w, float h, UnityEngine.Events.UnityAction act)
        {
            // The image alpha is 0.004, invisible but still a raycast target, so the button
            // catches clicks over the text drawn at the same spot.
            var go = new GameObject("Click", typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(panel, false);
            SetRect((RectTransform)go.transform, x, y, w, h);
            Image img = go.GetComponent<Image>(); img.color = new Color(1f, 1f, 1f, 0.004f); img.raycastTarget = true;
            go.GetComponent<Button>().onClick.AddListener(act);
            dyn.Add(go);
        }

        // Small button on the inventory screen that opens this window.
        void InventoryButtonTick()
        {
            // The button is built once, the first time the inventory is visible with its player
            // panel.
            if (invBtn != null) return;
            InventoryGui inv = InventoryGui.instance;
            if (inv == null || !InventoryGui.IsVisible()) return;
            RectTransform host = inv.m_player;
            if (host == null) return;
            if (font == null) font = ResolveFont();

            invBtn = new GameObject("CrewStatsButton", typeof(RectTransform), typeof(Image), typeof(Button));
            invBtn.transform.SetParent(host, false);
            RectTransform rt = (RectTransform)invBtn.transform;
            // The button is anchored to the player panel's bottom right and placed just outside
            // its right edge.
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 0f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(8f, 160f);
            rt.sizeDelta = new Vector2(34f, 34f);
            Image bg = invBtn.GetComponent<Image>(); bg.color = new Color(1f, 1f, 1f, 0.004f); bg.raycastTarget = true;

            AddImage(invBtn.transform, "Fill", "panel_interior_bkg_128", new Color(0.22f, 0.16f, 0.12f, 0.95f), true, false);
            AddImage(invBtn.transform, "Border", "panel_border_128", new Color(1f, 1f, 1f, 0.85f), true, false);
            // simple bar chart symbol
            float[] bh = { 8f, 16f, 12f, 21f };
            for (int i = 0; i < bh.Length; i++) {
                var b = new GameObject("Bar" + i, typeof(RectTransform), typeof(Image));
                b.transform.SetParent(invBtn.transform, false);
                RectTransform br = (RectTransform)b.transform;
                br.anchorMin = br.anchorMax = new Vector2(0f, 0f);
                br.pivot = new Vector2(0f, 0f);
                br.anchoredPosition = new Vector2(7f + i * 5.5f, 6f);
                br.sizeDelta = new Vector2(4f, bh[i]);
                Image bi = b.GetComponent<Image>(); bi.color = new Color(0.93f, 0.76f, 0.35f, 1f); bi.raycastTarget = false;
            }
            // The button toggles, so it closes the window too when pressed a second time.
            invBtn.GetComponent<Button>().onClick.AddListener(() => { Toggle(); });
        }

        bool CreateWindow()
        {
            try {
                font = ResolveFont();
                if (font == null) return false;
                root = new GameObject("CrewStatsWindow", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
                // The window survives scene loads. Update hides it whenever there is no local
                // player.
                DontDestroyOnLoad(root);
                Canvas c = root.GetComponent<Canvas>();
                c.renderMode = RenderMode.ScreenSpaceOverlay;
                c.sortingOrder = 41;
                CanvasScaler s = root.GetComponent<CanvasScaler>();
                s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                // Scaling matches a 1920x1080 reference, weighing width and height equally.
                s.referenceResolution = new Vector2(1920f, 1080f); s.matchWidthOrHeight = 0.5f;
                var pgo = new GameObject("Panel", typeof(RectTransform));
                pgo.transform.SetParent(root.transform, false);
                panel = (RectTransform)pgo.transform;
                panel.anchorMin = panel.anchorMax = new Vector2(0.5f, 0.5f);
                panel.pivot = new Vector2(0.5f, 0.5f);
                // The panel is centred. EnsureDrag applies the saved offset on each render.
                panel.anchoredPosition = Vector2.zero;
                return true;
            } catch (Exception e) { Logger.LogWarning("CrewStats window creation failed: " + e.Message); if (root != null) Destroy(root); root = null; return false; }
        }

        /// <summary>
        /// Zero and below show "-". For example km 12345 gives "12.3 km", h 5400 gives 90 minutes
        /// and so "1h 30m", and n 1234567 gives "1 234 567".
        /// </summary>
        static string Fmt(Def d, float v)
        {
            if (v <= 0f) return "-";
            if (d.kind == "km") return (v / 1000f).ToString("0.0", Inv) + " km";
            if (d.kind == "h") { int m = (int)(v / 60f); return (m / 60) + "h " + (m % 60).ToString("00") + "m"; }
            // thousands separator that is independent of the game's culture (a comma looks like a decimal point in Europe)
            return ((long)Math.Round(v)).ToString("#,0", Inv).Replace(',', ' ');
        }

        /// <summary>
        /// Unlike Fmt this shows zero as "0", with the same space thousands separator.
        /// </summary>
        static string FmtN(double v)
        {
            return ((long)Math.Round(v)).ToString("#,0", Inv).Replace(',', ' ');
        }

        // uses the game's own string table, null when the token can not be localized
        static string LocalizeOrNull(string token)
        {
            // The game's localizer is looked up by reflection, preferring the instance property
            // over the m_instance field. The lookup is repeated while no instance has been found
            // yet.
            try {
                if (!locTried || locInstance == null) {
                    locTried = true;
                    Type t = AccessTools.TypeByName("Localization");
                    if (t != null) {
                        FieldInfo f = AccessTools.Field(t, "m_instance");
                        PropertyInfo p = AccessTools.Property(t, "instance");
                        locInstance = p != null ? p.GetValue(null, null) : (f != null ? f.GetValue(null) : null);
                        locMethod = AccessTools.Method(t, "Localize", new Type[] { typeof(string) });
                    }
                }
                if (locInstance != null && locMethod != null) {
                    // Anything the localizer returns that is not a string counts as not found.
                    string s = locMethod.Invoke(locInstance, new object[] { token }) as string;
                    // unknown tokens come back with a '$' in them - treat that as not found
                    if (!string.IsNullOrEmpty(s) && s != token && s.IndexOf('$') < 0) return s;
                }
            } catch (Exception) { }
            return null;
        }
        // resource names fall back to their own statistic label if the game can not localize the token
        static string LabelOf(Def d) { string tok; if (resTokenById.TryGetValue(d.id, out tok)) { string lc = LocalizeOrNull(tok); if (lc != null) return lc; } return d.label; }

        static MethodInfo locMethod; static object locInstance; static bool locTried;
        /// <summary>
        /// Without a translation, "$enemy_cave_bat" becomes "Cave bat". A token that reduces to
        /// nothing is returned unchanged.
        /// </summary>
        static string Localize(string token)
        {
            string s = LocalizeOrNull(token);
            if (s != null) return s;
            string txt = token.StartsWith("$enemy_", StringComparison.Ordinal) ? token.Substring(7) : token.TrimStart('$');
            txt = txt.Replace('_', ' ');
            return txt.Length > 0 ? char.ToUpperInvariant(txt[0]) + txt.Substring(1) : token;
        }

        /// <summary>
        /// Empty gives "unknown", "player:Ann" gives "Ann (PvP)", and "$hit_x" is localized as "$x"
        /// with any '$' left over removed.
        /// </summary>
        static string KillerName(string k)
        {
            if (string.IsNullOrEmpty(k)) return "unknown";
            if (k.StartsWith("player:", StringComparison.Ordinal)) return k.Substring(7) + " (PvP)";
            // hit sources are not enemies
            if (k.StartsWith("$hit_", StringComparison.Ordinal)) return Localize("$" + k.Substring(5)).Replace("$", "");
            return Localize(k);
        }

        /// <summary>
        /// Each value is a single biome flag. Zero, combinations and unknown flags all show "?".
        /// </summary>
        static string BiomeName(int b)
        {
            switch (b) {
                case 1: return "Meadows"; case 2: return "Swamp"; case 4: return "Mountain"; case 8: return "Black Forest";
                case 16: return "Plains"; case 32: return "Ashlands"; case 64: return "Deep North"; case 256: return "Ocean"; case 512: return "Mistlands";
                default: return "?";
            }
        }

        /// <summary>
        /// Reads the selected period. Id -1, from a stat this game lacks, and ids absent from the
        /// row both give 0.
        /// </summary>
        float V(BoardPlayer p, int id) { float[] a; return id >= 0 && p.v.TryGetValue(id, out a) ? a[period] : 0f; }
        /// <summary>
        /// Sums the selected period over several ids. For example, walking and running together
        /// make the explorer distance.
        /// </summary>
        float VS(BoardPlayer p, params int[] ids) { float s = 0f; foreach (int i in ids) s += V(p, i); return s; }
        /// <summary>
        /// Collects the ids of all Res rows in one group (ore, stone, ice or wood) for the
        /// gathering awards.
        /// </summary>
        static int[] ResIds(string group) {
            var l = new List<int>();
            for (int i = 0; i < Res.GetLength(0); i++) if (Res[i,3] == group) l.Add(int.Parse(Res[i,0], Inv));
            return l.ToArray();
        }

        // colour for the player
        static readonly uint[] Palette = { 0x58A6FF, 0xFFAD5C, 0x69D29C, 0xD58AE6, 0xE6CF62, 0xF07888, 0x5CD5D5, 0xA897FF, 0xB4D66B, 0xED91BC, 0x78BDD1, 0xD6A678 };
        static readonly Color Parchment = new Color(0.93f, 0.89f, 0.78f, 1f);
        static readonly Color Gold = new Color(1f, 0.80f, 0.35f, 1f);
        static readonly Color GoldDim = new Color(0.86f, 0.70f, 0.40f, 1f);
        static readonly Color Dim = new Color(0.62f, 0.58f, 0.48f, 1f);
        /// <summary>
        /// The hash modulo the palette size picks the colour, so a name keeps its colour across
        /// sessions. Different names can share one.
        /// </summary>
        Color PlayerColor(string name) { uint c = Palette[(int)((uint)Hash(name) % Palette.Length)]; return new Color(((c >> 16) & 255) / 255f, ((c >> 8) & 255) / 255f, (c & 255) / 255f, 1f); }

        // FNV-1a, the same colour for a name in every session
        static int Hash(string s) { unchecked { uint h = 2166136261; foreach (char c in s) h = (h ^ c) * 16777619u; return (int)h & 0x7fffffff; } }

        // ---------------- Awards tab (computed from the board) ----------------
        struct AwardRow { public string title; public string winner; public string value; public Color col; }

        /// <summary>
        /// Each Aw call adds a row only when someone has a positive value in the selected period,
        /// so an early board gives few or no awards.
        /// </summary>
        List<AwardRow> BuildAwards()
        {
            var rows = new List<AwardRow>();
            int[] ore = ResIds("ore"), wood = ResIds("wood"), stone = ResIds("stone"), ice = ResIds("ice");
            Aw(rows, "Slayer - most enemies killed", p => V(p, idKills), "n");
            Aw(rows, "Boss hunter - most bosses killed", p => V(p, idBoss), "n");
            Aw(rows, "Marksman - most arrows shot", p => V(p, Stat("ArrowsShot")), "n");
            Aw(rows, "Punching bag - most hits taken", p => V(p, Stat("HitsTakenEnemies")), "n");
            Aw(rows, "Daredevil - most deaths", p => V(p, idDeaths), "n");
            Aw(rows, "Miner - most ore picked up", p => VS(p, ore), "n");
            Aw(rows, "Lumberjack - most wood picked up", p => VS(p, wood), "n");
            Aw(rows, "Mason - most stone picked up", p => VS(p, stone), "n");
            Aw(rows, "Iceman - most ice picked up", p => VS(p, ice), "n");
            Aw(rows, "Explorer - farthest on foot", p => VS(p, Stat("DistanceWalk"), Stat("DistanceRun")), "km");
            Aw(rows, "Sailor - farthest at sea", p => V(p, Stat("DistanceSail")), "km");
            Aw(rows, "Chef - most food cooked", p => VS(p, Stat("CraftFood"), Stat("CraftGrill")), "n");
            Aw(rows, "Blacksmith - most gear forged", p => VS(p, Stat("CraftWeapon"), Stat("CraftArmor"), Stat("Upgrades")), "n");
            Aw(rows, "Farmer - most harvested", p => VS(p, Stat("HarvestCrop"), Stat("HarvestBerry"), Stat("HarvestMushroom")), "n");
            Aw(rows, "Angler - most fish caught", p => V(p, Stat("FishCaught")), "n");
            Aw(rows, "Homebody - most time in base", p => V(p, Stat("TimeInBase")), "h");
            Aw(rows, "Shield wall - most attacks blocked", p => V(p, IdBlocks), "n");
            Aw(rows, "Parry master - most perfect blocks", p => V(p, IdParries), "n");
            Aw(rows, "Acrobat - most dodge rolls", p => V(p, IdRolls), "n");
            Aw(rows, "Heavy hitter - most damage dealt", p => V(p, IdDmgAll), "n");
            Aw(rows, "Elementalist - most elemental damage", p => VS(p, IdDmgFire, IdDmgFrost, IdDmgLightning, IdDmgPoison, IdDmgSpirit), "n");
            Aw(rows, "Veteran - most time online", p => V(p, TimeOnlineId), "h");
            // legendary - kills of this server with no deaths in between (all time)
            AwardRow best = new AwardRow(); float bestV = 0f;
            // The legendary row uses bestLife, which does not depend on the selected period. The
            // first player with the highest value wins, and ties are not marked.
            foreach (BoardPlayer pl in board) if (pl.bestLife > bestV) { bestV = pl.bestLife; best = new AwardRow { winner = pl.name, col = PlayerColor(pl.name) }; }
            if (best.winner != null) { best.title = "Legendary life - most kills without dying (all time)"; best.value = FmtN(bestV); rows.Add(best); }
            return rows;
        }

        /// <summary>
        /// A strictly higher value takes the lead and clears the tie flag, and an equal positive
        /// value sets it. Values 5, 7, 7 give the first 7 "(tie)", while 5, 5, 7 give the 7 no tie.
        /// </summary>
        void Aw(List<AwardRow> rows, string title, Func<BoardPlayer,float> f, string kind)
        {
            BoardPlayer win = null; float w = 0f; bool tie = false;
            foreach (BoardPlayer p in board) { float v = f(p); if (v > w) { w = v; win = p; tie = false; } else if (v == w && v > 0f) tie = true; }
            if (win == null || w <= 0f) return;
            var r = new AwardRow { title = title, winner = win.name + (tie ? " (tie)" : ""), col = PlayerColor(win.name) };
            // A throwaway Def carries only the kind, so Fmt formats the winning value as count,
            // distance or time.
            r.value = Fmt(new Def { kind = kind }, w);
            rows.Add(r);
        }

        // small stat rows: creatures killed (counted this server)
        List<Def> CreatureDefs()
        {
            var tot = new Dictionary<int, double>();
            foreach (BoardPlayer p in board) foreach (KeyValuePair<int, float[]> kv in p.v)
                if (Store.IsCreature(kv.Key) && kv.Value[period] > 0f) { double w; tot.TryGetValue(kv.Key, out w); tot[kv.Key] = w + kv.Value[period]; }
            var list = new List<KeyValuePair<int, double>>(tot); list.Sort((a, b) => b.Value.CompareTo(a.Value));
            var defs = new List<Def>();
            for (int i = 0; i < list.Count && i < 16; i++) {
                string tok;
                // Labels come from the token names sent with the board. A creature without a name
                // shows "?".
                defs.Add(new Def { id = list[i].Key, kind = "n", label = cNames.TryGetValue(list[i].Key, out tok) ? Localize(tok) : "?" });
            }
            return defs;
        }

        // ---------------- rendering ----------------

        void Render()
        {
            // Every render rebuilds the UI from scratch. Tracked texts and clicks go first, then
            // every panel child except the search box and the drag handle.
            foreach (GameObject g in dyn) if (g != null) Destroy(g);
            dyn.Clear();
            foreach (Transform ch in panel) if (ch != null && ch.gameObject != searchGo && ch.gameObject != dragGo) Destroy(ch.gameObject);
            Tab tb = tabs[tab];
            // At least one column width is reserved so that an empty board still gets a sensible
            // window.
            int colsP = Math.Max(1, board.Count);
            bool isLog = tb.page == "bosses" || tb.page == "trips";
            // A trip entry takes three lines (header, players, creatures) and a fight two, so five
            // trips or six fights fit.
            int lines = tb.page == "trips" ? 3 : 2;
            int maxEntries = tb.page == "trips" ? 5 : 6;
            int count = tb.page == "bosses" ? cFights.Count : tb.page == "trips" ? cTrips.Count : 0;
            int shown = Math.Min(count, maxEntries);
            int maxScroll = Math.Max(0, count - maxEntries);
            List<Def> defs = tb.page == "creatures" ? CreatureDefs() : tb.defs;
            // Search applies only to the creature page and the "Ore & more" tab, matched
            // case-insensitively against the shown label.
            bool hasSearch = tb.page == "creatures" || tb.name == "Ore & more";
            List<Def> shownRows = defs;
            if (hasSearch && search.Length > 0) { shownRows = new List<Def>(); foreach (Def d in defs) if (LabelOf(d).IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0) shownRows.Add(d); }
            int maxScrollRows = Math.Max(0, shownRows.Count - MaxRows);
            // Scroll is clamped against entries on log pages and against filtered rows elsewhere.
            // A shrinking search result therefore never indexes past the end.
            scroll = Mathf.Clamp(scroll, 0, isLog ? maxScroll : maxScrollRows);
            int shownCount = Math.Min(shownRows.Count, MaxRows);
            List<AwardRow> awards = tb.page == "awards" ? BuildAwards() : null;
            bool deathTab = tb.name == "Deaths";
            int extraRows = 0;
            // The awards page adds a gap and heading, up to 6 boss lines or one placeholder,
            // another gap and heading, and up to 5 nemesis lines or one placeholder.
            if (awards != null) extraRows = 2 + Math.Min(bossLines.Count, 6) + (bossLines.Count == 0 ? 1 : 0) + 2 + Math.Min(NemesisCount(), 5) + (NemesisCount() == 0 ? 1 : 0);
            else if (deathTab) extraRows = 2 + Math.Min(deathLines.Count, 6) + (deathLines.Count == 0 ? 1 : 0);
            int linesN = awards != null ? awards.Count + (awards.Count == 0 ? 1 : 0) : Math.Max(1, shownCount);
            // Log pages size by entries. For example, 5 trips take 5 × 3.3 = 16.5 lines, rounded
            // up to 17.
            if (isLog) linesN = (int)Math.Ceiling(shown * (lines + 0.3f)) + (shown == 0 ? 1 : 0);
            // Only the bosses page adds the records section, with a heading, a gap and up to 6
            // lines.
            if (isLog) extraRows = tb.page == "bosses" ? 2 + Math.Min(cRecs.Count, 6) : 0;
            int det = isLog ? detail : -1;
            // A new board can hold fewer entries than before, and then an opened detail falls back
            // to the list.
            if (det >= count) det = -1;
            // A detail page has a fixed header block, one line per player (up to 8) and room for
            // the killed list.
            if (det >= 0) { int np = tb.page == "bosses" ? cFights[det].players.Count : cTrips[det].players.Count; linesN = 6 + Math.Min(8, np) + 3; extraRows = 0; }
            float minW = 14f;
            // This is the same width sum as the tab strip. With the ten tabs and their 75 name
            // characters it gives 14 + 10 × 28 + 75 × 9 = 969.
            foreach (Tab t in tabs) minW += 22f + t.name.Length * 9f + 6f;
            // The window is 190 for labels, plus 96 per player, plus 36. It is never narrower than
            // the tab strip plus 14, and at least 860 on the awards and log pages. Four players
            // need 610, so 983 from the strip wins.
            float w = Mathf.Max(190f + 96f * colsP + 36f, Mathf.Max(minW + 14f, (awards != null || isLog) ? 860f : 0f));
            // The height is a 92 header, plus 24 per line plus one spare, plus any extra rows,
            // plus a 34 footer.
            float h = 92f + 24f * (linesN + 1 + extraRows) + 34f;
            panel.sizeDelta = new Vector2(w, h);
            // The scale is clamped again here, as the config range also limits it to 0.6 to 2.
            panel.localScale = Vector3.one * Mathf.Clamp(windowScale.Value, 0.6f, 2f);

            // Later siblings draw on top, so the order is solid fill, textured interior, title
            // band, then border.
            AddImage(panel, "Solid", null, new Color(0.075f, 0.085f, 0.065f, 1f), false, true);
            AddImage(panel, "Interior", "panel_interior_bkg_128", new Color(1f, 1f, 1f, 1f), true, false);
            // header band behind the title
            SetRect((RectTransform)AddImage(panel, "Band", "panel_interior_bkg_128", new Color(0.55f, 0.36f, 0.18f, 0.55f), true, false).transform, 4f, -4f, w - 8f, 34f);
            AddImage(panel, "Border", "panel_border_128", new Color(1f, 1f, 1f, 0.95f), true, false);
            // The drag handle becomes the last sibling at this point. Texts and clicks made
            // afterwards lie above it, so the handle only catches drags on empty parts.
            EnsureDrag(w, h);
            AddText(panel, "Crew stats", 14f, -4, 220f, 34f, 20, TextAnchor.MiddleLeft, FontStyle.Bold, Gold);
            AddText(panel, "X", w - 40f, -4, 32f, 34f, 20, TextAnchor.MiddleCenter, FontStyle.Bold, Parchment);
            AddClick(w - 40f, -4, 32f, 34f, () => { CloseWindow(); });
            // period buttons on the right
            float bx = w - 44f;
            // The period labels are placed right to left from the close button, with the middle
            // one wider.
            for (int pi = 2; pi >= 0; pi--) {
                float pw = pi == 1 ? 108f : 78f; bx -= pw;
                AddText(panel, Periods[pi], bx, -4, pw, 34f, 14, TextAnchor.MiddleCenter, FontStyle.Bold, pi == period ? Gold : Dim);
                // pi2 copies the loop variable so that each click sets its own period.
                int pi2 = pi; AddClick(bx, -4, pw, 34f, () => { period = pi2; needRender = true; });
            }

            // tab buttons
            float cx = 14f;
            for (int i = 0; i < tabs.Count; i++) {
                float tw = 22f + tabs[i].name.Length * 9f;
                AddText(panel, tabs[i].name, cx, -44, tw, 24f, 15, TextAnchor.MiddleCenter, FontStyle.Bold, i == tab ? Gold : Dim);
                // ti copies the loop variable for the closure, and a tab click also clears scroll
                // and detail.
                int ti = i; AddClick(cx, -44, tw, 24f, () => { tab = ti; scroll = 0; detail = -1; needRender = true; });
                cx += tw + 6f;
            }
            UpdateSearchBox(hasSearch, w);

            // column headers: player names
            if (awards == null && !isLog) {
                for (int i = 0; i < board.Count; i++) {
                    BoardPlayer pl = board[i];
                    // Player columns start at 208 and are 96 wide. The name is 12 narrower when an
                    // online dot is drawn at the column's right edge.
                    AddText(panel, pl.name, 208f + i * 96f, -66, 96f - (pl.online ? 12f : 0f), 24f, 13, TextAnchor.MiddleRight, FontStyle.Bold, PlayerColor(pl.name));
                    if (pl.online) SetRect((RectTransform)AddImage(panel, "On", null, new Color(0.45f, 0.85f, 0.45f, 1f), false, true).transform, 208f + i * 96f + 96f - 9f, -73f, 7f, 7f);
                }
            } else if (isLog) {
                AddText(panel, tb.page == "bosses" ? "Latest boss fights (from DamageMeter), newest first. Click a fight for details." : "Expeditions and big fights, newest first. Click one for details.", 18f, -66, w - 36f, 24f, 13, TextAnchor.MiddleLeft, FontStyle.Normal, Dim);
            } else {
                AddText(panel, "Who leads in " + Periods[period].ToLowerInvariant() + " (counted on this server only)", 18f, -66, w - 36f, 24f, 13, TextAnchor.MiddleLeft, FontStyle.Normal, Dim);
            }
            // This text sits in the same row as the column header line, which is empty when there
            // are no players.
            if (board.Count == 0) AddText(panel, "No data yet. Statistics arrive when players play with CrewStats.", 18f, -66, w - 36f, 24f, 13, TextAnchor.MiddleLeft, FontStyle.Normal, Dim);
            SetRect((RectTransform)AddImage(panel, "Sep", "panel_separator", new Color(1f, 1f, 1f, 0.7f), false, false).transform, 12f, -90f, w - 24f, 4f);

            float y = -96f;
            if (isLog && det >= 0) {
                DrawDetail(tb, w, det);
            } else if (isLog) {
                DrawList(tb, w, h, shown, lines, maxEntries, count, maxScroll);
            } else if (awards != null) {
                if (awards.Count == 0) AddText(panel, "Nothing to award yet.", 18f, y, w - 36f, 24f, 14, TextAnchor.MiddleLeft, FontStyle.Normal, Dim);
                for (int i = 0; i < awards.Count; i++) {
                    AwardRow a = awards[i];
                    if (i % 2 == 1) SetRect((RectTransform)AddImage(panel, "Row", null, new Color(1f, 0.95f, 0.8f, 0.05f), false, true).transform, 10f, y, w - 20f, 24f);
                    AddText(panel, a.title, 18f, y, w * 0.55f, 24f, 14, TextAnchor.MiddleLeft, FontStyle.Normal, Parchment);
                    AddText(panel, a.winner, w * 0.55f + 10f, y, w * 0.45f - 90f, 24f, 14, TextAnchor.MiddleLeft, FontStyle.Bold, a.col);
                    AddText(panel, a.value, w - 94f, y, 80f, 24f, 14, TextAnchor.MiddleRight, FontStyle.Bold, Gold);
                    y -= 24f;
                }
                y -= 12f;
                // recent boss chronicle
                AddText(panel, "Boss chronicle", 18f, y, w - 36f, 24f, 15, TextAnchor.MiddleLeft, FontStyle.Bold, Gold);
                y -= 24f;
                if (bossLines.Count == 0) { AddText(panel, "No boss killed with CrewStats yet.", 18f, y, w - 36f, 24f, 13, TextAnchor.MiddleLeft, FontStyle.Normal, Dim); y -= 24f; }
                for (int i = 0; i < bossLines.Count && i < 6; i++) {
                    BossLine b = bossLines[i];
                    DateTime t = new DateTime(b.ticks);
                    AddText(panel, t.ToString("dd.MM. HH:mm", Inv), 18f, y, 110f, 24f, 13, TextAnchor.MiddleLeft, FontStyle.Normal, Dim);
                    AddText(panel, Localize(b.boss) + "  -  " + b.players, 130f, y, w - 150f, 24f, 13, TextAnchor.MiddleLeft, FontStyle.Normal, Parchment);
                    y -= 24f;
                }
                y -= 12f;
                // nemesis summary
                AddText(panel, "Nemesis (what killed each player most)", 18f, y, w - 36f, 24f, 15, TextAnchor.MiddleLeft, FontStyle.Bold, Gold);
                y -= 24f;
                int nc = 0;
                foreach (BoardPlayer pl in board) if (pl.nemesisCount > 0 && nc < 5) {
                    nc++;
                    AddText(panel, pl.name, 18f, y, 160f, 24f, 13, TextAnchor.MiddleLeft, FontStyle.Bold, PlayerColor(pl.name));
                    AddText(panel, KillerName(pl.nemesis) + "  x" + pl.nemesisCount, 180f, y, w - 200f, 24f, 13, TextAnchor.MiddleLeft, FontStyle.Normal, Parchment);
                    y -= 24f;
                }
                if (nc == 0) AddText(panel, "No deaths recorded yet.", 18f, y, w - 36f, 24f, 13, TextAnchor.MiddleLeft, FontStyle.Normal, Dim);
            } else {
                if (shownRows.Count == 0) AddText(panel, search.Length > 0 ? "Nothing matches." : (tb.page == "creatures" ? "No kills counted yet." : "-"), 18f, y, w - 36f, 24f, 14, TextAnchor.MiddleLeft, FontStyle.Normal, Dim);
                for (int i = 0; i < shownCount; i++) {
                    // i + scroll never exceeds the last row, because scroll is clamped to the
                    // filtered row count minus MaxRows.
                    Def d = shownRows[i + scroll];
                    float ry = -(96f + i * 24f);
                    if (i % 2 == 1) SetRect((RectTransform)AddImage(panel, "Row", null, new Color(1f, 0.95f, 0.8f, 0.05f), false, true).transform, 10f, ry, w - 20f, 24f);
                    AddText(panel, LabelOf(d), 18f, ry, 190f, 24f, 14, TextAnchor.MiddleLeft, FontStyle.Normal, Parchment);
                    float best = 0f;
                    // The best value across players sets the bar scale. Every player who equals it
                    // is shown bold in gold.
                    for (int v = 0; v < board.Count; v++) { float[] arr; if (board[v].v.TryGetValue(d.id, out arr) && arr[period] > best) best = arr[period]; }
                    for (int pi = 0; pi < board.Count; pi++) {
                        float[] arr; float val = board[pi].v.TryGetValue(d.id, out arr) ? arr[period] : 0f;
                        float colX = 208f + pi * 96f;
                        // The bar width is 88 times the share of the best value. For example, 30
                        // against a best of 120 gives a 22 wide bar.
                        if (val > 0f && best > 0f) { Color bc = PlayerColor(board[pi].name); bc.a = 0.28f; SetRect((RectTransform)AddImage(panel, "Bar", null, bc, false, true).transform, colX + 2f, ry - 2f, 88f * Mathf.Clamp01(val / best), 20f); }
                        bool top = val > 0f && val >= best;
                        AddText(panel, Fmt(d, val), colX, ry, 92f, 24f, 14, TextAnchor.MiddleRight, top ? FontStyle.Bold : FontStyle.Normal, top ? Gold : Parchment);
                    }
                }
                if (shownRows.Count > MaxRows) {
                    // The track of 360 is 15 rows of 24. With 24 rows the thumb is 360 × 15 / 24 =
                    // 225 high, and at the last scroll of 9 its top is at 135.
                    float trackH = 360f, thumbH = Mathf.Max(24f, trackH * MaxRows / shownRows.Count);
                    float thumbTop = (trackH - thumbH) * (maxScrollRows > 0 ? (float)scroll / maxScrollRows : 0f);
                    SetRect((RectTransform)AddImage(panel, "Track", null, new Color(0f, 0f, 0f, 0.35f), false, true).transform, w - 14f, -96f, 6f, trackH);
                    SetRect((RectTransform)AddImage(panel, "Thumb", null, new Color(1f, 0.8f, 0.35f, 0.85f), false, true).transform, w - 14f, -(96f + thumbTop), 6f, thumbH);
                    // The range label shows the rows on screen, e.g. "10-24 of 24", just above the
                    // footer.
                    AddText(panel, (scroll + 1) + "-" + (scroll + shownCount) + " of " + shownRows.Count + "   (mouse wheel scrolls)", w - 330f, -(h - 52f), 300f, 22f, 12, TextAnchor.MiddleRight, FontStyle.Normal, Dim);
                }
                // The section below starts after the visible rows, and after at least one row.
                y = -(96f + Math.Max(1, shownCount) * 24f) - 12f;
                if (deathTab) {
                    AddText(panel, "Latest deaths", 18f, y, w - 36f, 24f, 15, TextAnchor.MiddleLeft, FontStyle.Bold, Gold);
                    y -= 24f;
                    if (deathLines.Count == 0) AddText(panel, "No deaths recorded yet.", 18f, y, w - 36f, 24f, 13, TextAnchor.MiddleLeft, FontStyle.Normal, Dim);
                    for (int i = 0; i < deathLines.Count && i < 6; i++) {
                        DeathLine dl = deathLines[i];
                        DateTime t = new DateTime(dl.ticks);
                        AddText(panel, t.ToString("dd.MM. HH:mm", Inv), 18f, y, 110f, 24f, 13, TextAnchor.MiddleLeft, FontStyle.Normal, Dim);
                        AddText(panel, dl.player, 130f, y, 130f, 24f, 13, TextAnchor.MiddleLeft, FontStyle.Bold, PlayerColor(dl.player));
                        AddText(panel, KillerName(dl.killer) + "  (" + BiomeName(dl.biome) + ")", 262f, y, w - 280f, 24f, 13, TextAnchor.MiddleLeft, FontStyle.Normal, Parchment);
                        y -= 24f;
                    }
                }
            }
            // The footer names the current toggle key's main key.
            AddText(panel, "Drag the window by an empty part (double-click: center)     X or " + toggleKey.Value.MainKey + ": close     (counted on this server only)", 14f, -(h - 28f), w - 28f, 24f, 12, TextAnchor.MiddleLeft, FontStyle.Normal, Dim);
        }

        void EnsureDrag(float w, float h)
        {
            // The handle is created once and moves the panel while it remembers the offset in the
            // config. A reset double-click sets both back to the centre.
            if (dragGo == null) {
                dragGo = new GameObject("Drag", typeof(RectTransform), typeof(Image));
                dragGo.transform.SetParent(panel, false);
                Image img = dragGo.GetComponent<Image>(); img.color = new Color(1f, 1f, 1f, 0.004f); img.raycastTarget = true;
                drag = dragGo.AddComponent<DragHandle>();
                drag.target = panel;
                drag.canvas = root.GetComponent<Canvas>();
                drag.moved = pos => { windowPos.Value = pos; };
                drag.reset = () => { windowPos.Value = Vector2.zero; panel.anchoredPosition = Vector2.zero; };
            }
            // The handle is resized over the whole panel on every render, because the panel size
            // changes with the tab and the board.
            SetRect((RectTransform)dragGo.transform, 0f, 0f, w, h);
            dragGo.transform.SetAsLastSibling();
            // The saved position is applied on each render, except during a drag, when the handle
            // itself moves the panel.
            if (!drag.dragging) panel.anchoredPosition = windowPos.Value;
        }

        void UpdateSearchBox(bool show, float w)
        {
            // The field is built once with its own text and placeholder children. Rich text is off
            // so that typed tags show literally.
            if (searchGo == null) {
                searchGo = new GameObject("Search", typeof(RectTransform), typeof(Image), typeof(InputField));
                searchGo.transform.SetParent(panel, false);
                searchGo.GetComponent<Image>().color = new Color(0.03f, 0.04f, 0.03f, 0.95f);
                var txt = new GameObject("Text", typeof(RectTransform), typeof(Text));
                txt.transform.SetParent(searchGo.transform, false);
                RectTransform tr = (RectTransform)txt.transform;
                tr.anchorMin = Vector2.zero; tr.anchorMax = Vector2.one; tr.offsetMin = new Vector2(8f, 2f); tr.offsetMax = new Vector2(-8f, -2f);
                Text t = txt.GetComponent<Text>(); t.font = font; t.fontSize = 14; t.alignment = TextAnchor.MiddleLeft; t.color = Parchment; t.supportRichText = false;
                var ph = new GameObject("Placeholder", typeof(RectTransform), typeof(Text));
                ph.transform.SetParent(searchGo.transform, false);
                RectTransform pr = (RectTransform)ph.transform;
                pr.anchorMin = Vector2.zero; pr.anchorMax = Vector2.one; pr.offsetMin = new Vector2(8f, 2f); pr.offsetMax = new Vector2(-8f, -2f);
                Text p = ph.GetComponent<Text>(); p.font = font; p.fontSize = 14; p.fontStyle = FontStyle.Italic; p.alignment = TextAnchor.MiddleLeft; p.color = Dim; p.text = "Search...";
                searchField = searchGo.GetComponent<InputField>();
                searchField.textComponent = t; searchField.placeholder = p; searchField.lineType = InputField.LineType.SingleLine; searchField.characterLimit = 24;
                // Every keystroke clears scroll and asks for a redraw, so the filter applies while
                // typing.
                searchField.onValueChanged.AddListener(v => { search = v ?? ""; scroll = 0; needRender = true; });
            }
            searchGo.SetActive(show);
            // The field is laid out in the title bar and kept above the drag handle so that it
            // takes clicks.
            if (show) { SetRect((RectTransform)searchGo.transform, 236f, -8f, 190f, 26f); searchGo.transform.SetAsLastSibling(); }
            else if (search.Length > 0) { search = ""; if (searchField != null) searchField.text = ""; }
        }

        // ---------------- boss fight and expedition pages ----------------

        static string Clock(int secs) { return secs < 3600 ? (secs / 60) + ":" + (secs % 60).ToString("00") : (secs / 3600) + "h " + ((secs / 60) % 60).ToString("00") + "m"; }
        /// <summary>
        /// Removes "_TW", turns underscores into spaces and splits camel case, so "DeepNorth_TW"
        /// becomes "Deep North".
        /// </summary>
        static string Humanize(string v)
        {
            if (string.IsNullOrEmpty(v)) return "?";
            v = v.Replace("_TW", "").Replace('_', ' ');
            var sb = new StringBuilder();
            for (int i = 0; i < v.Length; i++) { if (i > 0 && char.IsUpper(v[i]) && char.IsLower(v[i - 1])) sb.Append(' '); sb.Append(v[i]); }
            return sb.ToString();
        }
        /// <summary>
        /// The prefab name is lowercased into an "$enemy_" token for the localizer. Without a
        /// translation the prefab is humanized.
        /// </summary>
        static string BossName(string prefab) { return LocalizeOrNull("$enemy_" + (prefab ?? "").ToLowerInvariant()) ?? Humanize(prefab); }
        /// <summary>
        /// Any text that parses as a date shows as "dd.MM. HH:mm". Other text is returned as it is,
        /// and null gives an empty string.
        /// </summary>
        static string TimeLabel(string t) { DateTime d; return DateTime.TryParse(t, Inv, DateTimeStyles.None, out d) ? d.ToString("dd.MM. HH:mm", Inv) : (t ?? ""); }

        void DrawList(Tab tb, float w, float h, int shown, int lines, int maxEntries, int count, int maxScroll)
        {
            float y = -96f;
            bool boss = tb.page == "bosses";
            if (count == 0) {
                // An empty list after a version 2 board means the server is too old for history,
                // which is reported instead of "nothing recorded".
                AddText(panel, !historyOk ? "The server needs CrewStats 1.4 or newer for this tab." : (boss ? "No boss fight recorded yet (DamageMeter on the server keeps them)." : "No expedition or big fight recorded yet."), 18f, y, w - 36f, 24f, 14, TextAnchor.MiddleLeft, FontStyle.Normal, Dim);
                y -= 24f;
            }
            for (int n = 0; n < shown; n++) {
                // scroll counts whole entries on these pages.
                int i = n + scroll;
                string when, title, sub; string mobs = null; Color titleCol = Gold;
                List<HPlayer> pl;
                if (boss) {
                    CFight f = cFights[i];
                    when = TimeLabel(f.time);
                    title = BossName(f.boss) + (f.stars > 0 ? "  " + new string('*', f.stars) : "");
                    pl = f.players;
                    sub = (f.killed ? "killed in " : "not killed, ") + Clock(f.seconds) + "    dealt " + FmtN(f.dealt);
                    if (!f.killed) titleCol = Dim;
                } else {
                    CTrip t = cTrips[i];
                    when = TimeLabel(t.time);
                    pl = t.players;
                    mobs = t.mobs;
                    title = t.kind == "E" ? "Expedition - " + t.title : "Fight in " + Humanize(t.title);
                    titleCol = t.kind == "E" ? Gold : Parchment;
                    sub = Clock(t.seconds) + "    " + t.kills + " kills    dealt " + FmtN(t.dealt);
                }
                SetRect((RectTransform)AddImage(panel, "Row", null, new Color(1f, 0.95f, 0.8f, (n % 2 == 0 ? 0.06f : 0.02f)), false, true).transform, 10f, y, w - 34f, 24f * lines + 2f);
                int idx = i;
                // idx copies the index for the click that opens the detail page.
                AddClick(10f, y, w - 34f, 24f * lines, () => { detail = idx; needRender = true; });
                AddText(panel, when, 18f, y, 110f, 24f, 13, TextAnchor.MiddleLeft, FontStyle.Normal, Dim);
                AddText(panel, title, 130f, y, w * 0.5f, 24f, 15, TextAnchor.MiddleLeft, FontStyle.Bold, titleCol);
                AddText(panel, sub, w - 380f, y, 350f, 24f, 13, TextAnchor.MiddleRight, FontStyle.Normal, Parchment);
                // The total damage of all listed players gives each one's percentage share, and
                // there is no share when the total is zero.
                float total = 0f; foreach (HPlayer pp in pl) total += pp.dealt;
                float px = 18f, py = y - 24f;
                for (int k = 0; k < pl.Count && k < 5; k++) {
                    HPlayer pp = pl[k];
                    Text nm = AddText(panel, pp.name, px, py, 200f, 24f, 13, TextAnchor.MiddleLeft, FontStyle.Bold, PlayerColor(pp.name));
                    // Players flow along one line using the measured text width. The line stops
                    // after 5 players or once past w - 140.
                    px += nm.preferredWidth + 6f;
                    string info = FmtN(pp.dealt) + (total > 0f ? " (" + ((int)Math.Round(100f * pp.dealt / total)).ToString(Inv) + "%)" : "") + (boss ? (pp.deaths > 0 ? "  died " + pp.deaths : "") : (pp.kills > 0 ? "  " + pp.kills + " kills" : ""));
                    Text inf = AddText(panel, info, px, py, 260f, 24f, 13, TextAnchor.MiddleLeft, FontStyle.Normal, Parchment);
                    px += inf.preferredWidth + 22f;
                    if (px > w - 140f) break;
                }
                // Only trips have a third line, which holds the creature list.
                if (!boss && !string.IsNullOrEmpty(mobs)) AddText(panel, mobs, 18f, y - 48f, w - 40f, 24f, 12, TextAnchor.MiddleLeft, FontStyle.Normal, Dim);
                // The extra 0.3 of a line separates entries and matches the height calculation in
                // Render.
                y -= 24f * (lines + 0.3f);
            }
            if (count > maxEntries) {
                // The track covers all visible entries, and the thumb shrinks in proportion to
                // visible over total.
                float trackH = 24f * (lines + 0.3f) * maxEntries, thumbH = Mathf.Max(24f, trackH * maxEntries / count);
                float thumbTop = (trackH - thumbH) * (maxScroll > 0 ? (float)scroll / maxScroll : 0f);
                SetRect((RectTransform)AddImage(panel, "Track", null, new Color(0f, 0f, 0f, 0.35f), false, true).transform, w - 16f, -96f, 6f, trackH);
                SetRect((RectTransform)AddImage(panel, "Thumb", null, new Color(1f, 0.8f, 0.35f, 0.85f), false, true).transform, w - 16f, -(96f + thumbTop), 6f, thumbH);
            }
            if (boss) {
                y -= 12f;
                AddText(panel, "Records (most damage in one fight)", 18f, y, w - 36f, 24f, 15, TextAnchor.MiddleLeft, FontStyle.Bold, Gold);
                y -= 24f;
                if (cRecs.Count == 0) AddText(panel, "No records yet.", 18f, y, w - 36f, 24f, 13, TextAnchor.MiddleLeft, FontStyle.Normal, Dim);
                for (int i = 0; i < cRecs.Count && i < 6; i++) {
                    CRec r = cRecs[i];
                    AddText(panel, BossName(r.boss) + (r.stars > 0 ? "  " + new string('*', r.stars) : ""), 18f, y, 260f, 24f, 13, TextAnchor.MiddleLeft, FontStyle.Normal, Parchment);
                    AddText(panel, r.player, 280f, y, 160f, 24f, 13, TextAnchor.MiddleLeft, FontStyle.Bold, PlayerColor(r.player));
                    AddText(panel, FmtN(r.dmg) + "   " + TimeLabel(r.date), 440f, y, w - 460f, 24f, 13, TextAnchor.MiddleLeft, FontStyle.Normal, Dim);
                    y -= 24f;
                }
            }
        }

        // full page of one boss fight or expedition
        void DrawDetail(Tab tb, float w, int idx)
        {
            float y = -96f;
            bool boss = tb.page == "bosses";
            string title, sub; string mobs = null; string bosses = null;
            List<HPlayer> pl;
            float total = 0f;
            if (boss) {
                CFight f = cFights[idx]; pl = f.players;
                title = BossName(f.boss) + (f.stars > 0 ? "  " + new string('*', f.stars) : "");
                sub = TimeLabel(f.time) + "    " + (f.killed ? "killed in " : "not killed, ") + Clock(f.seconds) + "    dealt " + FmtN(f.dealt);
            } else {
                CTrip t = cTrips[idx]; pl = t.players; mobs = t.mobs; bosses = t.bosses;
                title = t.kind == "E" ? "Expedition - " + t.title : "Fight in " + Humanize(t.title);
                sub = TimeLabel(t.time) + "    " + Clock(t.seconds) + "    " + t.kills + " kills    dealt " + FmtN(t.dealt);
            }
            foreach (HPlayer p in pl) total += p.dealt;
            AddText(panel, "< Back to the list", 18f, y, 220f, 24f, 14, TextAnchor.MiddleLeft, FontStyle.Bold, GoldDim);
            AddClick(10f, y, 230f, 24f, () => { detail = -1; needRender = true; });
            y -= 26.4f;
            AddText(panel, title, 18f, y, w - 36f, 30f, 19, TextAnchor.MiddleLeft, FontStyle.Bold, Gold);
            y -= 28f;
            AddText(panel, sub, 18f, y, w - 36f, 24f, 13, TextAnchor.MiddleLeft, FontStyle.Normal, Parchment);
            y -= 31.2f;
            // These columns are fixed pixel positions. The last one, at 970, shows the weapon for
            // fights and the kills for trips.
            float[] col = { 18f, 330f, 405f, 480f, 560f, 650f, 725f, 800f, 875f };
            string[] head = { "Player", "Damage", "Share", "DPS", "Max hit", "Taken", "Blocks", "Parries", "Deaths" };
            for (int i = 0; i < head.Length; i++) AddText(panel, head[i], col[i], y, i == 0 ? 200f : 70f, 24f, 12, i == 0 ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight, FontStyle.Bold, Dim);
            AddText(panel, boss ? "Weapon" : "Kills", 970f, y, 120f, 24f, 12, TextAnchor.MiddleLeft, FontStyle.Bold, Dim);
            y -= 24f;
            for (int i = 0; i < pl.Count && i < 8; i++) {
                HPlayer p = pl[i];
                if (i % 2 == 1) SetRect((RectTransform)AddImage(panel, "Row", null, new Color(1f, 0.95f, 0.8f, 0.05f), false, true).transform, 10f, y, w - 20f, 24f);
                // The share is rounded to a whole percent of the listed players' total damage,
                // with "-" when the total is zero.
                string[] vals = { FmtN(p.dealt), total > 0f ? ((int)Math.Round(100f * p.dealt / total)).ToString(Inv) + "%" : "-",
                    p.dps > 0f ? FmtN(p.dps) : "-", p.maxHit > 0f ? FmtN(p.maxHit) : "-", FmtN(p.taken), p.blocks.ToString(Inv), p.parries.ToString(Inv), p.deaths.ToString(Inv) };
                AddText(panel, p.name, col[0], y, 300f, 24f, 14, TextAnchor.MiddleLeft, FontStyle.Bold, PlayerColor(p.name));
                // Only the first row's damage is highlighted, so the list order decides who is
                // shown as the top player.
                for (int k = 0; k < vals.Length; k++) AddText(panel, vals[k], col[k + 1], y, 70f, 24f, 14, TextAnchor.MiddleRight, i == 0 && k == 0 ? FontStyle.Bold : FontStyle.Normal, i == 0 && k == 0 ? Gold : Parchment);
                AddText(panel, boss ? Humanize(p.weapon) : (p.kills > 0 ? p.kills.ToString(Inv) : "-"), 970f, y, w - 990f, 24f, 13, TextAnchor.MiddleLeft, FontStyle.Normal, Parchment);
                y -= 24f;
            }
            y -= 12f;
            if (!boss) {
                AddText(panel, "Killed", 18f, y, w - 36f, 24f, 15, TextAnchor.MiddleLeft, FontStyle.Bold, Gold);
                y -= 24f;
                string txt = string.IsNullOrEmpty(mobs) ? "-" : mobs;
                // Chunks of up to 130 characters end after the last ", " in the chunk. With a
                // comma at 120 the line keeps 121 characters, p becomes -9, and the loop step
                // moves it to 121.
                const int wrap = 130;
                // The p < 390 limit allows at most about three lines, and the rest of a long list
                // is not shown.
                for (int p = 0; p < txt.Length && p < wrap * 3; p += wrap) {
                    int len = Math.Min(wrap, txt.Length - p);
                    int cut = p + len < txt.Length ? txt.LastIndexOf(", ", p + len, len) : -1;
                    if (cut > p) len = cut - p + 1;
                    AddText(panel, txt.Substring(p, len).Trim(), 18f, y, w - 36f, 24f, 13, TextAnchor.MiddleLeft, FontStyle.Normal, Parchment);
                    y -= 24f;
                    p = p + len - wrap;
                }
                // Bosses met on the trip get one extra gold line.
                if (!string.IsNullOrEmpty(bosses)) AddText(panel, "Bosses: " + bosses, 18f, y, w - 36f, 24f, 13, TextAnchor.MiddleLeft, FontStyle.Bold, Gold);
            }
        }

        /// <summary>
        /// Render uses this count for the window height, so it must agree with the awards loop,
        /// which shows at most 5 nemesis lines.
        /// </summary>
        int NemesisCount() { int n = 0; foreach (BoardPlayer p in board) if (p.nemesisCount > 0) n++; return n; }

    }
}
