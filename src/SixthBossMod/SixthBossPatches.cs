/*
 * Lets players summon the Boss_SolarSeraphFader prefab by offering a FaderDrop at a matching
 * OfferingBowl, then changes how that boss deals damage, takes damage and dies, using Harmony
 * patches. AltarSummon uses up one offering, picks a point 18 units from the bowl on the player's
 * side and schedules a DelayedBossRitual. The ritual plays pulses for six seconds, then creates
 * the boss and gives it the bowl position and a level from 1 to 3. The boss's hits become half
 * fire and half lightning, and they record a four-second expiry in SixthBossPlugin.ShockedPlayers,
 * which the SetMoveDir prefix reads to halve movement. Other patches read
 * SixthBossPlugin.IsProxyLoot and BlockVanillaDropsUntil to remove ragdolls, Fader items, drop
 * lists and messages while those are active.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Utils;

namespace SixthBossMod
{
    /// <summary>
    /// Self-contained countdown object: it plays ritual effects where it stands, spawns the boss
    /// there once, then destroys itself.
    /// </summary>
    public class DelayedBossRitual : MonoBehaviour
    {
        /// <summary>
        /// Creates a new GameObject at spawnPos and attaches this component, so Start and Update
        /// drive everything after this. The caller keeps no reference; altarPos only travels on to
        /// the spawned boss.
        /// </summary>
        public static void Schedule(string prefabName, Vector3 spawnPos, Vector3 altarPos, int level, float delay)
        {
            GameObject runnerObj = new GameObject("BossRitual_" + prefabName);
            runnerObj.transform.position = spawnPos;
            DelayedBossRitual runner = runnerObj.AddComponent<DelayedBossRitual>();
            runner.BossPrefabName = prefabName;
            runner.AltarCenter = altarPos;
            runner.BossLevel = level;
            runner.Delay = delay;
        }

        public string BossPrefabName;
        public Vector3 AltarCenter;
        /// <summary>
        /// Passed to Character.SetLevel on the spawned boss.
        /// </summary>
        public int BossLevel = 1;
        /// <summary>
        /// Seconds from creation until the boss appears.
        /// </summary>
        public float Delay = 6.0f;

        /// <summary>
        /// _timer counts total elapsed time toward Delay, while _fxTimer is reset every second to
        /// pace the pulses.
        /// </summary>
        private float _timer = 0.0f;
        private float _fxTimer = 0.0f;
        /// <summary>
        /// Stops a second spawn on later frames, because Unity's Destroy only takes effect at the
        /// end of the frame.
        /// </summary>
        private bool _done = false;

        /// <summary>
        /// Opening cue: starts the boss music, plays one larger pulse (scale 2.8 against 2.4 for
        /// the later ones) and a spawn sound.
        /// </summary>
        private void Start()
        {
            if (MusicMan.instance != null)
            {
                MusicMan.instance.TriggerMusic("boss_fader");
            }
            SpawnRitualPulse(2.8f);
            // If the sfx_spawn lookup gives null, sfx_thunder is used, and no sound plays if both
            // are missing.
            GameObject sfx = ZNetScene.instance != null ? (ZNetScene.instance.GetPrefab("sfx_spawn") ?? ZNetScene.instance.GetPrefab("sfx_thunder")) : null;
            if (sfx != null)
            {
                UnityEngine.Object.Instantiate(sfx, transform.position, Quaternion.identity);
            }
        }

        /// <summary>
        /// Places one effect 0.8 units above the runner and multiplies its existing scale, so the
        /// prefab's own proportions are kept.
        /// </summary>
        private void SpawnRitualPulse(float scaleMult)
        {
            if (ZNetScene.instance == null) return;
            GameObject fx = ZNetScene.instance.GetPrefab("vfx_spawn_small") ?? ZNetScene.instance.GetPrefab("fx_lightning_hit");
            if (fx != null)
            {
                GameObject pulse = UnityEngine.Object.Instantiate(fx, transform.position + Vector3.up * 0.8f, Quaternion.identity);
                pulse.transform.localScale *= scaleMult;
            }
        }

        /// <summary>
        /// With the default Delay of 6, a pulse fires about once a second, giving roughly six
        /// pulses, and then on the frame _timer reaches 6 the stomp, thunder and boss appear
        /// together.
        /// </summary>
        private void Update()
        {
            if (_done) return;
            _timer += Time.deltaTime;
            _fxTimer += Time.deltaTime;

            if (_fxTimer >= 1.0f)
            {
                // This resets to zero instead of subtracting 1, so the part of a frame past each
                // second is dropped and the pulses drift slightly later.
                _fxTimer = 0.0f;
                SpawnRitualPulse(2.4f);
            }

            if (_timer >= Delay)
            {
                _done = true;
                if (ZNetScene.instance != null)
                {
                    GameObject stomp = ZNetScene.instance.GetPrefab("vfx_gdking_stomp") ?? ZNetScene.instance.GetPrefab("fx_lightning_hit");
                    if (stomp != null)
                    {
                        GameObject stompFx = UnityEngine.Object.Instantiate(stomp, transform.position + Vector3.up * 0.6f, Quaternion.identity);
                        stompFx.transform.localScale *= 3.5f;
                    }
                    GameObject thunder = ZNetScene.instance.GetPrefab("sfx_thunder") ?? ZNetScene.instance.GetPrefab("sfx_gdking_stomp");
                    if (thunder != null)
                    {
                        UnityEngine.Object.Instantiate(thunder, transform.position, Quaternion.identity);
                    }

                    // If the prefab can't be found, the effects still play but no boss appears;
                    // the runner is destroyed either way.
                    GameObject prefab = ZNetScene.instance.GetPrefab(BossPrefabName);
                    if (prefab != null)
                    {
                        GameObject boss = UnityEngine.Object.Instantiate(prefab, transform.position, Quaternion.identity);
                        SolarFaderController fader = boss.GetComponent<SolarFaderController>();
                        // Gives the boss's controller the bowl position instead of the spawn
                        // point, which lies 18 units away.
                        if (fader != null) fader.AltarPos = AltarCenter;
                        Character c = boss.GetComponent<Character>();
                        if (c != null) c.SetLevel(BossLevel);
                    }
                }
                // Runs whether or not a boss was created, so each scheduled ritual ends after a
                // single spawn attempt.
                UnityEngine.Object.Destroy(gameObject);
            }
        }
    }

    [HarmonyPatch]
    public static class SixthBossPatches
    {
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        public static void OnSceneAwake(ZNetScene __instance)
        {
            // Runs after every ZNetScene.Awake, so each new scene instance is passed to
            // SixthBossPlugin.RegisterInScene.
            SixthBossPlugin.RegisterInScene(__instance);
        }

        /// <summary>
        /// Runs after Character.Damage has applied the hit, and high priority puts it ahead of
        /// lower-priority postfixes. If a Fader-controlled character has 2 or less health left, for
        /// example 1.5 after a hit, the code clears its boss flag, calls DropAshlandsBossLoot,
        /// shows the defeat text and destroys it 0.2 seconds later.
        /// </summary>
        [HarmonyPriority(Priority.VeryHigh)]
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPostfix]
        public static void EnsureSolarFaderDies(Character __instance)
        {
            if (__instance == null) return;
            SolarFaderController fader = __instance.GetComponent<SolarFaderController>();
            if (fader != null && __instance.GetHealth() <= 2.0f)
            {
                __instance.m_boss = false;
                fader.DropAshlandsBossLoot();
                if (MessageHud.instance != null)
                {
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, SolarFaderLoc.Get("defeated"), 0, null, false, true);
                }
                UnityEngine.Object.Destroy(__instance.gameObject, 0.2f);
            }
        }

        /// <summary>
        /// Runs before damage is applied and does two independent jobs: it cuts hits on a shielded
        /// boss, and it recasts hits dealt by the boss.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPrefix]
        public static void SplitFaderDamage50Fire50Lightning(Character __instance, HitData hit)
        {
            if (__instance == null || hit == null) return;

            SolarFaderController fader = __instance.GetComponent<SolarFaderController>();
            if (fader != null && fader.IsCrystalAlive())
            {
                // Modify scales every damage type, so 100 slash becomes 25 while the crystal is
                // alive.
                hit.m_damage.Modify(0.25f);
                fader.NotifyCrystalShieldHit();
            }

            // For hits from the boss, the total is split evenly: 80 total becomes 40 fire and 40
            // lightning, with the other listed types set to zero.
            Character attacker = hit.GetAttacker();
            if (attacker != null && attacker.GetComponent<SolarFaderController>() != null)
            {
                float total = hit.GetTotalDamage();
                if (total > 0f)
                {
                    hit.m_damage.m_blunt = 0f;
                    hit.m_damage.m_slash = 0f;
                    hit.m_damage.m_pierce = 0f;
                    hit.m_damage.m_poison = 0f;
                    hit.m_damage.m_frost = 0f;
                    hit.m_damage.m_spirit = 0f;
                    hit.m_damage.m_fire = total * 0.5f;
                    hit.m_damage.m_lightning = total * 0.5f;

                    Player player = __instance as Player;
                    if (player != null)
                    {
                        // Each new hit overwrites the expiry, so repeated hits keep the slow going
                        // for four seconds after the last one.
                        SixthBossPlugin.ShockedPlayers[player.GetPlayerID()] = Time.time + 4.0f;
                        player.Message(MessageHud.MessageType.TopLeft, SolarFaderLoc.Get("shocked"), 0, null, false);
                    }
                }
            }
        }

        /// <summary>
        /// Halves the move direction vector given to SetMoveDir while the player's expiry lies in
        /// the future. An expired entry stays in the dictionary and simply stops matching.
        /// </summary>
        [HarmonyPatch(typeof(Character), "SetMoveDir")]
        [HarmonyPrefix]
        public static void ApplyElectricShockSlow(Character __instance, ref Vector3 dir)
        {
            Player player = __instance as Player;
            if (player != null && !player.IsDead())
            {
                if (SixthBossPlugin.ShockedPlayers.TryGetValue(player.GetPlayerID(), out float expire))
                {
                    if (Time.time < expire)
                    {
                        dir = dir * 0.5f;
                    }
                }
            }
        }

        /// <summary>
        /// Runs before OnDeath for both crystals and the boss. A crystal's death plays an effect
        /// and tells its OwnerFader; the boss's death plays a larger effect, calls the loot drop
        /// and shows the defeat text.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyPrefix]
        public static void OnFaderDeath(Character __instance)
        {
            if (__instance == null) return;
            SolarCrystalController crystal = __instance.GetComponent<SolarCrystalController>();
            if (crystal != null)
            {
                GameObject fx = ZNetScene.instance.GetPrefab("fx_lightning_hit");
                if (fx != null)
                {
                    GameObject hitFx = UnityEngine.Object.Instantiate(fx, __instance.transform.position + Vector3.up * 1.5f, Quaternion.identity);
                    hitFx.transform.localScale *= 3.0f;
                }
                if (crystal.OwnerFader != null)
                {
                    crystal.OwnerFader.OnAltarCrystalDestroyed();
                }
            }
            else
            {
                SolarFaderController fader = __instance.GetComponent<SolarFaderController>();
                if (fader != null)
                {
                    GameObject stomp = ZNetScene.instance.GetPrefab("fx_lightning_hit") ?? ZNetScene.instance.GetPrefab("vfx_gdking_stomp");
                    if (stomp != null)
                    {
                        GameObject fx = UnityEngine.Object.Instantiate(stomp, __instance.transform.position + Vector3.up * 2.0f, Quaternion.identity);
                        fx.transform.localScale *= 4.5f;
                    }
                    // Shown before the loot call, which opens the window in which BlockProxyDeathText
                    // drops any text naming Fader.
                    if (MessageHud.instance != null)
                    {
                        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, SolarFaderLoc.Get("defeated"), 0, null, false, true);
                    }
                    fader.DropAshlandsBossLoot();
                }
            }
        }

        /// <summary>
        /// A new ragdoll is removed if proxy loot is active, if the block window is still open, or
        /// if its x scale is under 0.05. It is deactivated first so it disappears at once, before
        /// the network destroy finishes.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ragdoll), "Awake")]
        public static void CleanProxyRagdoll(Ragdoll __instance)
        {
            if (__instance == null) return;
            if (SixthBossPlugin.IsProxyLoot || (SixthBossPlugin.BlockVanillaDropsUntil > Time.time) || __instance.transform.localScale.x < 0.05f)
            {
                __instance.gameObject.SetActive(false);
                if (ZNetScene.instance != null) ZNetScene.instance.Destroy(__instance.gameObject);
                else UnityEngine.Object.Destroy(__instance.gameObject);
            }
        }

        /// <summary>
        /// Returning false skips the original Ragdoll.Setup when the same three conditions match as
        /// in the Awake postfix.
        /// </summary>
        [HarmonyPatch(typeof(Ragdoll), "Setup")]
        [HarmonyPrefix]
        public static bool BlockProxyRagdollSetup(Ragdoll __instance)
        {
            if (SixthBossPlugin.IsProxyLoot || (SixthBossPlugin.BlockVanillaDropsUntil > Time.time) || (__instance != null && __instance.transform.localScale.x < 0.05f))
            {
                if (__instance != null)
                {
                    __instance.gameObject.SetActive(false);
                    if (ZNetScene.instance != null) ZNetScene.instance.Destroy(__instance.gameObject);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// While the block window is open, messages whose lowercase text contains any listed word
        /// are dropped. Otherwise any text still containing the prefab name is replaced with the
        /// localized summon line.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(MessageHud), "ShowMessage")]
        public static bool BlockProxyDeathText(ref string text)
        {
            if (text == null) return true;
            if (SixthBossPlugin.BlockVanillaDropsUntil > Time.time)
            {
                string lowered = text.ToLower();
                if (lowered.Contains("fader") || lowered.Contains("душа") || lowered.Contains("фейдер") || lowered.Contains("Boss_SolarSeraphFader"))
                    return false;
            }
            if (text.Contains("Boss_SolarSeraphFader"))
            {
                text = SolarFaderLoc.Get("summoned");
            }
            return true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop), "Start")]
        public static void BlockProxyItems(ItemDrop __instance)
        {
            if (__instance == null) return;
            string name = __instance.gameObject.name;
            string dropName = (__instance.m_itemData != null && __instance.m_itemData.m_dropPrefab != null) ? __instance.m_itemData.m_dropPrefab.name : "";
            // Contains also matches instantiated names such as "FaderDrop(Clone)", and the drop
            // prefab name covers objects with other names.
            if (name.Contains("FaderDrop") || name.Contains("TrophyFader") || dropName == "FaderDrop" || dropName == "TrophyFader")
            {
                if (SixthBossPlugin.IsProxyLoot || (SixthBossPlugin.BlockVanillaDropsUntil > Time.time) || __instance.transform.localScale.x < 0.05f)
                {
                    __instance.gameObject.SetActive(false);
                    if (ZNetScene.instance != null) ZNetScene.instance.Destroy(__instance.gameObject);
                    else UnityEngine.Object.Destroy(__instance.gameObject);
                }
            }
        }

        /// <summary>
        /// Replaces the generated list with an empty one and skips the original, so nothing is
        /// dropped. Unlike the ragdoll checks, the scale is not tested here.
        /// </summary>
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        [HarmonyPrefix]
        public static bool BlockProxyGenDrop(ref List<KeyValuePair<GameObject, int>> __result)
        {
            if (SixthBossPlugin.IsProxyLoot || (SixthBossPlugin.BlockVanillaDropsUntil > Time.time))
            {
                __result = new List<KeyValuePair<GameObject, int>>();
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(CharacterDrop), "DropItems")]
        [HarmonyPrefix]
        public static bool BlockProxyDropItems()
        {
            // Only the IsProxyLoot flag skips DropItems; the timed window has no effect here.
            return !SixthBossPlugin.IsProxyLoot;
        }

        /// <summary>
        /// Takes over an offering only for FaderDrop at a bowl whose boss prefab or object name
        /// contains "fader", or whose object name contains "emerald", ignoring case. Any other
        /// offering, or a missing boss prefab, returns true so vanilla handling runs. Setting
        /// __result and returning false marks the use as handled and skips the original.
        /// </summary>
        [HarmonyPatch(typeof(OfferingBowl), "UseItem")]
        [HarmonyPrefix]
        public static bool AltarSummon(OfferingBowl __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != "FaderDrop")
            {
                return true;
            }

            string pName = __instance.m_bossPrefab != null ? __instance.m_bossPrefab.name.ToLower() : "";
            string goName = __instance.gameObject.name.ToLower();
            if (!pName.Contains("fader") && !goName.Contains("fader") && !goName.Contains("emerald"))
            {
                return true;
            }

            // Checks the inventory before anything is removed, so a failed attempt only shows the
            // need_item message.
            if (user.GetInventory().CountItems(item.m_shared.m_name, -1, true) < 1)
            {
                user.Message(MessageHud.MessageType.Center, SolarFaderLoc.Get("need_item"), 0, null, false);
                __result = true;
                return false;
            }

            GameObject bossPrefab = ZNetScene.instance.GetPrefab("Boss_SolarSeraphFader");
            if (bossPrefab != null)
            {
                // A refused summon still counts as handled, and the offering is kept.
                if (!AdditionalBossesMod.BossSummonGuard.CanSummon())
                {
                    __result = true;
                    return false;
                }

                user.GetInventory().RemoveItem(item.m_shared.m_name, 1, -1, true);
                // Aims away from the bowl on a flat plane. A player 3 units east of the bowl gets
                // a spawn point 18 units east. Within about 0.32 units (squared length under 0.1),
                // world forward is used instead.
                Vector3 awayDir = user.transform.position - __instance.transform.position;
                awayDir.y = 0f;
                if (awayDir.sqrMagnitude < 0.1f) awayDir = Vector3.forward;
                Vector3 ringPos = __instance.transform.position + awayDir.normalized * 18.0f;
                float groundHeight = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(ringPos) : ringPos.y;
                // Raises the point 1 unit above the ground height, or above the bowl-based height
                // if no ZoneSystem exists.
                ringPos.y = groundHeight + 1.0f;

                DelayedBossRitual.Schedule(
                    bossPrefab.name,
                    ringPos,
                    __instance.transform.position,
                    UnityEngine.Random.Range(1, 4),
                    6.0f);

                user.Message(MessageHud.MessageType.Center, SolarFaderLoc.Get("summoned"), 0, null, false);
                __result = true;
                return false;
            }

            return true;
        }
    }
}
