/*
 * Harmony patches that turn an offering at the GoblinKing altar into a summon of the wolf boss and
 * hide the vanilla boss's remains around that fight. The altar prefix accepts a YagluthDrop
 * offering, takes one item and schedules Boss_AshenWolf near the bowl instead of running the
 * vanilla summon. The ragdoll, drop-list, item and message patches act while
 * FifthBossPlugin.IsProxyLoot is set or Time.time is still below
 * FifthBossPlugin.BlockVanillaDropsUntil. Creatures carrying an AshenWolfController get a fire
 * wave scheduled on qualifying attacks, and an enlarged hit effect, custom loot and a defeat
 * message on death.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FifthBossMod
{
    [HarmonyPatch]
    public static class FifthBossPatches
    {
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        public static void OnSceneAwake(ZNetScene __instance)
        {
            // As a postfix this runs after the scene's own Awake, so the vanilla prefab tables
            // exist when the custom prefabs are registered.
            FifthBossPlugin.RegisterInScene(__instance);
        }

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        [HarmonyPostfix]
        public static void OnWolfLeapAttack(Humanoid __instance, Character target, bool secondaryAttack)
        {
            if (__instance == null) return;
            // The cast yields null for every creature without the controller, so all other
            // attackers skip the rest.
            AshenWolfController wolf = __instance.GetComponent(typeof(AshenWolfController)) as AshenWolfController;
            if (wolf != null)
            {
                ItemDrop.ItemData weapon = __instance.GetCurrentWeapon();
                // An empty name when no weapon or drop prefab is present makes every Contains test
                // below false.
                string wepName = (weapon != null && weapon.m_dropPrefab != null) ? weapon.m_dropPrefab.name.ToLower() : "";
                // A secondary attack always qualifies; otherwise the lowercased weapon prefab name
                // must contain one of the three fragments.
                if (secondaryAttack || wepName.Contains("atk_1") || wepName.Contains("claw") || wepName.Contains("lunge"))
                {
                    // The wave is aimed 5 units ahead of the wolf along its facing direction.
                    wolf.ScheduleLeapFireWave(__instance.transform.position + __instance.transform.forward * 5f);
                }
            }
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyPrefix]
        public static void OnWolfDeath(Character __instance)
        {
            if (__instance == null) return;
            AshenWolfController wolf = __instance.GetComponent(typeof(AshenWolfController)) as AshenWolfController;
            if (wolf != null)
            {
                // The second effect is used only when the first prefab name is not found in the
                // scene.
                GameObject fx = ZNetScene.instance.GetPrefab("vfx_FireballHit") ?? ZNetScene.instance.GetPrefab("vfx_gdking_stomp");
                if (fx != null)
                {
                    GameObject hit = UnityEngine.Object.Instantiate(fx, __instance.transform.position + UnityEngine.Vector3.up * 1.5f, UnityEngine.Quaternion.identity);
                    // Multiplies the spawned effect's own scale, so it ends up four times the
                    // prefab's size.
                    hit.transform.localScale *= 4.0f;
                }
                wolf.DropPlainsBossLoot();
                if (MessageHud.instance != null) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, AshWolfLoc.Get("defeated"), 0, null, false, true);
            }
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(Ragdoll), "Awake")]
        public static void CleanProxyRagdoll(Ragdoll __instance)
        {
            if (__instance == null) return;
            // Either condition is enough: the proxy flag, or a time window that is open while
            // BlockVanillaDropsUntil is still ahead of Time.time.
            if (FifthBossPlugin.IsProxyLoot || FifthBossPlugin.BlockVanillaDropsUntil > Time.time)
            {
                // Deactivated first so the ragdoll is hidden right away; the networked destroy is
                // used when a scene exists, a plain Unity destroy otherwise.
                __instance.gameObject.SetActive(false);
                if (ZNetScene.instance != null) ZNetScene.instance.Destroy(__instance.gameObject);
                else UnityEngine.Object.Destroy(__instance.gameObject);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(Ragdoll), "Setup")]
        public static bool BlockProxyRagdollSetup(Ragdoll __instance)
        {
            if (FifthBossPlugin.IsProxyLoot || FifthBossPlugin.BlockVanillaDropsUntil > Time.time)
            {
                if (__instance != null)
                {
                    __instance.gameObject.SetActive(false);
                    if (ZNetScene.instance != null) ZNetScene.instance.Destroy(__instance.gameObject);
                }
                // Returning false from the prefix skips the vanilla Setup entirely for the blocked
                // ragdoll.
                return false;
            }
            return true;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(MessageHud), "ShowMessage")]
        public static bool BlockProxyDeathText(string text)
        {
            if (FifthBossPlugin.BlockVanillaDropsUntil > Time.time && text != null)
            {
                string tl = text.ToLower();
                // Only inside the time window, lowercased text containing any of these Latin or
                // Cyrillic fragments is dropped; all other messages pass through.
                if (tl.Contains("goblinking") || tl.Contains("яглут") || tl.Contains("душа") || tl.Contains("yagluth") || tl.Contains("boss_goblin")) return false;
            }
            return true;
        }

        [HarmonyPostfix]
        [HarmonyPatch(typeof(ItemDrop), "Start")]
        public static void BlockProxyItems(ItemDrop __instance)
        {
            if (__instance == null) return;
            string goName = __instance.gameObject.name;
            string dropName = (__instance.m_itemData != null && __instance.m_itemData.m_dropPrefab != null) ? __instance.m_itemData.m_dropPrefab.name : "";
            // Trophy and claw items matching these names are destroyed, like the goblin loot below,
            // only while the proxy flag or the time window is active.
            bool isTrophy = goName.Contains("TrophyUlv") || dropName == "TrophyUlv" || goName.Contains("WolfClaw") || dropName == "WolfClaw";
            if (isTrophy && (FifthBossPlugin.IsProxyLoot || FifthBossPlugin.BlockVanillaDropsUntil > Time.time))
            {
                __instance.gameObject.SetActive(false);
                if (ZNetScene.instance != null) ZNetScene.instance.Destroy(__instance.gameObject);
                else UnityEngine.Object.Destroy(__instance.gameObject);
                return;
            }
            bool isGoblinLoot = goName.Contains("YagluthDrop") || goName.Contains("TrophyGoblinKing") || dropName == "YagluthDrop" || dropName == "TrophyGoblinKing";
            // Goblin loot is removed only while the proxy flag or the time window is active.
            if (isGoblinLoot && (FifthBossPlugin.IsProxyLoot || FifthBossPlugin.BlockVanillaDropsUntil > Time.time))
            {
                __instance.gameObject.SetActive(false);
                if (ZNetScene.instance != null) ZNetScene.instance.Destroy(__instance.gameObject);
                else UnityEngine.Object.Destroy(__instance.gameObject);
            }
        }

        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        [HarmonyPrefix]
        public static bool BlockProxyGenDrop(ref List<KeyValuePair<GameObject, int>> __result)
        {
            if (FifthBossPlugin.IsProxyLoot || FifthBossPlugin.BlockVanillaDropsUntil > Time.time)
            {
                // Hands back an empty list and skips the original, so nothing is generated for the
                // drop.
                __result = new List<KeyValuePair<GameObject, int>>();
                return false;
            }
            return true;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(CharacterDrop), "DropItems")]
        public static bool BlockProxyDropItems()
        {
            // Only the proxy flag is checked here; while it is set, the vanilla DropItems does not
            // run.
            return !FifthBossPlugin.IsProxyLoot;
        }

        [HarmonyPrefix]
        [HarmonyPatch(typeof(OfferingBowl), "UseItem")]
        public static bool AltarSummon(OfferingBowl __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Any other bowl or offering returns true so the vanilla UseItem runs unchanged.
            if (__instance.m_bossPrefab == null || __instance.m_bossPrefab.name != "GoblinKing" || item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != "YagluthDrop") return true;
            if (1 > user.GetInventory().CountItems(item.m_shared.m_name, -1, true))
            {
                user.Message(MessageHud.MessageType.Center, AshWolfLoc.Get("need_item"), 0, null, false);
                // Setting __result to true and returning false reports the use as handled, so the
                // vanilla bowl does not act on it.
                __result = true;
                return false;
            }
            GameObject bossPrefab = ZNetScene.instance.GetPrefab("Boss_AshenWolf");
            if (bossPrefab != null)
            {
                // When the guard refuses, the item is kept and the use is still reported as
                // handled.
                if (!AdditionalBossesMod.BossSummonGuard.CanSummon())
                {
                    __result = true;
                    return false;
                }
                user.GetInventory().RemoveItem(item.m_shared.m_name, 1, -1, true);
                Vector3 dir = user.transform.position - __instance.transform.position;
                dir.y = 0f;
                // If the user stands almost exactly over the bowl, the direction would be near
                // zero, so world forward is used instead.
                if (dir.sqrMagnitude < 0.1f) dir = Vector3.forward;
                // Example: bowl at (0,0,0) and user at (3,0,4) give a direction of (0.6,0,0.8), so
                // the spawn point is (9.6,y,12.8), 16 units from the bowl toward the user.
                Vector3 pos = __instance.transform.position + dir.normalized * 16f;
                float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : pos.y;
                pos.y = ground + 1f;
                // Random.Range with int arguments excludes the upper bound, so the third argument
                // is 1, 2 or 3.
                DelayedBossRitual.Schedule(bossPrefab.name, pos, UnityEngine.Random.Range(1, 4), 6f);
                user.Message(MessageHud.MessageType.Center, AshWolfLoc.Get("summoned"), 0, null, false);
                __result = true;
                return false;
            }
            // Without a Boss_AshenWolf prefab in the scene, the offering falls through to the
            // vanilla behaviour.
            return true;
        }
    }
}
