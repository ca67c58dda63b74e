/*
 * Carries personal progression keys between clients and the server over routed RPCs, driven by
 * ClientTick. ClientTick registers the handlers on each new ZRoutedRpc, sends a hello for each new
 * local Player and runs the periodic key guard; on the server it also runs the one-time raid
 * setting and the all-keys broadcast. The server answers a hello with a sync of that character's
 * ledger, and it turns defeat reports and admin commands into ledger changes. Allowed and
 * GuardKeys enforce the client's ClientKeys set only once _syncedFor matches the current local
 * player.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PersonalProgression
{
    /// <summary>
    /// Client-server protocol. The server is the peer running the world: during co-op it is the
    /// peer that started the hosted world, and on a dedicated server it is the server process itself.
    ///
    /// Clients announce themselves on connect. When a key's guardian is defeated the server
    /// computes which online characters are in range, records that in its per-character
    /// ledger and tells only those players. On connect each character is sent the keys the
    /// server's ledger holds for it.
    /// </summary>
    internal static class Net
    {
        internal static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        // True means this client may apply that key. Server Authoritative is off by default,
        // so nothing changes until the admin turns it on.
        internal static bool Allowed(Player p, string key)
        {
            // Any one of these cases answers true: the feature is off, the player is not the local
            // one, or no sync has arrived for this exact Player object.
            if (!Plugin.ServerAuthoritative.Value || p == null || p != Player.m_localPlayer
                || _syncedFor != p)
                return true; // not synced yet: never wipe something we don't actually have

            // Keys outside the tracked list are never restricted. A tracked key passes only if a
            // sync or a grant put it in ClientKeys.
            if (!Plugin.GetTrackedKeys().Contains(key)) return true;
            return ClientKeys.Contains(key);
        }

        /// <summary>
        /// Every peer registers all seven names in ClientTick, whether it acts as server or client.
        /// The handlers for server messages return early unless IsServer.
        /// </summary>
        private const string RpcHello    = "PP_Hello";
        private const string RpcSync     = "PP_Sync";
        private const string RpcGrant    = "PP_Grant";
        private const string RpcDefeated = "PP_Defeated";
        private const string RpcAdmin    = "PP_Admin";
        private const string RpcReply    = "PP_Reply";
        private const string RpcAllKeys  = "PP_AllKeys";

        // Online characters by the uid of the client that spoke for them.
        private static readonly Dictionary<long, CharacterRef> Online =
            new Dictionary<long, CharacterRef>();

        // Set when the keys of the online characters may have changed; the server then
        // pushes every online character's keys to every client.
        internal static bool AllKeysDirty;


        /// <summary>
        /// Set once the server has looked at the player-events global key for the current world,
        /// and cleared when the world goes away so that the next world is checked too.
        /// </summary>
        private static bool _playerEventsChecked;

        // The ZRoutedRpc the handlers are registered on. A new instance registers them again.
        private static ZRoutedRpc _registeredOn;
        /// <summary>
        /// The Player object the last hello was sent for. A different local Player triggers a fresh
        /// hello and sync.
        /// </summary>
        private static Player _helloSentFor;

        // The last defeat that was handled. Several reports of one death must grant once.
        private static string _lastDefeatKey;
        /// <summary>
        /// The time and position of that defeat, which OnDefeated compares against a 5 second and
        /// 30 metre window.
        /// </summary>
        private static float  _lastDefeatTime;
        private static Vector3 _lastDefeatPos;

        // Client: the server's answer for THIS character. Removal only happens for the
        // character that was synced, and only after the sync has arrived.
        private static Player _syncedFor;
        /// <summary>
        /// The Time.time before which GuardKeys does nothing. It moves five seconds ahead each time
        /// the guard runs.
        /// </summary>
        private static float  _nextGuard;

        /// <summary>
        /// Reads the package built by BroadcastAllKeys: a character count, then for each character
        /// its id, a key count and that many keys. The whole case-insensitive map goes to Spawns in
        /// one piece.
        /// </summary>
        private static void OnAllKeys(long sender, ZPackage pkg)
        {
            var all = new Dictionary<long, HashSet<string>>();
            int charCount = pkg.ReadInt();
            for (int c = 0; c < charCount; c++)
            {
                long id = pkg.ReadLong();
                var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                int n = pkg.ReadInt();
                for (int i = 0; i < n; i++) set.Add(pkg.ReadString());
                all[id] = set;
            }
            Spawns.SetKnownKeys(all);
        }

        /// <summary>
        /// Meant to be called repeatedly. Registration comes first so the sync answering the hello
        /// has a handler; then come the hello, the guard and last the server-only work.
        /// </summary>
        internal static void ClientTick()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                _registeredOn = null;
                _helloSentFor = null;
                // No world: forget the online characters and the known keys.
                Online.Clear();
                Spawns.ClearKnownKeys();
                _playerEventsChecked = false;
                return;
            }

            // The reference comparison registers the handlers exactly once per ZRoutedRpc
            // instance, however often ClientTick runs.
            if (!ReferenceEquals(_registeredOn, rpc))
            {
                rpc.Register<long, string>(RpcHello, OnHello);
                rpc.Register<ZPackage>(RpcSync, OnSync);
                rpc.Register<string>(RpcGrant, OnGrant);
                rpc.Register<string, Vector3>(RpcDefeated, OnDefeated);
                rpc.Register<string, string, string>(RpcAdmin, OnAdmin);
                rpc.Register<string>(RpcReply, OnReply);
                rpc.Register<ZPackage>(RpcAllKeys, OnAllKeys);
                _registeredOn = rpc;
                GameAccess.SelfCheck();
            }

            Player local = Player.m_localPlayer;
            if (local != null && _helloSentFor != local)
            {
                _helloSentFor = local;
                // Dropping the previous sync keeps Allowed and GuardKeys permissive for this
                // character until its own OnSync arrives, so nothing is stripped on the basis of
                // another character's keys.
                _syncedFor = null;
                ClientKeys.Clear();
                rpc.InvokeRoutedRPC(GameAccess.ServerPeerId(), RpcHello,
                    local.GetPlayerID(), local.GetPlayerName());
            }

            GuardKeys(local);

            if (IsServer) ServerTick();
        }

        private static void ServerTick()
        {
            // Waits until ZoneSystem exists. The check then runs once per world, and it only turns
            // the player-events key on, never off.
            if (!_playerEventsChecked && ZoneSystem.instance != null)
            {
                _playerEventsChecked = true;
                if (Plugin.RaidsPerPlayer.Value &&
                    !ZoneSystem.instance.GetGlobalKey(GlobalKeys.PlayerEvents))
                {
                    ZoneSystem.instance.SetGlobalKey(GlobalKeys.PlayerEvents);
                    Plugin.Log.LogInfo("Turned on Player based raids so raids follow each player's own progress.");
                }
            }

            if (AllKeysDirty)
            {
                AllKeysDirty = false;
                BroadcastAllKeys();
            }
        }

        private static void BroadcastAllKeys()
        {
            var pkg = new ZPackage();
            var ids = new HashSet<long>();
            foreach (var kv in Online) ids.Add(kv.Value.Id);

            pkg.Write(ids.Count);
            foreach (long id in ids)
            {
                var keys = KeyLedger.GetKeys(id);
                pkg.Write(id);
                pkg.Write(keys.Count);
                foreach (string k in keys) pkg.Write(k);
            }
            // Target 0 sends the package to every peer, and each peer hands it to OnAllKeys.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, RpcAllKeys, pkg);
        }

        /// <summary>Every five seconds, removes tracked keys the server never granted
        /// to the synced local character.</summary>
        private static void GuardKeys(Player p)
        {
            // The guard runs only with authority on and after this Player has been synced; before
            // then the server's set is unknown.
            if (p == null || _syncedFor != p || !Plugin.ServerAuthoritative.Value) return;
            if (Time.time < _nextGuard) return;
            _nextGuard = Time.time + 5f;

            bool any = false;
            foreach (string k in Plugin.GetTrackedKeys())
            {
                // Skips keys the server granted and keys the player doesn't hold, so only
                // unexplained tracked keys are removed.
                if (ClientKeys.Contains(k) || !GameAccess.HasUniqueKey(p, k)) continue;
                GameAccess.RemoveUniqueKey(p, k);
                Plugin.Log.LogWarning("Removed " + k + " from " + p.GetPlayerName() +
                    ": the server never granted it (something outside Personal Progression added it).");
                any = true;
            }
            // Powers are rechecked only after a removal, because a removed key may have backed the
            // socketed power.
            if (any) BossPowers.StripIfUnearned(p);
        }

        internal static void ReportDefeat(string key, Vector3 pos)
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Does nothing when no ZRoutedRpc exists, so a death seen with no connection is not
            // reported.
            rpc?.InvokeRoutedRPC(GameAccess.ServerPeerId(), RpcDefeated, key, pos);
        }

        internal static void SendAdmin(string sub, string name, string key)
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null)
            {
                Console.instance?.Print("Not connected.");
                return;
            }
            rpc.InvokeRoutedRPC(GameAccess.ServerPeerId(), RpcAdmin, sub, name ?? "", key ?? "");
        }

        // Client side

        private static readonly HashSet<string> ClientKeys =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads SendSync's package: a count followed by that many keys.
        /// </summary>
        private static void OnSync(long sender, ZPackage pkg)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;

            int count = pkg.ReadInt();
            var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < count; i++) keys.Add(pkg.ReadString());

            // ClientKeys is filled and _syncedFor is set before the keys are added, so
            // UniqueKeyGuardPatch, which asks Allowed, lets every granted key through.
            ClientKeys.Clear();
            ClientKeys.UnionWith(keys);
            _syncedFor = p;

            foreach (string k in keys) GameAccess.AddUniqueKey(p, k);

            // With authority on, tracked keys the player holds but the server did not send are
            // removed at once rather than on the next GuardKeys pass.
            if (Plugin.ServerAuthoritative.Value)
                foreach (string k in Plugin.GetTrackedKeys())
                    if (!keys.Contains(k) && GameAccess.HasUniqueKey(p, k))
                        GameAccess.RemoveUniqueKey(p, k);

            BossPowers.StripIfUnearned(p);
            Plugin.Log.LogInfo($"Synced {keys.Count} personal keys");
        }

        private static void OnGrant(long sender, string key)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // The key is recorded in ClientKeys before AddUniqueKey so that the guard patch lets
            // it through.
            ClientKeys.Add(key);
            GameAccess.AddUniqueKey(p, key);
            p.Message(MessageHud.MessageType.Center, "Progress earned: " + Plugin.PrettyKey(key));
            API.RaiseKeyGranted(p.GetPlayerID(), key);
        }

        private static void OnReply(long sender, string text)
        {
            Console.instance?.Print(text);
        }

        // Server side
        //
        // Each entry in Online is the character that said hello on that peer.

        internal static bool ServerHasKey(long playerId, string key)
            => KeyLedger.HasKey(playerId, key);

        private static void OnHello(long sender, long playerId, string name)
        {
            if (!IsServer) return;

            // A later hello from the same peer replaces its entry, so a peer is tied to its latest
            // character.
            Online[sender] = new CharacterRef(playerId, name);
            AllKeysDirty = true;

            // Only a character whose ledger does not exist yet is grandfathered, and only while
            // the ledger is young. A character the server already knows is never topped up again.
            bool isNew = KeyLedger.Touch(playerId, name);
            // For example, with GrandfatherDays at 7, a ledger created 3 days ago counts as young
            // and one created 10 days ago does not.
            bool worldIsYoung =
                DateTime.UtcNow - KeyLedger.CreatedUtc < TimeSpan.FromDays(Plugin.GrandfatherDays.Value);
            if (isNew && Plugin.GrandfatherExistingPlayers.Value && worldIsYoung
                && ZoneSystem.instance != null)
            {
                // Only tracked keys that are currently set as world global keys are copied into
                // the new ledger.
                foreach (string key in Plugin.GetTrackedKeys())
                    if (ZoneSystem.instance.GetGlobalKey(key)) KeyLedger.Add(playerId, key);
                Plugin.Log.LogInfo("Grandfathered " + name + " with the world's current keys");
            }

            // The sync is sent after grandfathering, so the reply already includes the copied
            // keys.
            SendSync(sender, playerId);
        }

        private static void SendSync(long uid, long playerId)
        {
            var keys = KeyLedger.GetKeys(playerId);
            var pkg = new ZPackage();
            pkg.Write(keys.Count);
            foreach (string k in keys) pkg.Write(k);
            ZRoutedRpc.instance.InvokeRoutedRPC(uid, RpcSync, pkg);
        }

        /// <summary>
        /// Ignores untracked keys and repeat reports. It then records the key for every online
        /// character close enough that lacks it, and sends each of them a grant.
        /// </summary>
        private static void OnDefeated(long sender, string key, Vector3 pos)
        {
            if (!IsServer || string.IsNullOrEmpty(key)) return;

            if (!Plugin.GetTrackedKeys().Contains(key)) return;
            // For example, a second report of the same key 2 seconds later and 10 metres away is
            // dropped. One 40 metres away, or 6 seconds later, is handled as a new defeat.
            if (key == _lastDefeatKey && Time.time - _lastDefeatTime < 5f
                && Vector3.Distance(pos, _lastDefeatPos) < 30f) return;
            _lastDefeatKey = key;
            _lastDefeatTime = Time.time;
            _lastDefeatPos = pos;

            float radius = Plugin.KillCreditRadius.Value;
            var granted = new List<string>();

            // Iterates over a copy because entries for peers with no known position are removed
            // inside the loop.
            foreach (var kv in new List<KeyValuePair<long, CharacterRef>>(Online))
            {
                if (!TryGetPosition(kv.Key, out Vector3 p))
                {
                    Online.Remove(kv.Key); // left without saying so
                    continue;
                }
                // Distance is measured from the position the server holds for the peer. With a
                // radius of 50, a character 60 metres away gets nothing.
                if (Vector3.Distance(p, pos) > radius) continue;

                long   pid  = kv.Value.Id;
                string name = kv.Value.Name;
                if (!KeyLedger.Add(pid, key)) continue; // already had it

                ZRoutedRpc.instance.InvokeRoutedRPC(kv.Key, RpcGrant, key);
                granted.Add(name);
            }

            Plugin.Log.LogInfo(granted.Count > 0
                ? key + ": granted to " + string.Join(", ", granted)
                : key + ": nobody new in range");
        }

        /// <summary>
        /// Returns false only when neither a peer nor the matching local player is found, which
        /// OnDefeated treats as the character having left.
        /// </summary>
        private static bool TryGetPosition(long uid, out Vector3 pos)
        {
            // The sender's position as the server knows it, not where they claim to be.
            ZNetPeer peer = ZNet.instance.GetPeer(uid);
            if (peer != null) { pos = peer.m_refPos; return true; }

            // The server sometimes has no peer object for its own client.
            Player local = Player.m_localPlayer;
            if (local != null && Online.TryGetValue(uid, out CharacterRef c) &&
                c.Id == local.GetPlayerID())
            { pos = local.transform.position; return true; }

            pos = Vector3.zero;
            return false;
        }

        // On a hosted world the player who started it is the server, so they must be an
        // admin whether or not the file says so.
        internal static bool SenderIsAdmin(long sender)
        {
            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            // Any sender without a peer object is treated as an admin; otherwise the peer's host
            // name is checked.
            if (peer == null) return true;
            return GameAccess.IsAdmin(peer.m_socket.GetHostName());
        }

        private static void Reply(long uid, string text)
            => ZRoutedRpc.instance.InvokeRoutedRPC(uid, RpcReply, text);

        /// <summary>
        /// Handles the pp command on the server. It accepts only admins and only a name for which
        /// KeyLedger.FindByName finds exactly one character, and every outcome goes back to the
        /// sender as a reply.
        /// </summary>
        private static void OnAdmin(long sender, string sub, string name, string key)
        {
            if (!IsServer) return;
            if (!SenderIsAdmin(sender))
            {
                Reply(sender, "pp: admins only.");
                return;
            }

            var matches = KeyLedger.FindByName(name);
            if (matches.Count == 0)
            {
                Reply(sender, "pp: no character named '" + name + "' on this world.");
                return;
            }
            if (matches.Count > 1)
            {
                Reply(sender, "pp: " + matches.Count + " characters named '" + name + "': " +
                    string.Join(", ", System.Linq.Enumerable.Select(matches, m => m.Id.ToString())));
                return;
            }

            long   id   = matches[0].Id;
            string disp = matches[0].Name;
            // The keys command and unknown commands return without a resync because nothing
            // changed; grant, revoke and reset break out to the resync below.
            switch (sub)
            {
                case "keys":
                    var keys = KeyLedger.GetKeys(id);
                    Reply(sender, keys.Count == 0 ? disp + ": no keys" : disp + ": " + string.Join(", ", keys));
                    return;
                case "grant":
                    if (string.IsNullOrEmpty(key)) { Reply(sender, "pp grant <name> <key>"); return; }
                    KeyLedger.Add(id, key);
                    Reply(sender, "Granted " + key + " to " + disp);
                    break;
                case "revoke":
                    if (string.IsNullOrEmpty(key)) { Reply(sender, "pp revoke <name> <key>"); return; }
                    Reply(sender, KeyLedger.Remove(id, key)
                        ? "Revoked " + key + " from " + disp : disp + " didn't have " + key);
                    break;
                case "reset":
                    KeyLedger.Reset(id);
                    Reply(sender, "Reset all keys for " + disp);
                    break;
                default:
                    Reply(sender, "pp: unknown command");
                    return;
            }

            // They may be online on another connection; refresh every one of theirs.
            foreach (var kv in Online)
                if (kv.Value.Id == id) SendSync(kv.Key, id);
        }
    }
}
