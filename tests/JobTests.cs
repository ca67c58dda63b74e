/*
 * Runs the plug-in's main jobs end to end on the host that HostTest sets up. Each test drives it
 * through console lines given to Run, time steps on FrameLoop and Plugin's config entries. It then
 * checks the shared player P (Alice in ledger lines), the world's ledger file at LedgerPath, the
 * console output and the API. Equipped turns the equipped inventory into prefab names so the
 * results can be compared exactly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace PersonalProgression.Tests
{
    /// <summary>One test per job, through the plug-in as the example host loads it.</summary>
    public class JobTests : HostTest
    {
        [Fact]
        public void Start_WritesConfig_Patches_RegistersPp_AndTicks()
        {
            Assert.Contains("[ItemGating]", File.ReadAllText(Path.Combine(Dir, "BepInEx", "config", "PersonalProgression.cfg")));
            // Exactly five methods carry patches owned by the plug-in's Guid, so adding or
            // dropping a patch changes this count.
            Assert.Equal(5, Harmony.GetAllPatchedMethods().Count(m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid)));
            // With no ledger entries yet, the start-up sync reports zero keys, and no lookup
            // failure may appear in the log.
            Assert.Contains("Synced 0 personal keys", Out.ToString());
            Assert.DoesNotContain("Could not find", Out.ToString());
            Assert.Contains("Usage: pp", Run("pp"));
            // The item tier dump message is checked only after four seconds of frames have been
            // stepped.
            FrameLoop.Step(4f);
            Assert.Contains("Wrote item tiers", Out.ToString());
        }

        [Fact]
        public void KillCredit_GrantsTheCharacterInRange_Once()
        {
            var granted = new List<string>();
            // The handler records id:key pairs so the test can see both whom and what the event
            // named. The finally block removes it so later tests do not add to this list.
            Action<long, string> onGranted = (id, key) => granted.Add(id + ":" + key);
            API.OnKeyGranted += onGranted;
            try
            {
                // The same kill is reported twice, but credit is given once: one 'Progress earned'
                // message, one event and one unique key.
                var said = Run("kill defeated_eikthyr", "kill defeated_eikthyr");
                Assert.Single(Regex.Matches(said, "Progress earned: Eikthyr"));
                Assert.Equal(new[] { P.GetPlayerID() + ":defeated_eikthyr" }, granted);
                Assert.Contains("defeated_eikthyr", P.m_uniques);
            }
            finally { API.OnKeyGranted -= onGranted; }
        }

        [Fact]
        public void JoinSync_GrandfathersANewCharacterWithTheWorldsKeys()
        {
            // The world holds the key before Bob exists, so Bob joins as a new character on a
            // world that already has progress.
            ZoneSystem.instance.SetGlobalKey("defeated_gdking");
            var bob = new GameObject("Bob").AddComponent<Player>();
            bob.SetPlayerID(7, "Bob");
            Player.m_localPlayer = bob;
            // Running status is what makes the join sync run for the new local player here.
            Run("status");
            Assert.Contains("defeated_gdking", bob.m_uniques);
            // Ledger lines are id|name|keys, so Bob with id 7 is written as 7|Bob|defeated_gdking.
            Assert.Contains("7|Bob|defeated_gdking", File.ReadAllLines(LedgerPath));
            UnityEngine.Object.Destroy(bob.gameObject);
        }

        [Fact]
        public void Ledger_IsPerWorld_AndSurvivesRestarts()
        {
            Run("kill defeated_eikthyr");
            var lines = File.ReadAllLines(LedgerPath);
            // The first ledger line is a #created= header, and character lines follow it.
            Assert.StartsWith("#created=", lines[0]);
            Assert.Equal(P.GetPlayerID() + "|Alice|defeated_eikthyr", lines[1]);
            // Another world name loads that world's ledger, which has no key for Alice. Returning
            // to World reads her key back from its file.
            Restart("Other" + World);
            Assert.Empty(P.m_uniques);
            Restart(World);
            Assert.Contains("defeated_eikthyr", P.m_uniques);
        }

        [Fact]
        public void GearGate_OnEquip_BlocksOrBurns_WithTheBossOrGeneralMessage()
        {
            // {item} takes the item's display name and {boss} takes the boss name, so SwordBronze
            // gives 'No Bronze sword before Eikthyr.'
            Plugin.GateMessages.Value = "No {item} before {boss}.";
            // For items gated by this key, the boss-specific text is shown instead of the general
            // one, as the Iron sword line shows.
            Plugin.BossMessages["defeated_gdking"].Value = "The Elder keeps {item}.";
            // Under the default punishment both swords are refused, and only the ungated Club ends
            // up equipped.
            var said = Run("equip SwordBronze", "equip SwordIron", "equip Club");
            Assert.Contains("No Bronze sword before Eikthyr.", said);
            Assert.Contains("Requires: defeated Eikthyr", said);
            Assert.Contains("The Elder keeps Iron sword.", said);
            Assert.Equal(new[] { "Club" }, Equipped());

            // BlockAndBurn still refuses the sword and also deals damage, so health falls below
            // its starting 100.
            Plugin.GatePunishment.Value = ItemGate.Punishment.BlockAndBurn;
            Run("equip SwordBronze");
            Assert.Equal(new[] { "Club" }, Equipped());
            Assert.True(P.m_health < 100f);

            // Burn lets the sword be equipped but damages again, so health is compared with its
            // value just before.
            Plugin.GatePunishment.Value = ItemGate.Punishment.Burn;
            float health = P.m_health;
            Run("equip SwordBronze");
            Assert.Contains("SwordBronze", Equipped());
            Assert.True(P.m_health < health);
        }

        [Fact]
        public void GearGate_EachFrame_UnequipsOrBurns_AndFollowsRecipeChanges()
        {
            // Gating is off while equipping, so the sword gets into the hand and the per-frame
            // check must deal with it.
            Plugin.ItemGatingEnabled.Value = false;
            Run("equip SwordBronze");
            Plugin.ItemGatingEnabled.Value = true;
            Plugin.GatePunishment.Value = ItemGate.Punishment.Burn;
            // Under Burn the frame check leaves the sword equipped and only damages the player.
            FrameLoop.Step(4f);
            Assert.Equal(new[] { "SwordBronze" }, Equipped());
            Assert.True(P.m_health < 100f);
            var dump = Path.Combine(Dir, "BepInEx", "config", "PersonalProgression", "items.generated.txt");
            // A dump line reads prefab | key | deciding material | chain | recipe resources.
            Assert.Contains("SwordBronze | defeated_eikthyr | Bronze | SwordBronze > Bronze | Wood x2, Bronze x8, LeatherScraps x2",
                File.ReadAllLines(dump));

            // Under Block, the next frame check unequips the sword within a tenth of a second.
            Plugin.GatePunishment.Value = ItemGate.Punishment.Block;
            FrameLoop.Step(0.1f);
            Assert.Empty(Equipped());

            // A cheaper recipe that needs no boss ungates it once the recipe check notices.
            var sword = ObjectDB.instance.m_recipes.First(r => r.name == "Recipe_SwordBronze");
            // Keeping only the first requirement drops the Bronze, so nothing ties the sword to a
            // boss any more.
            sword.m_resources = sword.m_resources.Take(1).ToArray();
            // After both steps the dump shows '-' for key, material and chain.
            FrameLoop.Step(6f);
            FrameLoop.Step(4f);
            Assert.Contains("SwordBronze | - | - | - | ", File.ReadAllLines(dump));
        }

        [Fact]
        public void BossStone_RefusesAnUnearnedPower_AndSyncTakesOneAway()
        {
            // An unearned power is refused with the boss's name, and the guardian power stays
            // empty.
            Assert.Contains("You have not defeated The Elder.", Run("stone GP_TheElder"));
            Assert.Equal("", P.m_guardianPower);
            // After a console grant, the same stone gives the power.
            Assert.Contains("Power: GP_TheElder", Run("pp grant Alice defeated_gdking", "stone GP_TheElder"));

            // Setting the power directly skips the stone, so only the sync after the reset can
            // take Bonemass's power away, with the refusal message.
            P.SetGuardianPower("GP_Bonemass");
            Assert.Contains("You have not defeated Bonemass.", Run("pp reset Alice"));
            Assert.Equal("", P.m_guardianPower);
        }

        [Fact]
        public void ServerAuthority_RefusesAndRemovesKeysTheServerNeverGranted()
        {
            // With server authority on, AddUniqueKey refuses a boss key that was never granted but
            // lets the untracked KilledTroll through.
            Plugin.ServerAuthoritative.Value = true;
            P.AddUniqueKey("defeated_bonemass");
            P.AddUniqueKey("KilledTroll");
            Assert.Equal(new[] { "KilledTroll" }, P.m_uniques);

            // Adding straight to m_uniques skips that refusal; the six-second step lets the sync
            // find the key and remove it.
            P.m_uniques.Add("defeated_queen");
            FrameLoop.Step(6f);
            Assert.DoesNotContain("defeated_queen", P.m_uniques);

            // A console grant counts as granted, so the key refused earlier now stays.
            Run("pp grant Alice defeated_bonemass");
            Assert.Contains("defeated_bonemass", P.m_uniques);
        }

        [Fact]
        public void AdminConsole_GrantsKeysRevokesAndResets()
        {
            Assert.Contains("Granted defeated_gdking to Alice", Run("pp grant Alice defeated_gdking"));
            // A grant is written to the ledger file at once.
            Assert.Contains(P.GetPlayerID() + "|Alice|defeated_gdking", File.ReadAllLines(LedgerPath));
            Assert.Contains("defeated_gdking", P.m_uniques);
            Assert.Contains("Alice: defeated_gdking", Run("pp keys Alice"));
            Assert.Contains("Revoked defeated_gdking from Alice", Run("pp revoke Alice defeated_gdking"));
            Run("pp grant Alice defeated_eikthyr");
            Assert.Contains("Reset all keys for Alice", Run("pp reset Alice"));
            // After a reset, the ledger keeps the character's line with an empty key list, so the
            // name stays known.
            Assert.Contains(P.GetPlayerID() + "|Alice|", File.ReadAllLines(LedgerPath));
        }

        [Fact]
        public void RaidsPerPlayer_TurnsOnPlayerEvents()
        {
            // The test does nothing but read the key, so the plug-in must set PlayerEvents as part
            // of starting.
            Assert.True(ZoneSystem.instance.GetGlobalKey(GlobalKeys.PlayerEvents));
        }

        [Fact]
        public void Spawns_FollowTheKeysOfPlayersNearby()
        {
            // The far-off kill credits nobody near Alice, so the elite stays out of the spawn
            // list. The kill at her position gives the key that lets it in.
            Assert.DoesNotContain("Greydwarf_Elite", Run("kill defeated_eikthyr 1000 0 1000", "spawn"));
            Assert.Contains("Greydwarf_Elite", Run("kill defeated_eikthyr", "spawn"));
        }

        [Fact]
        public void Api_AnswersTheLocalPlayerFromItsKeys_AndOthersFromTheLedger()
        {
            var bob = new GameObject("Bob").AddComponent<Player>();
            bob.SetPlayerID(42, "Bob");
            KeyLedger.Add(42, "defeated_gdking");
            // Bob is not the local player, so both lookups are answered from the ledger entry for
            // id 42. Alice, the local player, is answered from her own keys, which lack it.
            Assert.True(API.HasKey(bob, "defeated_gdking"));
            Assert.True(API.HasKey(42, "defeated_gdking"));
            Assert.False(API.HasKey(P, "defeated_gdking"));
            UnityEngine.Object.Destroy(bob.gameObject);
        }

        [Fact]
        public void AdminBypass_LetsAnAdminSkipTheGearAndPowerGates()
        {
            Plugin.AdminBypass.Value = true;
            Assert.Contains("Equipped SwordBronze", Run("equip SwordBronze"));
            Assert.Contains("Power: GP_TheElder", Run("stone GP_TheElder"));
        }

        /// <summary>
        /// Drop prefab names let assertions use ids such as SwordBronze rather than display names.
        /// </summary>
        private static string[] Equipped() =>
            P.GetInventory().GetEquippedItems().Select(i => i.m_dropPrefab.name).ToArray();
    }
}
