/*
 * Harmony prefix on Humanoid.EquipItem that gates equipping for the local player only. It asks
 * ItemGate which key the item is missing, shows the message, and then follows the configured
 * punishment: it lets the equip run, burns the player and lets it run, or cancels it.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PersonalProgression
{
    [HarmonyPatch(typeof(Humanoid), "EquipItem")]
    internal static class EquipGatePatch
    {
        private static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, ref bool __result)
        {
            Player p = __instance as Player;
            if (p == null || p != Player.m_localPlayer) return true; // only gate the player

            string missing = ItemGate.MissingKey(p, item);
            if (missing == null) return true; // allowed

            ItemGate.ShowMessage(p, missing, item);

            switch (Plugin.GatePunishment.Value)
            {
                case ItemGate.Punishment.Burn:
                    ItemGate.BurnOnce(p); // item still goes on
                    return true;

                case ItemGate.Punishment.BlockAndBurn:
                    ItemGate.BurnOnce(p);
                    // Returning false skips the game's method, and setting __result false makes
                    // the caller see the equip as failed.
                    __result = false;
                    return false;

                default: // Block
                    __result = false;
                    return false;
            }
        }
    }
}
