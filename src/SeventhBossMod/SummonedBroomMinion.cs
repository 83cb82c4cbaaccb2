/*
 * Spawns a short-lived minion near its owner that chases nearby players and blows up. The static
 * Spawn clones the minion prefab, records the owner, alerts its AI and plays a spawn effect, while
 * Awake caches the minion's own components. Update runs only on the network owner and calls
 * ExplodeAndDestroy when the minion dies, after 12 seconds, or when a player comes within 2.5 m.
 * ExplodeAndDestroy latches _exploded so effects and damage happen once, then damages characters
 * within 6 m and removes the object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeventhBossMod
{
public class SummonedBroomMinion : MonoBehaviour
{
    /// <summary>
    /// Seconds the minion has existed, counted only on the network owner, so the 12 s timeout is
    /// measured there.
    /// </summary>
    private float _life = 0f;
    /// <summary>
    /// Latch set by ExplodeAndDestroy so a later Update, or a death in the same frame, cannot deal
    /// the blast twice.
    /// </summary>
    private bool _exploded = false;
    /// <summary>
    /// Assigned by Spawn, spared by the blast and credited as the attacker; when it is null the
    /// minion itself is the attacker.
    /// </summary>
    public Character Owner;
    private Character _selfChar;
    private MonsterAI _ai;
    private ZNetView _nview;

    public static void Spawn(Character owner, Player target, Vector3 startPos)
    {
        // Without a scene or the registered prefab nothing spawns and the caller gets no signal.
        if (ZNetScene.instance == null) return;
        GameObject prefab = ZNetScene.instance.GetPrefab("Boss_WitchBroomMinion");
        if (prefab == null) return;

        GameObject broom = Instantiate(prefab, startPos, Quaternion.identity);
        
        var minion = broom.GetComponent<SummonedBroomMinion>();
        // Owner is set before this method returns, which is before the minion's first Update, so
        // even an immediate explosion knows whom to skip.
        if (minion != null) minion.Owner = owner;

        var ai = broom.GetComponent<MonsterAI>();
        if (ai != null) ai.Alert();

        GameObject fx = ZNetScene.instance.GetPrefab("vfx_spawn_small") ?? ZNetScene.instance.GetPrefab("fx_torch_fire");
        if (fx != null) Instantiate(fx, startPos, Quaternion.identity);
    }

    public void Awake()
    {
        _selfChar = GetComponent<Character>();
        _ai = GetComponent<MonsterAI>();
        _nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        if (_exploded) return;
        // Non-owner clients neither count time nor explode, so each minion blasts and is destroyed
        // once across the network.
        if (_nview != null && !_nview.IsOwner()) return;
        _life += Time.deltaTime;
        // Example: at 60 fps _life reaches 12 after about 720 frames and the minion explodes
        // wherever it is.
        if (_selfChar == null || _selfChar.IsDead() || _life >= 12f)
        {
            ExplodeAndDestroy();
            return;
        }

        // Players beyond 45 m are ignored, and the minion then only waits for its timeout.
        Player player = Player.GetClosestPlayer(transform.position, 45f);
        if (player != null && !player.IsDead())
        {
            if (_ai != null) _ai.Alert();
            // The trigger radius is 2.5 m, but the damage radius below is 6 m, so other players
            // close by are hit as well.
            if (Vector3.Distance(transform.position, player.transform.position) <= 2.5f)
                ExplodeAndDestroy();
        }
    }

    private void ExplodeAndDestroy()
    {
        if (_exploded) return;
        _exploded = true;

        if (ZNetScene.instance != null)
        {
            GameObject exp = ZNetScene.instance.GetPrefab("fx_bloblava_explosion") ?? ZNetScene.instance.GetPrefab("vfx_FireballHit");
            if (exp != null)
            {
                GameObject fx = Instantiate(exp, transform.position + Vector3.up * 0.5f, Quaternion.identity);
                fx.transform.localScale *= 1.6f;
            }
            GameObject snd = ZNetScene.instance.GetPrefab("sfx_bloblava_explosion") ?? ZNetScene.instance.GetPrefab("sfx_fireball_hit");
            if (snd != null) Instantiate(snd, transform.position, Quaternion.identity);
        }

        List<Character> chars = new List<Character>();
        Character.GetCharactersInRange(transform.position, 6f, chars);
        for (int i = 0; i < chars.Count; i++)
        {
            Character ch = chars[i];
            // Skips null entries, the minion itself, its owner, the dead and any Boss-faction
            // character.
            if (ch == null || ch.gameObject == null || ch == _selfChar || ch == Owner || ch.IsDead() || ch.GetFaction() == Character.Faction.Boss) continue;
            HitData hit = new HitData();
            if (Owner != null) hit.m_attacker = Owner.GetZDOID();
            else if (_selfChar != null) hit.m_attacker = _selfChar.GetZDOID();
            hit.m_hitCollider = ch.GetCollider();
            hit.m_point = ch.GetCenterPoint();
            hit.m_dir = (ch.transform.position - transform.position).normalized;
            hit.m_pushForce = 20f;
            hit.m_staggerMultiplier = 2f;
            hit.m_damage.m_fire = 85f;
            hit.m_damage.m_blunt = 35f;
            // Each target takes 85 fire plus 35 blunt before its own resistances, with push 20 and
            // stagger multiplier 2.
            ch.Damage(hit);
        }

        // A valid networked object is removed through ZNetScene so the removal is synced;
        // otherwise a local Destroy is used.
        if (ZNetScene.instance != null && _nview != null && _nview.IsValid()) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}
}
