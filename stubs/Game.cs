// Stand-in for the game's own assembly (global namespace, as the game has it): the characters,
// items, recipes, world keys, console and spawning that the plug-in and the example host call.
// Items, recipes and the spawn list come from gamedata.txt beside it.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Jotunn.Managers;
using UnityEngine;

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class StatusEffect : ScriptableObject { }

public class HitData
{
    public struct DamageTypes { public float m_fire; }
    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float GetTotalDamage() => m_damage.m_fire;
}

public class ZNetView : MonoBehaviour
{
    // A view made on this peer is owned by it.
    public bool IsValid() => true;
    public bool IsOwner() => true;
}

public class Character : MonoBehaviour
{
    public string m_defeatSetGlobalKey = "";
    public float m_health = 100f;
    private ZNetView m_nview;
    private bool m_dead;

    private void Awake() => m_nview = GetComponent<ZNetView>();
    public bool IsDead() => m_dead;

    public void Damage(HitData hit)
    {
        if (m_dead) return;
        m_health -= hit.GetTotalDamage();
        if (m_health <= 0f) OnDeath();
    }

    /// <summary>A guardian's death sets its key on the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeath()
    {
        m_dead = true;
        if (!string.IsNullOrEmpty(m_defeatSetGlobalKey)) ZoneSystem.instance.SetGlobalKey(m_defeatSetGlobalKey);
    }
}

public class Humanoid : Character
{
    private readonly Inventory m_inventory = new Inventory();
    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (!m_inventory.m_items.Contains(item)) m_inventory.m_items.Add(item);
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) => item.m_equipped = false;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    public HashSet<string> m_uniques = new HashSet<string>();
    public string m_guardianPower = "";
    private long m_playerID;
    private string m_playerName = "";

    private void Awake() => s_players.Add(this);
    private void OnDestroy() => s_players.Remove(this);

    public void SetPlayerID(long id, string name) { m_playerID = id; m_playerName = name; }
    public long GetPlayerID() => m_playerID;
    public string GetPlayerName() => m_playerName;

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players) =>
        players.AddRange(s_players.Where(p => Vector3.Distance(p.transform.position, point) <= range));

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        System.Console.WriteLine($"[{type}] {msg}");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddUniqueKey(string name) => m_uniques.Add(name);
    public void RemoveUniqueKey(string name) => m_uniques.Remove(name);
    public void SetGuardianPower(string name) => m_guardianPower = name;
}

public class Inventory
{
    internal readonly List<ItemDrop.ItemData> m_items = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetEquippedItems() => m_items.Where(i => i.m_equipped).ToList();
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public enum ItemType
        {
            Material, OneHandedWeapon, Bow, Shield, Helmet, Chest, Legs, TwoHandedWeapon, Torch,
            Shoulder, Utility, Tool, TwoHandedWeaponLeft
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
        }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public bool m_equipped;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }
}

public class Piece
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
    }
}

public class Recipe : ScriptableObject
{
    public bool m_enabled = true;
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    /// <summary>Loads the items and recipes of gamedata.txt.</summary>
    private void Awake()
    {
        instance = this;
        foreach (var f in DataLines("item"))
        {
            var drop = new GameObject(f[1]).AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_itemType = System.Enum.Parse<ItemDrop.ItemData.ItemType>(f[2]);
            drop.m_itemData.m_shared.m_name = f[3];
            m_items.Add(drop.gameObject);
        }
        foreach (var f in DataLines("recipe"))
            m_recipes.Add(new Recipe
            {
                name = "Recipe_" + f[1],
                m_item = GetItemPrefab(f[1]).GetComponent<ItemDrop>(),
                m_resources = f[2].Split(',').Select(r => r.Split(':')).Select(r => new Piece.Requirement
                    { m_resItem = GetItemPrefab(r[0]).GetComponent<ItemDrop>(), m_amount = int.Parse(r[1]) }).ToArray()
            });
    }

    public GameObject GetItemPrefab(string name) => m_items.Find(i => i.name == name);

    /// <summary>The fields of each gamedata.txt line of one kind.</summary>
    internal static IEnumerable<string[]> DataLines(string kind) =>
        File.ReadLines(Path.Combine(System.AppContext.BaseDirectory, "gamedata.txt"))
            .Select(l => l.Split('|')).Where(f => f[0] == kind);
}

public class Localization
{
    private static Localization m_instance;
    private readonly Dictionary<string, string> m_words =
        ObjectDB.DataLines("item").ToDictionary(f => f[3], f => f[4]);

    public static Localization instance => m_instance ??= new Localization();

    /// <summary>Turns each $token into its name from gamedata.txt.</summary>
    public string Localize(string text) =>
        Regex.Replace(text, @"\$\w+", m => m_words.TryGetValue(m.Value, out var w) ? w : m.Value);
}

public class ItemStand : MonoBehaviour
{
    public StatusEffect m_guardianPower;

    /// <summary>A boss stone gives the user its guardian power.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player p) || m_guardianPower == null) return false;
        p.SetGuardianPower(m_guardianPower.name);
        return true;
    }
}

public enum GlobalKeys { PlayerEvents }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

    private void Awake() => instance = this;
    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public void SetGlobalKey(string name) => m_globalKeys.Add(name);
    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());
}

public class World
{
    public string m_name;
}

public class Console
{
    public static Console instance { get; } = new Console();

    public void Print(string text) => System.Console.WriteLine(text);

    /// <summary>Runs a typed line: the registered command named by its first word.</summary>
    public void TryRunCommand(string line)
    {
        var words = line.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (CommandManager.Instance.Commands.TryGetValue(words[0], out var command)) command.Run(words.Skip(1).ToArray());
        else Print("Unknown command: " + words[0]);
    }
}

/// <summary>Decides which entries of its spawn list (from gamedata.txt) spawn here.</summary>
public class SpawnSystem : MonoBehaviour
{
    public class SpawnData
    {
        public string m_name;
        public string m_requiredGlobalKey;
    }

    public List<SpawnData> m_spawnList = new List<SpawnData>();

    private void Awake() =>
        m_spawnList.AddRange(ObjectDB.DataLines("spawn").Select(f => new SpawnData { m_name = f[1], m_requiredGlobalKey = f[2] }));

    /// <summary>Runs the spawn list once and returns the names that spawned.</summary>
    public List<string> UpdateSpawning() => m_spawnList.Where(CanSpawn).Select(s => s.m_name).ToList();

    // The game's own rule: an entry spawns when the world has its key.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool CanSpawn(SpawnData critter) =>
        string.IsNullOrEmpty(critter.m_requiredGlobalKey) || ZoneSystem.instance.GetGlobalKey(critter.m_requiredGlobalKey);
}
