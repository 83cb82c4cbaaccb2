/*
 * Turns the Eikthyr altar into a summoning point for a spirit variant, and hides the vanilla
 * boss's loot, corpse and death text around that fight. AltarSummon intercepts an offering of
 * HardAntler, consumes one, and schedules the spirit prefab at a ground point 14 units from the
 * altar. While the spirit lives, its hits are scaled up. On its death a large lightning flash
 * spawns and its controller drops the mod's own loot. The drop, ragdoll and message patches read
 * two plugin values, IsProxyLoot and the BlockVanillaDropsUntil timestamp, and compare the
 * timestamp with Time.time to decide when to suppress vanilla output.
 */
using System;
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using Jotunn.Managers;

namespace SecondBossMod
{
    [HarmonyPatch]
    public static class SecondBossPatches
    {
        /// <summary>
        /// Runs before every Character.Damage, but only hits whose attacker carries
        /// SpiritEikthyrController are scaled, so a 40-damage hit becomes 50.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "Damage")]
        public static void BoostSpiritStomp(HitData hit)
        {
            if (hit == null || hit.GetAttacker() == null) return;
            if (hit.GetAttacker().GetComponent(typeof(SpiritEikthyrController)) as SpiritEikthyrController != null)
            {
                hit.m_damage.Modify(1.25f);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        public static void OnSceneAwake(ZNetScene __instance)
        {
            SecondBossPlugin.RegisterInScene(__instance);
        }

        /// <summary>
        /// As a prefix this runs before the game's own death handling. The flash is raised 1.5
        /// units and scaled 3.5 times, and it is skipped if the prefab is missing, while the loot
        /// still drops.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(Character), "OnDeath")]
        public static void OnBossDeath(Character __instance)
        {
            if (__instance == null) return;
            SpiritEikthyrController spiritComp = __instance.GetComponent(typeof(SpiritEikthyrController)) as SpiritEikthyrController;
            if (spiritComp != null)
            {
                GameObject lightningHit = ZNetScene.instance.GetPrefab("vfx_lightning_hit");
                if (lightningHit != null)
                {
                    GameObject flash = UnityEngine.Object.Instantiate(lightningHit, __instance.transform.position + Vector3.up * 1.5f, Quaternion.identity);
                    flash.transform.localScale *= 3.5f;
                }
                spiritComp.DropMeadowsAndTinLoot();
            }
        }

        [HarmonyPatch(typeof(MessageHud), "ShowMessage")]
        [HarmonyPrefix]
        public static bool BlockProxyDeathText(string text)
        {
            // Returning false skips the game's message display. Matching is case-sensitive, hence
            // both capitalisations and the Cyrillic spellings, and it applies only until
            // BlockVanillaDropsUntil passes.
            if (SecondBossPlugin.BlockVanillaDropsUntil > Time.time && text != null)
            {
                if (text.Contains("eikthyr") || text.Contains("Эйктюр") || text.Contains("Eikthyr") || text.Contains("Ейктюр"))
                    return false;
            }
            return true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop), "Start")]
        public static void BlockProxyItems(ItemDrop __instance)
        {
            if (__instance == null) return;
            string obj = __instance.gameObject.name;
            // Object names are matched with Contains because Unity appends "(Clone)" to
            // instantiated objects, while drop prefab names are compared exactly.
            string drop = (__instance.m_itemData != null && __instance.m_itemData.m_dropPrefab != null) ? __instance.m_itemData.m_dropPrefab.name : "";

            if (obj.Contains("HardAntler") || obj.Contains("TrophyEikthyr") || obj.Contains("YagluthDrop") || obj.Contains("TrophyGoblinKing") ||
                drop == "HardAntler" || drop == "TrophyEikthyr" || drop == "YagluthDrop" || drop == "TrophyGoblinKing")
            {
                if (SecondBossPlugin.IsProxyLoot || SecondBossPlugin.BlockVanillaDropsUntil > Time.time)
                {
                    // The object is deactivated first so it can't be seen or picked up before the
                    // deferred destroy runs. Plain Object.Destroy is the fallback when no
                    // ZNetScene exists.
                    __instance.gameObject.SetActive(false);
                    if (ZNetScene.instance != null) ZNetScene.instance.Destroy(__instance.gameObject);
                    else UnityEngine.Object.Destroy(__instance.gameObject);
                }
            }
        }

        [HarmonyPatch(typeof(Ragdoll), "Setup")]
        [HarmonyPostfix]
        public static void BlockSpiritCorpse(Ragdoll __instance)
        {
            if (__instance == null) return;
            if (SecondBossPlugin.IsProxyLoot || SecondBossPlugin.BlockVanillaDropsUntil > Time.time)
            {
                __instance.gameObject.SetActive(false);
                if (ZNetScene.instance != null) ZNetScene.instance.Destroy(__instance.gameObject);
                else UnityEngine.Object.Destroy(__instance.gameObject);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        public static bool BlockProxyGenDrop(ref System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<GameObject, int>> __result)
        {
            // Returning an empty list together with false skips the original, so callers get no
            // drops rather than null.
            if (SecondBossPlugin.IsProxyLoot || SecondBossPlugin.BlockVanillaDropsUntil > Time.time)
            {
                __result = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<GameObject, int>>();
                return false;
            }
            return true;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterDrop), "DropItems")]
        public static bool BlockProxyDropItems()
        {
            // This block checks only IsProxyLoot, not the timer.
            return !SecondBossPlugin.IsProxyLoot;
        }

        [HarmonyPatch(typeof(OfferingBowl), "UseItem")]
        [HarmonyPrefix]
        public static bool AltarSummon(OfferingBowl __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Any other altar or offering falls through to the game's own UseItem.
            if (__instance.m_bossPrefab == null ||
                __instance.m_bossPrefab.name != "Eikthyr" ||
                item == null ||
                item.m_dropPrefab == null ||
                item.m_dropPrefab.name != "HardAntler")
            {
                return true;
            }

            // Setting __result true and returning false marks the use as handled, so the game's
            // default offering logic doesn't run.
            if (user.GetInventory().CountItems(item.m_shared.m_name) < 1)
            {
                user.Message(MessageHud.MessageType.Center, SpiritLoc.Get("need_item"));
                __result = true;
                return false;
            }

            GameObject spiritPrefab = ZNetScene.instance.GetPrefab("Boss_SpiritEikthyr");
            if (spiritPrefab != null)
            {
                // The guard is checked before the item is removed, so a refused summon costs no
                // antler.
                if (!AdditionalBossesMod.BossSummonGuard.CanSummon())
                {
                    __result = true;
                    return false;
                }

                user.GetInventory().RemoveItem(item.m_shared.m_name, 1);

                Vector3 dir = user.transform.position - __instance.transform.position;
                dir.y = 0f;
                // A player standing on the altar gives no usable direction, so world forward is
                // used instead. For example, a player 5 units east puts the spirit 14 units east,
                // 1 unit above the ground.
                if (dir.sqrMagnitude < 0.1f) dir = Vector3.forward;

                Vector3 targetPos = __instance.transform.position + dir.normalized * 14f;
                // Without a ZoneSystem, the target keeps the altar's own height.
                float groundY = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(targetPos) : targetPos.y;
                targetPos.y = groundY + 1.0f;

                // Random.Range with int arguments excludes the upper bound, so the third argument
                // is 1, 2 or 3.
                DelayedBossRitual.Schedule(spiritPrefab.name, targetPos, UnityEngine.Random.Range(1, 4), 6f);

                user.Message(MessageHud.MessageType.Center, SpiritLoc.Get("summoned"));
                __result = true;
                return false;
            }

            // If the spirit prefab isn't registered, the offering passes to the original UseItem
            // and nothing is removed here.
            return true;
        }
    }
}
