/*
 * Drives the wyrm's combat from Unity's per-frame Update. Every 0.22 s it scans the scene for
 * breath, frost or cold particle systems within 20 m, recolors them green and spawns a mist puff
 * when any were tinted. Past that cosmetic step, only the ZNetView owner (or an object without a
 * ZNetView) advances the attack timers, so damage is applied by one machine. An 18 s cycle shows a
 * warning ring at 15.5 s, on every client, and fires the nova at 18 s. UpdateSlamAttack separately
 * lifts the wyrm along an arc toward the nearest player and hits everything near the landing point.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace FourthBossMod
{
    /// <summary>
    /// Plague Bone Wyrm behaviour adapted to Valheim object/particle API:
    /// sludge-tinted breath, a periodic poison shock nova with a warning ring, and a jump slam.
    /// </summary>
    public class PlagueWyrmController : MonoBehaviour
    {
        /// <summary>
        /// Cached in Awake; Update does nothing while this is null or the character is dead.
        /// </summary>
        private Character _char;
        private ZNetView _nview;
        
        /// <summary>
        /// Starting at 5 rather than 0 shortens the first cycle: the first ring appears after 10.5
        /// s and the first nova after 13 s, then every 18 s.
        /// </summary>
        private float _aoeTimer = 5f;
        /// <summary>
        /// Ensures the warning ring spawns once per cycle; the nova branch clears it when the timer
        /// wraps.
        /// </summary>
        private bool _aoeWarned = false;
        /// <summary>
        /// The owner's ring count last seen on the ZDO by another client; -1 until first read.
        /// </summary>
        private int _ringsSeen = -1;
        /// <summary>
        /// Starting at 6 against a 14 s threshold makes the first slam check happen 8 s after
        /// spawn.
        /// </summary>
        private float _slamTimer = 6f;
        /// <summary>
        /// Selects between counting toward the next slam and moving the wyrm along the jump arc.
        /// </summary>
        private bool _isSlamJumping = false;
        /// <summary>
        /// Seconds spent in the current jump, compared against the 1.35 s flight time.
        /// </summary>
        private float _slamAirTime = 0f;
        private Vector3 _slamStartPos = Vector3.zero;
        private Vector3 _slamTargetPos = Vector3.zero;
        /// <summary>
        /// Throttles the scene-wide particle scan below.
        /// </summary>
        private float _tintScanTimer = 0f;

        public void Awake()
        {
            _char = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
        }

        private void Update()
        {
            if (_char == null || _char.IsDead()) return;

            // Re-triggered every frame while any player is within 85 m.
            if (MusicMan.instance != null && Player.GetClosestPlayer(transform.position, 85f) != null)
                MusicMan.instance.TriggerMusic("boss_moder");

            // Cosmetic: recolor boss breath/frost particles to neon sludge green within radius.
            _tintScanTimer += Time.deltaTime;
            // FindObjectsByType searches the whole scene, so the scan runs about 4.5 times a
            // second instead of every frame.
            if (_tintScanTimer >= 0.22f)
            {
                _tintScanTimer = 0f;
                var allParticles = UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None);
                Color greenSludge = new Color(0.14f, 0.72f, 0.04f, 0.42f);
                bool tinted = false;
                foreach (var ps in allParticles)
                {
                    if (ps == null) continue;
                    // Lowercased so the match ignores case; a system named "Frost_Breath" matches
                    // on both words.
                    string n = ps.gameObject.name.ToLower();
                    if (n.Contains("breath") || n.Contains("frost") || n.Contains("cold"))
                    {
                        // Only particle systems within 20 m of the wyrm are recolored; matching
                        // ones farther away keep their colors.
                        if (Vector3.Distance(ps.transform.position, transform.position) < 20f)
                        {
                            tinted = true;
                            // The module structs write through to the particle system. Color over
                            // lifetime is turned off so its gradient does not override the new
                            // start color.
                            var main = ps.main;
                            main.startColor = greenSludge;
                            var colorModule = ps.colorOverLifetime;
                            colorModule.enabled = false;
                            ParticleSystemRenderer renderer = ps.GetComponent<ParticleSystemRenderer>();
                            // Shaders expose different tint names, so each known property is set
                            // only when the material has it.
                            if (renderer != null && renderer.material != null)
                            {
                                if (renderer.material.HasProperty("_Color")) renderer.material.SetColor("_Color", greenSludge);
                                if (renderer.material.HasProperty("_TintColor")) renderer.material.SetColor("_TintColor", greenSludge);
                            }
                        }
                    }
                }
                
                // Spawn subtle sludge mist around the wyrm when breath active to keep mist visible.
                if (tinted)
                {
                    GameObject blobPrefab = ZNetScene.instance.GetPrefab("vfx_blob_attack");
                    if (blobPrefab != null)
                    {
                        // The puff lands 4 to 12 m in front of the wyrm, up to 2 m to either side
                        // and 0.7 m up.
                        Vector3 mistPos = transform.position + (transform.forward * UnityEngine.Random.Range(4f, 12f)) + (transform.right * UnityEngine.Random.Range(-2f, 2f)) + Vector3.up * 0.7f;
                        var mist = UnityEngine.Object.Instantiate(blobPrefab, mistPos, Quaternion.identity);
                        mist.transform.localScale *= 0.85f;
                        // The true argument includes inactive children, so particle systems that
                        // start later are also tinted.
                        foreach (var p in mist.GetComponentsInChildren(typeof(ParticleSystem), true))
                        {
                            var ps = p as ParticleSystem;
                            if (ps != null) { var m = ps.main; m.startColor = new Color(0.15f, 0.75f, 0.05f, 0.45f); }
                        }
                    }
                }
            }

            // Only the owner runs the attacks and damage; the visuals above run locally, and other
            // clients show the owner's warning ring when its count on the ZDO moves on.
            if (_nview != null && !_nview.IsOwner())
            {
                int rings = _nview.GetZDO() != null ? _nview.GetZDO().GetInt("toxic_rings", 0) : 0;
                if (_ringsSeen >= 0 && rings != _ringsSeen) ShowToxicShockRing15m();
                _ringsSeen = rings;
                return;
            }

            // Poison AoE: warning ring at 15.5s, shockwave at 18s of each cycle
            _aoeTimer += Time.deltaTime;
            // Example: with the timer at 15.6 s the ring spawns once; the nova follows 2.4 s
            // later.
            if (!_aoeWarned && _aoeTimer >= 15.5f)
            {
                _aoeWarned = true;
                ShowToxicShockRing15m();
                if (_nview != null && _nview.GetZDO() != null) _nview.GetZDO().Set("toxic_rings", _nview.GetZDO().GetInt("toxic_rings", 0) + 1);
            }
            
            // Wrapping the timer and the warned flag together starts the next 18 s cycle.
            if (_aoeTimer >= 18f)
            {
                _aoeTimer = 0f;
                _aoeWarned = false;
                TriggerToxicShockNova15m();
            }

            // Signature mechanic: periodic jump slam towards the closest player.
            UpdateSlamAttack();
        }

        /// <summary>
        /// Two-state jump attack. While grounded it waits 14 s, then picks a landing point toward
        /// the closest player and disables the AI. While airborne it moves the wyrm each frame
        /// along a sine arc, and on landing it restores the AI, plays effects and deals damage.
        /// </summary>
        private void UpdateSlamAttack()
        {
            if (!_isSlamJumping)
            {
                _slamTimer += Time.deltaTime;
                // The timer is not reset when no player qualifies, so once 14 s have passed the
                // slam starts on the first frame a player is between 4 and 42 m away.
                if (_slamTimer >= 14f)
                {
                    var target = Player.GetClosestPlayer(transform.position, 42f);
                    if (target != null && Vector3.Distance(transform.position, target.transform.position) >= 4f)
                    {
                        _slamTimer = 0f;
                        _isSlamJumping = true;
                        _slamAirTime = 0f;
                        _slamStartPos = transform.position;
                        // The height difference is dropped so the jump is aimed horizontally. The
                        // distance is capped at 30 m: a player 50 m away gives a landing point 30
                        // m toward them.
                        Vector3 toTarget = target.transform.position - _slamStartPos; toTarget.y = 0f;
                        float len = Mathf.Min(30f, toTarget.magnitude);
                        _slamTargetPos = _slamStartPos + (toTarget.normalized * len);
                        if (ZoneSystem.instance != null) _slamTargetPos.y = ZoneSystem.instance.GetGroundHeight(_slamTargetPos) + 0.3f;
                        // Guards LookRotation against a near-zero direction, which can happen when
                        // the target stands almost directly above or below.
                        if (toTarget.sqrMagnitude > 0.1f) transform.rotation = Quaternion.LookRotation(toTarget.normalized);

                        var mon = GetComponent<MonsterAI>();
                        // The AI is turned off for the scripted flight so it does not steer
                        // against the forced position; the landing branch turns it back on.
                        if (mon != null) mon.enabled = false;
                        var anim = GetComponent<ZSyncAnimation>();
                        if (anim != null) anim.SetTrigger("takeoff");
                    }
                }
            }
            else
            {
                _slamAirTime += Time.deltaTime;
                float airDuration = 1.35f;
                // p runs from 0 to 1 over 1.35 s. The position is interpolated from start to
                // target and raised by sin(p·π)·9.5, peaking 9.5 m above the line at p = 0.5,
                // about 0.675 s in.
                float p = Mathf.Clamp01(_slamAirTime / airDuration);
                Vector3 mid = Vector3.Lerp(_slamStartPos, _slamTargetPos, p);
                mid.y += Mathf.Sin(p * Mathf.PI) * 9.5f;
                transform.position = mid;

                var rb = GetComponent<Rigidbody>();
                // Velocity is zeroed every airborne frame so physics does not carry the wyrm away
                // from the scripted arc.
                if (rb != null) rb.linearVelocity = Vector3.zero;

                if (_slamAirTime >= airDuration)
                {
                    _isSlamJumping = false;
                    var mon = GetComponent<MonsterAI>();
                    if (mon != null) mon.enabled = true;
                    var anim = GetComponent<ZSyncAnimation>();
                    if (anim != null) anim.SetTrigger("land");

                    Vector3 impactPos = _slamTargetPos;
                    // Snaps to ground level in case the terrain height changed between takeoff and
                    // landing.
                    if (ZoneSystem.instance != null) { impactPos.y = ZoneSystem.instance.GetGroundHeight(impactPos) + 0.2f; transform.position = impactPos; }

                    // The second prefab is used only when the first name is not found.
                    GameObject heavyImpact = ZNetScene.instance.GetPrefab("vfx_gdking_stomp") ?? ZNetScene.instance.GetPrefab("vfx_eikthyr_stomp");
                    if (heavyImpact != null)
                    {
                        var vfx = UnityEngine.Object.Instantiate(heavyImpact, impactPos, Quaternion.identity);
                        vfx.transform.localScale *= 2.6f;
                        foreach (var comp in vfx.GetComponentsInChildren(typeof(ParticleSystem), true))
                        {
                            var ps = comp as ParticleSystem;
                            if (ps != null) { var m = ps.main; m.startColor = new Color(0.2f, 1f, 0.2f, 1f); }
                        }
                    }
                    
                    GameObject impactSfx = ZNetScene.instance.GetPrefab("sfx_gdking_stomp") ?? ZNetScene.instance.GetPrefab("sfx_thunder");
                    if (impactSfx != null) UnityEngine.Object.Instantiate(impactSfx, impactPos, Quaternion.identity);

                    var hits = new List<Character>();
                    // Every character within 12 m of the landing point is considered for damage.
                    Character.GetCharactersInRange(impactPos, 12f, hits);
                    for (int i = 0; i < hits.Count; i++)
                    {
                        Character hit = hits[i];
                        // The wyrm itself, dead characters and anything of the Boss faction are
                        // skipped.
                        if (hit == null || hit == _char || hit.IsDead() || hit.GetFaction() == Character.Faction.Boss) continue;
                        HitData hitData = new HitData();
                        if (_char != null) hitData.m_attacker = _char.GetZDOID();
                        hitData.m_hitCollider = hit.GetCollider();
                        hitData.m_point = hit.GetCenterPoint();
                        // Knockback points away from the impact point; 22 push force and 2.5×
                        // stagger send nearby players flying.
                        hitData.m_dir = (hit.transform.position - impactPos).normalized;
                        hitData.m_pushForce = 22f;
                        hitData.m_staggerMultiplier = 2.5f;
                        // 65 blunt plus 35 poison per hit.
                        hitData.m_damage.m_blunt = 65f;
                        hitData.m_damage.m_poison = 35f;
                        hit.Damage(hitData);
                    }
                }
            }
        }

        /// <summary>
        /// Places 56 indicator effects evenly around a 15 m circle, about 6.4° apart. This matches
        /// the nova's 15 m damage radius, so the ring marks where the nova will hit.
        /// </summary>
        private void ShowToxicShockRing15m()
        {
            GameObject indicator = ZNetScene.instance.GetPrefab("vfx_Potion_health_medium") ?? ZNetScene.instance.GetPrefab("vfx_greydwarf_shaman_heal");
            if (indicator == null) return;
            Color neon = new Color(0.25f, 1f, 0.35f, 1f);
            for (int i = 0; i < 56; i++)
            {
                float rad = (i * 360f / 56f) * Mathf.Deg2Rad;
                Vector3 p = transform.position + new Vector3(Mathf.Cos(rad) * 15f, 0.3f, Mathf.Sin(rad) * 15f);
                // Each marker sits 0.35 m above the local ground so the ring follows sloped
                // terrain.
                if (ZoneSystem.instance != null) p.y = ZoneSystem.instance.GetGroundHeight(p) + 0.35f;
                var vfx = UnityEngine.Object.Instantiate(indicator, p, Quaternion.identity);
                vfx.transform.localScale *= 2.8f;
                foreach (var comp in vfx.GetComponentsInChildren(typeof(ParticleSystem), true))
                {
                    var ps = comp as ParticleSystem;
                    if (ps != null) { var m = ps.main; m.startColor = neon; }
                }
            }
        }

        private void TriggerToxicShockNova15m()
        {
            // Each effect falls back to a second prefab when the first name is missing; effects
            // whose prefabs are both missing are skipped without stopping the damage below.
            GameObject blast = ZNetScene.instance.GetPrefab("vfx_gdking_stomp") ?? ZNetScene.instance.GetPrefab("vfx_blob_attack");
            GameObject lightning = ZNetScene.instance.GetPrefab("fx_lightning_hit") ?? ZNetScene.instance.GetPrefab("vfx_eikthyr_stomp");
            GameObject sound = ZNetScene.instance.GetPrefab("sfx_thunder") ?? ZNetScene.instance.GetPrefab("sfx_gdking_stomp");
            if (sound != null) UnityEngine.Object.Instantiate(sound, transform.position, Quaternion.identity);

            // 18 blasts are scattered at random inside a 14.5 m disc. A bolt is added on even
            // iterations only, giving 9 bolts.
            for (int i = 0; i < 18; i++)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * 14.5f;
                Vector3 p = transform.position + new Vector3(offset.x, 0.25f, offset.y);
                if (ZoneSystem.instance != null) p.y = ZoneSystem.instance.GetGroundHeight(p) + 0.25f;
                if (blast != null)
                {
                    var vfx = UnityEngine.Object.Instantiate(blast, p, Quaternion.identity);
                    vfx.transform.localScale *= 1.6f;
                    foreach (var comp in vfx.GetComponentsInChildren(typeof(ParticleSystem), true))
                    {
                        var ps = comp as ParticleSystem;
                        if (ps != null) { var m = ps.main; m.startColor = new Color(0.15f, 1f, 0.15f, 1f); }
                    }
                }
                if (lightning != null && i % 2 == 0)
                {
                    var bolt = UnityEngine.Object.Instantiate(lightning, p, Quaternion.identity);
                    bolt.transform.localScale *= 1.3f;
                }
            }

            var hits = new List<Character>();
            // The damage radius is 15 m around the wyrm, slightly wider than the 14.5 m blast
            // scatter.
            Character.GetCharactersInRange(transform.position, 15f, hits);
            for (int i = 0; i < hits.Count; i++)
            {
                Character hit = hits[i];
                if (hit == null || hit == _char || hit.IsDead() || hit.GetFaction() == Character.Faction.Boss) continue;
                HitData hitData = new HitData();
                if (_char != null) hitData.m_attacker = _char.GetZDOID();
                hitData.m_hitCollider = hit.GetCollider();
                hitData.m_point = hit.GetCenterPoint();
                hitData.m_dir = (hit.transform.position - transform.position).normalized;
                hitData.m_pushForce = 16f;
                hitData.m_staggerMultiplier = 2f;
                // 45 poison plus 35 lightning, with weaker push (16) and stagger (2×) than the
                // slam.
                hitData.m_damage.m_poison = 45f;
                hitData.m_damage.m_lightning = 35f;
                hit.Damage(hitData);
            }
        }
    }
}
