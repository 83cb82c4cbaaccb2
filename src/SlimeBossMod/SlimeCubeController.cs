/*
 * Runs a phase-cycling slime boss and a timed boss-spawning ritual as two Unity components.
 * SlimeCubeController animates its cube on every client, while only the network owner advances the
 * 15-second area-blast cycle and the 60-second phase switch, which the other clients follow.
 * ApplyPhase rewrites speed, resistances and colour and summons minions, and the blast reads the
 * current phase to choose its colour, effects and damage type. DropStackedSwampLoot runs once: it
 * drops configured loot, then spawns a hidden, shrunken Bonemass copy and kills it with a
 * player-attributed hit while SlimeBossPlugin flags are set. DelayedBossRitual is created through
 * Schedule, pulses effects each second and instantiates the named boss once its delay elapses, then
 * destroys itself.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Utils;
using Jotunn.Managers;

namespace SlimeBossMod
{
    /// <summary>
    /// Expects a Character and usually a ZNetView on the same object, and optionally a child named
    /// VisualSlimeCube that carries the pulsing mesh, light and material.
    /// </summary>
    public class SlimeCubeController : MonoBehaviour
    {
        /// <summary>
        /// Starts as Poison to match the phase that Start applies.
        /// </summary>
        private SlimePhase _phase = SlimePhase.Poison;
        private float _phaseTimer = 0f;
        /// <summary>
        /// Starting at 6 puts the first telegraph 6.5 s after spawn and the first blast at 9 s.
        /// After that, each cycle lasts a full 15 s.
        /// </summary>
        private float _aoeTimer = 6f;
        /// <summary>
        /// Makes sure the warning ring is spawned only once per cycle, in the window between 12.5 s
        /// and 15 s.
        /// </summary>
        private bool _aoeTelegraphed = false;
        /// <summary>
        /// Index into the post-shield minion types. -1 matches no index, so the first roll is never
        /// bumped.
        /// </summary>
        private int _lastMassType = -1;
        /// <summary>
        /// Keeps loot and the proxy kill from happening twice if DropStackedSwampLoot is called
        /// again.
        /// </summary>
        private bool _lootDropped = false;
        private Character _char;
        private ZNetView _nview;
        private Transform _visualCube;
        /// <summary>
        /// Filled by SpawnGroup and pruned every frame in Update.
        /// </summary>
        private readonly List<GameObject> _minions = new List<GameObject>();

        public void Awake()
        {
            _char = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
            // Find returns null when there is no such child, and every use below checks for that.
            _visualCube = transform.Find("VisualSlimeCube");
        }

        private void Start()
        {
            if (_char != null) _char.m_boss = true;
            // The initial Poison phase spawns its normal wave of two archers, with no post-shield
            // wave. A boss that has already started, or that another peer owns, only takes the
            // phase stored on its ZDO.
            ZDO zdo = _nview != null ? _nview.GetZDO() : null;
            if (zdo != null && (!_nview.IsOwner() || zdo.GetBool("slime_started", false))) ApplyPhase((SlimePhase)zdo.GetInt("slime_phase", (int)SlimePhase.Poison), false, false);
            else { if (zdo != null) zdo.Set("slime_started", true); ApplyPhase(SlimePhase.Poison, true, false); }
        }

        private void Update()
        {
            // Once the boss is dead, both the visual pulse and the timers stop.
            if (_char == null || _char.IsDead()) return;
            // The null test also catches destroyed minions, because Unity's equality treats
            // destroyed objects as null.
            _minions.RemoveAll(m => m == null || (m.GetComponent<Character>() is Character c && c.IsDead()));

            if (_visualCube != null)
            {
                // The pulse swings between -1 and 1 with a period of about 1.8 s (2π / 3.5).
                float pulse = Mathf.Sin(Time.time * 3.5f);
                float wobble = pulse * 0.1f;
                // Squash and stretch: at pulse 1 the scale is (2.0, 1.8, 2.0), and at -1 it is
                // (1.8, 2.0, 1.8).
                _visualCube.localScale = new Vector3(1.9f + wobble, 1.9f - wobble, 1.9f + wobble);
                if (_visualCube.GetComponent<Renderer>() is Renderer r && r.material != null && r.material.HasProperty("_EmissionColor"))
                {
                    Color c = r.material.HasProperty("_Color") ? r.material.GetColor("_Color") : Color.green;
                    // The emission multiplier runs from 1.5 at pulse -1 to 3.0 at pulse 1. It
                    // falls back to green when the material has no _Color.
                    r.material.SetColor("_EmissionColor", c * (1.5f + ((pulse + 1f) * 0.75f)));
                }
                if (_visualCube.GetComponent<Light>() is Light light)
                    light.intensity = (_phase == SlimePhase.Shield ? 7.5f : 3.2f) + ((pulse + 1f) * 1.2f);

                // The roll happens every frame, so the number of sparks per second grows with
                // frame rate.
                if (_phase == SlimePhase.Shield && UnityEngine.Random.value < 0.12f)
                {
                    GameObject zap = ZNetScene.instance.GetPrefab("vfx_Potion_health_medium") ?? ZNetScene.instance.GetPrefab("vfx_blob_attack");
                    if (zap != null)
                    {
                        // Normalizing the random point gives a direction, which is then scaled so
                        // sparks land on a ring 3.2 to 4.8 m out.
                        Vector2 off = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(3.2f, 4.8f);
                        GameObject fx = UnityEngine.Object.Instantiate(zap, transform.position + new Vector3(off.x, UnityEngine.Random.Range(0.5f, 3.5f), off.y), Quaternion.identity);
                        fx.transform.localScale *= 1.8f;
                        TintParticles(fx, new Color(0.8f, 0.1f, 1f, 1f));
                    }
                }
            }

            // Everything above runs on every client, and other clients follow the owner's phase.
            // The timers below run only for the owner, or for any instance that has no ZNetView.
            if (_nview != null && !_nview.IsOwner())
            {
                int shared = _nview.GetZDO() != null ? _nview.GetZDO().GetInt("slime_phase", (int)_phase) : (int)_phase;
                if (shared != (int)_phase) ApplyPhase((SlimePhase)shared, false, false);
                return;
            }

            _aoeTimer += Time.deltaTime;
            // The warning ring appears 2.5 s before the blast.
            if (!_aoeTelegraphed && _aoeTimer >= 12.5f) { _aoeTelegraphed = true; ShowAoeTelegraph20m(); }
            if (_aoeTimer >= 15.0f)
            {
                _aoeTimer = 0f;
                _aoeTelegraphed = false;
                TriggerSlimeNova20m();
            }

            _phaseTimer += Time.deltaTime;
            if (_phaseTimer >= 60f)
            {
                _phaseTimer = 0f;
                bool wasShield = _phase == SlimePhase.Shield;
                // The roll gives 0 to 3, since the int Range excludes its upper bound. A roll
                // equal to the current phase's number is bumped by one, wrapping 3 to 0, so a
                // phase never repeats.
                int next = UnityEngine.Random.Range(0, 4);
                if (next == (int)_phase) next = (next + 1) % 4;
                SlimePhase target = (SlimePhase)next;
                // Entering Shield skips the normal wave. Leaving Shield adds a post-shield wave on
                // top of the new phase's normal wave, so four minions appear.
                ApplyPhase(target, target != SlimePhase.Shield, wasShield);
            }
        }

        /// <summary>
        /// Sets startColor only, so only particles emitted after this call take the tint.
        /// </summary>
        private void TintParticles(GameObject fx, Color c)
        {
            // The non-generic GetComponentsInChildren returns Component[], which is why each
            // element is cast to ParticleSystem.
            foreach (var comp in fx.GetComponentsInChildren(typeof(ParticleSystem), true))
                if (comp is ParticleSystem ps)
                {
                    var main = ps.main;
                    main.startColor = c;
                }
        }

        public void DropStackedSwampLoot()
        {
            if (_lootDropped) return;
            // The flag is set before any work, so a failure further down still counts as dropped.
            _lootDropped = true;
            AdditionalBossesMod.BossLootConfig.DropConfiguredLoot("1_SlimeCube", transform.position);
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, "Первородный Куб Слизи распался!", 0, null, false, true);

            try
            {
                // A real Bonemass is instantiated and then made invisible, silent and
                // non-colliding before it is killed.
                GameObject prefab = ZNetScene.instance.GetPrefab("Bonemass");
                if (prefab != null)
                {
                    GameObject proxy = UnityEngine.Object.Instantiate(prefab, transform.position + Vector3.up * 0.5f, Quaternion.identity);
                    proxy.name = "Bonemass";
                    // Empty messages keep the proxy from announcing itself.
                    if (proxy.GetComponent<MonsterAI>() is MonsterAI ai) { ai.m_deathMessage = ""; ai.m_alertedMessage = ""; }
                    proxy.transform.localScale = new Vector3(0.01f, 0.01f, 0.01f);
                    // A non-persistent view keeps the proxy out of saved world data.
                    if (proxy.GetComponent<ZNetView>() is ZNetView zv) zv.m_persistent = false;
                    foreach (Renderer r in proxy.GetComponentsInChildren(typeof(Renderer), true)) if (r != null) r.enabled = false;
                    foreach (Collider c in proxy.GetComponentsInChildren(typeof(Collider), true)) if (c != null) c.enabled = false;
                    foreach (AudioSource src in proxy.GetComponentsInChildren(typeof(AudioSource), true)) if (src != null) src.enabled = false;

                    Character ch = proxy.GetComponent<Character>();
                    var dropper = proxy.GetComponent<CharacterDrop>();
                    // The proxy's own drop table is emptied, and its death and hit effects are
                    // replaced with empty lists below.
                    if (dropper != null) dropper.m_drops.Clear();
                    if (ch != null)
                    {
                        ch.m_deathEffects = new EffectList();
                        ch.m_hitEffects = new EffectList();
                        ch.m_defeatSetGlobalKey = "";
                        ch.m_boss = true;
                        // With 1 health, the 999999 blunt hit below is certain to kill it.
                        ch.m_health = 1f;
                        if (_char != null) ch.SetLevel(_char.GetLevel());
                        // Uses the closest player within 60 m, or else the local player. If
                        // neither exists, the hit has no attacker.
                        Player attacker = Player.GetClosestPlayer(transform.position, 60f) ?? Player.m_localPlayer;
                        var hit = new HitData();
                        if (attacker != null) hit.m_attacker = attacker.GetZDOID();
                        hit.m_point = proxy.transform.position;
                        hit.m_damage.m_blunt = 999999f;
                        hit.m_hitType = HitData.HitType.PlayerHit;
                        // These plugin flags frame the kill. IsProxyLoot is cleared in finally
                        // even if Damage throws, while the block window stays open for 3 s.
                        SlimeBossPlugin.IsProxyLoot = true;
                        SlimeBossPlugin.BlockBonemassDropsUntil = Time.time + 3f;
                        try { ch.Damage(hit); } finally { SlimeBossPlugin.IsProxyLoot = false; }
                    }
                    // Cleared again after the kill.
                    if (ch != null) ch.m_boss = false;
                    // The 0.35 s delay lets the death go through before the object is removed.
                    UnityEngine.Object.Destroy(proxy, 0.35f);
                }
            }
            catch (Exception ex) { Debug.LogWarning("[SlimeBoss] Proxy loot trigger: " + ex.Message); }
        }

        /// <summary>
        /// Does nothing for a missing prefab or an amount below 1. Otherwise it places one stack
        /// inside a 1.5 m sphere centred 1.5 m above the boss.
        /// </summary>
        private void SpawnStack(string itemName, int amount)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(itemName);
            if (prefab == null || amount < 1) return;
            Vector3 pos = transform.position + Vector3.up * 1.5f + UnityEngine.Random.insideUnitSphere * 1.5f;
            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            if (go.GetComponent<ItemDrop>() is ItemDrop drop) drop.SetStack(amount);
        }

        private void ShowAoeTelegraph20m()
        {
            // Shield, like any other phase not listed, falls through to purple.
            Color c = _phase == SlimePhase.Fire ? new Color(1f, 0.25f, 0.05f, 1f) : _phase == SlimePhase.Frost ? new Color(0.05f, 0.5f, 1f, 1f) : _phase == SlimePhase.Poison ? new Color(0.2f, 1f, 0.2f, 1f) : new Color(0.9f, 0.2f, 1f, 1f);
            GameObject zap = ZNetScene.instance.GetPrefab("vfx_Potion_health_medium") ?? ZNetScene.instance.GetPrefab("vfx_blob_attack");
            if (zap == null) return;
            // Places 24 markers every 15° on a 20 m circle, the same radius the blast uses.
            for (int i = 0; i < 24; i++)
            {
                float angle = i * 360f / 24f * Mathf.Deg2Rad;
                Vector3 warnPos = transform.position + new Vector3(Mathf.Cos(angle) * 20f, 0.2f, Mathf.Sin(angle) * 20f);
                // Without a ZoneSystem, the markers keep a fixed height of 0.2 above the boss
                // origin instead of snapping to the ground.
                if (ZoneSystem.instance != null) warnPos.y = ZoneSystem.instance.GetGroundHeight(warnPos) + 0.25f;
                GameObject fx = UnityEngine.Object.Instantiate(zap, warnPos, Quaternion.identity);
                fx.transform.localScale *= 2.4f;
                TintParticles(fx, c);
            }
        }

        private void TriggerSlimeNova20m()
        {
            // Poison uses the stomp effect. Each lookup falls back to stomp and then to blob
            // attack if a prefab is missing.
            string impactEffect = _phase == SlimePhase.Fire ? "fx_fireball_staff_explosion" : _phase == SlimePhase.Frost ? "vfx_dragon_icebreath" : _phase == SlimePhase.Shield ? "vfx_lightning_hit" : "vfx_gdking_stomp";
            GameObject fx = ZNetScene.instance.GetPrefab(impactEffect) ?? ZNetScene.instance.GetPrefab("vfx_gdking_stomp") ?? ZNetScene.instance.GetPrefab("vfx_blob_attack");
            Color tint = _phase == SlimePhase.Fire ? new Color(1f, 0.2f, 0.05f, 1f) : _phase == SlimePhase.Frost ? new Color(0.05f, 0.5f, 1f, 1f) : _phase == SlimePhase.Poison ? new Color(0.2f, 1f, 0.2f, 1f) : new Color(0.9f, 0.2f, 1f, 1f);
            // The stomp sound plays even when no visual effect prefab is found.
            GameObject audio = ZNetScene.instance.GetPrefab("sfx_gdking_stomp");
            if (audio != null) UnityEngine.Object.Instantiate(audio, transform.position, Quaternion.identity);

            if (fx != null)
            {
                GameObject centerEffect = UnityEngine.Object.Instantiate(fx, transform.position + Vector3.up * 1.2f, Quaternion.identity);
                centerEffect.transform.localScale *= 4.0f;
                TintParticles(centerEffect, tint);
                // Fire and Poison share the fireball-hit ring. If the ring prefab is missing, the
                // centre effect is reused.
                string ringEffect = _phase == SlimePhase.Frost ? "vfx_ice_hit" : _phase == SlimePhase.Shield ? "vfx_lightning_hit" : "vfx_FireballHit";
                GameObject ring = ZNetScene.instance.GetPrefab(ringEffect) ?? fx;
                // Places 16 ring effects every 22.5°, at a fixed 0.8 m above the boss origin and
                // not ground-snapped.
                for (int r = 0; r < 16; r++)
                {
                    float a = r * 360f / 16f * Mathf.Deg2Rad;
                    Vector3 o = new Vector3(Mathf.Cos(a) * 20f, 0.8f, Mathf.Sin(a) * 20f);
                    GameObject rf = UnityEngine.Object.Instantiate(ring, transform.position + o, Quaternion.identity);
                    rf.transform.localScale *= 2.0f;
                    TintParticles(rf, tint);
                }
            }

            List<Character> targets = new List<Character>();
            Character.GetCharactersInRange(transform.position, 20f, targets);
            foreach (Character target in targets)
            {
                // Skips the boss itself, the dead, and anything in the Boss faction. Every other
                // character in range, players included, is hit.
                if (target == null || target == _char || target.IsDead() || target.GetFaction() == Character.Faction.Boss) continue;
                try
                {
                    var hit = new HitData();
                    hit.m_point = target.GetCenterPoint();
                    // The hit direction points away from the boss, so the 15 push knocks targets
                    // outward.
                    hit.m_dir = (target.transform.position - transform.position).normalized;
                    hit.m_pushForce = 15f;
                    hit.m_hitCollider = target.GetCollider();
                    // Damage per phase is 135 fire, 45 frost or 90 poison. Shield, as the
                    // remaining case, deals 110 lightning.
                    if (_phase == SlimePhase.Fire) hit.m_damage.m_fire = 135f;
                    else if (_phase == SlimePhase.Frost) hit.m_damage.m_frost = 45f;
                    else if (_phase == SlimePhase.Poison) hit.m_damage.m_poison = 90f;
                    else hit.m_damage.m_lightning = 110f;
                    // The empty catch keeps one failing target from stopping damage to the rest.
                    target.Damage(hit);
                }
                catch { }
            }
        }

        /// <summary>
        /// normalWave spawns the phase's own pair of minions. postShieldSingleTypeWave adds a pair
        /// of one type chosen at random.
        /// </summary>
        private void ApplyPhase(SlimePhase phase, bool normalWave, bool postShieldSingleTypeWave)
        {
            // Must be set before SetRes, which reads _phase to decide lightning immunity. The owner
            // stores it on the ZDO for the other clients.
            _phase = phase;
            if (_nview != null && _nview.IsOwner() && _nview.GetZDO() != null) _nview.GetZDO().Set("slime_phase", (int)phase);
            if (_char != null)
            {
                bool shield = phase == SlimePhase.Shield;
                // In Shield the boss is invulnerable but fast. In other phases it crawls at 1.1
                // walk and 1.3 run.
                _char.m_speed = shield ? 6.2f : 1.1f;
                _char.m_runSpeed = shield ? 7.2f : 1.3f;
            }

            string msg = phase == SlimePhase.Fire ? "p_fire" : phase == SlimePhase.Frost ? "p_frost" : phase == SlimePhase.Poison ? "p_poison" : "p_shield";
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, SlimeLoc.Get(msg), 0, null, false, true);

            if (phase == SlimePhase.Fire)
            {
                // Argument order is fire, frost, poison, slash, pierce, blunt. Fire phase is
                // immune to fire and slash and very weak to frost.
                SetRes(HitData.DamageModifier.Immune, HitData.DamageModifier.VeryWeak, HitData.DamageModifier.Resistant, HitData.DamageModifier.Immune, HitData.DamageModifier.Resistant, HitData.DamageModifier.Normal);
                SlimeBossPlugin.ApplySlimeLook(gameObject, new Color(1f, 0.04f, 0.01f, 0.92f), false);
                if (normalWave) SpawnGroup("Minion_SlimeDvergerMage", 2);
            }
            else if (phase == SlimePhase.Frost)
            {
                // Frost phase is very weak to fire and immune to frost and pierce.
                SetRes(HitData.DamageModifier.VeryWeak, HitData.DamageModifier.Immune, HitData.DamageModifier.Resistant, HitData.DamageModifier.Normal, HitData.DamageModifier.Immune, HitData.DamageModifier.Resistant);
                SlimeBossPlugin.ApplySlimeLook(gameObject, new Color(0.01f, 0.32f, 1f, 0.95f), false);
                if (normalWave) SpawnGroup("Minion_DeepNorthImp", 2);
            }
            else if (phase == SlimePhase.Poison)
            {
                // Poison phase is weak to fire and immune to poison and blunt.
                SetRes(HitData.DamageModifier.Weak, HitData.DamageModifier.Resistant, HitData.DamageModifier.Immune, HitData.DamageModifier.Resistant, HitData.DamageModifier.Normal, HitData.DamageModifier.Immune);
                SlimeBossPlugin.ApplySlimeLook(gameObject, new Color(0.05f, 1f, 0.1f, 0.92f), false);
                if (normalWave) SpawnGroup("Minion_SlimeDraugrArcher", 2);
            }
            else if (phase == SlimePhase.Shield)
            {
                // Together with the Shield lightning rule in SetRes, this leaves nothing SetRes
                // names that can hurt the boss.
                SetRes(HitData.DamageModifier.Immune, HitData.DamageModifier.Immune, HitData.DamageModifier.Immune, HitData.DamageModifier.Immune, HitData.DamageModifier.Immune, HitData.DamageModifier.Immune);
                SlimeBossPlugin.ApplySlimeLook(gameObject, new Color(0.85f, 0.04f, 1f, 0.96f), false);
            }

            if (postShieldSingleTypeWave)
            {
                string[] types = new[] { "Minion_SlimeDraugrArcher", "Minion_SlimeDvergerMage", "Minion_DeepNorthImp" };
                int r = UnityEngine.Random.Range(0, types.Length);
                // Avoids repeating the previous post-shield type. For example, if the last wave
                // was type 1 and the roll is 1 again, type 2 spawns.
                if (r == _lastMassType) r = (r + 1) % types.Length;
                _lastMassType = r;
                SpawnGroup(types[r], 2);
            }
        }

        private void SetRes(HitData.DamageModifier fire, HitData.DamageModifier frost, HitData.DamageModifier poison, HitData.DamageModifier slash, HitData.DamageModifier pierce, HitData.DamageModifier blunt)
        {
            if (_char == null) return;
            // A fresh struct replaces all modifiers, so any damage type not listed keeps the
            // struct's default. Spirit is set to immune in every phase.
            _char.m_damageModifiers = new HitData.DamageModifiers
            {
                m_fire = fire, m_frost = frost, m_poison = poison, m_slash = slash, m_pierce = pierce, m_blunt = blunt,
                m_lightning = _phase == SlimePhase.Shield ? HitData.DamageModifier.Immune : HitData.DamageModifier.Normal,
                m_spirit = HitData.DamageModifier.Immune
            };
        }

        private void SpawnGroup(string prefabName, int count)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) return;
            // The tint is matched by prefab name, and any other name gets the blue imp tint.
            Color minionTint = prefabName == "Minion_SlimeDraugrArcher" ? new Color(0.15f, 1f, 0.25f, 0.75f) : prefabName == "Minion_SlimeDvergerMage" ? new Color(1f, 0.25f, 0.1f, 0.75f) : new Color(0.05f, 0.55f, 1f, 0.85f);
            for (int i = 0; i < count; i++)
            {
                // Each minion lands on a ring 5 to 9 m from the boss, 1.5 m above its origin.
                Vector2 off = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(5f, 9f);
                GameObject go = UnityEngine.Object.Instantiate(prefab, transform.position + new Vector3(off.x, 1.5f, off.y), Quaternion.identity);
                SlimeBossPlugin.ApplySlimeLook(go, minionTint, true);
                _minions.Add(go);
            }
        }

        public SlimePhase GetPhase() { return _phase; }
    }

    public class DelayedBossRitual : MonoBehaviour
    {
        public string BossPrefabName;
        public int BossLevel = 1;
        public float Delay = 6f;
        private float _timer = 0f;
        private float _fxTimer = 0f;
        private bool _done = false;

        /// <summary>
        /// Creates a bare GameObject carrying only this component. Unity then runs Start and Update
        /// on it, and no network view is attached.
        /// </summary>
        public static void Schedule(string prefabName, Vector3 pos, int level, float delay)
        {
            GameObject go = new GameObject("BossRitual_" + prefabName);
            go.transform.position = pos;
            DelayedBossRitual r = go.AddComponent<DelayedBossRitual>();
            r.BossPrefabName = prefabName;
            r.BossLevel = level;
            r.Delay = delay;
        }

        private void Start()
        {
            if (MusicMan.instance != null) MusicMan.instance.TriggerMusic("boss_bonemass");
            SpawnRitualPulse(2.5f);
            // Falls back to the thunder sound, or plays nothing when there is no ZNetScene.
            GameObject sfx = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("sfx_spawn") ?? ZNetScene.instance.GetPrefab("sfx_thunder") : null;
            if (sfx != null) UnityEngine.Object.Instantiate(sfx, transform.position, Quaternion.identity);
        }

        private void SpawnRitualPulse(float scaleMult)
        {
            if (ZNetScene.instance == null) return;
            GameObject fx = ZNetScene.instance.GetPrefab("vfx_spawn_small") ?? ZNetScene.instance.GetPrefab("vfx_Potion_health_medium");
            if (fx != null)
            {
                GameObject obj = UnityEngine.Object.Instantiate(fx, transform.position + Vector3.up * 0.6f, Quaternion.identity);
                obj.transform.localScale *= scaleMult;
            }
        }

        private void Update()
        {
            if (_done) return;
            _timer += Time.deltaTime;
            _fxTimer += Time.deltaTime;
            // Pulses a slightly smaller effect than the opening one every second until the boss
            // appears.
            if (_fxTimer >= 1.0f) { _fxTimer = 0f; SpawnRitualPulse(2.2f); }
            if (_timer >= Delay)
            {
                // Set first, so the spawn runs only once even though Destroy takes effect at the
                // end of the frame.
                _done = true;
                if (ZNetScene.instance != null)
                {
                    GameObject stomp = ZNetScene.instance.GetPrefab("vfx_gdking_stomp") ?? ZNetScene.instance.GetPrefab("vfx_spawn_small");
                    if (stomp != null) { var fx = UnityEngine.Object.Instantiate(stomp, transform.position + Vector3.up * 0.5f, Quaternion.identity); fx.transform.localScale *= 2.8f; }
                    GameObject boss = ZNetScene.instance.GetPrefab(BossPrefabName);
                    if (boss != null)
                    {
                        GameObject go = UnityEngine.Object.Instantiate(boss, transform.position, Quaternion.identity);
                        // The level applies only when the prefab has a Character.
                        if (go.GetComponent<Character>() is Character c) c.SetLevel(BossLevel);
                    }
                }
                // The ritual object is removed even when the boss prefab or ZNetScene was missing
                // and no boss spawned.
                Destroy(gameObject);
            }
        }
    }
}
