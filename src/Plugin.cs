using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;

namespace PersonalProgression
{
    /// <summary>
    /// The plug-in's start: binds the config, applies the Harmony patches, registers the pp
    /// command and drives the client/server tick and the gear gate every frame.
    /// </summary>
    [BepInPlugin(Guid, "Personal Progression", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "PersonalProgression";

        // Boss names, guardian powers and default tier materials, in the order of ItemGate.TierKeys.
        private static readonly string[] BossNames =
            { "Eikthyr", "The Elder", "Bonemass", "Moder", "Yagluth", "The Queen", "Fader" };
        private static readonly string[] PowerNames =
            { "GP_Eikthyr", "GP_TheElder", "GP_Bonemass", "GP_Moder", "GP_Yagluth", "GP_Queen", "GP_Fader" };
        private static readonly string[] DefaultMaterials =
        {
            "HardAntler,Copper,Tin,Bronze,BronzeNails", "CryptKey,IronScrap,Iron,IronNails,ElderBark",
            "Wishbone,SilverOre,Silver", "DragonTear,BlackMetalScrap,BlackMetal,LinenThread",
            "YagluthDrop,BlackCore,Eitr,Carapace", "QueenDrop,FlametalOre,Flametal", "FaderDrop"
        };

        private static readonly HashSet<string> TrackedKeys = new HashSet<string>(ItemGate.TierKeys, StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, string> PowerKeys = new Dictionary<string, string>();

        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> ItemGatingEnabled;
        internal static ConfigEntry<ItemGate.Punishment> GatePunishment;
        internal static ConfigEntry<string>[] TierMaterials;
        internal static ConfigEntry<string> ItemOverrides;
        internal static ConfigEntry<string> GateMessages;
        internal static readonly Dictionary<string, ConfigEntry<string>> BossMessages = new Dictionary<string, ConfigEntry<string>>();
        internal static ConfigEntry<float> MessageInterval;
        internal static ConfigEntry<float> BurnInterval;
        internal static ConfigEntry<float> BurnDamage;
        internal static ConfigEntry<bool> BossPowersEnabled;
        internal static ConfigEntry<bool> StripUnearnedPowerOnLogin;
        internal static ConfigEntry<string> PowerDeniedMessage;
        internal static ConfigEntry<bool> ServerAuthoritative;
        internal static ConfigEntry<float> KillCreditRadius;
        internal static ConfigEntry<bool> GrandfatherExistingPlayers;
        internal static ConfigEntry<int> GrandfatherDays;
        internal static ConfigEntry<bool> RaidsPerPlayer;
        internal static ConfigEntry<bool> AdminBypass;

        private Harmony _harmony;

        static Plugin()
        {
            for (int i = 0; i < PowerNames.Length; i++) PowerKeys[PowerNames[i]] = ItemGate.TierKeys[i];
        }

        private void Awake()
        {
            Log = Logger;

            ItemGatingEnabled = Config.Bind("ItemGating", "Enabled", true, "Gear made from a later tier's materials needs that tier's boss key.");
            GatePunishment = Config.Bind("ItemGating", "GatePunishment", ItemGate.Punishment.Block, "Block, Burn or BlockAndBurn.");
            TierMaterials = new ConfigEntry<string>[ItemGate.TierKeys.Length];
            for (int i = 0; i < TierMaterials.Length; i++)
                TierMaterials[i] = Config.Bind("ItemGating", "Materials_" + ItemGate.TierKeys[i], DefaultMaterials[i],
                    "Material prefabs that " + BossNames[i] + " opens up (comma separated).");
            ItemOverrides = Config.Bind("ItemGating", "ItemOverrides", "", "Item:Key entries that beat the recipes; Item: with no key ungates it.");
            GateMessages = Config.Bind("ItemGating", "GateMessages",
                "You are not yet ready to wield {item}.|{item} resists you. {boss} still stands.",
                "Messages when gear is refused, separated by |; {item} and {boss} are filled in.");
            for (int i = 0; i < ItemGate.TierKeys.Length; i++)
                BossMessages[ItemGate.TierKeys[i]] = Config.Bind("ItemGating", "Messages_" + ItemGate.TierKeys[i], "",
                    "Messages for gear that needs " + BossNames[i] + "; empty uses GateMessages.");
            MessageInterval = Config.Bind("ItemGating", "MessageInterval", 5f, "Seconds between messages for worn gear.");
            BurnInterval = Config.Bind("ItemGating", "BurnInterval", 1f, "Seconds between burns.");
            BurnDamage = Config.Bind("ItemGating", "BurnDamage", 5f, "Fire damage per burn.");

            BossPowersEnabled = Config.Bind("BossPowers", "Enabled", true, "A boss stone refuses its power without the boss's key.");
            StripUnearnedPowerOnLogin = Config.Bind("BossPowers", "StripUnearnedPowerOnLogin", true, "Take away an unearned power on sync.");
            PowerDeniedMessage = Config.Bind("BossPowers", "PowerDeniedMessage", "You have not defeated {0}.", "{0} is the boss.");

            ServerAuthoritative = Config.Bind("Server", "ServerAuthoritative", false, "Only keys the server granted may be held.");
            KillCreditRadius = Config.Bind("Server", "KillCreditRadius", 64f, "Characters this close to a guardian's death get its key.");
            GrandfatherExistingPlayers = Config.Bind("Server", "GrandfatherExistingPlayers", true, "New characters on a young world get the world's keys.");
            GrandfatherDays = Config.Bind("Server", "GrandfatherDays", 7, "Days a world's ledger counts as young.");
            RaidsPerPlayer = Config.Bind("Server", "RaidsPerPlayer", true, "Turn on player based raids.");
            AdminBypass = Config.Bind("Server", "AdminBypass", false, "Admins skip the gear and power gates.");

            // Config edits take effect on the next lookup.
            Config.SettingChanged += (_, __) => ItemGate.ResetCache();

            _harmony = new Harmony(Guid);
            _harmony.PatchAll(typeof(Plugin).Assembly);
            CommandManager.Instance.AddConsoleCommand(new AdminCommand());
            Log.LogInfo("Loaded");
        }

        private void Update()
        {
            Net.ClientTick();
            ItemGate.Tick();
        }

        private void OnDestroy() => _harmony?.UnpatchAll(Guid);

        internal static HashSet<string> GetTrackedKeys() => TrackedKeys;

        /// <summary>Guardian power name (GP_…) to the boss key it needs.</summary>
        internal static Dictionary<string, string> GetPowerKeyMap() => PowerKeys;

        /// <summary>The boss's name for its key, or the key itself when it is not a boss key.</summary>
        internal static string PrettyKey(string key)
        {
            int i = Array.IndexOf(ItemGate.TierKeys, key);
            return i < 0 ? key : BossNames[i];
        }
    }
}
