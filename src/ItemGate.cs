/*
 * Finds which equipped items need a boss key the local player lacks, and punishes wearing them.
 * RequiredKey takes a key from the config overrides or derives one through TierOf, which walks
 * crafting recipes and maps configured tier materials to indices of TierKeys; each answer is
 * cached by prefab name. Tick checks a recipe checksum at most every five seconds, and on a change
 * clears the cache and schedules DumpTiers. It then unequips and/or burns the player according to
 * the punishment mode and shows throttled messages. The tables are built lazily and discarded by
 * ResetCache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PersonalProgression
{
    internal static class ItemGate
    {
        /// <summary>
        /// Burn leaves offending items equipped and deals fire damage with messages. Block only
        /// unequips them, with no fire or messages. BlockAndBurn unequips them and also burns and
        /// messages.
        /// </summary>
        internal enum Punishment { Burn, Block, BlockAndBurn }

        // Boss keys in boss order. A tier is an index into this array; -1 = ungated.
        internal static readonly string[] TierKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
            "defeated_dragon", "defeated_goblinking", "defeated_queen", "defeated_fader"
        };
        /// <summary>
        /// Built from Plugin.TierMaterials with the config index as the tier. A material listed
        /// under two tiers ends up with the higher one, because later indices overwrite earlier
        /// ones.
        /// </summary>
        private static Dictionary<string, int> _materialTier;   // material prefab -> tier index
        private static Dictionary<string, string> _overrides;   // config entries: "Item:Key" or "Item:" (ungated)
        private static float _nextBurn;
        private static float _nextMessage;
        /// <summary>
        /// Negative means no dump is pending; otherwise it holds the Time.time at which DumpTiers
        /// should run.
        /// </summary>
        private static float _dumpAt = -1f;

        /// <summary>
        /// Ungated answers are stored too, with Key null, so a miss here means the prefab has not
        /// been resolved since the last reset.
        /// </summary>
        private static readonly Dictionary<string, TierInfo> Cache = new(StringComparer.OrdinalIgnoreCase);
        private sealed class TierInfo
        {
            public string Key;
            public string Via;
            public string Chain;
        }

        /// <summary>
        /// Dropping the tables makes the next RequiredKey call rebuild them from the current config
        /// values and recompute every tier.
        /// </summary>
        internal static void ResetCache()
        {
            _materialTier = null;
            _overrides = null;
            Cache.Clear();
        }

        // ---------------------------------------------------------------- tables

        private static void BuildTables()
        {
            _materialTier = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < Plugin.TierMaterials.Length; i++)
                foreach (var m in Split(Plugin.TierMaterials[i].Value)) _materialTier[m] = i;

            _overrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in Split(Plugin.ItemOverrides.Value))
            {
                var e = s.Split(':');
                // Only entries with exactly one colon count. "SwordIron:defeated_bonemass" gates
                // SwordIron behind that key, "Club:" marks Club ungated through an empty value,
                // and "a:b:c" is ignored.
                if (e.Length == 2) _overrides[e[0].Trim()] = e[1].Trim();
            }
        }

        private static IEnumerable<string> Split(string s) =>
            s.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0);

        // ---------------------------------------------------------------- decisions

        private static string PrefabName(ItemDrop.ItemData item) =>
            item?.m_dropPrefab != null ? item.m_dropPrefab.name : item?.m_shared?.m_name ?? "";

        /// <summary>Required boss key for this item, or null if it is not gated.</summary>
        internal static string RequiredKey(ItemDrop.ItemData item, out string via) =>
            RequiredKey(item, out via, out _);

        /// <summary>
        /// chain (diagnostics only): the material prefab names the tier came from, following
        /// "a > b > c" when the tier was inherited through an intermediate item.
        /// </summary>
        internal static string RequiredKey(ItemDrop.ItemData item, out string via, out string chain)
        {
            via = null;
            chain = null;
            if (item == null) return null;
            if (_materialTier == null) BuildTables();

            string prefab = PrefabName(item);
            if (Cache.TryGetValue(prefab, out var cached))
            {
                via = cached.Via;
                chain = cached.Chain;
                return cached.Key;
            }

            string key;
            if (_overrides.TryGetValue(prefab, out var o))
            {
                // An empty override yields null, meaning ungated, and that answer is cached like
                // any other.
                key = o.Length == 0 ? null : o;
                via = "override";
                chain = "override";
            }
            else
            {
                // Each top-level lookup gets a fresh visiting set and starts at depth 0. The item
                // itself is therefore resolved through its recipes even if it also appears in the
                // tier table.
                int tier = TierOf(prefab, 0, new HashSet<string>(StringComparer.OrdinalIgnoreCase), out via, out chain);
                key = tier < 0 ? null : TierKeys[tier];
            }
            Cache[prefab] = new TierInfo { Key = key, Via = via, Chain = chain };
            return key;
        }

        /// <returns>Enabled recipes in ObjectDB that craft <paramref name="prefab"/>, in table order.</returns>
        private static IEnumerable<Recipe> RecipesFor(string prefab)
        {
            var db = ObjectDB.instance;
            if (db?.m_recipes == null) yield break;
            foreach (var r in db.m_recipes)
            {
                // Disabled recipes, and ones missing a result or a requirement list, are ignored
                // and so never gate anything.
                if (r == null || !r.m_enabled || r.m_item == null || r.m_resources == null) continue;
                if (string.Equals(r.m_item.gameObject.name, prefab, StringComparison.OrdinalIgnoreCase)) yield return r;
            }
        }

        /// <summary>
        /// Tier (index into <see cref="TierKeys"/>) an item's recipes require, -1 if ungated or
        /// unknown. Below depth 0 a material listed in the tier table ends the search.
        /// </summary>
        private static int TierOf(string prefab, int depth, HashSet<string> visiting, out string via, out string chain)
        {
            via = null;
            chain = null;
            // Example: if Iron is listed at tier index 2, an item crafted from Iron reaches Iron
            // at depth 1 and gets 2, with via and chain both "Iron".
            if (depth > 0 && _materialTier.TryGetValue(prefab, out var t))
            {
                via = prefab;
                chain = prefab;
                return t;
            }
            // Recipes are explored at depths 0 to 3; an ingredient at depth 4 is only checked
            // against the tier table. An item already on the current path returns -1, which breaks
            // recipe cycles.
            if (depth > 3 || !visiting.Add(prefab)) return -1;

            // The finally removes the prefab once its branch is done. The same ingredient can then
            // still be explored by sibling branches, and only repeats along one path are cut.
            try
            {
                var best = int.MaxValue;
                string bestVia = null, bestChain = null;
                bool any = false;
                foreach (var r in RecipesFor(prefab))
                {
                    any = true;
                    // Requirements without a craft amount are only needed for upgrades and
                    // say nothing about what the base item costs.
                    int recipeTier = -1; string recipeVia = null, recipeChain = null;
                    foreach (var req in r.m_resources)
                    {
                        if (req?.m_resItem == null || req.m_amount <= 0) continue;
                        int tier = TierOf(req.m_resItem.gameObject.name, depth + 1, visiting, out var v, out var c);
                        // A recipe's tier is that of its hardest ingredient: Bronze at tier 1 plus
                        // an untiered Wood gives 1.
                        if (tier > recipeTier) { recipeTier = tier; recipeVia = v; recipeChain = c; }
                    }
                    // The cheapest recipe decides: one that needs no boss leaves the item ungated.
                    if (recipeTier < best) { best = recipeTier; bestVia = recipeVia; bestChain = recipeChain; }
                    if (best < 0) break;
                }
                // An item with no enabled recipe is ungated, and so is one whose cheapest recipe
                // has no tiered ingredient.
                if (!any || best < 0) return -1;
                via = bestVia;
                // via stays the material that set the tier, while chain grows by one link per
                // level. For example, A made from B made from Iron gives "A > B > Iron".
                chain = prefab + " > " + bestChain;
                return best;
            }
            finally { visiting.Remove(prefab); }
        }

        /// <summary>Item types the gate applies to.</summary>
        private static bool IsGatedType(ItemDrop.ItemData item)
        {
            // Only these equipment kinds are gated; any other item type always passes.
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The boss key this item requires and the player does not hold, or null when gating is
        /// off, the type is not gated, the item is ungated or the bypass applies.
        /// </summary>
        internal static string MissingKey(Player p, ItemDrop.ItemData item)
        {
            // The cheap checks run before the recipe lookup, and BossPowers.Bypass returning true
            // also lets the item through.
            if (!Plugin.ItemGatingEnabled.Value || item == null || !IsGatedType(item)) return null;
            if (BossPowers.Bypass()) return null;
            var req = RequiredKey(item, out _);
            return req != null && !GameAccess.HasUniqueKey(p, req) ? req : null;
        }

        internal static void ShowMessage(Player p, string missingKey, ItemDrop.ItemData item)
        {
            // Pool entries are separated by '|'. A missing boss entry, or one with only blank
            // lines, falls back to the general pool.
            var mapped = Plugin.BossMessages.TryGetValue(missingKey, out var entry) ? entry.Value : "";
            var pool = SplitLines(mapped);
            if (pool.Length == 0) pool = SplitLines(Plugin.GateMessages.Value);
            // A random line from the boss's pool, else from the general pool.
            string msg = pool.Length == 0
                ? "You are not yet ready to wield this gear."
                : pool[UnityEngine.Random.Range(0, pool.Length)];

            var itemName = item?.m_shared?.m_name ?? "this gear";
            itemName = GameAccess.Localize(itemName);
            // {item} becomes the localized item name, or "this gear" when there is none, and
            // {boss} becomes Plugin.PrettyKey of the missing key.
            msg = msg.Replace("{item}", itemName).Replace("{boss}", Plugin.PrettyKey(missingKey));

            p.Message(MessageHud.MessageType.Center, msg);
            p.Message(MessageHud.MessageType.TopLeft,
                "Requires: defeated " + Plugin.PrettyKey(missingKey), 0, null);
            // Restarting the interval here is what throttles messages, since Tick calls this only
            // once Time.time reaches the deadline.
            _nextMessage = Time.time + Plugin.MessageInterval.Value;
        }

        private static string[] SplitLines(string s) =>
            (s ?? "").Split('|').Select(x => x.Trim()).Where(x => x.Length > 0).ToArray();

        // ---------------------------------------------------------------- tick

        // Recipes can change at runtime; cached tiers and the dump follow them.
        private const float SignatureCheckInterval = 5f;
        private const float DumpDelay = 3f;
        /// <summary>
        /// Both start at 0. The first check therefore runs as soon as ObjectDB has items, and
        /// unless the checksum happens to be 0 it counts as a change that clears the cache and
        /// schedules a dump.
        /// </summary>
        private static float _nextSignatureCheck;
        private static int _recipeSignature;

        // A checksum of every recipe in ObjectDB: enabled flag, result item and requirements.
        private static int RecipeSignature()
        {
            var db = ObjectDB.instance;
            if (db?.m_recipes == null) return 0;
            unchecked
            {
                // Returns 0 without an ObjectDB, and the unchecked block lets the running hash
                // wrap on overflow instead of throwing. Instance IDs rather than names are hashed,
                // so replacing a prefab object with a same-named one also changes the result.
                int h = 17 + db.m_recipes.Count;
                foreach (var r in db.m_recipes)
                {
                    if (r == null) continue;
                    h = h * 31 + (r.m_enabled ? 1 : 0);
                    if (r.m_item != null) h = h * 31 + r.m_item.GetInstanceID();
                    var res = r.m_resources;
                    if (res == null) continue;
                    h = h * 31 + res.Length;
                    foreach (var q in res)
                    {
                        if (q?.m_resItem == null) continue;
                        h = h * 31 + q.m_resItem.GetInstanceID();
                        h = h * 31 + q.m_amount;
                    }
                }
                return h;
            }
        }

        private static void RefreshIfRecipesChanged()
        {
            if (ObjectDB.instance == null || ObjectDB.instance.m_items.Count == 0) return;
            if (Time.time < _nextSignatureCheck) return;
            _nextSignatureCheck = Time.time + SignatureCheckInterval;

            int sig = RecipeSignature();
            if (sig == _recipeSignature) return;
            _recipeSignature = sig;
            ResetCache();
            _dumpAt = Time.time + DumpDelay;    // lets other mods finish their own reloads first
        }

        internal static void Tick()
        {
            var p = Player.m_localPlayer;
            // Nothing is checked while there is no local player, the player is dead or gating is
            // off, and a pending dump waits as well.
            if (p == null || p.IsDead() || !Plugin.ItemGatingEnabled.Value) return;
            RefreshIfRecipesChanged();
            if (_dumpAt >= 0 && Time.time >= _dumpAt) { _dumpAt = -1f; DumpTiers(); }
            var mode = Plugin.GatePunishment.Value;
            // The highest-tier offender decides the message.
            string worst = null;
            ItemDrop.ItemData worstItem = null;
            foreach (var item in p.GetInventory().GetEquippedItems())
            {
                var missing = MissingKey(p, item);
                if (missing == null) continue;
                // In the blocking modes, every offending item is unequipped, not only the worst
                // one.
                if (mode != Punishment.Burn) p.UnequipItem(item, triggerEquipEffects: true);
                // A higher TierKeys index means a later boss: missing defeated_gdking (1) and
                // defeated_dragon (3) reports the dragon. A key outside TierKeys, possible through
                // an override, has index -1 and loses to any listed key.
                if (worst == null || Array.IndexOf(TierKeys, missing) > Array.IndexOf(TierKeys, worst))
                {
                    worst = missing;
                    worstItem = item;
                }
            }
            if (worst == null) return;
            if (mode == Punishment.Block) return;                       // unequip-only mode: no fire, no messages
            // Burning and messaging keep separate deadlines, so each follows its own configured
            // interval.
            if (Time.time >= _nextBurn) BurnOnce(p);
            if (Time.time >= _nextMessage) ShowMessage(p, worst, worstItem);
        }

        /// <summary>
        /// The next burn deadline is set before the damage is dealt. Only the fire damage field is
        /// filled, and the hit point sits one unit above the player's position.
        /// </summary>
        internal static void BurnOnce(Player p)
        {
            _nextBurn = Time.time + Plugin.BurnInterval.Value;
            var hit = new HitData();
            hit.m_damage.m_fire = Plugin.BurnDamage.Value;
            hit.m_point = p.transform.position + Vector3.up;
            hit.m_dir = Vector3.up;
            p.Damage(hit);
        }

        /// <summary>Human-readable "X xN, Y xM" for every recipe crafting this prefab.</summary>
        private static string DescribeRecipes(string prefab)
        {
            var parts = new List<string>();
            foreach (var r in RecipesFor(prefab))
            {
                // Unlike TierOf, this also lists zero-amount upgrade requirements, so a line can
                // read "Bronze x8, Wood x0". Alternative recipes are joined with " / ".
                var res = r.m_resources.Where(q => q?.m_resItem != null)
                    .Select(q => q.m_resItem.gameObject.name + " x" + q.m_amount).ToArray();
                parts.Add(string.Join(", ", res));
            }
            return parts.Count == 0 ? "no recipe" : string.Join(" / ", parts.ToArray());
        }

        /// <summary>
        /// Writes every gated item's decided tier and the path that decided it to
        /// items.generated.txt. Rewritten whenever recipes change.
        /// </summary>
        private static void DumpTiers()
        {
            // Any failure while building or writing the file is logged as a warning and does not
            // propagate into Tick.
            try
            {
                var lines = new List<string>
                {
                    "# item prefab | required key | decided by | path that decided it | recipe(s) (craft amounts)",
                    "# Rewritten whenever recipes change. Fix wrong ones with [ItemGating] ItemOverrides."
                };
                // Every item prefab with an ItemDrop and a gated type gets a line. Ungated ones
                // show "-" and no recipe text.
                foreach (var go in ObjectDB.instance.m_items)
                {
                    var di = go != null ? go.GetComponent<ItemDrop>() : null;
                    if (di == null) continue;
                    var item = di.m_itemData;
                    if (item?.m_shared == null || !IsGatedType(item)) continue;
                    if (item.m_dropPrefab == null) item.m_dropPrefab = go;   // so PrefabName() is the prefab
                    var key = RequiredKey(item, out var via, out var chain);
                    var recipe = key != null ? DescribeRecipes(go.name) : "";
                    lines.Add(go.name + " | " + (key ?? "-") + " | " + (via ?? "-") + " | " + (chain ?? "-") + " | " + recipe);
                }
                var path = Path.Combine(Paths.ConfigPath, "PersonalProgression", "items.generated.txt");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllLines(path, lines.ToArray());
                Plugin.Log.LogInfo($"Wrote item tiers for {lines.Count - 2} items to {path}");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not write items.generated.txt: " + e.Message);
            }
        }
    }
}
