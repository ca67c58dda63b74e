using System.Collections.Generic;
using HarmonyLib;

namespace PersonalProgression
{
    /// <summary>
    /// A spawn entry that needs a boss key follows the keys of the players near the spawn system,
    /// not the world's. The server pushes every online character's keys to every client.
    /// </summary>
    [HarmonyPatch(typeof(SpawnSystem), "CanSpawn")]
    internal static class Spawns
    {
        // One zone: players this close count as near the spawn system.
        private const float NearRange = 64f;
        private static Dictionary<long, HashSet<string>> _knownKeys = new Dictionary<long, HashSet<string>>();

        internal static void SetKnownKeys(Dictionary<long, HashSet<string>> all) => _knownKeys = all;
        internal static void ClearKnownKeys() => _knownKeys = new Dictionary<long, HashSet<string>>();

        private static bool Prefix(SpawnSystem __instance, SpawnSystem.SpawnData critter, ref bool __result)
        {
            // Other keys keep the game's own answer.
            string key = critter.m_requiredGlobalKey;
            if (string.IsNullOrEmpty(key) || !Plugin.GetTrackedKeys().Contains(key)) return true;

            var near = new List<Player>();
            Player.GetPlayersInRange(__instance.transform.position, NearRange, near);
            __result = near.Exists(p => _knownKeys.TryGetValue(p.GetPlayerID(), out var keys) && keys.Contains(key));
            return false;
        }
    }
}
