/*
 * Runs before Character.OnDeath. When the dying character has a defeat key, only the client that
 * owns it sends that key and the death position to the server through Net.ReportDefeat.
 */
using HarmonyLib;
using UnityEngine;

namespace PersonalProgression
{
    /// <summary>
    /// Reports a guardian's death to the server, which records the key for the characters
    /// in range.
    /// </summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    internal static class KillCreditPatch
    {
        private static void Prefix(Character __instance)
        {
            string key = GameAccess.DefeatKey(__instance);
            // Characters with no defeat key report nothing.
            if (string.IsNullOrEmpty(key)) return;

            // Every client sees the same NPC die. Only the one that owns its ZNetView says so.
            ZNetView nview = GameAccess.Nview(__instance);
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;

            Net.ReportDefeat(key, __instance.transform.position);
        }
    }
}
