/*
 * Harmony prefixes and postfixes on game methods steer, guard and clean up after a boss that
 * carries ElderBranchController, and pin players the mod has rooted. The shared state lives in
 * ThirdBossPlugin. RootedPlayers maps a player ID to a Time.time expiry, and IsProxyLoot together
 * with BlockVanillaDropsUntil gates the corpse, message, item and drop-list patches. The root is
 * checked on its own in FixedUpdate, Jump and SetMoveDir, so each patch alone stops its kind of
 * movement. On the boss's death its body is hidden and DropBranchLoot runs, while a key offered at
 * the gd_king bowl schedules a delayed ritual spawn instead of the vanilla summon.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Utils;

namespace ThirdBossMod
{
    /// <summary>
    /// Harmony-патчи бойца: иммунитет, корень лозой, лут, призыв у алтаря.
    /// </summary>
    [HarmonyPatch]
    public static class ThirdBossPatches
    {
        /// <summary>Вожак идёт к ближайшему игроку сам.</summary>
        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        [HarmonyPostfix]
        public static void ForceChaseOnElderBranch(MonsterAI __instance)
        {
            if ( __instance == null )
                return;
            ElderBranchController boss = __instance.GetComponent<ElderBranchController>();
            if ( boss == null )
                return;
            Character src = __instance.GetComponent<Character>();
            if ( src == null || src.IsDead() )
                return;
            // Only players within 55 units are chased; if none is found the boss's own AI keeps
            // full control of its movement.
            Player target = Player.GetClosestPlayer(src.transform.position, 55f);
            if ( target == null || target.IsDead() )
                return;
            // Distance is measured on the horizontal plane only, so a player standing above or
            // below the boss still counts as reachable.
            Vector3 d = target.transform.position - src.transform.position;
            d.y = 0f;
            // Within 2.2 units the postfix stops steering and leaves the movement UpdateAI chose;
            // a target 2 units away flat is not overridden.
            if ( d.magnitude <= 2.2f )
                return;
            Vector3 dir = d.normalized;
            // As a postfix this runs after UpdateAI, so the direction, facing and run flag set
            // here replace what the vanilla AI picked this frame.
            src.SetMoveDir(dir);
            src.SetLookDir(dir, 0f);
            src.SetRun(true);
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        [HarmonyPostfix]
        public static void OnSceneAwake(ZNetScene __instance)
        {
            ThirdBossPlugin.RegisterInScene(__instance);
        }

        /// <summary>
        /// Обычные удары самого бойца наносят 0 (кроме яда и blunt 18).
        /// Пока живы тролли поддержки — блок любых входящих атак по бойцу.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        [HarmonyPrefix]
        public static bool GuardElderBranch(Character __instance, HitData hit)
        {
            if ( __instance == null )
                return true;
            if ( hit != null )
            {
                // Hits dealt by the boss itself are zeroed and cancelled unless they carry poison
                // or have blunt damage of exactly 18; a hit with 0 poison and 30 blunt is dropped,
                // one with 18 blunt goes through.
                Character atk = hit.GetAttacker();
                if ( atk != null && atk.GetComponent<ElderBranchController>() != null
                     && hit.m_damage.m_poison == 0f
                     && hit.m_damage.m_blunt != 18f )
                {
                    hit.m_damage.Modify(0f);
                    return false;
                }
            }
            ElderBranchController boss = __instance.GetComponent<ElderBranchController>();
            // While AreTrollsAlive is true every incoming hit on the boss is cancelled, whatever
            // its source.
            if ( boss != null && boss.AreTrollsAlive() )
            {
                // Damage is zeroed as well as skipped, so later readers of the same HitData see
                // none, and the controller is told through NotifyImmuneHit.
                if ( hit != null )
                    hit.m_damage.Modify(0f);
                boss.NotifyImmuneHit();
                return false;
            }
            return true;
        }

        [HarmonyPatch(typeof(Player), "FixedUpdate")]
        [HarmonyPostfix]
        public static void LockRootedPlayerPhysics(Player __instance)
        {
            if ( __instance == null || __instance.IsDead() )
                return;
            long id = __instance.GetPlayerID();
            float t;
            // A player is rooted while the stored expiry is later than Time.time; expired entries
            // are only ignored, never removed here.
            if ( ThirdBossPlugin.RootedPlayers.TryGetValue(id, out t) && t > Time.time )
            {
                Rigidbody rb = __instance.GetComponent<Rigidbody>();
                if ( rb != null )
                    rb.linearVelocity = new Vector3(0f, rb.linearVelocity.y, 0f);
            }
        }

        /// <summary>Корень лозой: прыгать нельзя, даже если кто-то другой тронул Jump / ввод.</summary>
        [HarmonyPatch(typeof(Character), "Jump")]
        [HarmonyPrefix]
        public static bool BlockRootedJump(Character __instance)
        {
            Player p = __instance as Player;
            if ( p == null )
                return true;
            float t;
            // Returning false skips Jump for a rooted player; other characters and unrooted
            // players jump normally.
            if ( !ThirdBossPlugin.RootedPlayers.TryGetValue(p.GetPlayerID(), out t) || !(t > Time.time) )
                return true;
            return false;
        }

        [HarmonyPatch(typeof(Character), "SetMoveDir")]
        [HarmonyPrefix]
        public static void EnforceVineRoot(Character __instance, ref Vector3 dir)
        {
            Player player = __instance as Player;
            if ( player == null || player.IsDead() )
                return;
            long id = player.GetPlayerID();
            float t;
            if ( !ThirdBossPlugin.RootedPlayers.TryGetValue(id, out t) || !(t > Time.time) )
                return;
            // Zeroing the ref argument before the original runs cancels any movement input for the
            // rest of the root; dead players are left alone.
            dir = Vector3.zero;
        }

        /// <summary>Прячем и сразу уничтожаем тело: мёртвый тролль/proxy не должен оставаться на месте.</summary>
        [HarmonyPatch(typeof(Ragdoll), "Awake")]
        [HarmonyPostfix]
        public static void HideAndDestroyRagdoll(Ragdoll __instance)
        {
            if ( __instance == null )
                return;
            string name = __instance.gameObject.name.ToLower();
            // A corpse is hidden when proxy loot is active, the drop-block window is still open,
            // or, while the Elder's branch fights, its object name contains troll; other troll
            // corpses stay to give their loot.
            if ( ThirdBossPlugin.IsProxyLoot
                 || ThirdBossPlugin.BlockVanillaDropsUntil > Time.time
                 || ((name.Contains("troll")
                       || name.Contains("treetroll"))
                     && UnityEngine.Object.FindObjectsByType<ElderBranchController>(FindObjectsSortMode.None).Length > 0) )
            {
                // Renderers are turned off first, including inactive children, so the body is
                // invisible during the short destroy delay.
                Renderer[] rends = __instance.GetComponentsInChildren<Renderer>(true);
                for ( int i = 0; i < rends.Length; i++ )
                {
                    Renderer r = rends[i];
                    if ( r != null ) r.enabled = false;
                }
                // The ragdoll object is destroyed 0.05 seconds later.
                UnityEngine.Object.Destroy(__instance.gameObject, 0.05f);
            }
        }

        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyPrefix]
        public static void OnBossDeath(Character __instance)
        {
            if ( __instance == null )
                return;
            ElderBranchController b = __instance.GetComponent<ElderBranchController>();
            // Both the boss and any character named $minion_treetroll_name are hidden on death;
            // only the boss also drops loot and shows the message.
            bool proxyDeath = b != null || __instance.m_name == "$minion_treetroll_name";
            if ( proxyDeath )
            {
                Renderer[] rends = __instance.GetComponentsInChildren<Renderer>(true);
                for ( int i = 0; i < rends.Length; i++ )
                {
                    Renderer r = rends[i];
                    if ( r != null )
                        r.enabled = false;
                }
                // Colliders are disabled too, so the hidden body cannot block players or take
                // hits.
                Collider[] cols = __instance.GetComponentsInChildren<Collider>(true);
                for ( int i = 0; i < cols.Length; i++ )
                {
                    Collider c = cols[i];
                    if ( c != null )
                        c.enabled = false;
                }
                // A heal effect is spawned 1.2 units above the body where the corpse was; nothing
                // spawns if the prefab is missing.
                GameObject hide = ZNetScene.instance.GetPrefab("vfx_greydwarf_shaman_heal");
                if ( hide != null )
                    UnityEngine.Object.Instantiate(hide, __instance.transform.position + Vector3.up * 1.2f,
                        Quaternion.identity);
            }
            if ( b != null )
            {
                // Shown before the loot call, which opens the window in which BlockProxyDeathText
                // drops any text naming the Elder.
                if ( MessageHud.instance != null )
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, BranchLoc.Get("defeated"), 0, null, false, true);
                b.DropBranchLoot();
            }
        }

        [HarmonyPatch(typeof(MessageHud), "ShowMessage")]
        [HarmonyPrefix]
        public static bool BlockProxyDeathText(string text)
        {
            // During the block window any center message containing these substrings is dropped,
            // not just death text; outside it every message passes.
            if ( ThirdBossPlugin.BlockVanillaDropsUntil > Time.time && text != null )
            {
                if ( text.Contains("elder") || text.Contains("Древний") || text.Contains("Elder")
                     || text.Contains("Стародавн") )
                    return false;
            }
            return true;
        }

        /// <summary>Уничтожает ключ и трофеи ванильных боссов, пока активен proxy-лут или блок дропа.</summary>
        [HarmonyPatch(typeof(ItemDrop), "Start")]
        [HarmonyPostfix]
        public static void BlockProxyItems(ItemDrop __instance)
        {
            if ( __instance == null )
                return;
            string n = __instance.gameObject.name;
            // mp is empty when the item has no drop prefab, so then only the object name can
            // match.
            string mp = (__instance.m_itemData != null && __instance.m_itemData.m_dropPrefab != null)
                ? __instance.m_itemData.m_dropPrefab.name : "";
            if ( n.Contains("CryptKey") || n.Contains("TrophyTheElder") || n.Contains("HardAntler")
                 || n.Contains("TrophyEikthyr")
                 || mp == "CryptKey" || mp == "TrophyTheElder" || mp == "HardAntler" || mp == "TrophyEikthyr" )
            {
                // Matching boss keys and trophies are removed only while proxy loot, the block
                // window or a troll-named object applies; otherwise they drop as usual.
                if ( ThirdBossPlugin.IsProxyLoot
                     || ThirdBossPlugin.BlockVanillaDropsUntil > Time.time
                     || (__instance.gameObject.name.ToLower().Contains("troll")
                         || __instance.gameObject.name.ToLower().Contains("treetroll")) )
                {
                    // Deactivating first hides the item at once, before the networked destroy
                    // through ZNetScene or the plain Unity destroy takes effect.
                    __instance.gameObject.SetActive(false);
                    if ( ZNetScene.instance != null )
                        ZNetScene.instance.Destroy(__instance.gameObject);
                    else
                        UnityEngine.Object.Destroy(__instance.gameObject);
                }
            }
        }

        /// <summary>
        /// Модификация CharacterDrop::GenerateDropList.
        /// Пока активен proxy-лут или блок дропа, список дропа пуст.
        /// </summary>
        [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList")]
        [HarmonyPrefix]
        public static bool BlockProxyGenDrop(ref List<KeyValuePair<GameObject, int>> __result)
        {
            // Если это прокси-лут или блокировка активна, возвращаем пустой список.
            if ( ThirdBossPlugin.IsProxyLoot || ThirdBossPlugin.BlockVanillaDropsUntil > Time.time )
            {
                // An empty list, not null, is handed back, so callers iterate over nothing instead
                // of failing.
                __result = new List<KeyValuePair<GameObject, int>>();
                return false; // Пропускаем оригинальный метод
            }
            return true;
        }

        /// <summary>
        /// Запрет вызова CharacterDrop::DropItems, пока активен proxy-лут.
        /// </summary>
        [HarmonyPatch(typeof(CharacterDrop), "DropItems")]
        [HarmonyPrefix]
        public static bool BlockProxyDropItems()
        {
            // Only IsProxyLoot blocks DropItems; the BlockVanillaDropsUntil window does not apply
            // here.
            return !ThirdBossPlugin.IsProxyLoot;
        }

        [HarmonyPatch(typeof(OfferingBowl), "UseItem")]
        [HarmonyPrefix]
        public static bool AltarSummon(OfferingBowl __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Only a bowl whose boss prefab is gd_king, offered an item whose drop prefab is
            // CryptKey, takes the custom path; every other offering runs the vanilla UseItem.
            if ( __instance.m_bossPrefab == null
                 || __instance.m_bossPrefab.name != "gd_king"
                 || item == null
                 || item.m_dropPrefab == null
                 || item.m_dropPrefab.name != "CryptKey" )
                return true;
            // Setting __result true and returning false reports the use as handled, so the vanilla
            // code does not also react.
            if ( user.GetInventory().CountItems(item.m_shared.m_name, -1, true) < 1 )
            {
                user.Message(MessageHud.MessageType.Center, BranchLoc.Get("need_item"), 0, null, false);
                __result = true;
                return false;
            }
            GameObject prefab = ZNetScene.instance.GetPrefab("Boss_ElderBranch");
            // If the boss prefab is not registered, the vanilla offering runs instead.
            if ( prefab == null )
                return true;
            // When the summon guard refuses, the key is kept and the use is still reported as
            // handled.
            if ( !AdditionalBossesMod.BossSummonGuard.CanSummon() )
            {
                __result = true;
                return false;
            }
            // One key is taken only after all checks pass.
            user.GetInventory().RemoveItem(item.m_shared.m_name, 1, -1, true);
            Vector3 flat = user.transform.position - __instance.transform.position;
            flat.y = 0f;
            // If the user stands on the bowl the offset is near zero and has no usable direction,
            // so world forward is used.
            if ( flat.sqrMagnitude < 0.1f )
                flat = Vector3.forward;
            // The spawn point is 14 units from the bowl on the user's side and 1 unit above
            // ground; a user standing 5 units east gives a point 14 units east.
            Vector3 pos = __instance.transform.position + flat.normalized * 14f;
            float ground = ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(pos) : pos.y;
            pos.y = ground + 1f;
            // The int overload of Random.Range excludes the upper bound, so level is 1, 2 or 3.
            int level = UnityEngine.Random.Range(1, 4);
            DelayedBossRitual.Schedule(prefab.name, pos, level, 6f);
            user.Message(MessageHud.MessageType.Center, BranchLoc.Get("summoned"), 0, null, false);
            __result = true;
            return false;
        }
    }
}
