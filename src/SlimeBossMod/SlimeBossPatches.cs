/*
 * Harmony patches that swap the swamp altar's boss for a custom slime and suppress what vanilla
 * would otherwise produce. The altar prefix intercepts a Wishbone offered at a Bonemass bowl,
 * takes one item and schedules a Boss_SlimeCube spawn. Other patches read two static values on
 * SlimeBossPlugin: the IsProxyLoot flag and the BlockBonemassDropsUntil deadline. These cancel
 * drop generation, delete Wishbone and trophy items as they wake, and hide Bonemass messages.
 * Damage and death patches look for a SlimeCubeController on the character. The shield phase
 * cancels incoming hits, hits from a controller owner are nulled, and death triggers its stacked
 * loot.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SlimeBossMod
{
    [HarmonyPatch]
    public static class SlimeBossPatches
    {
        /// <summary>Один префикс ShowMessage — сначала блок текста Бонемасы, затем подмена Slime Cube.</summary>
        [HarmonyPatch(typeof(MessageHud), "ShowMessage")]
        [HarmonyPrefix]
        public static bool BlockBonemassDeathText(ref string text)
        {
            // A null text is passed through untouched; returning true lets the original
            // ShowMessage run.
            if (text == null) return true;
            // BlockBonemassDropsUntil is a Time.time deadline, so while it lies in the future, any
            // message naming the vanilla boss in one of the matched spellings is dropped by
            // returning false.
            if (SlimeBossPlugin.BlockBonemassDropsUntil > Time.time)
            {
                if (text.Contains("bonemass") || text.Contains("Масса") || text.Contains("Bonemass") || text.Contains("Маса"))
                    return false;
            }
            // Matching messages are rewritten through the ref parameter rather than blocked, so
            // the original call shows the localized summon text instead.
            if (text.Contains("Boss_SlimeCube") || text.Contains("не движется") || text.Contains("не рухається") || text.Contains("remains still"))
            {
                text = SlimeLoc.Get("summoned");
            }
            return true;
        }

        /// <summary>
        /// Runs after each ItemDrop initialises; a Wishbone or Bonemass trophy that appears during
        /// proxy loot or before the deadline is removed.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop), "Awake")]
        public static void BlockWishboneAndTrophyOnProxy(ItemDrop __instance)
        {
            if (__instance == null) return;
            string n = __instance.gameObject.name;
            if (n.Contains("Wishbone") || n.Contains("TrophyBonemass"))
            {
                if (SlimeBossPlugin.IsProxyLoot || SlimeBossPlugin.BlockBonemassDropsUntil > Time.time)
                {
                    // Deactivating first hides the item at once; ZNetScene.Destroy removes the
                    // networked instance, and plain Object.Destroy is used only when no scene
                    // exists.
                    __instance.gameObject.SetActive(false);
                    if (ZNetScene.instance != null)
                        ZNetScene.instance.Destroy(__instance.gameObject);
                    else
                        UnityEngine.Object.Destroy(__instance.gameObject);
                }
            }
        }

        /// <summary>
        /// This prefix and the next both target DropItems with the same test; any Harmony prefix
        /// returning false skips the original, so either one alone cancels the drop.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterDrop), "DropItems")]
        public static bool BlockProxyVanillaDrop()
        {
            return !SlimeBossPlugin.IsProxyLoot;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterDrop), "DropItems")]
        public static bool BlockProxyDropItems()
        {
            return !SlimeBossPlugin.IsProxyLoot;
        }

        /// <summary>
        /// GenerateDropList is skipped as well, and __result is set to an empty list so callers get
        /// no entries instead of a null.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        public static bool BlockProxyGenDrop(ref List<KeyValuePair<GameObject, int>> __result)
        {
            if (SlimeBossPlugin.IsProxyLoot)
            {
                __result = new List<KeyValuePair<GameObject, int>>();
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        public static void OnSceneAwake(ZNetScene __instance)
        {
            SlimeBossPlugin.RegisterInScene(__instance);
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        public static void OnBossDeath(Character __instance)
        {
            if (__instance == null) return;
            // As a prefix this runs before the vanilla death handling, while the character object
            // still exists.
            var ctrl = __instance.GetComponent(typeof(SlimeCubeController)) as SlimeCubeController;
            if (ctrl != null) ctrl.DropStackedSwampLoot();
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "Damage")]
        public static bool ModifyDamage(Character __instance, HitData hit)
        {
            var ctrl = __instance != null ? __instance.GetComponent(typeof(SlimeCubeController)) as SlimeCubeController : null;
            // During the Shield phase damage is zeroed and the original Damage is skipped, so the
            // slime takes nothing.
            if (ctrl != null && ctrl.GetPhase() == SlimePhase.Shield)
            {
                if (hit != null) hit.m_damage.Modify(0f);
                return false;
            }
            // Hits whose attacker carries a SlimeCubeController are cancelled too, so the slime's
            // own attacks deal no damage through this method.
            var atk = (hit != null && hit.GetAttacker() != null) ? hit.GetAttacker().GetComponent(typeof(SlimeCubeController)) as SlimeCubeController : null;
            if (atk != null)
            {
                hit.m_damage.Modify(0f);
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(OfferingBowl), "UseItem")]
        [HarmonyPrefix]
        public static bool AltarSummon(OfferingBowl __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Any other bowl or item falls through to vanilla UseItem.
            if (__instance.m_bossPrefab == null || __instance.m_bossPrefab.name != "Bonemass" || item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != "Wishbone") return true;
            // Items are counted by shared name; with none, the player is told and __result true
            // reports the use as handled without consuming anything.
            int trophies = user.GetInventory().CountItems(item.m_shared.m_name, -1, true);
            if (trophies < 1)
            {
                user.Message(MessageHud.MessageType.Center, SlimeLoc.Get("need_trophies"));
                __result = true;
                return false;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab("Boss_SlimeCube");
            if (prefab != null)
            {
                // A refused summon is still reported as handled, so no item is taken and no
                // vanilla summon runs.
                if (!AdditionalBossesMod.BossSummonGuard.CanSummon())
                {
                    __result = true;
                    return false;
                }
                user.GetInventory().RemoveItem(item.m_shared.m_name, 1, -1, true);
                // Spawn lies 14 units from the bowl toward the player on the flat plane: bowl at
                // (0,0,0) and player at (3,5,4) give (3,0,4), normalised (0.6,0,0.8), so x=8.4,
                // z=11.2. Below 0.1 squared length, forward is used.
                Vector3 toward = user.transform.position - __instance.transform.position;
                toward.y = 0f;
                if (toward.sqrMagnitude < 0.1f) toward = Vector3.forward;
                Vector3 spawnPos = __instance.transform.position + toward.normalized * 14f;
                float gy = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(spawnPos) : spawnPos.y;
                spawnPos.y = gy + 1f;
                // Integer Random.Range excludes its upper bound, so extra is 1, 2 or 3.
                int extra = UnityEngine.Random.Range(1, 4);
                DelayedBossRitual.Schedule(prefab.name, spawnPos, extra, 6f);
                user.Message(MessageHud.MessageType.Center, SlimeLoc.Get("summoned"));
                __result = true;
                return false;
            }
            // If the prefab is missing, vanilla summoning proceeds.
            return true;
        }
    }
}
