/*
 * Runs the brood fight through the Character it is attached to, using that Character's health bar
 * as the encounter's shared bar. Start forces a dark environment and spawns seven offspring in a
 * ring, marking the spawn on the ZDO so a later instance skips it and takes over the living
 * offspring. While offspring live, Update moves this object to their centroid and sets its health
 * to their combined health. When none is alive it spawns the wyrm at the last survivor's position,
 * then follows the wyrm and mirrors its health. Once the wyrm is gone it drops loot a single time
 * and sets its own health to zero.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FourthBossMod
{
    /// <summary>
    /// Mountain Moder brood fight:
    /// 1) dark environment forced while active, 2) seven offspring spawned around the shared arena,
    /// 3) the wyrm emerges where the last offspring fell, 4) dragon loot drops once.
    /// </summary>
    public class ModerBroodController : MonoBehaviour
    {
        private Character _char;
        private ZNetView _nview;
        /// <summary>
        /// Set even when the offspring prefab is missing; Update only starts phase two once this is
        /// true.
        /// </summary>
        private bool _spawned = false;
        private bool _phase2Active = false;
        private bool _lootDropped = false;
        /// <summary>
        /// Starts at 7 so the remaining-count message first shows when the count drops below seven.
        /// </summary>
        private int _lastAliveCount = 7;
        /// <summary>
        /// Stays at 7000 only if no offspring health could be read. Otherwise it becomes seven
        /// times one offspring's maximum, then the wyrm's maximum in phase two.
        /// </summary>
        private float _stageMaxHp = 7000f;
        /// <summary>
        /// Overwritten every frame with the position of the last living offspring in list order. On
        /// the frame the final one dies, it still holds that one's last position.
        /// </summary>
        private Vector3 _lastDeathPos = Vector3.zero;
        /// <summary>
        /// Destroyed entries compare equal to null and are skipped when counting.
        /// </summary>
        private readonly List<GameObject> _brood = new List<GameObject>();
        private GameObject _wyrmObj;

        public void Awake()
        {
            _char = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
        }

        /// <summary>
        /// The environment is forced before the brood spawns; OnDestroy undoes it if the object
        /// goes away early.
        /// </summary>
        private void Start()
        {
            SetMountainBlizzard(true);
            SpawnSevenOffspring();
        }

        private void OnDestroy()
        {
            SetMountainBlizzard(false);
        }

        private void SetMountainBlizzard(bool active)
        {
            // A plugin-wide flag is set alongside the forced environment; passing an empty name
            // clears the forced environment. Any exception is swallowed so a failure here cannot
            // stop the fight.
            if (EnvMan.instance == null) return;
            try
            {
                FourthBossPlugin.ForceBossNight = active;
                if (active) EnvMan.instance.SetForceEnvironment("Darklands_dark"); else EnvMan.instance.SetForceEnvironment("");
            }
            catch { }
        }

        private void SpawnSevenOffspring()
        {
            if (_spawned) return;
            if (_nview != null && _nview.GetZDO() != null)
            {
                // The ZDO flag survives reloads, so an instance created for an already-spawned
                // fight marks itself as spawned and takes over the offspring still alive.
                if (_nview.GetZDO().GetBool("brood_spawned", false))
                {
                    _spawned = true;
                    foreach (Character c in Character.GetAllCharacters())
                        if (c.name.StartsWith("Minion_ModerOffspring") && !c.IsDead()) { _brood.Add(c.gameObject); _stageMaxHp = c.GetMaxHealth() * 7f; }
                    return;
                }
                _nview.GetZDO().Set("brood_spawned", true);
            }
            _spawned = true;
            _lastDeathPos = transform.position;
            GameObject prefab = ZNetScene.instance.GetPrefab("Minion_ModerOffspring");
            if (prefab == null) return;
            int lvl = _char != null ? _char.GetLevel() : 1;
            float summonedHp = 0f;
            for (int i = 0; i < 7; i++)
            {
                // Seven points 360/7 ≈ 51.4° apart on a 19 m circle, each offspring turned to face
                // the center.
                float rad = (i * 360f / 7f) * Mathf.Deg2Rad;
                Vector3 offset = new Vector3(Mathf.Cos(rad) * 19f, 1f, Mathf.Sin(rad) * 19f);
                Vector3 pos = transform.position + offset;
                if (ZoneSystem.instance != null) pos.y = ZoneSystem.instance.GetGroundHeight(pos) + 1f;
                GameObject brood = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-offset.normalized));
                Character bc = brood.GetComponent<Character>();
                // Only the first offspring's maximum health is read. If it is 1000, the shared bar
                // becomes 7 × 1000 = 7000.
                if (bc != null) { bc.SetLevel(lvl); if (summonedHp <= 0f) summonedHp = bc.GetMaxHealth(); }
                _brood.Add(brood);
            }
            if (summonedHp > 0f && _char != null)
            {
                _stageMaxHp = summonedHp * 7f;
                _char.SetMaxHealth(_stageMaxHp);
                _char.SetHealth(_stageMaxHp);
            }
        }

        /// <summary>
        /// Guarded by both the local flag and a ZDO flag so the wyrm spawns only once per fight, and
        /// only on the owner.
        /// </summary>
        private void StartPhase2Wyrm()
        {
            if (_phase2Active || _wyrmObj != null) return;
            if (_nview != null && _nview.GetZDO() != null)
            {
                if (_nview.GetZDO().GetBool("brood_phase2", false) || !_nview.IsOwner())
                {
                    // A reloaded instance follows the wyrm that is still alive; another client
                    // spawns none and waits for the owner's.
                    foreach (Character c in Character.GetAllCharacters())
                        if (c.name.StartsWith("Boss_PlagueBoneWyrm") && !c.IsDead()) { _wyrmObj = c.gameObject; _stageMaxHp = c.GetMaxHealth(); }
                    _phase2Active = _wyrmObj != null || _nview.IsOwner();
                    return;
                }
                _nview.GetZDO().Set("brood_phase2", true);
            }
            // Set before the prefab lookup so a missing prefab does not cause a retry every frame.
            _phase2Active = true;
            GameObject prefab = ZNetScene.instance.GetPrefab("Boss_PlagueBoneWyrm");
            if (prefab == null) return;

            Vector3 emergePos = _lastDeathPos;
            if (ZoneSystem.instance != null) emergePos.y = ZoneSystem.instance.GetGroundHeight(emergePos) + 1.2f;
            GameObject eruptVfx = ZNetScene.instance.GetPrefab("vfx_gdking_stomp");
            if (eruptVfx != null) { var vfx = UnityEngine.Object.Instantiate(eruptVfx, emergePos, Quaternion.identity); vfx.transform.localScale *= 3f; }

            int lvl = _char != null ? _char.GetLevel() : 1;
            _wyrmObj = UnityEngine.Object.Instantiate(prefab, emergePos, Quaternion.identity);
            Character wc = _wyrmObj.GetComponent<Character>();
            if (wc != null) { wc.SetLevel(lvl); _stageMaxHp = wc.GetMaxHealth(); }
            // The carrier is renamed and refilled to the wyrm's maximum, so the same bar continues
            // into phase two.
            if (_char != null) { _char.m_name = "$boss_plaguewyrm_name"; _char.SetMaxHealth(_stageMaxHp); _char.SetHealth(_stageMaxHp); }
            if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, BroodLoc.Get("phase2_start"), 0, null, false, true);
        }

        private void Update()
        {
            if (_char == null || _char.IsDead()) return;
            if (MusicMan.instance != null && Player.GetClosestPlayer(transform.position, 85f) != null) MusicMan.instance.TriggerMusic("boss_moder");

            if (!_phase2Active)
            {
                int alive = 0; float hp = 0f; Vector3 center = Vector3.zero;
                for (int i = 0; i < _brood.Count; i++)
                {
                    if (_brood[i] == null) continue;
                    Character c = _brood[i].GetComponent<Character>();
                    // Sums current health and positions of the living offspring for the centroid
                    // and the shared bar.
                    if (c != null && !c.IsDead()) { alive++; hp += c.GetHealth(); center += _brood[i].transform.position; _lastDeathPos = _brood[i].transform.position; }
                }
                if (alive > 0)
                {
                    // The carrier hovers 2.5 m above the average position of the living offspring.
                    transform.position = (center / alive) + Vector3.up * 2.5f;
                    if (alive != _lastAliveCount)
                    {
                        _lastAliveCount = alive;
                        if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.TopLeft, BroodLoc.Get("remaining") + alive + "/7");
                    }
                    // Only the owner writes health. The floor of 1 keeps the carrier alive while
                    // offspring live: a summed 0.4 becomes 1.
                    if (_nview == null || _nview.IsOwner()) { if (_char.GetMaxHealth() != _stageMaxHp) _char.SetMaxHealth(_stageMaxHp); _char.SetHealth(Mathf.Max(1f, hp)); }
                }
                else if (_spawned) StartPhase2Wyrm();
            }
            else
            {
                Character wc = _wyrmObj != null ? _wyrmObj.GetComponent<Character>() : null;
                if (wc != null && !wc.IsDead())
                {
                    // Cleared every frame so the wyrm is treated as a ground creature.
                    wc.m_flying = false;
                    Player p = Player.GetClosestPlayer(_wyrmObj.transform.position, 120f);
                    if (p != null)
                    {
                        MonsterAI wmAI = _wyrmObj.GetComponent<MonsterAI>();
                        // SetAlerted is called through AccessTools reflection, which makes the
                        // wyrm engage a player within 120 m without first noticing them.
                        if (wmAI != null && !wmAI.IsAlerted()) AccessTools.Method(typeof(BaseAI), "SetAlerted").Invoke(wmAI, new object[]{ true });
                        // Leash: beyond 45 m the wyrm is moved to 20 m from the player on the same
                        // line. With the player at the origin and the wyrm 60 m east, it lands 20
                        // m east.
                        if (Vector3.Distance(_wyrmObj.transform.position, p.transform.position) > 45f)
                        {
                            Vector3 reset = p.transform.position + (_wyrmObj.transform.position - p.transform.position).normalized * 20f;
                            if (ZoneSystem.instance != null) reset.y = ZoneSystem.instance.GetGroundHeight(reset) + 0.5f;
                            _wyrmObj.transform.position = reset;
                        }
                    }
                    // The carrier follows 3 m above the wyrm.
                    transform.position = _wyrmObj.transform.position + Vector3.up * 3f;
                    if (_nview == null || _nview.IsOwner()) { if (_char.GetMaxHealth() != _stageMaxHp) _char.SetMaxHealth(_stageMaxHp); _char.SetHealth(Mathf.Max(1f, wc.GetHealth())); }
                }
                else if (!_lootDropped)
                {
                    // Reached when the wyrm object is gone or dead; the loot method's own flag
                    // keeps this to one drop.
                    DropMountainBroodLoot();
                    if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, BroodLoc.Get("defeated"), 0, null, false, true);
                    // Zeroing the carrier's health ends the shared bar after the wyrm is defeated.
                    if (_nview == null || _nview.IsOwner()) { _char.SetHealth(0f); }
                }
            }
        }

        /// <summary>
        /// Restores the environment and drops the configured table. It then spawns a Dragon scaled
        /// to 0.01, with renderers, colliders and audio disabled, and kills it with one hit so its
        /// death triggers drops. Plugin flags are raised around the kill.
        /// </summary>
        public void DropMountainBroodLoot()
        {
            if (_lootDropped) return;
            _lootDropped = true;
            SetMountainBlizzard(false);
            // Only the owner drops the loot and kills the proxy, so it drops once for all peers.
            if (_nview != null && !_nview.IsOwner()) return;
            AdditionalBossesMod.BossLootConfig.DropConfiguredLoot("4_ModerOffspring", transform.position);
            try
            {
                GameObject dragon = ZNetScene.instance.GetPrefab("Dragon");
                if (dragon != null)
                {
                    FourthBossPlugin.IsProxyLoot = true;
                    GameObject proxy = UnityEngine.Object.Instantiate(dragon, transform.position + Vector3.up * 0.5f, Quaternion.identity); proxy.name = "Dragon";
                    proxy.transform.localScale = new Vector3(0.01f, 0.01f, 0.01f);
                    // Marked non-persistent so the proxy is not saved with the world.
                    ZNetView pnv = proxy.GetComponent<ZNetView>(); if (pnv != null) pnv.m_persistent = false;
                    foreach (var comp in proxy.GetComponentsInChildren(typeof(Renderer), true)) { var r = comp as Renderer; if (r != null) r.enabled = false; }
                    foreach (var comp in proxy.GetComponentsInChildren(typeof(Collider), true)) { var c = comp as Collider; if (c != null) c.enabled = false; }
                    foreach (var comp in proxy.GetComponentsInChildren(typeof(AudioSource), true)) { var a = comp as AudioSource; if (a != null) a.enabled = false; }
                    Character pchar = proxy.GetComponent<Character>();
                    // The Dragon's own drop list, death and hit effects and defeat global key are
                    // emptied, so the proxy's death adds none of these.
                    CharacterDrop cd = proxy.GetComponent<CharacterDrop>(); if (cd != null) cd.m_drops.Clear();
                    if (pchar != null)
                    {
                        pchar.m_deathEffects = new EffectList(); pchar.m_hitEffects = new EffectList(); pchar.m_defeatSetGlobalKey = "";
                        pchar.m_boss = true; pchar.m_health = 1f;
                        if (_char != null) pchar.SetLevel(_char.GetLevel());
                        // The killing hit is credited to the closest player within 60 m, or to the
                        // local player when none is that close.
                        Player p = Player.GetClosestPlayer(transform.position, 60f) ?? Player.m_localPlayer;
                        HitData hd = new HitData(); if (p != null) hd.m_attacker = p.GetZDOID(); hd.m_point = proxy.transform.position; hd.m_damage.m_blunt = 999999f; hd.m_hitType = HitData.HitType.PlayerHit;
                        // Sets a 15 s window from now in a plugin-wide field alongside the proxy
                        // flag.
                        FourthBossPlugin.IsProxyLoot = true; FourthBossPlugin.BlockVanillaDropsUntil = Time.time + 15.0f;
                        // The finally block clears the proxy flag even if Damage throws.
                        try { pchar.Damage(hd); } finally { FourthBossPlugin.IsProxyLoot = false; }
                    }
                    if (pchar != null) pchar.m_boss = false;
                    // The proxy is destroyed 0.35 s later.
                    UnityEngine.Object.Destroy(proxy, 0.35f);
                }
            }
            catch (Exception e) { Debug.LogWarning("[FourthBoss] Proxy loot trigger: " + e.Message); }
        }

        /// <summary>
        /// Drops a stack of the named item 1.5 m above this object, jittered within a 2 m sphere.
        /// It does nothing when the prefab is unknown or the amount is below 1.
        /// </summary>
        private void SpawnStack(string itemName, int amount)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(itemName);
            if (prefab == null || amount < 1) return;
            Vector3 spawnPos = transform.position + Vector3.up * 1.5f + UnityEngine.Random.insideUnitSphere * 2f;
            GameObject drop = UnityEngine.Object.Instantiate(prefab, spawnPos, Quaternion.identity);
            ItemDrop id = drop.GetComponent<ItemDrop>(); if (id != null) id.SetStack(amount);
        }
    }
}
