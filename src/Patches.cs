/*
 * Harmony patches on game methods turn the local player's actions into stat increments through
 * Plugin.AddPend. They also handle registration on new connections, death reporting, flushing at
 * logout, blocking character input while the window is open, and the console command. Every patch
 * catches its own exceptions, so an error in a hook does not reach the patched game method. Most
 * hooks act only when the instance is Player.m_localPlayer. Prefix and postfix pairs pass a value
 * through Harmony's __state so the postfix can compare the state before and after the original
 * call.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace CrewStats
{
    [HarmonyPatch(typeof(ZNet), "OnNewConnection")]
    internal static class RegisterRpc
    {
        /// <summary>
        /// Runs after every new connection, so Register is called once per connection, not once per
        /// session.
        /// </summary>
        private static void Postfix()
        {
            try
            {
                if (Plugin.I != null) Plugin.I.Register();
            }
            catch (Exception) { }
        }
    }

    // Potions: consumables that are not food but give a status effect.
    [HarmonyPatch(typeof(Player), "ConsumeItem")]
    internal static class ConsumePatch
    {
        private static void Postfix(Player __instance, ItemDrop.ItemData item, bool __result)
        {
            try
            {
                // Only successful consumptions by the local player count.
                if (!__result || __instance != Player.m_localPlayer || item == null || item.m_shared == null) return;
                var shared = item.m_shared;
                // An item counts only when its food, food stamina and food eitr values are all
                // zero or below and it has a status effect to apply.
                if (shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && shared.m_food <= 0f && shared.m_foodStamina <= 0f
                    && shared.m_foodEitr <= 0f && shared.m_consumeStatusEffect != null)
                {
                    Plugin.AddPend(Plugin.PotionId, 1f);
                }
            }
            catch (Exception) { }
        }
    }

    internal class PickState
    {
        public int id;
        public int stack;
        public ItemDrop drop;
    }

    [HarmonyPatch(typeof(Humanoid), "Pickup", new Type[] { typeof(GameObject), typeof(bool), typeof(bool) })]
    internal static class PickupPatch
    {
        // Records the stack size before the original runs so the postfix can work out the amount
        // taken. Items already picked up, or whose name ResId cannot map, are ignored.
        private static void Prefix(Humanoid __instance, GameObject __0, ref PickState __state)
        {
            __state = null;
            try
            {
                if (__0 == null || __instance == null || __instance != Player.m_localPlayer) return;
                var drop = __0.GetComponent<ItemDrop>();
                if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null || drop.m_itemData.m_pickedUp) return;
                int id;
                if (!Plugin.ResId(drop.m_itemData.m_shared.m_name, out id)) return;
                __state = new PickState { id = id, stack = drop.m_itemData.m_stack, drop = drop };
            }
            catch (Exception) { }
        }

        private static void Postfix(bool __result, PickState __state)
        {
            try
            {
                if (__state == null) return;
                // A partial pickup leaves the rest of the stack on the ground.
                int gained = __result
                    ? __state.stack
                    : (__state.drop != null && __state.drop.m_itemData != null ? __state.stack - __state.drop.m_itemData.m_stack : 0);
                // Example: a stack of 20 where only 15 fit returns false and leaves 5, so 15 is
                // counted; a full success counts all 20. Amounts outside 1 to 1000 are dropped.
                if (gained > 0 && gained <= 1000) Plugin.AddPend(__state.id, gained);
            }
            catch (Exception) { }
        }
    }

    [HarmonyPatch(typeof(Player), "OnDeath")]
    internal static class DeathPatch
    {
        /// <summary>
        /// Private last-hit field read by reflection; if the lookup fails it is null and the killer
        /// stays empty.
        /// </summary>
        private static readonly FieldInfo lastHit = AccessTools.Field(typeof(Character), "m_lastHit");

        private static void Postfix(Player __instance)
        {
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || Plugin.I == null) return;
                string killer = "";
                HitData hit = lastHit != null ? lastHit.GetValue(__instance) as HitData : null;
                if (hit != null)
                {
                    Character attacker = hit.GetAttacker();
                    // Players get a player: prefix, other attackers their m_name, and hits without
                    // an attacker a token built from the hit type. Having no hit at all leaves the
                    // killer empty.
                    if (attacker is Player) killer = "player:" + ((Player)attacker).GetPlayerName();
                    else if (attacker != null) killer = attacker.m_name;
                    else killer = "$hit_" + hit.m_hitType.ToString().ToLowerInvariant();
                }
                int biome = 0;
                try
                {
                    // A failed biome lookup leaves 0, and the death is still sent.
                    biome = (int)Heightmap.FindBiome(__instance.transform.position);
                }
                catch (Exception) { }
                Plugin.I.SendDeath(killer, biome);
            }
            catch (Exception) { }
        }
    }

    [HarmonyPatch(typeof(Game), "Logout")]
    internal static class LogoutPatch
    {
        private static void Prefix()
        {
            try
            {
                // Runs as a prefix, so pending data is flushed before the logout proceeds.
                if (Plugin.I != null) Plugin.I.FlushNow();
            }
            catch (Exception) { }
        }
    }

    // While the window is open the character takes no input.
    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class TakeInputPatch
    {
        private static void Postfix(ref bool __result)
        {
            try
            {
                // Only turns true into false, so input that was already refused stays refused.
                if (__result && Plugin.WindowOpen) __result = false;
            }
            catch (Exception) { }
        }
    }

    [HarmonyPatch(typeof(PlayerController), "TakeInput", new Type[] { typeof(bool) })]
    internal static class ControllerInputPatch
    {
        private static void Postfix(ref bool __result)
        {
            try
            {
                // Same rule on the controller path, so both input checks agree while the window is
                // open.
                if (__result && Plugin.WindowOpen) __result = false;
            }
            catch (Exception) { }
        }
    }

    // Blocks, and parries (a timed block with a shield that has a parry bonus).
    [HarmonyPatch(typeof(Humanoid), "BlockAttack", new Type[] { typeof(HitData), typeof(Character) })]
    internal static class BlockPatch
    {
        private static readonly MethodInfo getBlocker = AccessTools.Method(typeof(Humanoid), "GetCurrentBlocker");
        private static readonly FieldInfo blockTimer = AccessTools.Field(typeof(Humanoid), "m_blockTimer");

        // Parry is decided before the original runs: the blocker needs a timed-block bonus above
        // 1, and the block timer must be set (not -1) and below 0.25.
        private static void Prefix(Humanoid __instance, ref bool __state)
        {
            __state = false;
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || getBlocker == null || blockTimer == null) return;
                var blocker = getBlocker.Invoke(__instance, null) as ItemDrop.ItemData;
                if (blocker == null || blocker.m_shared == null || blocker.m_shared.m_timedBlockBonus <= 1f) return;
                float timer = (float)blockTimer.GetValue(__instance);
                __state = timer != -1f && timer < 0.25f;
            }
            catch (Exception) { }
        }

        private static void Postfix(Humanoid __instance, bool __result, bool __state)
        {
            try
            {
                if (!__result || __instance == null || __instance != Player.m_localPlayer) return;
                // Every successful block by the local player counts once, and a parry counts in
                // addition.
                Plugin.AddPend(Plugin.IdBlocks, 1f);
                if (__state) Plugin.AddPend(Plugin.IdParries, 1f);
            }
            catch (Exception) { }
        }
    }

    // Dodge rolls: a queued dodge that turns invincibility on.
    [HarmonyPatch(typeof(Player), "UpdateDodge")]
    internal static class RollPatch
    {
        private static readonly FieldInfo queued = AccessTools.Field(typeof(Player), "m_queuedDodgeTimer");
        private static readonly FieldInfo invincible = AccessTools.Field(typeof(Player), "m_dodgeInvincible");

        /// <summary>
        /// Armed only when a dodge is queued and invincibility is still off.
        /// </summary>
        private static void Prefix(Player __instance, ref bool __state)
        {
            __state = false;
            try
            {
                if (__instance == null || __instance != Player.m_localPlayer || queued == null || invincible == null) return;
                __state = (float)queued.GetValue(__instance) > 0f && !(bool)invincible.GetValue(__instance);
            }
            catch (Exception) { }
        }

        private static void Postfix(Player __instance, bool __state)
        {
            try
            {
                // Counts one dodge when invincibility switched on during this call.
                if (__state && (bool)invincible.GetValue(__instance)) Plugin.AddPend(Plugin.IdRolls, 1f);
            }
            catch (Exception) { }
        }
    }

    // Damage dealt by the local player, in total and by type.
    [HarmonyPatch(typeof(Character), "Damage", new Type[] { typeof(HitData) })]
    internal static class DamagePatch
    {
        private static void Prefix(Character __instance, HitData hit)
        {
            try
            {
                Player me = Player.m_localPlayer;
                // Counts only hits whose attacker id is the local player's and whose target is
                // another character.
                if (me == null || hit == null || __instance == null || __instance == me || hit.m_attacker != me.GetZDOID()) return;
                HitData.DamageTypes dmg = hit.m_damage;
                float physical = dmg.m_blunt + dmg.m_slash + dmg.m_pierce;
                float sum = physical + dmg.m_damage + dmg.m_fire + dmg.m_frost + dmg.m_lightning + dmg.m_poison + dmg.m_spirit;
                // A hit with no damage, or a sum above 100000, adds nothing at all, not even per
                // type. Example: slash 20 and fire 5 add 25 to all damage, 20 to physical and 5 to
                // fire.
                if (sum <= 0f || sum > 100000f) return;
                Plugin.AddPend(Plugin.IdDmgAll, sum);
                if (physical > 0f) Plugin.AddPend(Plugin.IdDmgPhys, physical);
                if (dmg.m_fire > 0f) Plugin.AddPend(Plugin.IdDmgFire, dmg.m_fire);
                if (dmg.m_frost > 0f) Plugin.AddPend(Plugin.IdDmgFrost, dmg.m_frost);
                if (dmg.m_lightning > 0f) Plugin.AddPend(Plugin.IdDmgLightning, dmg.m_lightning);
                if (dmg.m_poison > 0f) Plugin.AddPend(Plugin.IdDmgPoison, dmg.m_poison);
                if (dmg.m_spirit > 0f) Plugin.AddPend(Plugin.IdDmgSpirit, dmg.m_spirit);
            }
            catch (Exception) { }
        }
    }

    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class CommandPatch
    {
        /// <summary>
        /// Set on the first call, so the crew command is registered only once per process.
        /// </summary>
        private static bool done;

        private static void Postfix()
        {
            try
            {
                if (done) return;
                done = true;
                new Terminal.ConsoleCommand("crew", "CrewStats: opens or closes the crew statistics window", new Terminal.ConsoleEvent(args =>
                {
                    if (Plugin.I != null) Plugin.I.Toggle();
                }), false, false, false, false, false, false, null, false, false, false);
            }
            catch (Exception) { }
        }
    }
}
