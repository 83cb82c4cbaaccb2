// Stand-in for the game's creature classes: Character, Humanoid, Player, Inventory, BaseAI,
// MonsterAI, SEMan, HitData, CharacterDrop, Ragdoll and EffectList. Not the game's code: a small
// working version of what the mods call. Patched methods are NoInlining so Harmony's patches run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }
    public enum HitType { Undefined, EnemyHit, PlayerHit }

    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        /// <summary>Chop and pickaxe damage only hurt trees and rocks, so they are left out.</summary>
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public static float Multiplier(DamageModifier mod)
        {
            switch (mod)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.Immune: case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    public float m_staggerMultiplier = 1f;
    public Collider m_hitCollider;
    public ZDOID m_attacker;
    public HitType m_hitType;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public Character GetAttacker() => m_attacker.IsNone() ? null : Character.GetAllCharacters().FirstOrDefault(c => c.GetZDOID() == m_attacker);

    public void ApplyResistance(DamageModifiers mods)
    {
        m_damage.m_blunt *= DamageModifiers.Multiplier(mods.m_blunt);
        m_damage.m_slash *= DamageModifiers.Multiplier(mods.m_slash);
        m_damage.m_pierce *= DamageModifiers.Multiplier(mods.m_pierce);
        m_damage.m_chop *= DamageModifiers.Multiplier(mods.m_chop);
        m_damage.m_pickaxe *= DamageModifiers.Multiplier(mods.m_pickaxe);
        m_damage.m_fire *= DamageModifiers.Multiplier(mods.m_fire);
        m_damage.m_frost *= DamageModifiers.Multiplier(mods.m_frost);
        m_damage.m_lightning *= DamageModifiers.Multiplier(mods.m_lightning);
        m_damage.m_poison *= DamageModifiers.Multiplier(mods.m_poison);
        m_damage.m_spirit *= DamageModifiers.Multiplier(mods.m_spirit);
    }
}

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_scale;
        public bool m_inheritParentScale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>
    /// The variant argument is ignored here, and effects are never attached to baseParent. The
    /// game's EffectList filters entries by their variant and can parent them to that transform.
    /// </summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, baseRot);
            if (e.m_inheritParentScale && baseParent != null) go.transform.localScale = Vector3.Scale(go.transform.localScale, baseParent.localScale);
            if (e.m_scale) go.transform.localScale *= scale;
            made.Add(go);
        }
        return made.ToArray();
    }
}

public class SEMan
{
    private readonly HashSet<int> m_effects = new HashSet<int>();
    /// <summary>
    /// This stub only records the hash; the game's SEMan creates the named status effect and
    /// applies it to the character.
    /// </summary>
    public void AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f) => m_effects.Add(nameHash);
    public bool HaveStatusEffect(int nameHash) => m_effects.Contains(nameHash);
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger }

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss;
    public string m_bossEvent = "";
    public string m_defeatSetGlobalKey = "";
    public float m_health = 10f;
    public float m_speed = 2f, m_runSpeed = 4f, m_turnSpeed = 300f, m_flySlowSpeed = 5f, m_flyFastSpeed = 12f;
    public bool m_flying, m_tolerateWater, m_tolerateFire, m_tolerateSmoke, m_staggerWhenBlocked = true;
    public EffectList m_deathEffects = new EffectList();
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_jumpEffects = new EffectList();
    public HitData.DamageModifiers m_damageModifiers;

    protected ZNetView m_nview;
    protected BaseAI m_baseAI;
    private readonly SEMan m_seman = new SEMan();
    private int m_level = 1;
    private float m_maxHealth, m_currentHealth;
    private bool m_dead;
    private Vector3 m_moveDir;
    private bool m_run;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_baseAI = GetComponent<BaseAI>();
        m_maxHealth = m_currentHealth = m_health;
        s_characters.Add(this);
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    /// <summary>Moves the character along its move direction and lets it die once its health is
    /// gone.</summary>
    protected virtual void FixedUpdate()
    {
        if (m_dead) return;
        if (m_currentHealth <= 0f) { OnDeath(); return; }
        // The stub moves the transform directly by speed times the fixed step, with no Rigidbody
        // velocity or collisions; the game drives its characters through their physics body.
        transform.position += m_moveDir * (m_run ? m_runSpeed : m_speed) * Time.fixedDeltaTime;
    }

    public static List<Character> GetAllCharacters() => s_characters.Where(c => c != null).ToList();

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in GetAllCharacters())
            if (Vector3.Distance(c.transform.position, point) < radius) characters.Add(c);
    }

    public bool IsBoss() => m_boss;
    public virtual bool IsPlayer() => false;
    public bool IsDead() => m_dead;
    public Faction GetFaction() => m_faction;
    public int GetLevel() => m_level;
    public float GetHealth() => m_currentHealth;
    public float GetMaxHealth() => m_maxHealth;
    public SEMan GetSEMan() => m_seman;
    public ZDOID GetZDOID() => m_nview != null && m_nview.GetZDO() != null ? m_nview.GetZDO().m_uid : ZDOID.None;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public Collider GetCollider() => GetComponent<Collider>();

    public void Heal(float hp, bool showText = true)
    {
        if (!m_dead && hp > 0f) m_currentHealth = Mathf.Min(m_currentHealth + hp, m_maxHealth);
    }

    public void SetHealth(float health) => m_currentHealth = Mathf.Min(health, m_maxHealth);

    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        if (m_currentHealth > health) m_currentHealth = health;
    }

    /// <summary>Each level adds the base health once more; an unhurt character stays at full
    /// health.</summary>
    public void SetLevel(int level)
    {
        bool full = m_currentHealth >= m_maxHealth;
        m_level = Math.Max(1, level);
        SetMaxHealth(m_health * m_level);
        if (full) m_currentHealth = m_maxHealth;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetLookDir(Vector3 dir, float transitionTime = 0f) { if (dir.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(dir); }
    public void SetRun(bool run) => m_run = run;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump()
    {
        if (m_dead) return;
        if (GetComponent<Rigidbody>() is Rigidbody rb) rb.AddForce(Vector3.up * 8f, ForceMode.VelocityChange);
        m_jumpEffects.Create(transform.position, transform.rotation, transform);
    }

    /// <summary>Resistances apply first; a hit that brings health to zero kills at once.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_dead || hit == null) return;
        hit.ApplyResistance(m_damageModifiers);
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        m_currentHealth -= total;
        if (m_currentHealth <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        if (m_dead) return;
        m_dead = true;
        CharacterDrop drop = GetComponent<CharacterDrop>();
        foreach (GameObject fx in m_deathEffects.Create(transform.position, transform.rotation, transform))
            if (fx.GetComponent<Ragdoll>() is Ragdoll ragdoll) ragdoll.Setup(Vector3.zero, 0f, 0f, 0f, drop);
        if (m_baseAI != null && !string.IsNullOrEmpty(m_baseAI.m_deathMessage) && MessageHud.instance != null)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, m_baseAI.m_deathMessage);
        if (drop != null) drop.OnDeath();
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    /// <summary>Only the local player sees messages.</summary>
    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool fromCharacter = false) { }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>
    /// This stub always appends the entry as given, with no grid slot, stacking or capacity check,
    /// unlike the game's Inventory, which merges stacks and can refuse an item.
    /// </summary>
    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true) =>
        m_inventory.Where(i => i.m_shared.m_name == name && (quality < 0 || i.m_quality == quality)).Sum(i => i.m_stack);

    public void RemoveItem(string name, int amount, int itemQuality = -1, bool worldLevelBased = true)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name && (itemQuality < 0 || i.m_quality == itemQuality)).ToList())
        {
            if (amount <= 0) break;
            int take = Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
    }
}

public class Humanoid : Character
{
    public GameObject[] m_defaultItems = new GameObject[0];
    public GameObject[] m_randomWeapon = new GameObject[0];
    private readonly Inventory m_inventory = new Inventory();
    private ItemDrop.ItemData m_rightItem;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        m_rightItem = item;
        return true;
    }

    /// <summary>Without a weapon there is nothing to attack with.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack) => !IsDead() && m_rightItem != null;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static long s_nextPlayerID = 1;
    private long m_playerID;
    private Vector3 m_walked;

    protected override void Awake()
    {
        base.Awake();
        m_playerID = s_nextPlayerID++;
        m_faction = Faction.Players;
        s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
    }

    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public static List<Player> GetAllPlayers() => s_players.Where(p => p != null).ToList();

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDist = maxRange;
        foreach (Player p in GetAllPlayers())
        {
            float d = Vector3.Distance(p.transform.position, point);
            if (d < bestDist) { bestDist = d; best = p; }
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void FixedUpdate() => base.FixedUpdate();

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool fromCharacter = false)
    {
        if (this == m_localPlayer && MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}

public class BaseAI : MonoBehaviour
{
    public float m_alertRange = 9f, m_viewRange = 50f, m_hearRange = 9999f;
    public float m_randomMoveInterval = 5f, m_randomMoveRange = 4f, m_jumpInterval;
    public string m_deathMessage = "";
    public string m_alertedMessage = "";
    public EffectList m_idleSound = new EffectList();
    public EffectList m_alertedEffects = new EffectList();
    protected Character m_character;
    private bool m_alerted;

    protected virtual void Awake() => m_character = GetComponent<Character>();

    protected virtual void FixedUpdate()
    {
        if (m_character != null && !m_character.IsDead()) UpdateAI(Time.fixedDeltaTime);
    }

    protected virtual bool UpdateAI(float dt) => true;

    public bool IsAlerted() => m_alerted;
    public bool HuntPlayer() => m_huntPlayer;
    /// <summary>A hunting creature seeks players across its whole view range, alerted or not.</summary>
    public void SetHuntPlayer(bool hunt) => m_huntPlayer = hunt;
    private bool m_huntPlayer;
    public void Alert() => SetAlerted(true);

    private void SetAlerted(bool alert)
    {
        if (alert && !m_alerted) m_alertedEffects.Create(transform.position, Quaternion.identity);
        m_alerted = alert;
    }
}

public class MonsterAI : BaseAI
{
    public bool m_fleeIfNotAlerted, m_circulateWhileCharging = true;
    public float m_minAttackInterval;
    private Character m_targetCreature;

    /// <summary>Keeps to its target, else alerts on the closest player in range, and walks up to it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool UpdateAI(float dt)
    {
        Character target = m_targetCreature != null && !m_targetCreature.IsDead() ? m_targetCreature
            : Player.GetClosestPlayer(transform.position, IsAlerted() || HuntPlayer() ? m_viewRange : m_alertRange);
        m_targetCreature = target;
        if (target == null) { m_character.SetMoveDir(Vector3.zero); return true; }
        if (!IsAlerted()) Alert();
        Vector3 d = target.transform.position - transform.position;
        d.y = 0f;
        // The stub stops 2 m from the target and never starts an attack, unlike the game's
        // MonsterAI. Creatures here deal no damage on their own, so fights only progress through
        // hits such as World.Strike.
        m_character.SetMoveDir(d.magnitude > 2f ? d.normalized : Vector3.zero);
        return true;
    }
}

public class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1, m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_levelMultiplier = true;
    }

    public List<Drop> m_drops = new List<Drop>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        int level = GetComponent<Character>() is Character c ? c.GetLevel() : 1;
        foreach (Drop d in m_drops)
        {
            if (d.m_prefab == null || UnityEngine.Random.value > d.m_chance) continue;
            int amount = UnityEngine.Random.Range(d.m_amountMin, d.m_amountMax + 1) * (d.m_levelMultiplier ? level : 1);
            if (amount > 0) list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, amount));
        }
        return list;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea)
    {
        foreach (var drop in drops)
        {
            Vector2 off = UnityEngine.Random.insideUnitCircle * dropArea;
            GameObject go = UnityEngine.Object.Instantiate(drop.Key, centerPos + new Vector3(off.x, 0f, off.y), Quaternion.identity);
            if (go.GetComponent<ItemDrop>() is ItemDrop item) item.SetStack(drop.Value);
        }
    }

    public void OnDeath() => DropItems(GenerateDropList(), transform.position + Vector3.up * 0.5f, 0.5f);
}

/// <summary>A body left behind on death; it removes itself after m_ttl seconds.</summary>
public class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    private float m_age;
    private CharacterDrop m_drop;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_age = 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop)
    {
        m_drop = characterDrop;
        if (GetComponent<Rigidbody>() is Rigidbody rb) rb.linearVelocity = velocity;
    }

    private void Update()
    {
        m_age += Time.deltaTime;
        if (m_age >= m_ttl) Destroy(gameObject);
    }
}
