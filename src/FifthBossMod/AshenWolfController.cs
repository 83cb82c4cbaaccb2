/*
 * Runs a fire-wolf boss through per-frame timers and summons a boss through a short ritual. Every
 * instance of AshenWolfController spawns fire-trail bursts, applies the tar aura and spawns mist.
 * Only the network owner, or an instance with no ZNetView, runs the teleport, sprint-bite and slam
 * logic. A teleport calls ScheduleLeapFireWave, which stores a time that Update checks before
 * calling TriggerLeapFireWave. Weather is forced in Start and cleared in OnDestroy or on loot
 * drop. DelayedBossRitual lives on its own GameObject made by Schedule, pulses effects each
 * second, then spawns the boss after Delay and destroys itself.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Utils;
using AdditionalBossesMod;

namespace FifthBossMod
{
    /// <summary>
    /// Expects a Character and a ZNetView on the same object, both fetched in Awake. Update does
    /// nothing while the Character is missing or dead, and that includes firing a pending slam.
    /// </summary>
    public class AshenWolfController : MonoBehaviour
    {
        private Character _char;
        private ZNetView _nview;
        /// <summary>
        /// Each timer adds Time.deltaTime and resets to 0 at its threshold: tar aura every 1 s,
        /// mist every 0.6 s, fire trail every 0.25 s.
        /// </summary>
        private float _tarAuraTimer = 0f;
        private float _tarVfxTimer = 0f;
        private float _fireTrailTimer = 0f;
        
        /// <summary>
        /// Starting at 5 brings the first teleport check 7 s after spawn instead of 12. The timer
        /// resets only on a real teleport, so after 12 s it is checked every frame until a suitable
        /// player appears.
        /// </summary>
        private float _teleportTimer = 5f;
        /// <summary>
        /// Starting at 3 makes the first sprint check come 5 s after spawn; later checks come every
        /// 8 s.
        /// </summary>
        private float _sprintTimer = 3f;
        private bool _isSprinting = false;
        /// <summary>
        /// Seconds spent in the current sprint; any sprint ends by 2.2 s.
        /// </summary>
        private float _sprintDuration = 0f;

        /// <summary>
        /// Read from m_runSpeed on the first UpdateSprintBite while still 0, then restored at each
        /// sprint end so the 8.5 sprint speed does not stick.
        /// </summary>
        private float _baseRunSpeed = 0f;
        /// <summary>
        /// Counts down in the owner's Update; while it is positive, ScheduleLeapFireWave ignores
        /// calls.
        /// </summary>
        private float _slamCooldown = 0f;
        /// <summary>
        /// Time.time at which the pending slam fires; -1 means none, which Update's
        /// greater-than-zero test relies on.
        /// </summary>
        private float _pendingSlamWaveTime = -1f;
        /// <summary>
        /// Set by ScheduleLeapFireWave; TriggerLeapFireWave centres the slam on a point taken from
        /// the current transform instead.
        /// </summary>
        private Vector3 _pendingSlamTarget = Vector3.zero;
        /// <summary>
        /// Keeps DropPlainsBossLoot to a single run per instance.
        /// </summary>
        private bool _lootDropped = false;

        public void Awake()
        {
            _char = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
        }

        private void Start()
        {
            SetAshlandsWeather(true);
        }

        private void OnDestroy()
        {
            SetAshlandsWeather(false);
        }

        /// <summary>
        /// Deactivating passes an empty environment name. Exceptions are swallowed so a weather
        /// failure cannot break Start, OnDestroy or the loot drop.
        /// </summary>
        private void SetAshlandsWeather(bool active)
        {
            if (EnvMan.instance == null) return;
            try
            {
                if (active)
                {
                    EnvMan.instance.SetForceEnvironment("Ashlands_ashrain");
                }
                else
                {
                    EnvMan.instance.SetForceEnvironment("");
                }
            }
            catch { }
        }

        private void Update()
        {
            if (_char == null || _char.IsDead()) return;

            // Fire trail VFX around the body
            _fireTrailTimer += Time.deltaTime;
            if (_fireTrailTimer >= 0.25f)
            {
                _fireTrailTimer = 0f;
                // Falls back to the second prefab when the first is missing. Each burst sits 1.8 m
                // above the pivot plus a random offset inside a 1.4 m sphere, four bursts a
                // second.
                GameObject fire = ZNetScene.instance.GetPrefab("vfx_FireballHit") ?? ZNetScene.instance.GetPrefab("fx_torch_fire");
                if (fire != null)
                {
                    Vector3 targetPos = transform.position + Vector3.up * 1.8f + UnityEngine.Random.insideUnitSphere * 1.4f;
                    GameObject go = UnityEngine.Object.Instantiate(fire, targetPos, Quaternion.identity);
                    go.transform.localScale *= 1.5f;
                }
            }

            // Ashlands Tar Aura (Tared SE & thick mists)
            _tarAuraTimer += Time.deltaTime;
            if (_tarAuraTimer >= 1.0f)
            {
                _tarAuraTimer = 0f;
                ApplyTarAura40m();
            }

            _tarVfxTimer += Time.deltaTime;
            if (_tarVfxTimer >= 0.6f)
            {
                _tarVfxTimer = 0f;
                SpawnTarAuraMist();
            }

            // Owner-only behaviour below
            if (_nview != null && !_nview.IsOwner()) return;

            // Tactical Teleport to Player's Flank
            _teleportTimer += Time.deltaTime;
            // From here on the code runs only on the owner. A teleport needs a closest player
            // within 55 m who is at least 6 m away. A closer player leaves the timer unreset, so
            // the check repeats each frame.
            if (_teleportTimer >= 12.0f)
            {
                Player target = Player.GetClosestPlayer(transform.position, 55f);
                if (target != null)
                {
                    float dist = Vector3.Distance(transform.position, target.transform.position);
                    if (dist >= 6.0f)
                    {
                        _teleportTimer = 0f;
                        TeleportToPlayerSide(target);
                    }
                }
            }

            // Dash Sprint & Chomp
            UpdateSprintBite();

            // Volcanic Leap Slam Lockout
            if (_slamCooldown > 0f) _slamCooldown -= Time.deltaTime;

            // Volcanic Leap Slam Execution loop
            if (_pendingSlamWaveTime > 0f && Time.time >= _pendingSlamWaveTime)
            {
                // Cleared before the call so each scheduled slam fires only once.
                _pendingSlamWaveTime = -1f;
                TriggerLeapFireWave();
            }
        }

        private void UpdateSprintBite()
        {
            // If m_runSpeed is itself 0, this keeps re-reading it on every call.
            if (_baseRunSpeed <= 0f && _char != null) _baseRunSpeed = _char.m_runSpeed;

            if (!_isSprinting)
            {
                _sprintTimer += Time.deltaTime;
                // After 8 s, a sprint starts only if the closest player within 35 m is at least 7
                // m away. Otherwise the timer keeps growing and the check repeats every frame.
                if (_sprintTimer >= 8.0f)
                {
                    Player target = Player.GetClosestPlayer(transform.position, 35f);
                    if (target != null && Vector3.Distance(transform.position, target.transform.position) >= 7.0f)
                    {
                        _sprintTimer = 0f;
                        _isSprinting = true;
                        _sprintDuration = 0f;
                        if (_char != null) _char.m_runSpeed = 8.5f;
                    }
                }
            }
            else
            {
                _sprintDuration += Time.deltaTime;
                // Looks within 45 m while sprinting, a wider range than the 35 m start check, so a
                // target that backs off a little is still tracked.
                Player target = Player.GetClosestPlayer(transform.position, 45f);
                if (target != null)
                {
                    Vector3 dir = target.transform.position - transform.position;
                    dir.y = 0f;
                    if (dir.sqrMagnitude > 0.1f) transform.rotation = Quaternion.LookRotation(dir.normalized);
                    
                    // Distance is horizontal because y was zeroed. The bite comes on reaching 5.5
                    // m or at 2.2 s, whichever is first. The sprint then ends, speed is restored
                    // and attack1 is triggered.
                    if (dir.magnitude <= 5.5f || _sprintDuration >= 2.2f)
                    {
                        _isSprinting = false;
                        if (_char != null) _char.m_runSpeed = _baseRunSpeed;

                        ZSyncAnimation zanim = GetComponent<ZSyncAnimation>();
                        if (zanim != null) zanim.SetTrigger("attack1");

                        Humanoid hum = _char as Humanoid;
                        // StartAttack runs only when a first default item exists; the item is
                        // equipped first when it has an ItemDrop.
                        if (hum != null && hum.m_defaultItems != null && hum.m_defaultItems.Length > 0 && hum.m_defaultItems[0] != null)
                        {
                            ItemDrop itemDrop = hum.m_defaultItems[0].GetComponent<ItemDrop>();
                            if (itemDrop != null) hum.EquipItem(itemDrop.m_itemData, false);
                            hum.StartAttack(target, false);
                        }
                    }
                }
                else if (_sprintDuration >= 2.2f)
                {
                    // With no player within 45 m the sprint just times out at 2.2 s with no bite.
                    _isSprinting = false;
                    if (_char != null) _char.m_runSpeed = _baseRunSpeed;
                }
            }
        }

        private void ApplyTarAura40m()
        {
            List<Character> list = new List<Character>();
            // Picks characters within 40 m, skipping itself, dead ones and non-players. With the 1
            // s timer each player gets Tared roughly once a second.
            Character.GetCharactersInRange(transform.position, 40f, list);

            for (int i = 0; i < list.Count; i++)
            {
                Character c = list[i];
                if (c == null || c == _char || c.IsDead() || !c.IsPlayer()) continue;

                if (c.GetSEMan() is SEMan sem)
                {
                    sem.AddStatusEffect("Tared".GetStableHashCode(), true);
                }
            }
        }

        private void SpawnTarAuraMist()
        {
            // Three mist blobs per call land at random points within 38 m, on the ground plus 0.25
            // m when ZoneSystem exists, scaled 1.8.
            GameObject prefab = ZNetScene.instance.GetPrefab("vfx_blob_attack") ?? ZNetScene.instance.GetPrefab("vfx_gdking_stomp");
            if (prefab == null) return;

            for (int i = 0; i < 3; i++)
            {
                Vector2 offset = UnityEngine.Random.insideUnitCircle * 38f;
                Vector3 pos = transform.position + new Vector3(offset.x, 0.2f, offset.y);
                if (ZoneSystem.instance != null) pos.y = ZoneSystem.instance.GetGroundHeight(pos) + 0.25f;

                GameObject go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
                go.transform.localScale *= 1.8f;
                
                // Darken particles to tarry black smoke
                var parts = go.GetComponentsInChildren(typeof(ParticleSystem), true);
                for (int j = 0; j < parts.Length; j++)
                {
                    ParticleSystem ps = parts[j] as ParticleSystem;
                    // ParticleSystem.main returns a module struct whose setters write through to
                    // the system, so assigning via the local copy recolours the particles.
                    if (ps != null) { var mod = ps.main; mod.startColor = new Color(0.06f, 0.04f, 0.03f, 0.85f); }
                }
            }
        }

        private void TeleportToPlayerSide(Player target)
        {
            // Shadow Fade VFX at origin
            GameObject fadeVfx = ZNetScene.instance.GetPrefab("vfx_FireballHit") ?? ZNetScene.instance.GetPrefab("vfx_gdking_stomp");
            if (fadeVfx != null) {
                GameObject vfx = UnityEngine.Object.Instantiate(fadeVfx, transform.position + Vector3.up * 1.5f, Quaternion.identity);
                vfx.transform.localScale *= 3f;
            }

            // Pinpoint spawn 4.5m to left or right flank
            float sideSign = UnityEngine.Random.value > 0.5f ? 1f : -1f;
            // The point is 4.5 m to the target's right or left, chosen at random, and 1 m behind.
            // Example: a target at the origin facing +Z with sign +1 gives (4.5, y, -1).
            Vector3 sideOffset = target.transform.right * (sideSign * 4.5f) - target.transform.forward * 1.0f;
            Vector3 dest = target.transform.position + sideOffset;
            // Height is snapped to ground plus 0.3 m so the wolf does not appear inside or above
            // terrain.
            if (ZoneSystem.instance != null) dest.y = ZoneSystem.instance.GetGroundHeight(dest) + 0.3f;

            transform.position = dest;
            
            // Instantly snap to face target player
            Vector3 lookDir = target.transform.position - dest;
            lookDir.y = 0f;
            // Skips turning when the wolf is almost on the target, where LookRotation would have
            // no usable direction.
            if (lookDir.sqrMagnitude > 0.05f) transform.rotation = Quaternion.LookRotation(lookDir.normalized);

            // Teleport VFX at Destination
            if (fadeVfx != null) {
                var eff = UnityEngine.Object.Instantiate(fadeVfx, dest + Vector3.up * 1.5f, Quaternion.identity);
                eff.transform.localScale *= 3f;
            }

            // Loud arrival SFX
            GameObject loud = ZNetScene.instance.GetPrefab("sfx_ulv_alerted") 
                            ?? ZNetScene.instance.GetPrefab("sfx_fireball_hit")
                            ?? ZNetScene.instance.GetPrefab("sfx_gdking_stomp");
            if (loud != null)
            {
                var sfxGo = UnityEngine.Object.Instantiate(loud, dest, Quaternion.identity);
                var audios = sfxGo.GetComponentsInChildren<AudioSource>(true);
                // Every AudioSource in the arrival sound is forced to full volume, 90 m range and
                // a half-3D blend.
                for (int k = 0; k < audios.Length; k++) { var au = audios[k]; au.volume = 1.0f; au.maxDistance = 90f; au.spatialBlend = 0.5f; }
                var zsfx = sfxGo.GetComponentInChildren<ZSFX>(true);
                if (zsfx != null) zsfx.Play();
            }
            
            GameObject pop = ZNetScene.instance.GetPrefab("sfx_fireball_hit") ?? ZNetScene.instance.GetPrefab("sfx_fenring_alerted");
            if (pop != null) UnityEngine.Object.Instantiate(pop, dest, Quaternion.identity);

            ZSyncAnimation zanim = GetComponent<ZSyncAnimation>();
            if (zanim != null) zanim.SetTrigger("attack2");

            // The wolf now faces the player from about 4.6 m away (sqrt(4.5² + 1²)), so 4 m ahead
            // lands near the player.
            ScheduleLeapFireWave(dest + transform.forward * 4f);
        }

        public void ScheduleLeapFireWave(Vector3 approxLanding)
        {
            // A call during the 2.5 s cooldown is dropped. Otherwise the slam fires 0.65 s later
            // through Update.
            if (_slamCooldown > 0f) return;
            _slamCooldown = 2.5f;
            _pendingSlamTarget = approxLanding;
            _pendingSlamWaveTime = Time.time + 0.65f;
        }

        private void TriggerLeapFireWave()
        {
            // Centred 3 m ahead of where the wolf stands and faces when the slam fires, snapped to
            // the ground.
            Vector3 slamPos = transform.position + transform.forward * 3f;
            if (ZoneSystem.instance != null) slamPos.y = ZoneSystem.instance.GetGroundHeight(slamPos) + 0.25f;

            // Visual Blast
            GameObject fireVfx = ZNetScene.instance.GetPrefab("vfx_FireballHit") ?? ZNetScene.instance.GetPrefab("vfx_gdking_stomp");
            GameObject sfx = ZNetScene.instance.GetPrefab("sfx_fireball_hit") ?? ZNetScene.instance.GetPrefab("sfx_gdking_stomp");
            if (sfx != null) UnityEngine.Object.Instantiate(sfx, slamPos, Quaternion.identity);

            // Radial ring of fire
            for (int i = 0; i < 24; i++)
            {
                // Places 24 fire bursts 15° apart on a 14 m ring, each snapped to ground height.
                float angle = (i * 360f / 24f) * Mathf.Deg2Rad;
                Vector3 ringPos = slamPos + new Vector3(Mathf.Cos(angle) * 14f, 0.2f, Mathf.Sin(angle) * 14f);
                if (ZoneSystem.instance != null) ringPos.y = ZoneSystem.instance.GetGroundHeight(ringPos) + 0.25f;

                if (fireVfx != null) {
                    GameObject go = UnityEngine.Object.Instantiate(fireVfx, ringPos, Quaternion.identity);
                    go.transform.localScale *= 2.5f;
                }
            }

            // Burn non-boss characters in 14m
            List<Character> nearby = new List<Character>();
            Character.GetCharactersInRange(slamPos, 14f, nearby);

            for (int j = 0; j < nearby.Count; j++)
            {
                Character c = nearby[j];
                // Hits every living character within 14 m except the wolf and any Boss-faction
                // character, so creatures are burned as well as players. Each hit does 45 fire
                // damage with push 18 and double stagger.
                if (c == null || c == _char || c.IsDead() || c.GetFaction() == Character.Faction.Boss) continue;

                HitData hit = new HitData();
                if (_char != null) hit.m_attacker = _char.GetZDOID();
                hit.m_hitCollider = c.GetCollider();
                hit.m_point = c.GetCenterPoint();
                hit.m_dir = (c.transform.position - slamPos).normalized;
                hit.m_pushForce = 18f;
                hit.m_staggerMultiplier = 2f;
                hit.m_damage.m_fire = 45f;
                c.Damage(hit);
            }
        }

        public void DropPlainsBossLoot()
        {
            if (_lootDropped) return;
            _lootDropped = true;
            // Clears the forced weather at once instead of waiting for OnDestroy.
            SetAshlandsWeather(false);
            // Drops the loot configured under this key at the wolf's position.
            BossLootConfig.DropConfiguredLoot("5_AshenSurtrWolf", transform.position);
            
            try
            {
                GameObject goblinKingPrefab = ZNetScene.instance.GetPrefab("GoblinKing");
                if (goblinKingPrefab != null)
                {
                    FifthBossPlugin.IsProxyLoot = true;
                    GameObject proxy = UnityEngine.Object.Instantiate(goblinKingPrefab, transform.position + Vector3.up * 0.5f, Quaternion.identity);
                    proxy.name = "GoblinKing";
                    proxy.transform.localScale = new Vector3(0.01f, 0.01f, 0.01f);
                    var px = proxy.GetComponent<ZNetView>();
                    if (px != null) px.m_persistent = false;
                    var parts = proxy.GetComponentsInChildren(typeof(Renderer), true);
                    for (int i=0; i<parts.Length; i++) { var r = parts[i] as Renderer; if (r != null) r.enabled = false; }
                    var colliders = proxy.GetComponentsInChildren(typeof(Collider), true);
                    for (int j=0; j<colliders.Length; j++) { var c = colliders[j] as Collider; if (c != null) c.enabled = false; }
                    var audiosrcs = proxy.GetComponentsInChildren(typeof(AudioSource), true);
                    for (int k=0; k<audiosrcs.Length; k++) { var a = audiosrcs[k] as AudioSource; if (a != null) a.enabled = false; }
                    Character pc = proxy.GetComponent<Character>();
                    CharacterDrop pd = proxy.GetComponent<CharacterDrop>();
                    if (pd != null) pd.m_drops.Clear();
                    if (pc != null) {
                        pc.m_deathEffects = new EffectList();
                        pc.m_hitEffects = new EffectList();
                        // Blanking the defeat key and emptying the effect lists keep the proxy's
                        // death from setting progress or showing effects. The ZDO flags mark those
                        // states as already done on it.
                        pc.m_defeatSetGlobalKey = "";
                        pc.m_boss = true;
                        pc.m_health = 1f;
                        ZNetView pnv = proxy.GetComponent<ZNetView>();
                        if (pnv != null && pnv.GetZDO() != null) {
                            pnv.GetZDO().Set("bossadd_head_done", true);
                            pnv.GetZDO().Set("bossadd_forced_taunt_done", true);
                        }
                        if (_char != null) pc.SetLevel(_char.GetLevel());
                        // The killing blow is credited to the nearest player within 60 m, or else
                        // the local player. Its 999999 blunt damage is far above the 1 health just
                        // set.
                        Player p = Player.GetClosestPlayer(transform.position, 60f); if (p == null) p = Player.m_localPlayer;
                        HitData hit = new HitData(); if (p != null) hit.m_attacker = p.GetZDOID();
                        hit.m_point = proxy.transform.position; hit.m_damage.m_blunt = 999999f; hit.m_hitType = HitData.HitType.PlayerHit;
                        FifthBossPlugin.IsProxyLoot = true;
                        // IsProxyLoot stays true only while Damage runs, and the finally resets it
                        // even if Damage throws. BlockVanillaDropsUntil is set 15 s ahead.
                        FifthBossPlugin.BlockVanillaDropsUntil = Time.time + 15.0f;
                        try { pc.Damage(hit); } finally { FifthBossPlugin.IsProxyLoot = false; }
                    }
                    // The boss flag is dropped after the hit, and the proxy is destroyed 0.35 s
                    // later.
                    if (pc != null) pc.m_boss = false;
                    UnityEngine.Object.Destroy(proxy, 0.35f);
                }
            }
            catch (Exception e) { Debug.LogWarning("[FifthBoss] Proxy loot trigger: " + e.Message); }
        }

        /// <summary>
        /// Drops amount items of one prefab 1.5 m above the wolf with up to 2 m of random scatter.
        /// Nothing happens for a missing prefab or an amount below 1.
        /// </summary>
        private void SpawnStack(string itemName, int amount)
        {
            var prefab = ZNetScene.instance.GetPrefab(itemName);
            if (prefab == null || amount < 1) return;
            Vector3 pos = transform.position + Vector3.up * 1.5f + UnityEngine.Random.insideUnitSphere * 2f;
            var go = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.identity);
            var drop = go.GetComponent<ItemDrop>();
            if (drop != null) drop.SetStack(amount);
        }
    }

    /// <summary>
    /// Placed on a bare GameObject at the summon point; one instance summons one boss.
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
        /// The fields are set right after AddComponent, which is before Start runs, so Start and
        /// Update see the given name, level and delay.
        /// </summary>
        public static void Schedule(string prefabName, Vector3 pos, int level, float delay)
        {
            var go = new GameObject("BossRitual_" + prefabName);
            go.transform.position = pos;
            var r = go.AddComponent<DelayedBossRitual>();
            r.BossPrefabName = prefabName;
            r.BossLevel = level;
            r.Delay = delay;
        }

        private void Start()
        {
            // Opening cue: boss music, a 2.5× pulse and a spawn sound, each skipped when its
            // manager or prefab is missing.
            if (MusicMan.instance != null) MusicMan.instance.TriggerMusic("boss_goblinking");
            SpawnRitualPulse(2.5f);
            var sfx = ZNetScene.instance != null ? (ZNetScene.instance.GetPrefab("sfx_spawn") ?? ZNetScene.instance.GetPrefab("sfx_ulv_alerted")) : null;
            if (sfx != null) UnityEngine.Object.Instantiate(sfx, transform.position, Quaternion.identity);
        }

        private void SpawnRitualPulse(float scaleMult)
        {
            if (ZNetScene.instance == null) return;
            var vfx = ZNetScene.instance.GetPrefab("vfx_spawn_small") ?? ZNetScene.instance.GetPrefab("vfx_Potion_health_medium");
            if (vfx != null)
            {
                var go = UnityEngine.Object.Instantiate(vfx, transform.position + Vector3.up * 0.6f, Quaternion.identity);
                go.transform.localScale *= scaleMult;
            }
        }

        private void Update()
        {
            if (_done) return;
            _timer += Time.deltaTime;
            _fxTimer += Time.deltaTime;

            // One 2.2× pulse per second while waiting. With the default 6 s delay that is about
            // six pulses after the opening one.
            if (_fxTimer >= 1.0f)
            {
                _fxTimer = 0f;
                SpawnRitualPulse(2.2f);
            }

            if (_timer >= Delay)
            {
                // Set first so the summon runs once even though Destroy takes effect only at the
                // end of the frame.
                _done = true;
                if (ZNetScene.instance != null)
                {
                    var impact = ZNetScene.instance.GetPrefab("vfx_gdking_stomp") ?? ZNetScene.instance.GetPrefab("vfx_spawn_small");
                    // The summon sound plays only when an impact effect prefab was found.
                    if (impact != null) {
                        var vfx = UnityEngine.Object.Instantiate(impact, transform.position + Vector3.up * 0.5f, Quaternion.identity);
                        vfx.transform.localScale *= 3.5f;
                        var sound = ZNetScene.instance.GetPrefab("sfx_ulv_alerted") ?? ZNetScene.instance.GetPrefab("sfx_gdking_stomp");
                        if (sound != null) UnityEngine.Object.Instantiate(sound, transform.position, Quaternion.identity);
                    }

                    var bossPrefab = ZNetScene.instance.GetPrefab(BossPrefabName);
                    // An unknown prefab name spawns nothing, but the ritual object is still
                    // destroyed below.
                    if (bossPrefab != null)
                    {
                        var go = UnityEngine.Object.Instantiate(bossPrefab, transform.position, Quaternion.identity);
                        var character = go.GetComponent<Character>();
                        if (character != null) character.SetLevel(BossLevel);
                    }
                }
                UnityEngine.Object.Destroy(gameObject);
            }
        }
    }
}
