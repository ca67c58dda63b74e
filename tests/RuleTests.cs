/*
 * Checks the rules the jobs rest on. These are how ItemGate.RequiredKey picks a gating key from
 * overrides and recipes, and when kill credit is skipped. They also cover how the ledger file is
 * read and written, when grandfathering applies, each console error, and how spawns treat
 * untracked keys. Key clones an item's data and points it back at its prefab before asking
 * RequiredKey. NewItem and AddRecipe grow ObjectDB so tiers can be built inside a test, and
 * ItemGate.ResetCache is called after recipes change for an item already asked about.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace PersonalProgression.Tests
{
    /// <summary>The rules, branches and error paths the jobs rest on.</summary>
    public class RuleTests : HostTest
    {
        [Fact]
        public void Tiers_OverrideFirst_CheapestRecipe_IntermediateItems_AndCycles()
        {
            // Overrides are comma-separated item:key pairs. An empty key (Bronze:) ungates the
            // item, and an entry without a colon (Junk) must not break the parsing.
            Plugin.ItemOverrides.Value = "SwordBronze:defeated_queen, Bronze:, Junk";
            Assert.Equal("defeated_queen", Key("SwordBronze", out var via, out _));
            Assert.Equal("override", via);
            Assert.Null(Key("Bronze", out _, out _));
            // The highest material of a recipe decides.
            Assert.Equal("defeated_bonemass", Key("MaceSilver", out via, out _));
            Assert.Equal("Silver", via);

            // Of two recipes the cheaper decides; an upgrade-only requirement says nothing.
            AddRecipe("SwordIron", ("Bronze", 5), ("Silver", 0));
            ItemGate.ResetCache();
            Assert.Equal("defeated_eikthyr", Key("SwordIron", out _, out _));
            // An even cheaper recipe of 1 Wood needs no boss, so the cheaper recipe wins and the
            // sword is ungated.
            AddRecipe("SwordIron", ("Wood", 1));
            ItemGate.ResetCache();
            Assert.Null(Key("SwordIron", out _, out _));

            NewItem("Alloy");
            NewItem("Blade");
            AddRecipe("Alloy", ("Copper", 2));
            AddRecipe("Blade", ("Alloy", 1));
            // Blade's material is not gated itself, so the walk follows Alloy's recipe down to
            // Copper and records the path.
            Assert.Equal("defeated_eikthyr", Key("Blade", out _, out var chain));
            Assert.Equal("Blade > Alloy > Copper", chain);

            NewItem("Loop1");
            NewItem("Loop2");
            AddRecipe("Loop1", ("Loop2", 1));
            AddRecipe("Loop2", ("Loop1", 1), ("Iron", 1));
            // Loop1 and Loop2 need each other. The walk stops at the repeat, yet still reaches
            // Iron through Loop2 and gives defeated_gdking.
            Assert.Equal("defeated_gdking", Key("Loop1", out _, out chain));
            Assert.Equal("Loop1 > Loop2 > Iron", chain);
        }

        [Fact]
        public void KillCredit_SkipsRepeatReports_CharactersOutOfRange_AndUntrackedKeys()
        {
            // After the revoke, a second report of the same key soon after is still skipped, so
            // only one 'Progress earned' appears.
            var said = Run("kill defeated_eikthyr", "pp revoke Alice defeated_eikthyr", "kill defeated_eikthyr 10 0 0");
            Assert.Single(Regex.Matches(said, "Progress earned"));
            // Moving the clock six seconds on lets the next report earn again.
            Time.time += 6f;
            Assert.Contains("Progress earned", Run("kill defeated_eikthyr"));

            // With Alice moved to 500,0,500, a kill at the origin finds nobody in range and says
            // so.
            Assert.Contains("defeated_gdking: nobody new in range", Run("move 500 0 500", "kill defeated_gdking 0 0 0"));
            // KilledTroll is not a tracked key, so reporting it writes nothing to the ledger.
            Run("kill KilledTroll");
            Assert.DoesNotContain("KilledTroll", File.ReadAllText(LedgerPath));
        }

        [Fact]
        public void Ledger_ReadsItsLines_SkipsBadOnes_AndKeepsNamesSplittable()
        {
            var created = new DateTime(2020, 1, 2, 0, 0, 0, DateTimeKind.Utc);
            var world = "Old" + World;
            // The file holds a header, a line with no separator and a non-numeric id. It also has
            // two lines for id 5: the later key list replaces the earlier one, and its fourth
            // field is ignored.
            File.WriteAllLines(Path.Combine(Path.GetDirectoryName(LedgerPath), world + ".keys.txt"), new[]
            {
                "#created=" + created.Ticks, "garbage", "x|Eve|defeated_dragon",
                "5|Bob|defeated_eikthyr", "5|Bob|defeated_gdking,defeated_bonemass|extra"
            });
            Restart(world);
            // CreatedUtc is read back from the header's ticks.
            Assert.Equal(created, KeyLedger.CreatedUtc);
            Assert.Contains("Bob: defeated_gdking, defeated_bonemass", Run("pp keys Bob"));
            Assert.Contains("pp: no character named 'Eve'", Run("pp keys Eve"));

            // The pipe is dropped from the name on write, so the line still splits into three
            // fields: A|B becomes AB.
            KeyLedger.Touch(9, "A|B");
            Assert.Contains("9|AB|", File.ReadAllLines(Path.Combine(Path.GetDirectoryName(LedgerPath), world + ".keys.txt")));
        }

        [Fact]
        public void Grandfathering_OnlyTopsUpNewCharacters_WhileTheWorldIsYoung()
        {
            ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
            // Bob is new and gets the world's key. Alice already existed, so running status again
            // as her gives her nothing.
            var alice = P;
            var bob = new GameObject("Bob").AddComponent<Player>();
            bob.SetPlayerID(7, "Bob");
            Player.m_localPlayer = bob;
            Run("status");
            Player.m_localPlayer = alice;
            Run("status");
            Assert.DoesNotContain("defeated_eikthyr", alice.m_uniques);

            // A zero-day window makes the world too old, so Carl gets no keys even though the
            // world holds one.
            Plugin.GrandfatherDays.Value = 0;
            var carl = new GameObject("Carl").AddComponent<Player>();
            carl.SetPlayerID(8, "Carl");
            Player.m_localPlayer = carl;
            Run("status");
            Assert.Empty(carl.m_uniques);
            UnityEngine.Object.Destroy(bob.gameObject);
            UnityEngine.Object.Destroy(carl.gameObject);
        }

        [Fact]
        public void AdminConsole_AnswersEachErrorInTheConsole()
        {
            Assert.Contains("Usage: pp keys|grant|revoke|reset <name> [key]", Run("pp keys"));
            Assert.Contains("pp: no character named 'Nobody' on this world.", Run("pp keys Nobody"));
            Assert.Contains("pp grant <name> <key>", Run("pp grant Alice"));
            Assert.Contains("pp revoke <name> <key>", Run("pp revoke Alice"));
            Assert.Contains("Alice didn't have defeated_queen", Run("pp revoke Alice defeated_queen"));
            Assert.Contains("pp: unknown command", Run("pp frob Alice"));
            // A second entry whose name differs only in case makes 'Alice' ambiguous, so the
            // console counts the matches and refuses.
            KeyLedger.Touch(99, "alice");
            Assert.Contains("pp: 2 characters named 'Alice'", Run("pp keys Alice"));
        }

        [Fact]
        public void Spawns_KeepTheGamesAnswerForUntrackedKeys()
        {
            // Without the key Skeleton_Poison does not spawn. Setting the untracked KilledTroll as
            // a world key lets it spawn, so untracked keys keep the game's own answer.
            Assert.DoesNotContain("Skeleton_Poison", Run("spawn"));
            ZoneSystem.instance.SetGlobalKey("KilledTroll");
            Assert.Contains("Skeleton_Poison", Run("spawn"));
        }

        private static string Key(string prefab, out string via, out string chain)
        {
            // The item data is cloned, and m_dropPrefab is set on the copy so RequiredKey can
            // reach the prefab from the item.
            var item = ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = ObjectDB.instance.GetItemPrefab(prefab);
            return ItemGate.RequiredKey(item, out via, out chain);
        }

        private static void NewItem(string name) =>
            ObjectDB.instance.m_items.Add(new GameObject(name).AddComponent<ItemDrop>().gameObject);

        /// <summary>
        /// Builds a Recipe from (item, amount) pairs and appends it, so the result item gains one
        /// more recipe for RequiredKey to weigh.
        /// </summary>
        private static void AddRecipe(string result, params (string item, int amount)[] resources) =>
            ObjectDB.instance.m_recipes.Add(new Recipe
            {
                m_item = ObjectDB.instance.GetItemPrefab(result).GetComponent<ItemDrop>(),
                m_resources = resources.Select(r => new Piece.Requirement
                    { m_resItem = ObjectDB.instance.GetItemPrefab(r.item).GetComponent<ItemDrop>(), m_amount = r.amount }).ToArray()
            });
    }
}
