/*
 * Drives one of the two bosses every frame. Any client with a player within 85 m starts the boss
 * music, and from then on only the network owner moves the boss toward the nearest player and runs
 * four timers. One timer heals both bosses every 120 s. Another shows a warning ring and then
 * deals frost damage within 15 m. A short tick scatters frost visuals, and a broom timer spawns an
 * exploding minion every 16 s. The timers start at different offsets, so the first casts do not
 * follow their normal periods.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeventhBossMod
{
public class BogWitchController : MonoBehaviour
{
    /// <summary>
    /// Starts at 110 against a 120 threshold, so the first heal comes about 10 s after the owner
    /// starts updating, then every 120 s.
    /// </summary>
    private float _healTimer = 110f;
    /// <summary>
    /// Starts at 42, already past both the 12.6 warning and the 14 nova threshold, so the first
    /// owner frame shows the warning ring and casts the nova at once; after that the cycle is 14 s,
    /// with the warning 1.4 s before each nova.
    /// </summary>
    private float _frostNovaTimer = 42f;
    /// <summary>
    /// Keeps the warning ring to one per frost cycle and is cleared when the nova fires.
    /// </summary>
    private bool _frostWarned = false;
    /// <summary>
    /// Starts at 7 against 16, so the first minion attempt comes about 9 s in.
    /// </summary>
    private float _broomTimer = 7f;
    private float _frostAuraTick = 0f;
    private Character _char;
    private ZNetView _nview;

    public void Awake()
    {
        _char = GetComponent<Character>();
        _nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        if (_char == null || _char.IsDead()) return;

        // Музыка Квин
        if (MusicMan.instance != null && Player.GetClosestPlayer(transform.position, 85f) != null)
            MusicMan.instance.TriggerMusic("boss_queen");

        // The music call sits above this return so every nearby client hears it, while movement,
        // casts and damage run only on the owner and are not duplicated.
        if (_nview != null && !_nview.IsOwner()) return; // Движение только у владельца

        // ==================== ВЕДЬМА ПРЕСЛЕДУЕТ ИГРОКА ====================
        Player player = Player.GetClosestPlayer(transform.position, 55f);
        // Within 55 m the boss runs until the horizontal gap is 13 m and then stops, and height is
        // ignored. Example: a player 20 m away is chased, but at 10 m the move direction is
        // zeroed.
        if (player != null && !player.IsDead() && _char != null)
        {
            Vector3 dir = player.transform.position - transform.position;
            dir.y = 0f;
            float dist = dir.magnitude;
            if (dist > 13f)
            {
                _char.SetMoveDir(dir.normalized);
                _char.SetRun(true);
                // Turns toward the player gradually, at a rate of 5 per second, instead of
                // snapping.
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir.normalized), Time.deltaTime * 5f);
            }
            else
            {
                _char.SetMoveDir(Vector3.zero);
            }
        }

        // ==================== Лечение — вплетённая песнь ====================
        _healTimer += Time.deltaTime;
        if (_healTimer >= 120f)
        {
            // Reset to zero rather than reduced by 120, so any overshoot is dropped.
            _healTimer = 0f;
            CastDvergerSupportHeal();
        }

        // ==================== Ледяное кольцо вокруг призывающих (пассивно) ====================
        _frostNovaTimer += Time.deltaTime;
        if (!_frostWarned && _frostNovaTimer >= 12.6f)
        {
            _frostWarned = true;
            SpawnFrostRing15m(0.8f);
        }
        _frostAuraTick += Time.deltaTime;
        if (_frostAuraTick >= 0.75f)
        {
            _frostAuraTick = 0f;
            GameObject frostAura = ZNetScene.instance.GetPrefab("vfx_dragon_coldbreath") ?? ZNetScene.instance.GetPrefab("vfx_Frost");
            if (frostAura != null)
            {
                // A random point within 5.5 m horizontally and 0.8 m up, scaled to 0.65, gives a
                // light scatter around the boss.
                Vector2 offset = UnityEngine.Random.insideUnitCircle * 5.5f;
                GameObject fx = Instantiate(frostAura, transform.position + new Vector3(offset.x, 0.8f, offset.y), Quaternion.identity);
                fx.transform.localScale *= 0.65f;
            }
        }

        // ==================== ПРИЗЫВ ВЕДЬМИНЫХ МЕТЛ ====================
        _broomTimer += Time.deltaTime;
        if (_broomTimer >= 16f)
        {
            _broomTimer = 0f;
            // A minion spawns only if a living player is within 45 m when the timer fires;
            // otherwise that cycle is lost and the timer starts over.
            Player pl = Player.GetClosestPlayer(transform.position, 45f);
            if (pl != null && !pl.IsDead())
            {
                // Spawned 2.2 m ahead and 0.5 m up, with this boss as owner so the blast spares
                // it.
                SummonedBroomMinion.Spawn(_char, pl, transform.position + transform.forward * 2.2f + Vector3.up * 0.5f);
            }
        }

        // ==================== КОЛЬЦО ЗАМОРАЖИВАНИЯ 15м ====================
        if (_frostNovaTimer >= 14f)
        {
            // Sits after the warning check, so when both thresholds are crossed in one frame the
            // warning ring still appears before the flag is cleared.
            _frostNovaTimer = 0f;
            _frostWarned = false;
            CastFrostAoe15m();
        }
    }

    /// <summary>
    /// Heals every living character within 60 m that has either boss controller, this one included,
    /// by a flat 1800 and shows an enlarged effect on each. The centre message reaches only the
    /// player on the machine running this owner update, and only within 65 m.
    /// </summary>
    private void CastDvergerSupportHeal()
    {
        GameObject healPrefab = ZNetScene.instance.GetPrefab("fx_dverger_heal") ?? ZNetScene.instance.GetPrefab("vfx_greydwarf_shaman_heal");
        GameObject sound = ZNetScene.instance.GetPrefab("sfx_dverger_heal_finish") ?? ZNetScene.instance.GetPrefab("sfx_Potion_health");
        if (sound != null) Instantiate(sound, transform.position, Quaternion.identity);

        List<Character> chars = new List<Character>();
        Character.GetCharactersInRange(transform.position, 60f, chars);
        for (int i = 0; i < chars.Count; i++)
        {
            Character t = chars[i];
            if (t == null || t.gameObject == null || t.IsDead()) continue;
            if (t.GetComponent<BogWitchController>() != null || t.GetComponent<PlagueValkyrieController>() != null)
            {
                t.Heal(1800f, true);
                if (healPrefab != null)
                {
                    GameObject fx = Instantiate(healPrefab, t.transform.position + Vector3.up * 1.2f, Quaternion.identity);
                    fx.transform.localScale *= 2.2f;
                }
            }
        }

        if (Player.m_localPlayer != null && Vector3.Distance(transform.position, Player.m_localPlayer.transform.position) <= 65f)
            Player.m_localPlayer.Message(MessageHud.MessageType.Center, MistDuoLoc.Get("heal"));
    }

    /// <summary>
    /// Places 24 effects evenly on a 15 m circle, one every 15 degrees, each at ground height plus
    /// 0.3 m. Example: i = 6 gives 90 degrees and an offset of (0, 0.3, 15). Called with scale 0.8
    /// for the warning and 1.8 for the strike.
    /// </summary>
    private void SpawnFrostRing15m(float scaleMult)
    {
        GameObject frostPrefab = ZNetScene.instance.GetPrefab("vfx_dragon_coldbreath") ?? ZNetScene.instance.GetPrefab("vfx_Frost");
        if (frostPrefab == null) return;
        for (int i = 0; i < 24; i++)
        {
            float angle = i * (360f / 24f) * Mathf.Deg2Rad;
            Vector3 pos = transform.position + new Vector3(Mathf.Cos(angle) * 15f, 0.3f, Mathf.Sin(angle) * 15f);
            if (ZoneSystem.instance != null) pos.y = ZoneSystem.instance.GetGroundHeight(pos) + 0.3f;
            GameObject fx = Instantiate(frostPrefab, pos, Quaternion.identity);
            fx.transform.localScale *= scaleMult;
        }
    }

    /// <summary>
    /// The drawn ring matches the 15 m damage radius, so anyone inside the visuals is hit.
    /// </summary>
    private void CastFrostAoe15m()
    {
        SpawnFrostRing15m(1.8f);
        GameObject sound = ZNetScene.instance.GetPrefab("sfx_dragon_coldbreath_start") ?? ZNetScene.instance.GetPrefab("sfx_ice_destroyed");
        if (sound != null) Instantiate(sound, transform.position, Quaternion.identity);

        List<Character> chars = new List<Character>();
        Character.GetCharactersInRange(transform.position, 15f, chars);
        for (int i = 0; i < chars.Count; i++)
        {
            Character ch = chars[i];
            // Skips null entries, this boss, the dead and any Boss-faction character, so both
            // bosses are spared.
            if (ch == null || ch.gameObject == null || ch == _char || ch.IsDead() || ch.GetFaction() == Character.Faction.Boss) continue;
            HitData hit = new HitData();
            if (_char != null) hit.m_attacker = _char.GetZDOID();
            hit.m_hitCollider = ch.GetCollider();
            hit.m_point = ch.GetCenterPoint();
            hit.m_dir = (ch.transform.position - transform.position).normalized;
            hit.m_pushForce = 16f;
            hit.m_staggerMultiplier = 1.8f;
            hit.m_damage.m_frost = 85f;
            // Each target takes 85 frost before resistances, with push 16 and stagger multiplier
            // 1.8.
            ch.Damage(hit);
        }
    }
}
}
