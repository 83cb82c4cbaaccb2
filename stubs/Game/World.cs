// Stand-in for the game's scene and item classes: ZNetScene, ZNetView, ZDO, ZDOID, ItemDrop,
// OfferingBowl, MessageHud, EnvMan, MusicMan, Localization, ZoneSystem, StringExtensionMethods and
// the few effect and attack holders the mods touch. Not the game's code: a small working version of
// what the mods call, for one local player who owns every object but those whose record is marked
// as another peer's.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>The same text gives the same number on every run and machine.</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 23;
            foreach (char c in str) hash = hash * 31 + c;
            return hash;
        }
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long m_userID;
    public uint m_id;
    public ZDOID(long userID, uint id) { m_userID = userID; m_id = id; }
    public bool IsNone() => m_userID == 0 && m_id == 0;
    public bool Equals(ZDOID o) => m_userID == o.m_userID && m_id == o.m_id;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(m_userID, m_id);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public class ZDO
{
    private static uint s_nextID = 1;
    private readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    public readonly ZDOID m_uid = new ZDOID(1, s_nextID++);

    public ZDO() { }
    private ZDO(ZDO owned) { m_values = owned.m_values; m_uid = owned.m_uid; m_remote = true; }
    /// <summary>The same record as a peer that does not own it sees it: values set on either show on both.</summary>
    public ZDO SeenByPeer() => new ZDO(this);

    public void Set(string name, bool value) => m_values[name] = value;
    public bool GetBool(string name, bool defaultValue = false) => m_values.TryGetValue(name, out object v) && v is bool b ? b : defaultValue;
    public void Set(string name, int value) => m_values[name] = value;
    public void Set(string name, Vector3 value) => m_values[name] = value;
    public Vector3 GetVec3(string name, Vector3 defaultValue) => m_values.TryGetValue(name, out object v) && v is Vector3 p ? p : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => m_values.TryGetValue(name, out object v) && v is int i ? i : defaultValue;
    /// <summary>Set when another peer owns the record.</summary>
    public bool m_remote;
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent = true;
    private ZDO m_zdo;
    /// <summary>The record an object loaded from the world takes over; without one it gets a new record.</summary>
    public static ZDO m_initZDO;

    private void Awake() { m_zdo = m_initZDO ?? new ZDO(); m_initZDO = null; }
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    /// <summary>Objects are the local peer's unless their record is another peer's.</summary>
    public bool IsOwner() => m_zdo == null || !m_zdo.m_remote;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;
    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private void Awake() => instance = this;
    /// <summary>The stand-in world is flat ground at height 0.</summary>
    public float GetGroundHeight(Vector3 p) => 0f;
}

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class SharedData
    {
        public string m_name = "";
        public int m_maxStackSize = 1;
        public HitData.DamageTypes m_damages;
        public Attack m_attack = new Attack();
    }

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public GameObject m_dropPrefab;
    }

    public ItemData m_itemData = new ItemData();

    /// <summary>Points the item back at the scene prefab it was made from, found by name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_itemData.m_dropPrefab == null && ZNetScene.instance != null)
            m_itemData.m_dropPrefab = ZNetScene.instance.GetPrefab(gameObject.name.Replace("(Clone)", ""));
    }

    /// <summary>The hook the game runs once the item lies in the world; nothing more is set up here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }

    public void SetStack(int stack) => m_itemData.m_stack = Math.Clamp(stack, 1, m_itemData.m_shared.m_maxStackSize);
}

[Serializable]
public class Attack
{
    public GameObject m_attackProjectile;
    public float m_attackRange = 1.5f;
}

public class Projectile : MonoBehaviour
{
    public HitData.DamageTypes m_damage;
    public float m_aoe;
    public EffectList m_hitEffects = new EffectList();
}

public class OfferingBowl : MonoBehaviour
{
    public GameObject m_bossPrefab;
    public ItemDrop m_bossItem;
    public int m_bossItems = 1;

    /// <summary>The stock offering: the altar's item, enough of it, and the boss appears by the
    /// bowl.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (m_bossItem == null || item == null || item.m_shared.m_name != m_bossItem.m_itemData.m_shared.m_name) return false;
        if (user.GetInventory().CountItems(item.m_shared.m_name) < m_bossItems)
        {
            user.Message(MessageHud.MessageType.Center, "$msg_incompleteoffering");
            return true;
        }
        user.GetInventory().RemoveItem(item.m_shared.m_name, m_bossItems);
        if (m_bossPrefab != null) Instantiate(m_bossPrefab, transform.position + transform.forward * 5f, Quaternion.identity);
        user.Message(MessageHud.MessageType.Center, "$msg_offerdone");
        return true;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    /// <summary>Every message shown, in order, as the player reads it.</summary>
    public readonly List<KeyValuePair<MessageType, string>> m_shown = new List<KeyValuePair<MessageType, string>>();

    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false, bool forceShow = false)
    {
        if (string.IsNullOrEmpty(text)) return;
        string shown = Localization.instance != null ? Localization.instance.Localize(text) : text;
        m_shown.Add(new KeyValuePair<MessageType, string>(type, amount > 0 ? shown + " x" + amount : shown));
    }
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public float m_dayLengthSec = 1200f;
    public string m_forceEnv = "";

    private void Awake() => instance = this;
    public void SetForceEnvironment(string env) => m_forceEnv = env ?? "";

    /// <summary>0 and 1 are midnight, 0.5 is noon.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetDayFraction() => Time.time % m_dayLengthSec / m_dayLengthSec;
}

public class MusicMan : MonoBehaviour
{
    public static MusicMan instance;
    public string m_triggeredMusic = "";

    private void Awake() => instance = this;
    public void TriggerMusic(string name) => m_triggeredMusic = name ?? "";
}

public class Localization
{
    public static Localization instance;
    private static readonly Dictionary<string, Dictionary<string, string>> s_words = new Dictionary<string, Dictionary<string, string>>();
    private string m_language = "English";

    public string GetSelectedLanguage() => m_language;
    public void SetLanguage(string language) => m_language = language;

    public static void AddWord(string language, string key, string text)
    {
        if (!s_words.TryGetValue(language, out var words)) s_words[language] = words = new Dictionary<string, string>();
        words[key] = text;
    }

    /// <summary>Replaces each $token with its text in the selected language, else English; an
    /// unknown token stays as it is.</summary>
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m =>
        Lookup(m_language, m.Groups[1].Value) ?? Lookup("English", m.Groups[1].Value) ?? m.Value);

    private static string Lookup(string language, string key) =>
        s_words.TryGetValue(language, out var words) && words.TryGetValue(key, out string text) ? text : null;
}

public class ZSyncAnimation : MonoBehaviour
{
    public string m_lastTrigger = "";
    public void SetTrigger(string name) => m_lastTrigger = name;
}

public class ZSFX : MonoBehaviour
{
    public bool m_playing;
    public void Play() => m_playing = true;
}

public class ZSyncTransform : MonoBehaviour { }
public class VisEquipment : MonoBehaviour { }
