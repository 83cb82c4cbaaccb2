/*
 * Runs a lightning boss fight through three Unity components: the boss controller, its orb minions
 * and a timed summoning ritual. Each controller advances float timers in Update; the aura effects
 * play on every client, while timers, strikes and minion upkeep run only where this instance owns
 * the networked object or has no ZNetView. Orbs lock onto the nearest player's position, ring it
 * with markers, then hit that spot two seconds later. The boss forces a thunderstorm, keeps two
 * orbs alive and warns with a 20 m ring before a 20 m area strike. On defeat it drops configured
 * loot and kills a hidden copy of the vanilla Eikthyr so the game's own kill handling runs.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Configs;
using Jotunn.Entities;

namespace SecondBossMod
{
    /// <summary>
    /// Orb minion behaviour: a constant spark aura plus a telegraphed, position-locked lightning
    /// strike on a 15 s cycle.
    /// </summary>
    public class LightningOrbController : MonoBehaviour
    {
        private Character _char;
        private ZNetView _nview;
        /// <summary>
        /// Starts at 4 rather than 0, so the first telegraph comes 9 s after spawn and the first
        /// strike 11 s after spawn; later cycles take the full 15 s.
        /// </summary>
        private float _shootTimer = 4f;
        /// <summary>
        /// Makes the telegraph fire once per cycle, in the first frame the timer passes 13 s.
        /// </summary>
        private bool _orbTelegraphed = false;
        /// <summary>
        /// Vector3.zero means no target is locked; TelegraphOrbShot sets it and
        /// ShootLightningAtPlayer reads and clears it.
        /// </summary>
        private Vector3 _lockedTargetPos = Vector3.zero;
        private float _auraTimer = 0f;

        public void Awake()
        {
            _char = GetComponent(typeof(Character)) as Character;
            _nview = GetComponent(typeof(ZNetView)) as ZNetView;
        }

        private void Update()
        {
            if (_char == null || _char.IsDead()) return;

            // The aura sits before the ownership check so every client sees sparks about every
            // 0.45 s, even though only the owner attacks.
            _auraTimer += Time.deltaTime;
            if (_auraTimer >= 0.45f)
            {
                _auraTimer = 0f;
                GameObject lightningAura = ZNetScene.instance.GetPrefab("vfx_lightning_hit");
                if (lightningAura != null)
                {
                    GameObject vfx = UnityEngine.Object.Instantiate(lightningAura, transform.position + Vector3.up * 1.8f, Quaternion.identity);
                    vfx.transform.localScale *= 0.65f;
                }
            }

            // Non-owners stop here, so the timer and damage run on one machine only; without a
            // ZNetView the orb still acts.
            if (_nview != null && !_nview.IsOwner()) return;

            _shootTimer += Time.deltaTime;

            if (!_orbTelegraphed && _shootTimer >= 13.0f)
            {
                _orbTelegraphed = true;
                TelegraphOrbShot();
            }

            // Two seconds after the telegraph at 13 s the strike fires and the cycle restarts from
            // 0.
            if (_shootTimer >= 15f)
            {
                _shootTimer = 0f;
                _orbTelegraphed = false;
                ShootLightningAtPlayer();
            }
        }

        /// <summary>
        /// Locks the strike position and marks it on the ground with 12 tinted effects in a 4.2 m
        /// circle; if no living player is within 45 m, nothing is locked and the coming strike is
        /// skipped.
        /// </summary>
        private void TelegraphOrbShot()
        {
            Player closestPlayer = Player.GetClosestPlayer(transform.position, 45f);
            if (closestPlayer == null || closestPlayer.IsDead()) return;

            // Only the position at telegraph time is stored, so a player who moves away within the
            // two seconds escapes the 4.5 m blast.
            _lockedTargetPos = closestPlayer.transform.position;

            GameObject telegraph = ZNetScene.instance.GetPrefab("vfx_spawn_small")
                                   ?? ZNetScene.instance.GetPrefab("vfx_Potion_health_medium");
            if (telegraph != null)
            {
                Color telegraphColor = new Color(0.15f, 0.8f, 1f, 1.0f);
                // Each step of 30 degrees places a marker: i = 3 gives 90 degrees, about (0, 0.25,
                // 4.2) from the target.
                for (int i = 0; i < 12; i++)
                {
                    float angle = (i * 360f / 12f) * Mathf.Deg2Rad;
                    Vector3 pos = _lockedTargetPos + new Vector3(Mathf.Cos(angle) * 4.2f, 0.25f, Mathf.Sin(angle) * 4.2f);
                    GameObject spot = UnityEngine.Object.Instantiate(telegraph, pos, Quaternion.identity);
                    spot.transform.localScale *= 1.6f;
                    // Particle start colour and the renderer material tint are both set to light
                    // blue, whichever of "_Color" or "_TintColor" the shader exposes.
                    Component[] pComps = spot.GetComponentsInChildren(typeof(ParticleSystem), true);
                    for (int p = 0; p < pComps.Length; p++)
                    {
                        ParticleSystem ps = pComps[p] as ParticleSystem;
                        if (ps != null)
                        {
                            var main = ps.main;
                            main.startColor = new Color(0.55f, 0.9f, 1f, 1f);
                        }
                    }
                    Component[] rComps = spot.GetComponentsInChildren(typeof(ParticleSystemRenderer), true);
                    for (int r = 0; r < rComps.Length; r++)
                    {
                        ParticleSystemRenderer prend = rComps[r] as ParticleSystemRenderer;
                        if (prend != null && prend.material != null)
                        {
                            if (prend.material.HasProperty("_Color")) prend.material.SetColor("_Color", new Color(0.6f, 0.92f, 1f, 0.9f));
                            if (prend.material.HasProperty("_TintColor")) prend.material.SetColor("_TintColor", new Color(0.6f, 0.92f, 1f, 0.9f));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the position from the last telegraph; a zero position (no target found) cancels the
        /// strike.
        /// </summary>
        private void ShootLightningAtPlayer()
        {
            if (_lockedTargetPos == Vector3.zero) return;

            // Clears the lock before damage so one telegraph can never feed two strikes.
            Vector3 lockedPos = _lockedTargetPos;
            _lockedTargetPos = Vector3.zero;

            GameObject stomp = ZNetScene.instance.GetPrefab("fx_eikthyr_stomp")
                               ?? ZNetScene.instance.GetPrefab("vfx_eikthyr_stomp")
                               ?? ZNetScene.instance.GetPrefab("fx_lightning_hit");
            if (stomp != null) { UnityEngine.Object.Instantiate(stomp, lockedPos + Vector3.up * 0.2f, Quaternion.identity).transform.localScale *= 0.9f; }

            GameObject thunder = ZNetScene.instance.GetPrefab("sfx_thunder") ?? ZNetScene.instance.GetPrefab("sfx_eikthyr_stomp");
            if (thunder != null) UnityEngine.Object.Instantiate(thunder, lockedPos, Quaternion.identity);

            // Every non-Boss-faction living character within 4.5 m of the locked spot takes 8
            // lightning damage with push 10 and stagger 1.8.
            List<Character> victims = new List<Character>();
            Character.GetCharactersInRange(lockedPos, 4.5f, victims);
            for (int i = 0; i < victims.Count; i++)
            {
                Character v = victims[i];
                if (v == null || v.IsDead() || v.GetFaction() == Character.Faction.Boss) continue;
                HitData hit = new HitData();
                if (_char != null) hit.m_attacker = _char.GetZDOID();
                hit.m_hitCollider = v.GetCollider();
                hit.m_point = v.GetCenterPoint();
                // Knockback points away from the orb itself, not from the strike spot.
                hit.m_dir = (v.transform.position - transform.position).normalized;
                hit.m_pushForce = 10f;
                hit.m_staggerMultiplier = 1.8f;
                hit.m_damage.m_lightning = 8f;
                v.Damage(hit);
            }
        }
    }

    /// <summary>
    /// Boss behaviour: storm weather for its lifetime, a bone-spread spark aura, two orb minions
    /// kept alive and a 25 s cycle of ring warning and area lightning.
    /// </summary>
    public class SpiritEikthyrController : MonoBehaviour
    {
        private Character _char;
        private ZNetView _nview;
        /// <summary>
        /// Starting at 8 puts the first ring 14.5 s and the first strike 17 s after spawn; later
        /// strikes come every 25 s.
        /// </summary>
        private float _skyStrikeTimer = 8.0f;
        private bool _telegraphed = false;
        private float _auraTimer = 0f;
        /// <summary>
        /// Grows only while fewer than two orbs live; after 12 s of that, every missing orb is
        /// replaced at once.
        /// </summary>
        private float _orbRespawnTimer = 0f;
        /// <summary>
        /// Makes DropMeadowsAndTinLoot run once even if it is called repeatedly.
        /// </summary>
        private bool _lootDropped = false;

        /// <summary>
        /// References to spawned orbs; destroyed or dead orbs are pruned each owner frame.
        /// </summary>
        private readonly List<GameObject> _orbs = new List<GameObject>();

        public void Awake()
        {
            _char = GetComponent(typeof(Character)) as Character;
            _nview = GetComponent(typeof(ZNetView)) as ZNetView;
        }

        /// <summary>
        /// Storm and orbs start when the boss appears; Start runs on every client, and only the
        /// owner spawns the networked orbs.
        /// </summary>
        private void Start()
        {
            SetStormWeather(true);
            if (_nview == null || _nview.IsOwner()) EnsureTwoOrbs();
        }

        /// <summary>
        /// Ends the forced storm and removes surviving orbs through ZNetScene when the boss object
        /// goes away.
        /// </summary>
        private void OnDestroy()
        {
            SetStormWeather(false);
            for (int i = 0; i < _orbs.Count; i++)
                if (_orbs[i] != null && ZNetScene.instance != null) ZNetScene.instance.Destroy(_orbs[i]);
        }

        /// <summary>
        /// Exceptions from the environment manager are swallowed so weather changes never interrupt
        /// Start, OnDestroy or the loot drop.
        /// </summary>
        private void SetStormWeather(bool active)
        {
            if (EnvMan.instance == null) return;
            try
            {
                if (active) EnvMan.instance.SetForceEnvironment("ThunderStorm");
                else EnvMan.instance.SetForceEnvironment("");
            }
            catch { }
        }

        private void Update()
        {
            if (_char == null || _char.IsDead()) return;

            _auraTimer += Time.deltaTime;
            if (_auraTimer >= 0.35f)
            {
                _auraTimer = 0f;
                GameObject lightningAura = ZNetScene.instance.GetPrefab("fx_lightning_hit")
                                           ?? ZNetScene.instance.GetPrefab("vfx_eikthyr_stomp");
                if (lightningAura != null)
                {
                    // The sparks jump between child transforms for a flicker over the body; index
                    // 0 is skipped because GetComponentsInChildren returns the root's own
                    // transform first.
                    Transform[] bones = GetComponentsInChildren<Transform>(true);
                    Vector3 pos = transform.position + Vector3.up * 1.6f;
                    // With two or fewer transforms the spark stays 1.6 m above the root.
                    if (bones != null && bones.Length > 2)
                    {
                        Transform chosen = bones[UnityEngine.Random.Range(1, bones.Length)];
                        if (chosen != null) pos = chosen.position;
                    }
                    GameObject vfx = UnityEngine.Object.Instantiate(lightningAura, pos, Quaternion.identity);
                    vfx.transform.localScale *= 0.25f;
                    Component[] comps = vfx.GetComponentsInChildren(typeof(ParticleSystem), true);
                    for (int i = 0; i < comps.Length; i++)
                    {
                        ParticleSystem ps = comps[i] as ParticleSystem;
                        // Child particle systems whose names contain flash, smoke or ring are
                        // switched off, leaving only the small sparks at quarter scale.
                        if (ps != null && (ps.gameObject.name.ToLower().Contains("flash") ||
                                           ps.gameObject.name.ToLower().Contains("smoke") ||
                                           ps.gameObject.name.ToLower().Contains("ring"))) ps.gameObject.SetActive(false);
                    }
                }
            }

            // Orb upkeep and strikes run only on the owning client, or where there is no ZNetView.
            if (_nview != null && !_nview.IsOwner()) return;

            // An entry is removed if Unity reports it destroyed, or if it has a Character that is
            // dead; an orb without a Character stays counted.
            _orbs.RemoveAll(o => o == null || o.GetComponent(typeof(Character)) is Character c && c.IsDead());
            if (_orbs.Count < 2)
            {
                _orbRespawnTimer += Time.deltaTime;
                if (_orbRespawnTimer >= 12.0f)
                {
                    _orbRespawnTimer = 0f;
                    EnsureTwoOrbs();
                }
            }

            _skyStrikeTimer += Time.deltaTime;

            // The ring warning goes up 2.5 s before the strike at 25 s.
            if (!_telegraphed && _skyStrikeTimer >= 22.5f)
            {
                _telegraphed = true;
                ShowLightningRing20m();
            }

            if (_skyStrikeTimer >= 25f)
            {
                _skyStrikeTimer = 0f;
                _telegraphed = false;
                TriggerSkyLightning20m();
            }
        }

        /// <summary>
        /// Fills the list up to two orbs, each on a 4.5 m circle around the boss and 2.2 m up;
        /// without the orb prefab it returns and the list stays short.
        /// </summary>
        private void EnsureTwoOrbs()
        {
            GameObject orbPrefab = ZNetScene.instance.GetPrefab("Minion_LightningOrb");
            if (orbPrefab == null) return;

            while (_orbs.Count < 2)
            {
                // Normalizing the random point pushes it onto the circle's edge, so orbs never
                // spawn inside the boss.
                Vector2 off = UnityEngine.Random.insideUnitCircle.normalized * 4.5f;
                GameObject o = UnityEngine.Object.Instantiate(orbPrefab, transform.position + new Vector3(off.x, 2.2f, off.y), Quaternion.identity);
                _orbs.Add(o);
            }
        }

        /// <summary>
        /// Shows the strike radius: a large core effect over the boss and 48 tinted markers on a 20
        /// m circle, matching TriggerSkyLightning20m's damage range.
        /// </summary>
        private void ShowLightningRing20m()
        {
            GameObject ringPrefab = ZNetScene.instance.GetPrefab("vfx_Potion_health_medium")
                                    ?? ZNetScene.instance.GetPrefab("vfx_spawn_small");
            if (ringPrefab == null) return;

            Color lightningBlue = new Color(0.15f, 0.85f, 1.0f, 1.0f);

            GameObject core = UnityEngine.Object.Instantiate(ringPrefab, transform.position + Vector3.up * 2.5f, Quaternion.identity);
            core.transform.localScale *= 4.5f;

            // Markers sit 7.5 degrees apart; i = 12 gives 90 degrees, 20 m along z from the boss.
            for (int i = 0; i < 48; i++)
            {
                float angle = (i * 360f / 48f) * Mathf.Deg2Rad;
                Vector3 pos = transform.position + new Vector3(Mathf.Cos(angle) * 20f, 0.3f, Mathf.Sin(angle) * 20f);

                // Snaps each marker to the terrain plus 0.35 m so it is not buried or floating on
                // slopes.
                if (ZoneSystem.instance != null)
                    pos.y = ZoneSystem.instance.GetGroundHeight(pos) + 0.35f;

                GameObject spot = UnityEngine.Object.Instantiate(ringPrefab, pos, Quaternion.identity);
                spot.transform.localScale *= 2.8f;

                Component[] pComps = spot.GetComponentsInChildren(typeof(ParticleSystem), true);
                for (int p = 0; p < pComps.Length; p++)
                {
                    ParticleSystem ps = pComps[p] as ParticleSystem;
                    if (ps != null)
                    {
                        var main = ps.main;
                        main.startColor = new Color(0.55f, 0.9f, 1f, 1f);
                    }
                }
                Component[] rComps = spot.GetComponentsInChildren(typeof(ParticleSystemRenderer), true);
                for (int r = 0; r < rComps.Length; r++)
                {
                    ParticleSystemRenderer prend = rComps[r] as ParticleSystemRenderer;
                    if (prend != null && prend.material != null)
                    {
                        if (prend.material.HasProperty("_Color")) prend.material.SetColor("_Color", new Color(0.6f, 0.92f, 1f, 0.9f));
                        if (prend.material.HasProperty("_TintColor")) prend.material.SetColor("_TintColor", new Color(0.6f, 0.92f, 1f, 0.9f));
                    }
                }
            }
        }

        /// <summary>
        /// Plays thunder and effects, then damages by distance alone: the 14 scattered effects are
        /// only visual and do not aim the damage.
        /// </summary>
        private void TriggerSkyLightning20m()
        {
            GameObject lightningStomp = ZNetScene.instance.GetPrefab("fx_eikthyr_stomp")
                                        ?? ZNetScene.instance.GetPrefab("vfx_eikthyr_stomp")
                                        ?? ZNetScene.instance.GetPrefab("fx_lightning_hit");
            GameObject thunder = ZNetScene.instance.GetPrefab("sfx_thunder") ?? ZNetScene.instance.GetPrefab("sfx_eikthyr_stomp");
            if (thunder != null) UnityEngine.Object.Instantiate(thunder, transform.position, Quaternion.identity);

            if (lightningStomp != null)
            {
                GameObject mainStomp = UnityEngine.Object.Instantiate(lightningStomp, transform.position + Vector3.up * 0.5f, Quaternion.identity);
                mainStomp.transform.localScale *= 2.2f;

                // Each extra effect lands at a random point within 19 m, snapped to the ground
                // plus 0.3 m.
                for (int i = 0; i < 14; i++)
                {
                    Vector2 p = UnityEngine.Random.insideUnitCircle * 19.0f;
                    Vector3 anchor = transform.position + new Vector3(p.x, 0.3f, p.y);

                    if (ZoneSystem.instance != null)
                        anchor.y = ZoneSystem.instance.GetGroundHeight(anchor) + 0.3f;

                    GameObject subStomp = UnityEngine.Object.Instantiate(lightningStomp, anchor, Quaternion.identity);
                    subStomp.transform.localScale *= 1.35f;
                }
            }

            // Every living character within 20 m except the boss itself and Boss-faction units
            // takes 26 lightning damage, push 18 and stagger 2.5, regardless of line of sight.
            List<Character> targets = new List<Character>();
            Character.GetCharactersInRange(transform.position, 20.0f, targets);
            for (int i = 0; i < targets.Count; i++)
            {
                Character v = targets[i];
                if (v == null || v == _char || v.IsDead() || v.GetFaction() == Character.Faction.Boss) continue;
                HitData hit = new HitData();
                if (_char != null) hit.m_attacker = _char.GetZDOID();
                hit.m_hitCollider = v.GetCollider();
                hit.m_point = v.GetCenterPoint();
                hit.m_dir = (v.transform.position - transform.position).normalized;
                hit.m_pushForce = 18f;
                hit.m_staggerMultiplier = 2.5f;
                hit.m_damage.m_lightning = 26f;
                v.Damage(hit);
            }
        }

        /// <summary>
        /// Defeat handling: configured loot, storm off, a centre message, then a hidden vanilla
        /// Eikthyr killed at once so the game processes that boss's kill.
        /// </summary>
        public void DropMeadowsAndTinLoot()
        {
            if (_lootDropped) return;
            _lootDropped = true;
            SetStormWeather(false);

            // Loot comes from the mod's configuration under the key "2_SpiritEikthyr", spawned at
            // the boss position.
            AdditionalBossesMod.BossLootConfig.DropConfiguredLoot("2_SpiritEikthyr", transform.position);

            if (MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Дух Эйктюра побеждён!", 0, null);

            try
            {
                // The whole proxy sequence sits in try/catch; failure is logged as a warning and
                // configured loot has already dropped.
                GameObject vanillaPrefab = ZNetScene.instance.GetPrefab("Eikthyr");
                if (vanillaPrefab != null)
                {
                    SecondBossPlugin.IsProxyLoot = true;
                    GameObject dummyVanilla = UnityEngine.Object.Instantiate(vanillaPrefab, transform.position + Vector3.up * 0.5f, Quaternion.identity);
                    dummyVanilla.name = "Eikthyr";
                    // Shrinking to 1 percent and disabling renderers, colliders and audio keeps
                    // the copy unseen and unhittable for its short life.
                    dummyVanilla.transform.localScale = new Vector3(0.01f, 0.01f, 0.01f);

                    // Non-persistent, so the copy is not saved with the world.
                    ZNetView nv = dummyVanilla.GetComponent(typeof(ZNetView)) as ZNetView;
                    if (nv != null) nv.m_persistent = false;

                    Component[] rComps = dummyVanilla.GetComponentsInChildren(typeof(Renderer), true);
                    for (int i = 0; i < rComps.Length; i++)
                    {
                        Renderer r = rComps[i] as Renderer;
                        if (r != null) r.enabled = false;
                    }
                    Component[] colComps = dummyVanilla.GetComponentsInChildren(typeof(Collider), true);
                    for (int i = 0; i < colComps.Length; i++)
                    {
                        Collider col = colComps[i] as Collider;
                        if (col != null) col.enabled = false;
                    }
                    Component[] aComps = dummyVanilla.GetComponentsInChildren(typeof(AudioSource), true);
                    for (int i = 0; i < aComps.Length; i++)
                    {
                        AudioSource ac = aComps[i] as AudioSource;
                        if (ac != null) ac.enabled = false;
                    }

                    Character vc = dummyVanilla.GetComponent(typeof(Character)) as Character;
                    CharacterDrop vd = dummyVanilla.GetComponent(typeof(CharacterDrop)) as CharacterDrop;
                    if (vd != null) vd.m_drops.Clear(); // OUR configured loot is the only source

                    if (vc != null)
                    {
                        // Empty effect lists and no global key stop death effects, hit effects and
                        // key setting on the copy's death.
                        vc.m_deathEffects = new EffectList();
                        vc.m_hitEffects = new EffectList();
                        vc.m_defeatSetGlobalKey = "";
                        vc.m_boss = true; // ⚔️ IDENTIFIED as Boss here
                        vc.m_health = 1f;

                        // Matching the spirit's level keeps level-dependent handling of the copy
                        // in line with the defeated boss.
                        if (_char != null) vc.SetLevel(_char.GetLevel());

                        // The kill is credited to the nearest player within 60 m, or else the
                        // local player; if neither exists the hit has no attacker.
                        Player p = Player.GetClosestPlayer(transform.position, 60f) ?? Player.m_localPlayer;
                        HitData hit = new HitData();
                        if (p != null) hit.m_attacker = p.GetZDOID();
                        hit.m_point = dummyVanilla.transform.position;
                        hit.m_damage.m_blunt = 999999f;
                        hit.m_hitType = HitData.HitType.PlayerHit;

                        // IsProxyLoot stays true only while Damage runs, and finally clears it
                        // even if Damage throws; BlockVanillaDropsUntil marks a time 15 s ahead.
                        SecondBossPlugin.IsProxyLoot = true;
                        SecondBossPlugin.BlockVanillaDropsUntil = Time.time + 15f;
                        try { vc.Damage(hit); }
                        finally { SecondBossPlugin.IsProxyLoot = false; }
                    }
                    if (vc != null) vc.m_boss = false; // Restore boss immediately
                    // The copy lives 0.35 s after the hit so its death processing can run before
                    // removal.
                    UnityEngine.Object.Destroy(dummyVanilla, 0.35f);
                }
            }
            catch (Exception ex) { UnityEngine.Debug.LogWarning("[SecondBoss] Proxy loot trigger: " + ex.Message); }
        }

        /// <summary>
        /// Drops one stack of the named item at a random spot within 1.5 m of a point 1.5 m above
        /// the boss; an unknown prefab or an amount of 0 or less drops nothing.
        /// </summary>
        private void SpawnStack(string itemName, int amount)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(itemName);
            if (prefab == null || amount <= 0) return;
            Vector3 pos = transform.position + Vector3.up * 1.5f + UnityEngine.Random.insideUnitSphere * 1.5f;
            GameObject drop = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            ItemDrop comp = drop.GetComponent(typeof(ItemDrop)) as ItemDrop;
            if (comp != null) comp.SetStack(amount);
        }
    }

    /// <summary>
    /// Self-removing summon marker: music, sound and pulsing effects, then after Delay seconds a
    /// blast and the boss spawn at its position.
    /// </summary>
    public class DelayedBossRitual : MonoBehaviour
    {
        public string BossPrefabName;
        public int BossLevel = 1;
        public float Delay = 6.0f;

        private float _timer = 0f;
        private float _fxTimer = 0f;
        private bool _done = false;

        /// <summary>
        /// Fields are set after AddComponent; this works because they are first read in Start and
        /// Update, which run later, not in Awake.
        /// </summary>
        public static void Schedule(string prefabName, Vector3 pos, int level, float delay)
        {
            GameObject obj = new GameObject("BossRitual_" + prefabName);
            obj.transform.position = pos;
            DelayedBossRitual ritual = obj.AddComponent(typeof(DelayedBossRitual)) as DelayedBossRitual;
            ritual.BossPrefabName = prefabName;
            ritual.BossLevel = level;
            ritual.Delay = delay;
        }

        private void Start()
        {
            if (MusicMan.instance != null) MusicMan.instance.TriggerMusic("boss_eikthyr");
            SpawnRitualPulse(2.5f);
            GameObject spawnSnd = ZNetScene.instance != null ? (ZNetScene.instance.GetPrefab("sfx_spawn") ?? ZNetScene.instance.GetPrefab("sfx_thunder")) : null;
            if (spawnSnd != null) UnityEngine.Object.Instantiate(spawnSnd, transform.position, Quaternion.identity);
        }

        private void SpawnRitualPulse(float scaleMult)
        {
            if (ZNetScene.instance == null) return;
            GameObject pulse = ZNetScene.instance.GetPrefab("vfx_spawn_small") ?? ZNetScene.instance.GetPrefab("vfx_Potion_health_medium");
            if (pulse != null)
            {
                GameObject vfx = UnityEngine.Object.Instantiate(pulse, transform.position + Vector3.up * 0.6f, Quaternion.identity);
                vfx.transform.localScale *= scaleMult;
            }
        }

        /// <summary>
        /// A pulse plays each second; with Delay 6 that is about six 2.2-scale pulses after the
        /// 2.5-scale one from Start.
        /// </summary>
        private void Update()
        {
            if (_done) return;
            _timer += Time.deltaTime;
            _fxTimer += Time.deltaTime;

            if (_fxTimer >= 1.0f)
            {
                _fxTimer = 0f;
                SpawnRitualPulse(2.2f);
            }

            if (_timer >= Delay)
            {
                // Set before spawning so the remaining frame before Destroy takes effect cannot
                // spawn a second boss.
                _done = true;

                if (ZNetScene.instance != null)
                {
                    GameObject finalBlast = ZNetScene.instance.GetPrefab("vfx_gdking_stomp") ?? ZNetScene.instance.GetPrefab("vfx_spawn_small");
                    if (finalBlast != null)
                    {
                        GameObject blast = UnityEngine.Object.Instantiate(finalBlast, transform.position + Vector3.up * 0.5f, Quaternion.identity);
                        blast.transform.localScale *= 2.8f;
                    }

                    GameObject bossPrefab = ZNetScene.instance.GetPrefab(BossPrefabName);
                    if (bossPrefab != null)
                    {
                        GameObject spawned = UnityEngine.Object.Instantiate(bossPrefab, transform.position, Quaternion.identity);
                        Character character = spawned.GetComponent(typeof(Character)) as Character;
                        if (character != null) character.SetLevel(BossLevel);
                    }
                }
                // The marker is destroyed even when ZNetScene or the boss prefab is missing, so a
                // bad prefab name only ends the ritual.
                UnityEngine.Object.Destroy(gameObject);
            }
        }
    }
}
