/*
 * Runs a networked crystal creature. Awake caches its Character, network view and child visual.
 * Start sets its health. Update spins and bobs the visual on every peer, but only the owning peer
 * (or one with no network view) steers the MonsterAI toward the closest player and advances a
 * timer. That timer shows a ring warning at 27.5 s and fires a 15 m blast at 30 s, then restarts.
 * The blast damages and pushes non-boss characters and records each hit player's shock expiry in a
 * plugin-wide dictionary.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SixthBossMod
{
    /// <summary>Damaging NPC for the Solar Crystal (30s / 15m AOE).</summary>
    public class SolarCrystalController : MonoBehaviour
    {
        private Character _char;
        private ZNetView _nview;
        private Transform _visual;

        public SolarFaderController OwnerFader;

        /// <summary>
        /// Starting at 15 rather than 0 makes the first warning come 12.5 s after spawn and the
        /// first blast at 15 s. Later cycles take the full 30 s.
        /// </summary>
        private float _aoeTimer = 15f;
        /// <summary>
        /// Keeps the warning to one per cycle. It is cleared only when the blast fires.
        /// </summary>
        private bool _aoeWarned = false;

        public void Awake()
        {
            _char = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
            // Find searches direct children by name. If it returns null, Update skips the
            // animation.
            _visual = transform.Find("SolarCrystalVisual");
        }

        private void Start()
        {
            // Only the owner, or a crystal with no network view, writes health, so other peers do
            // not set it themselves.
            if (_char != null && (_nview == null || _nview.IsOwner()))
            {
                _char.SetMaxHealth(1500f);
                _char.SetHealth(1500f);
            }
        }

        private void Update()
        {
            if (_char == null || _char.IsDead()) return;

            if (_visual != null)
            {
                _visual.Rotate(0f, 45f * Time.deltaTime, 0f, Space.Self);
                // The height swings between 3.0 and 3.3 (3.15 ± 0.15), with a period of 2π / 2.2 ≈
                // 2.86 s.
                _visual.localPosition = new Vector3(0f, 3.15f + (Mathf.Sin(Time.time * 2.2f) * 0.15f), 0f);
            }

            // Non-owners stop here, so targeting, the timer and damage all happen on a single
            // peer.
            if (_nview != null && !_nview.IsOwner()) return;

            MonsterAI ai = GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.SetHuntPlayer(true);
                Player target = Player.GetClosestPlayer(transform.position, 90f);
                if (target != null && !target.IsDead())
                {
                    // Reflection reaches BaseAI.SetAlerted and the MonsterAI field
                    // m_targetCreature. This is repeated every frame while a living player is
                    // within 90 m.
                    AccessTools.Method(typeof(BaseAI), "SetAlerted").Invoke(ai, new object[] { true });
                    AccessTools.Field(typeof(MonsterAI), "m_targetCreature").SetValue(ai, target);
                }
            }

            _aoeTimer += Time.deltaTime;
            // The 27.5 s threshold gives players 2.5 s of warning before the blast.
            if (!_aoeWarned && _aoeTimer >= 27.5f)
            {
                _aoeWarned = true;
                ShowCrystalWarning15m();
            }

            if (_aoeTimer >= 30f)
            {
                // Resetting to 0 discards the frame's overshoot, so each cycle runs slightly over
                // 30 s.
                _aoeTimer = 0f;
                _aoeWarned = false;
                TriggerCrystalNova15m();
            }
        }

        private void ShowCrystalWarning15m()
        {
            // If neither prefab exists, no ring is shown, but the blast still fires on schedule.
            GameObject warnPrefab = ZNetScene.instance.GetPrefab("vfx_Potion_health_medium")
                ?? ZNetScene.instance.GetPrefab("vfx_spawn_small");
            if (warnPrefab == null) return;

            Color warnColor = new Color(1f, 0.35f, 0.05f, 1f);
            int segments = 36;
            for (int i = 0; i < segments; i++)
            {
                // The 36 points are 10° apart. For example, i = 9 gives 90°, placing the point at
                // an offset of (0, 15) on x/z.
                float ang = i * (360f / segments) * Mathf.Deg2Rad;
                Vector3 pos = transform.position + new Vector3(Mathf.Cos(ang) * 15f, 0.25f, Mathf.Sin(ang) * 15f);
                // The ring sits 1.5 below the crystal's pivot, the same height as the blast
                // centre.
                pos.y = transform.position.y - 1.5f;

                GameObject warn = Object.Instantiate(warnPrefab, pos, Quaternion.identity);
                warn.transform.localScale *= 2.4f;

                // Passing true also recolours inactive particle systems. The setter on the main
                // module writes through to the system.
                Component[] pss = warn.GetComponentsInChildren(typeof(ParticleSystem), true);
                for (int j = 0; j < pss.Length; j++)
                {
                    ParticleSystem ps = pss[j] as ParticleSystem;
                    if (ps != null)
                    {
                        ParticleSystem.MainModule main = ps.main;
                        main.startColor = warnColor;
                    }
                }
            }
        }

        private void TriggerCrystalNova15m()
        {
            Vector3 basePos = transform.position;
            Vector3 center = new Vector3(basePos.x, basePos.y - 1.5f, basePos.z);

            GameObject blastPrefab = ZNetScene.instance.GetPrefab("vfx_FireballHit")
                ?? ZNetScene.instance.GetPrefab("vfx_gdking_stomp");
            GameObject boltPrefab = ZNetScene.instance.GetPrefab("fx_lightning_hit");
            GameObject soundPrefab = ZNetScene.instance.GetPrefab("sfx_thunder")
                ?? ZNetScene.instance.GetPrefab("sfx_fireball_hit");

            if (soundPrefab != null)
                Object.Instantiate(soundPrefab, center, Quaternion.identity);

            // The 16 bursts are 22.5° apart. Bolts appear only at even indices, giving 8 lightning
            // strikes.
            int bursts = 16;
            for (int i = 0; i < bursts; i++)
            {
                float ang = i * (360f / bursts) * Mathf.Deg2Rad;
                Vector3 p = center + new Vector3(Mathf.Cos(ang) * 15f, 0.3f, Mathf.Sin(ang) * 15f);

                if (blastPrefab != null)
                {
                    GameObject blast = Object.Instantiate(blastPrefab, p, Quaternion.identity);
                    blast.transform.localScale *= 1.5f;
                }
                if (boltPrefab != null && i % 2 == 0)
                {
                    GameObject bolt = Object.Instantiate(boltPrefab, p, Quaternion.identity);
                    bolt.transform.localScale *= 1.3f;
                }
            }

            List<Character> hits = new List<Character>();
            // The 15 m radius matches the warning ring.
            Character.GetCharactersInRange(center, 15f, hits);
            for (int i = 0; i < hits.Count; i++)
            {
                Character c = hits[i];
                // Skips the crystal itself, dead characters and anything in the Boss faction.
                if (c == null || c == _char || c.IsDead() || c.GetFaction() == Character.Faction.Boss) continue;
                HitData data = new HitData();
                if (_char != null) data.m_attacker = _char.GetZDOID();
                data.m_hitCollider = c.GetCollider();
                data.m_point = c.GetCenterPoint();
                // Pushes each target outward from the centre.
                data.m_dir = (c.transform.position - center).normalized;
                data.m_pushForce = 18f;
                data.m_damage.m_fire = 60f;
                data.m_damage.m_lightning = 60f;
                c.Damage(data);

                Player p = c as Player;
                if (p != null)
                {
                    // Stores an expiry time 4 s ahead, keyed by player ID. A new hit overwrites
                    // the entry and restarts the 4 s.
                    SixthBossPlugin.ShockedPlayers[p.GetPlayerID()] = Time.time + 4f;
                    p.Message(MessageHud.MessageType.TopLeft, SolarFaderLoc.Get("shocked"), 0, null);
                }
            }
        }
    }
}
