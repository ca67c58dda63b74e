/*
 * Keeps tracked keys and guardian powers on the local player in line with what the server granted.
 * A prefix on Player.AddUniqueKey refuses any key Net.Allowed rejects and logs the calling stack
 * once per key. BossPowers maps a power name to its key and removes a socketed power whose key is
 * missing. A prefix on ItemStand.Interact refuses a boss stone tap while the key is absent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PersonalProgression
{
    /// <summary>
    /// Stops a tracked key from being added to the local player unless the server granted it.
    /// </summary>
    [HarmonyPatch(typeof(Player), "AddUniqueKey")]
    internal static class UniqueKeyGuardPatch
    {
        private static readonly HashSet<string> Logged =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        private static bool Prefix(Player __instance, object[] __args)
        {
            // The key is read as the first argument. A missing, non-string or empty argument lets
            // the call through.
            string key = __args != null && __args.Length > 0 ? __args[0] as string : null;
            if (string.IsNullOrEmpty(key) || Net.Allowed(__instance, key)) return true;

            // Logged.Add returns false on repeats, so each key is logged once per session. The
            // trace skips its two nearest frames.
            if (Logged.Add(key))
                Plugin.Log.LogWarning("Blocked " + key + " on " + __instance.GetPlayerName() +
                    ": the server never granted it. Added by:\n" + new StackTrace(2, false));
            return false;
        }
    }

    /// <summary>
    /// A boss's power stays out of your hands until you have its key.
    /// </summary>
    internal static class BossPowers
    {
        internal static string RequiredKey(string powerName)
        {
            if (string.IsNullOrEmpty(powerName)) return null;
            return Plugin.GetPowerKeyMap().TryGetValue(powerName, out string key) ? key : null;
        }

        /// <summary>
        /// Bypass holds only when the setting is on and Jotunn reports the local player as an
        /// admin.
        /// </summary>
        internal static bool Bypass()
            => Plugin.AdminBypass.Value && SynchronizationManager.Instance.PlayerIsAdmin;

        /// <summary>Last piece of defence: a power that was somehow put in a socket without the
        /// key comes straight back out.</summary>
        internal static void StripIfUnearned(Player p)
        {
            // Any one of these conditions turns the strip off entirely.
            if (!Plugin.BossPowersEnabled.Value || !Plugin.StripUnearnedPowerOnLogin.Value || Bypass()) return;

            string power = GameAccess.GetGuardianPower(p);
            string key = RequiredKey(power);
            // key is null for powers that aren't tied to a key, so never strip them on key grounds.
            if (key == null || GameAccess.HasUniqueKey(p, key)) return;

            GameAccess.ClearGuardianPower(p);
            p.Message(MessageHud.MessageType.Center,
                string.Format(Plugin.PowerDeniedMessage.Value, Plugin.PrettyKey(key)));
            Plugin.Log.LogInfo("Removed unearned power " + power);
        }
    }

    [HarmonyPatch(typeof(ItemStand), nameof(ItemStand.Interact))]
    internal static class BossStoneInteractPatch
    {
        private static bool Prefix(ItemStand __instance, Humanoid user, bool hold, ref bool __result)
        {
            // Held interactions, and users other than the local player, pass through; only a plain
            // tap by the local player is gated.
            if (hold || !Plugin.BossPowersEnabled.Value) return true;
            if (!(user is Player p) || p != Player.m_localPlayer) return true;

            string key = BossPowers.RequiredKey(GameAccess.ItemStandPowerName(__instance));
            // Stones whose power has no mapped key are never blocked.
            if (key == null || GameAccess.HasUniqueKey(p, key) || BossPowers.Bypass()) return true;

            p.Message(MessageHud.MessageType.Center,
                string.Format(Plugin.PowerDeniedMessage.Value, Plugin.PrettyKey(key)));
            __result = false;
            return false;
        }
    }
}
