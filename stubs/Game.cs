/*
 * Stand-in for the game's own classes (its assembly_valheim), not the game: the characters and
 * their actions that the plugin hooks, items, hits, biomes, the player profile, the console, the
 * inventory screen and the screens that block the window. Hooked methods keep the names,
 * parameter names and return types that the patches bind to, and are never inlined, so that
 * Harmony's patches hold. Each does the plain work of its name.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public static bool operator ==(ZDOID a, ZDOID b) { return a.UserID == b.UserID && a.ID == b.ID; }
    public static bool operator !=(ZDOID a, ZDOID b) { return !(a == b); }
    public override bool Equals(object o) { return o is ZDOID z && z == this; }
    public override int GetHashCode() { return UserID.GetHashCode() ^ (int)ID; }
}

public class StatusEffect
{
    public string m_name;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, Shield }
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public bool m_pickedUp;

        public class SharedData
        {
            public string m_name;
            public ItemType m_itemType;
            public float m_food, m_foodStamina, m_foodEitr;
            public StatusEffect m_consumeStatusEffect;
            public float m_timedBlockBonus = 1f;
        }
    }
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Boat, CinderFire }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public DamageTypes m_damage;
    public HitType m_hitType;
    public ZDOID m_attacker;

    // The living character whose id the hit carries, or null.
    public Character GetAttacker()
    {
        foreach (Character c in Character.s_characters) if (c.GetZDOID() == m_attacker) return c;
        return null;
    }
}

public class Character : MonoBehaviour
{
    internal static readonly List<Character> s_characters = new List<Character>();
    static uint s_nextId;
    public string m_name = "";
    ZDOID m_zdoid;
    HitData m_lastHit;

    void Awake() { m_zdoid = new ZDOID(1, ++s_nextId); s_characters.Add(this); }

    public ZDOID GetZDOID() { return m_zdoid; }

    // Keeps the hit as the last one taken, which tells what killed the character.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { m_lastHit = hit; }
}

public class Humanoid : Character
{
    // Room left for items; a stack that does not fit whole is taken in part.
    public int m_inventoryRoom = int.MaxValue;
    public readonly Dictionary<string, int> m_inventory = new Dictionary<string, int>();
    public ItemDrop.ItemData m_leftItem;
    // Seconds since the block was raised, -1 while not blocking.
    public float m_blockTimer = -1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Pickup(GameObject go, bool autoequip = true, bool autoPickupDelay = true)
    {
        ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData;
        int taken = Math.Min(item.m_stack, m_inventoryRoom);
        m_inventoryRoom -= taken;
        int have; m_inventory.TryGetValue(item.m_shared.m_name, out have);
        m_inventory[item.m_shared.m_name] = have + taken;
        item.m_stack -= taken;
        if (item.m_stack > 0) return false;
        item.m_pickedUp = true;
        UnityEngine.Object.Destroy(go);
        return true;
    }

    protected ItemDrop.ItemData GetCurrentBlocker() { return m_leftItem; }

    // A raised shield blocks the hit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker) { return GetCurrentBlocker() != null && m_blockTimer >= 0f; }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public string m_playerName = "";
    float m_queuedDodgeTimer;
    bool m_dodgeInvincible;
    float m_dodgeEnd;
    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    public readonly List<ItemDrop.ItemData> m_foods = new List<ItemDrop.ItemData>();

    public string GetPlayerName() { return m_playerName; }

    // Eats a food or takes a potion's effect; anything else is not consumed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Consumable) return false;
        if (item.m_shared.m_food > 0f) m_foods.Add(item);
        if (item.m_shared.m_consumeStatusEffect != null) m_statusEffects.Add(item.m_shared.m_consumeStatusEffect);
        return true;
    }

    // The dodge starts at the next UpdateDodge.
    public void Dodge() { m_queuedDodgeTimer = 0.5f; }

    // A queued dodge starts a roll that is invincible for 0.4 seconds; no new roll starts during it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDodge(float dt)
    {
        m_queuedDodgeTimer -= dt;
        if (m_dodgeInvincible && Time.realtimeSinceStartup >= m_dodgeEnd) m_dodgeInvincible = false;
        if (!m_dodgeInvincible && m_queuedDodgeTimer > 0f) { m_queuedDodgeTimer = 0f; m_dodgeInvincible = true; m_dodgeEnd = Time.realtimeSinceStartup + 0.4f; }
    }

    // A death counts in the profile's statistics.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        PlayerProfile.PlayerStats ps = Game.instance.GetPlayerProfile().m_playerStats[0];
        ps.m_stats[PlayerStatType.Deaths] += 1f;
    }

    // The character takes input unless a screen that takes the keyboard is up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        return !(Chat.instance != null && Chat.instance.HasFocus()) && !Console.IsVisible() && !Menu.IsVisible() && !TextInput.IsVisible() && !Minimap.IsOpen();
    }
}

public class PlayerController : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput(bool look) { return !Console.IsVisible() && !Menu.IsVisible() && !TextInput.IsVisible(); }
}

public enum PlayerStatType
{
    Deaths, EnemyKills, EnemyKillsLastHits, BossKills, EnemyHits, HitsTakenEnemies, ArrowsShot,
    Mines, MineHits, TreeChops, Tree, Logs, HarvestCrop, HarvestBerry, HarvestMushroom, FishCaught,
    Crafts, Upgrades, CraftFood, CraftGrill, CraftWeapon, CraftArmor, FoodEaten, BuiltPieces, CreatureTamed,
    DistanceWalk, DistanceRun, DistanceSail, PortalsUsed, TimeInBase, Sleep, Jumps,
    DeathByEnemyHit, DeathByFall, DeathByDrowning, DeathByBurning, DeathByFreezing, DeathByPoisoned,
    DeathByAshlandsLava, DeathByCinderFire, DeathByBoat, TombstonesOpenedOwn
}

public class PlayerProfile
{
    public PlayerStats[] m_playerStats = { new PlayerStats() };

    // A new profile holds every statistic, at zero.
    public class PlayerStats
    {
        public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
        public Dictionary<string, float>[] m_enemyStats = { new Dictionary<string, float>() };

        public PlayerStats() { foreach (PlayerStatType t in Enum.GetValues(typeof(PlayerStatType))) m_stats[t] = 0f; }
    }
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public PlayerProfile m_playerProfile = new PlayerProfile();

    public PlayerProfile GetPlayerProfile() { return m_playerProfile; }

    // Leaves the world: the local player is gone.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Logout()
    {
        if (Player.m_localPlayer == null) return;
        UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
        Player.m_localPlayer = null;
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    public const float ZoneSize = 64f;
    static readonly List<Heightmap> s_heightmaps = new List<Heightmap>();
    public Biome m_biome;

    void Awake() { s_heightmaps.Add(this); }

    // The biome of the zone that holds the point.
    public static Biome FindBiome(Vector3 point)
    {
        foreach (Heightmap h in s_heightmaps)
        {
            Vector3 c = h.transform.position;
            if (Math.Abs(point.x - c.x) <= ZoneSize / 2 && Math.Abs(point.z - c.z) <= ZoneSize / 2) return h.m_biome;
        }
        return Biome.None;
    }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
    }

    public class ConsoleCommand
    {
        public string Command, Description;
        public ConsoleEvent action;

        // A new command is registered under its name at once.
        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false, bool isNetwork = false, bool onlyServer = false,
            bool isSecret = false, bool allowInDevBuild = false, bool remoteCommand = false, ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool onlyAdmin = false, bool hideFromHelp = false)
        {
            Command = command; Description = description; this.action = action;
            commands[command.ToLowerInvariant()] = this;
        }
    }

    // Registers the game's own commands; this stand-in has only help.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitTerminal()
    {
        new ConsoleCommand("help", "Lists the commands", args => { foreach (var c in commands.Values) System.Console.WriteLine(c.Command + " - " + c.Description); });
    }

    // Runs a typed line; false when no command has its first word.
    public bool TryRunCommand(string text)
    {
        string[] words = text.Trim().Split(' ');
        ConsoleCommand cmd;
        if (!commands.TryGetValue(words[0].ToLowerInvariant(), out cmd)) return false;
        cmd.action(new ConsoleEventArgs { Args = words, FullLine = text });
        return true;
    }
}

public class Console : Terminal
{
    public static Console instance;
    public bool m_visible;
    public static bool IsVisible() { return instance != null && instance.m_visible; }
}

public class Chat : Terminal
{
    public static Chat instance;
    public bool m_focused;
    public bool HasFocus() { return m_focused; }
}

public class Container : MonoBehaviour { }

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player;
    bool m_visible;

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    // The inventory screen shows or hides with its object; a container would open beside it.
    public void Show(Container container, int activeGroup = 1) { m_visible = true; gameObject.SetActive(true); }
    public void Hide() { m_visible = false; gameObject.SetActive(false); }
}

public static class Menu
{
    public static bool m_visible;
    public static bool IsVisible() { return m_visible; }
}

public static class Minimap
{
    public static bool m_largeMapOpen;
    public static bool IsOpen() { return m_largeMapOpen; }
}

public static class TextInput
{
    public static bool m_visible;
    public static bool IsVisible() { return m_visible; }
}

// The game's string table: "$token" words it knows become text, others stay as they are.
public class Localization
{
    public static Localization instance { get; } = new Localization();
    public readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();

    public string Localize(string text)
    {
        string s;
        return text != null && text.StartsWith("$") && m_translations.TryGetValue(text.Substring(1), out s) ? s : text;
    }
}
