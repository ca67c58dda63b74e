/*
 * Lets other code ask whether a player holds a personal key and hear about grants, and wraps every
 * game member the plugin reaches by reflection. HasKey answers for the local player from that
 * player's own unique key set, and for any other player only on the server, through Net.
 * GameAccess resolves each member once, in static initializers. A member that cannot be found
 * stays null, and each accessor then falls back to another member, skips the action or returns a
 * neutral value such as false, null, empty or 0.
 */
using System;
using HarmonyLib;

namespace PersonalProgression
{
    public static class API
    {
        // ---- Public API: other mods query personal keys and follow grants through these ----

        /// <summary>Raised when a personal key is granted, on whichever side did it.</summary>
        public static event Action<long, string> OnKeyGranted;

        /// <summary>
        /// For any player other than the local one, the answer is false unless Net.IsServer holds.
        /// </summary>
        public static bool HasKey(Player player, string key)
        {
            if (player == null || string.IsNullOrEmpty(key)) return false;
            if (player == Player.m_localPlayer) return GameAccess.HasUniqueKey(player, key);
            return Net.IsServer && Net.ServerHasKey(player.GetPlayerID(), key);
        }

        /// <summary>Server only: the ledger answer for any player id.</summary>
        public static bool HasKey(long playerId, string key) => Net.IsServer && Net.ServerHasKey(playerId, key);

        /// <summary>
        /// Subscriber exceptions are logged instead of reaching the granting code. A multicast
        /// Invoke stops at the first handler that throws, so later handlers in the invocation list
        /// miss that grant.
        /// </summary>
        internal static void RaiseKeyGranted(long playerId, string key)
        {
            try { OnKeyGranted?.Invoke(playerId, key); }
            catch (Exception e) { Plugin.Log.LogError("OnKeyGranted handler threw: " + e); }
        }
    }

    /// <summary>
    /// Thin wrapper around the game internals this mod touches. Every lookup is best effort
    /// so a game update that renames or retypes a member degrades a feature instead of
    /// breaking the whole plugin (SelfCheck logs what it could not find).
    /// </summary>
    internal static class GameAccess
    {
        /// <summary>
        /// Each lookup runs once, when the class is first used. AccessTools yields null for an
        /// absent member, and every use below checks for null before calling.
        /// </summary>
        private static readonly System.Reflection.MethodInfo AddUniqueKeyM =
            AccessTools.Method(typeof(Player), "AddUniqueKey", new[] { typeof(string) });
        private static readonly System.Reflection.MethodInfo RemoveUniqueKeyM =
            AccessTools.Method(typeof(Player), "RemoveUniqueKey", new[] { typeof(string) });
        private static readonly System.Reflection.FieldInfo UniquesF =
            AccessTools.Field(typeof(Player), "m_uniques");
        private static readonly System.Reflection.FieldInfo GuardianPowerF =
            AccessTools.Field(typeof(Player), "m_guardianPower");
        private static readonly System.Reflection.MethodInfo SetGuardianPowerM =
            AccessTools.Method(typeof(Player), "SetGuardianPower", new[] { typeof(string) });
        private static readonly System.Reflection.FieldInfo ItemStandPowerF =
            AccessTools.Field(typeof(ItemStand), "m_guardianPower");
        private static readonly System.Reflection.FieldInfo NviewF =
            AccessTools.Field(typeof(Character), "m_nview");
        private static readonly System.Reflection.FieldInfo DefeatKeyF =
            AccessTools.Field(typeof(Character), "m_defeatSetGlobalKey");
        private static readonly System.Reflection.MethodInfo GetServerPeerIdM =
            AccessTools.Method(typeof(ZRoutedRpc), "GetServerPeerID");
        private static readonly System.Reflection.FieldInfo RpcIdF =
            AccessTools.Field(typeof(ZRoutedRpc), "m_id");
        private static readonly System.Reflection.MethodInfo GetServerPeerM =
            AccessTools.Method(typeof(ZNet), "GetServerPeer");
        /// <summary>
        /// Localization is found by type name. If the type is missing, the three members that
        /// depend on it stay null and Localize returns its input unchanged.
        /// </summary>
        private static readonly System.Type LocalizationT = AccessTools.TypeByName("Localization");
        private static readonly System.Reflection.PropertyInfo LocInstanceP =
            LocalizationT != null ? AccessTools.Property(LocalizationT, "instance") : null;
        private static readonly System.Reflection.FieldInfo LocInstanceF =
            LocalizationT != null ? AccessTools.Field(LocalizationT, "m_instance") : null;
        private static readonly System.Reflection.MethodInfo LocalizeM =
            LocalizationT != null ? AccessTools.Method(LocalizationT, "Localize", new[] { typeof(string) }) : null;
        private static readonly System.Reflection.FieldInfo WorldF =
            AccessTools.Field(typeof(ZNet), "m_world");
        private static readonly System.Reflection.FieldInfo AdminListF =
            AccessTools.Field(typeof(ZNet), "m_adminList");

        internal static void WarnIfMissing(object member, string name)
        {
            if (member == null) Plugin.Log.LogWarning("Could not find " + name + "; a game update may have renamed it.");
        }

        internal static void SelfCheck()
        {
            WarnIfMissing(UniquesF, "Player.m_uniques");
            WarnIfMissing(GuardianPowerF, "Player.m_guardianPower");
            WarnIfMissing(SetGuardianPowerM, "Player.SetGuardianPower");
            WarnIfMissing(ItemStandPowerF, "ItemStand.m_guardianPower");
            WarnIfMissing(NviewF, "Character.m_nview");
            WarnIfMissing(DefeatKeyF, "Character.m_defeatSetGlobalKey");
        }

        /// <summary>
        /// Tries three sources in order: the routed RPC's GetServerPeerID, then the routed RPC's
        /// own m_id when this process is the server, then the uid of ZNet's server peer. Returns 0
        /// when the routed RPC instance does not exist yet or no server peer is found.
        /// </summary>
        internal static long ServerPeerId()
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null) return 0;
            if (GetServerPeerIdM != null) return (long)GetServerPeerIdM.Invoke(rpc, null);
            if (ZNet.instance != null && ZNet.instance.IsServer() && RpcIdF != null) return (long)RpcIdF.GetValue(rpc);
            return (GetServerPeerM?.Invoke(ZNet.instance, null) as ZNetPeer)?.m_uid ?? 0;
        }

        /// <summary>Localizes text via the game's Localization API (returns it unchanged if that fails or is absent).</summary>
        internal static string Localize(string text)
        {
            try
            {
                // The instance comes from the static property first and from the static field only
                // when that yields null. Any exception, including one thrown by the game's
                // Localize, falls through to returning the raw text.
                var inst = LocInstanceP?.GetValue(null, null) ?? LocInstanceF?.GetValue(null);
                if (inst != null && LocalizeM != null) return (string)LocalizeM.Invoke(inst, new object[] { text });
            }
            catch { /* fall back to raw text */ }
            return text;
        }

        /// <summary>
        /// Null when the field is missing or does not hold a HashSet of strings; the callers below
        /// treat null as an empty set.
        /// </summary>
        internal static System.Collections.Generic.HashSet<string> Uniques(Player p) =>
            UniquesF?.GetValue(p) as System.Collections.Generic.HashSet<string>;

        /// <summary>
        /// Compares case-insensitively whatever comparer the set itself uses, so a stored
        /// Defeated_Eikthyr matches a query for defeated_eikthyr, at the cost of a linear scan.
        /// </summary>
        internal static bool HasUniqueKey(Player p, string key)
        {
            var u = Uniques(p);
            if (u == null) return false;
            foreach (var k in u) if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        internal static void AddUniqueKey(Player p, string key)
        {
            // Skipping when any casing is already present keeps the set from gaining a second
            // entry that differs only in case.
            if (HasUniqueKey(p, key)) return;
            if (AddUniqueKeyM != null) AddUniqueKeyM.Invoke(p, new object[] { key });
            else Uniques(p)?.Add(key);
        }

        internal static void RemoveUniqueKey(Player p, string key)
        {
            // The game's own removal runs first. RemoveWhere then drops any remaining entry equal
            // to the key ignoring case, and it does all the work when the method was not found.
            if (RemoveUniqueKeyM != null) RemoveUniqueKeyM.Invoke(p, new object[] { key });
            var u = Uniques(p);
            u?.RemoveWhere(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));
        }

        // ---------- Guardian power ----------
        internal static string GetGuardianPower(Player p) => GuardianPowerF?.GetValue(p) as string ?? "";

        internal static void ClearGuardianPower(Player p)
        {
            // An empty power name is what clears the power; when SetGuardianPower was not found,
            // this does nothing.
            SetGuardianPowerM?.Invoke(p, new object[] { "" });
        }

        // ---------- Trophies ----------
        internal static string ItemStandPowerName(ItemStand stand)
        {
            var se = ItemStandPowerF?.GetValue(stand) as StatusEffect;
            return se != null ? se.name : null;
        }

        internal static ZNetView Nview(Character c) => NviewF?.GetValue(c) as ZNetView;
        internal static string DefeatKey(Character c) => DefeatKeyF?.GetValue(c) as string;

        // ---------- World identity ----------
        internal static string WorldName() => (WorldF?.GetValue(null) as World)?.m_name ?? "default";

        /// <summary>
        /// The admin list's type is not known here, so Contains(string) is looked up on its runtime
        /// type on every call. Any missing piece (empty host name, no ZNet, no list, no such
        /// method) answers false.
        /// </summary>
        internal static bool IsAdmin(string hostName)
        {
            if (string.IsNullOrEmpty(hostName) || ZNet.instance == null) return false;
            var list = AdminListF?.GetValue(ZNet.instance);
            if (list == null) return false;
            var m = AccessTools.Method(list.GetType(), "Contains", new[] { typeof(string) });
            return m != null && (bool)m.Invoke(list, new object[] { hostName });
        }
    }
}
