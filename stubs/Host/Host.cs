/*
 * Stand-in host, not the game: one side of the game in this process, a dedicated server or a
 * client with its local player. It loads the plugin as BepInEx does, runs a frame as Unity does,
 * turns typed commands into calls of the game's (patched) methods, and reads the window's texts
 * off the canvases, sending clicks and drags to whatever lies under the pointer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using CrewStats;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed class Host
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly Color Gold = new Color(1f, 0.80f, 0.35f, 1f);   // the game's gold text

    public readonly ZNet net;
    public readonly Plugin plugin;
    readonly ZRoutedRpc rpc;
    readonly string root;
    readonly List<MonoBehaviour> updated = new List<MonoBehaviour>();   // what has an Update here
    readonly Game game;
    readonly Console console;
    readonly InventoryGui inventory;
    Player player;
    readonly PlayerController controller;
    float lastFrame;   // the clock at the last frame, for the frame's time step

    public static Host Server(string root, int port) { return new Host(root, port, null); }
    public static Host Client(string name, string root, int port) { return new Host(root, port, name); }

    Host(string root, int port, string name)
    {
        this.root = root;
        Paths.BepInExRootPath = root;
        // BepInEx loads the plugin as the game starts, before the network is up.
        plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        net = new GameObject("ZNet").AddComponent<ZNet>();
        rpc = ZRoutedRpc.instance;
        updated.Add(net);
        updated.Add(plugin);
        if (name == null) { net.StartServer(port); return; }

        new Font("AveriaSerifLibre-Bold");
        console = new GameObject("Console").AddComponent<Console>();
        Console.instance = console;
        console.InitTerminal();
        net.Connect(port, name);
        game = new GameObject("Game").AddComponent<Game>();
        Game.instance = game;
        if (Resources.FindObjectsOfTypeAll<Heightmap>().Length == 0)
        {
            int i = 0;
            foreach (Heightmap.Biome b in Enum.GetValues(typeof(Heightmap.Biome)))
                if (b != Heightmap.Biome.None) { var h = new GameObject(b.ToString()).AddComponent<Heightmap>(); h.m_biome = b; h.transform.position = new Vector3(Heightmap.ZoneSize * i++, 0f, 0f); }
        }
        player = new GameObject(name).AddComponent<Player>();
        player.m_playerName = name;
        Player.m_localPlayer = player;
        controller = player.gameObject.AddComponent<PlayerController>();
        var gui = new GameObject("GUI", typeof(RectTransform), typeof(Canvas));
        var inv = new GameObject("Inventory_screen", typeof(RectTransform));
        inv.transform.SetParent(gui.transform, false);
        SetStretch((RectTransform)inv.transform);
        inventory = inv.AddComponent<InventoryGui>();
        var panel = new GameObject("Player", typeof(RectTransform));
        panel.transform.SetParent(inv.transform, false);
        inventory.m_player = (RectTransform)panel.transform;
        inventory.m_player.sizeDelta = new Vector2(600f, 500f);
        InventoryGui.instance = inventory;
        inventory.Hide();
    }

    static void SetStretch(RectTransform r) { r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one; r.sizeDelta = Vector2.zero; }

    // Puts this side's objects where the game keeps its single instances.
    public void Enter()
    {
        Paths.BepInExRootPath = root;
        ZNet.instance = net;
        ZRoutedRpc.instance = rpc;
        Player.m_localPlayer = player;
        Game.instance = game;
        Console.instance = console;
        InventoryGui.instance = inventory;
    }

    // One frame: the local player's dodge with the frame's time step, as the game runs it every
    // frame, Update on everything that has one, then the input of the frame is spent.
    public void Frame()
    {
        Enter();
        float dt = Time.realtimeSinceStartup - lastFrame;
        lastFrame = Time.realtimeSinceStartup;
        if (player != null) player.UpdateDodge(dt);
        foreach (MonoBehaviour b in updated)
        {
            MethodInfo update = b.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try { update.Invoke(b, null); }
            catch (TargetInvocationException e) { System.Console.WriteLine("Update of " + b.GetType().Name + " failed: " + e.InnerException); }
        }
        Input.keysDown.Clear();
        Input.mouseScrollDelta = Vector2.zero;
    }

    // Runs one command line on this side, then a frame; returns what it prints.
    public string Run(string line)
    {
        Enter();
        string[] w = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return "";
        string rest = line.Trim().Substring(w[0].Length).Trim();
        string output = "";
        if (player == null && w[0] != "screen") return "no player";
        PlayerProfile.PlayerStats stats = game.GetPlayerProfile().m_playerStats[0];
        switch (w[0])
        {
            case "stat": stats.m_stats[(PlayerStatType)Enum.Parse(typeof(PlayerStatType), w[1])] = Num(w[2]); break;
            case "enemy": stats.m_enemyStats[0][w[1]] = Num(w[2]); break;
            case "drink": player.ConsumeItem(Item("$item_mead_hp_minor", ItemDrop.ItemData.ItemType.Consumable, 0f, new StatusEffect { m_name = "Healing" })); break;
            case "eat": player.ConsumeItem(Item("$item_cookedmeat", ItemDrop.ItemData.ItemType.Consumable, 20f, null)); break;
            case "pickup":
                var drop = new GameObject("Drop").AddComponent<ItemDrop>();
                drop.m_itemData = Item(w[1], ItemDrop.ItemData.ItemType.Material, 0f, null);
                drop.m_itemData.m_stack = (int)Num(w[2]);
                if (w.Length > 3) player.m_inventoryRoom = (int)Num(w[3]);
                player.Pickup(drop.gameObject, true, false);
                player.m_inventoryRoom = int.MaxValue;
                break;
            case "block":
                player.m_leftItem = Item("$item_shield_wood", ItemDrop.ItemData.ItemType.Shield, 0f, null);
                player.m_leftItem.m_shared.m_timedBlockBonus = 1.5f;
                // A parry is a block raised just before the hit.
                player.m_blockTimer = w.Length > 1 && w[1] == "parry" ? 0.1f : 1f;
                Character attacker = Creature("$enemy_greyling");
                player.BlockAttack(new HitData { m_attacker = attacker.GetZDOID(), m_hitType = HitData.HitType.EnemyHit }, attacker);
                player.m_blockTimer = -1f;
                break;
            // The key queues a dodge only while both the controller and the character take input.
            case "dodge": if (controller.TakeInput(false) && player.TakeInput()) player.Dodge(); break;
            case "hit":
                var hit = new HitData { m_attacker = player.GetZDOID(), m_hitType = HitData.HitType.PlayerHit };
                object dmg = hit.m_damage;
                for (int i = 1; i + 1 < w.Length; i += 2) typeof(HitData.DamageTypes).GetField("m_" + w[i].ToLowerInvariant()).SetValue(dmg, Num(w[i + 1]));
                hit.m_damage = (HitData.DamageTypes)dmg;
                Creature("$enemy_greyling").Damage(hit);
                break;
            case "die": Die(w[1], w.Length > 2 ? w[2] : null); break;
            case "console": if (!console.TryRunCommand(rest)) output = "unknown command: " + rest; break;
            case "key": Input.keysDown.Add(Key(w[1])); break;
            case "wheel": Input.mouseScrollDelta = new Vector2(0f, Num(w[1])); break;
            case "click": output = Click(rest); break;
            case "type": output = Type(rest); break;
            case "drag": output = Drag(new Vector2(Num(w[1]), Num(w[2]))); break;
            case "doubleclick": output = DoubleClick(); break;
            case "inventory": if (InventoryGui.IsVisible()) inventory.Hide(); else inventory.Show(null, 1); break;
            case "map": Minimap.m_largeMapOpen = !Minimap.m_largeMapOpen; break;
            case "screen": return Screen();
            case "logout": game.Logout(); player = null; break;
            default: return "unknown command: " + w[0];
        }
        Frame();
        return output;
    }

    static float Num(string s) { return float.Parse(s, Inv); }

    static ItemDrop.ItemData Item(string token, ItemDrop.ItemData.ItemType type, float food, StatusEffect effect)
    {
        var item = new ItemDrop.ItemData();
        item.m_shared.m_name = token; item.m_shared.m_itemType = type;
        item.m_shared.m_food = food; item.m_shared.m_foodStamina = food;
        item.m_shared.m_consumeStatusEffect = effect;
        return item;
    }

    static Character Creature(string token)
    {
        var c = new GameObject(token).AddComponent<Character>();
        c.m_name = token;
        return c;
    }

    // The killer is an enemy token, player:NAME or a hit type such as Fall; the biome moves the
    // player into a zone of that biome first.
    void Die(string killer, string biome)
    {
        var hit = new HitData();
        if (killer.StartsWith("$")) { hit.m_attacker = Creature(killer).GetZDOID(); hit.m_hitType = HitData.HitType.EnemyHit; }
        else if (killer.StartsWith("player:"))
        {
            var other = new GameObject(killer).AddComponent<Player>();
            other.m_playerName = killer.Substring(7);
            hit.m_attacker = other.GetZDOID(); hit.m_hitType = HitData.HitType.PlayerHit;
        }
        else hit.m_hitType = (HitData.HitType)Enum.Parse(typeof(HitData.HitType), killer, true);
        if (biome != null)
        {
            var b = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), biome, true);
            player.transform.position = Resources.FindObjectsOfTypeAll<Heightmap>().First(h => h.m_biome == b).transform.position;
        }
        player.Damage(hit);
        player.OnDeath();
    }

    // F7, RightArrow, or short names such as Right.
    static KeyCode Key(string name)
    {
        KeyCode k;
        if (Enum.TryParse(name, true, out k) || Enum.TryParse(name + "Arrow", true, out k)) return k;
        throw new ArgumentException("unknown key " + name);
    }

    // ---------------- the screen ----------------

    // The rectangle in screen units, worked out from the root canvas down through the anchors.
    static Rect ScreenRect(RectTransform r)
    {
        var p = r.parent as RectTransform;
        if (p == null) return r.rect;
        Rect pr = ScreenRect(p);
        Vector2 min = new Vector2(pr.x + pr.width * r.anchorMin.x, pr.y + pr.height * r.anchorMin.y);
        Vector2 span = Vector2.Scale(pr.size, r.anchorMax - r.anchorMin);
        Vector2 size = span + r.sizeDelta;
        Vector2 pivot = min + Vector2.Scale(span, r.pivot) + r.anchoredPosition;
        return new Rect(pivot.x - size.x * r.pivot.x, pivot.y - size.y * r.pivot.y, size.x, size.y);
    }

    static bool Contains(Rect r, Vector2 p) { return p.x >= r.x && p.x < r.x + r.width && p.y >= r.y && p.y < r.y + r.height; }

    static List<Canvas> Canvases()
    {
        return Resources.FindObjectsOfTypeAll<Canvas>().Where(c => c.transform.parent == null && c.gameObject.activeSelf)
            .OrderByDescending(c => c.sortingOrder).ToList();
    }

    // The shown graphics under t, in the order they are drawn.
    static List<Graphic> Graphics(Transform t, List<Graphic> into)
    {
        if (!t.gameObject.activeSelf) return into;
        Graphic g = t.gameObject.GetComponent<Graphic>();
        if (g != null && g.enabled) into.Add(g);
        foreach (Transform ch in t) Graphics(ch, into);
        return into;
    }

    // The raycast targets, topmost first.
    static List<KeyValuePair<Graphic, Rect>> Targets()
    {
        var list = new List<KeyValuePair<Graphic, Rect>>();
        foreach (Canvas c in Canvases())
        {
            List<Graphic> gs = Graphics(c.transform, new List<Graphic>());
            gs.Reverse();
            foreach (Graphic g in gs) if (g.raycastTarget) list.Add(new KeyValuePair<Graphic, Rect>(g, ScreenRect((RectTransform)g.transform)));
        }
        return list;
    }

    static T Under<T>(List<KeyValuePair<Graphic, Rect>> targets, Vector2 at) where T : class
    {
        foreach (var kv in targets)
            if (Contains(kv.Value, at))
            {
                for (Transform t = kv.Key.transform; t != null; t = t.parent) { T h = t.gameObject.GetComponent<T>(); if (h != null) return h; }
                return null;
            }
        return null;
    }

    static Vector2 Center(Rect r) { return new Vector2(r.x + r.width / 2f, r.y + r.height / 2f); }

    // Each shown text row by row, top to bottom and left to right; bold gold text is *starred*.
    public string Screen()
    {
        var sb = new StringBuilder();
        foreach (Canvas c in Canvases())
        {
            var texts = Graphics(c.transform, new List<Graphic>()).OfType<Text>().Where(t => t.text.Length > 0).Select(t => new { t, r = ScreenRect((RectTransform)t.transform) });
            foreach (var row in texts.GroupBy(x => Math.Round(x.r.y + x.r.height)).OrderByDescending(g => g.Key))
                sb.AppendLine(string.Join("  |  ", row.OrderBy(x => x.r.x).Select(x => x.t.fontStyle == FontStyle.Bold && x.t.color.Equals(Gold) ? "*" + x.t.text + "*" : x.t.text)));
        }
        return sb.Length > 0 ? sb.ToString().TrimEnd() : "(nothing on screen)";
    }

    // Clicks the middle of the first shown text that is, or else holds, the words, or else of the
    // shown object of that name, where a click lands on something.
    string Click(string what)
    {
        var targets = Targets();
        var texts = Canvases().SelectMany(c => Graphics(c.transform, new List<Graphic>())).OfType<Text>().ToList();
        var spots = texts.Where(t => t.text == what).Concat(texts.Where(t => t.text.Contains(what))).Select(t => t.gameObject)
            .Concat(Resources.FindObjectsOfTypeAll<GameObject>().Where(g => g.name == what && g.activeInHierarchy));
        foreach (GameObject g in spots)
        {
            var h = Under<IPointerClickHandler>(targets, Center(ScreenRect((RectTransform)g.transform)));
            if (h != null) { h.OnPointerClick(new PointerEventData { clickCount = 1 }); return ""; }
        }
        return "nothing to click: " + what;
    }

    // A point on the window where no text or button lies, only its drag handle.
    Vector2? EmptySpot(List<KeyValuePair<Graphic, Rect>> targets)
    {
        foreach (var kv in targets)
        {
            if (!(kv.Key.GetComponent<IDragHandler>() is IDragHandler d)) continue;
            Rect r = kv.Value;
            for (float y = r.y + r.height - 4f; y > r.y; y -= 8f)
                for (float x = r.x + 4f; x < r.x + r.width; x += 8f)
                    if (Under<IDragHandler>(targets, new Vector2(x, y)) == d) return new Vector2(x, y);
        }
        return null;
    }

    string Drag(Vector2 delta)
    {
        var targets = Targets();
        Vector2? at = EmptySpot(targets);
        if (at == null) return "nothing to drag";
        var e = new PointerEventData { delta = delta };
        Under<IBeginDragHandler>(targets, at.Value)?.OnBeginDrag(e);
        Under<IDragHandler>(targets, at.Value).OnDrag(e);
        Under<IEndDragHandler>(targets, at.Value)?.OnEndDrag(e);
        return "";
    }

    string DoubleClick()
    {
        var targets = Targets();
        Vector2? at = EmptySpot(targets);
        if (at == null) return "nothing to click";
        Under<IPointerClickHandler>(targets, at.Value)?.OnPointerClick(new PointerEventData { clickCount = 2 });
        return "";
    }

    // Types into the shown text field, a key at a time, up to its limit.
    string Type(string text)
    {
        InputField f = Resources.FindObjectsOfTypeAll<InputField>().FirstOrDefault(x => x.gameObject.activeInHierarchy);
        if (f == null) return "no text field on screen";
        f.isFocused = true;
        foreach (char ch in text) if (f.characterLimit == 0 || f.text.Length < f.characterLimit) f.text += ch;
        f.isFocused = false;
        return "";
    }
}
