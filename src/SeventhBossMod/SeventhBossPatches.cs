/*
 * Harmony hooks that tie the add-on into the game. The altar prefix handles offering QueenDrop at
 * the SeekerQueen altar. It takes one item, asks a summon guard and schedules the ritual 6 m from
 * the altar toward the player. The death prefix passes either boss's death to the loot helper. The
 * rest read IsProxyLoot and BlockVanillaDropsUntil to strip ragdolls, matching messages, queen
 * items and generated drop lists around the hidden kill.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace SeventhBossMod
{
[HarmonyPatch]
public static class SeventhBossPatches
{
    [HarmonyPatch(typeof(ZNetScene), "Awake"), HarmonyPostfix]
    public static void OnSceneAwake(ZNetScene __instance) => SeventhBossPlugin.RegisterInScene(__instance);

    [HarmonyPatch(typeof(Character), "OnDeath"), HarmonyPrefix]
    public static void OnMistDuoDeath(Character __instance)
    {
        if (__instance == null) return;
        // Only characters carrying one of the two boss controllers get the effect and the loot
        // check; every other death passes through untouched.
        if (__instance.GetComponent<PlagueValkyrieController>() != null || __instance.GetComponent<BogWitchController>() != null)
        {
            GameObject healFx = ZNetScene.instance.GetPrefab("vfx_greydwarf_shaman_heal");
            if (healFx != null) UnityEngine.Object.Instantiate(healFx, __instance.transform.position + Vector3.up * 1.2f, Quaternion.identity);
            MistDuoLootHelper.CheckAndDropIfBothDead(__instance);
        }
    }

    [HarmonyPatch(typeof(Ragdoll), "Awake"), HarmonyPostfix]
    public static void CleanProxyRagdoll(Ragdoll __instance)
    {
        // While the flag is set or the window is open, every ragdoll that wakes anywhere is
        // destroyed 0.05 s later, not only the copy's.
        if (__instance != null && (SeventhBossPlugin.IsProxyLoot || SeventhBossPlugin.BlockVanillaDropsUntil > Time.time))
            UnityEngine.Object.Destroy(__instance.gameObject, 0.05f);
    }

    [HarmonyPatch(typeof(MessageHud), "ShowMessage"), HarmonyPrefix]
    public static bool BlockProxyText(string text)
    {
        // Returning false skips the original ShowMessage. The match is a lower-cased check for
        // three fixed substrings and applies only inside the window.
        if ((SeventhBossPlugin.IsProxyLoot || SeventhBossPlugin.BlockVanillaDropsUntil > Time.time) && text != null)
        {
            string low = text.ToLower();
            if (low.Contains("queen") || low.Contains("королев") || low.Contains("душа")) return false;
        }
        return true;
    }

    [HarmonyPatch(typeof(ItemDrop), "Start"), HarmonyPostfix]
    public static void BlockProxyItems(ItemDrop __instance)
    {
        if (__instance == null) return;
        string goName = __instance.gameObject.name;
        string dropName = (__instance.m_itemData != null && __instance.m_itemData.m_dropPrefab != null) ? __instance.m_itemData.m_dropPrefab.name : "";
        // Items match by object name or by drop prefab name; matches outside the window are left
        // alone.
        if (goName.Contains("QueenDrop") || goName.Contains("TrophySeekerQueen") || dropName == "QueenDrop" || dropName == "TrophySeekerQueen")
        {
            if (SeventhBossPlugin.IsProxyLoot || SeventhBossPlugin.BlockVanillaDropsUntil > Time.time)
            {
                // Deactivated first so it vanishes at once, then removed through ZNetScene when
                // available so the removal is networked.
                __instance.gameObject.SetActive(false);
                if (ZNetScene.instance != null) ZNetScene.instance.Destroy(__instance.gameObject);
                else UnityEngine.Object.Destroy(__instance.gameObject);
            }
        }
    }

    [HarmonyPatch(typeof(CharacterDrop), "GenerateDropList"), HarmonyPrefix]
    public static bool BlockProxyGenDrop(ref List<KeyValuePair<GameObject, int>> __result)
    {
        // Inside the window, every creature's generated drop list becomes empty and the original
        // is skipped.
        if (SeventhBossPlugin.IsProxyLoot || SeventhBossPlugin.BlockVanillaDropsUntil > Time.time)
        {
            __result = new List<KeyValuePair<GameObject, int>>();
            return false;
        }
        return true;
    }

    [HarmonyPatch(typeof(CharacterDrop), "DropItems"), HarmonyPrefix]
    public static bool BlockProxyDropItems()
    {
        // Checks only the live flag, not the 15 s window.
        return !SeventhBossPlugin.IsProxyLoot;
    }

    [HarmonyPatch(typeof(OfferingBowl), "UseItem"), HarmonyPrefix]
    public static bool AltarSummon(OfferingBowl __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
    {
        // Any other altar or item falls through to the original UseItem.
        if (__instance.m_bossPrefab == null || __instance.m_bossPrefab.name != "SeekerQueen") return true;
        if (item == null || item.m_dropPrefab == null || item.m_dropPrefab.name != "QueenDrop") return true;

        if (user.GetInventory().CountItems(item.m_shared.m_name, -1, true) < 1)
        {
            user.Message(MessageHud.MessageType.Center, MistDuoLoc.Get("need_item"));
            // Sets __result to true and skips the original, so the bowl's own logic never runs for
            // this offering.
            __result = true;
            return false;
        }
        // If the guard refuses, nothing is consumed and no message is shown here.
        if (!AdditionalBossesMod.BossSummonGuard.CanSummon()) { __result = true; return false; }

        user.GetInventory().RemoveItem(item.m_shared.m_name, 1, -1, true);
        
        Vector3 side = user.transform.position - __instance.transform.position;
        side.y = 0f;
        // When the player stands almost on the altar centre, with a squared distance under 0.1,
        // forward is used so the later normalize never works on a near-zero vector.
        if (side.sqrMagnitude < 0.1f) side = Vector3.forward;

        Vector3 pos = __instance.transform.position + side.normalized * 6.0f;
        // Height is the higher of altar and player plus 0.4. Example: an altar at y 30 and a
        // player at y 31 give 31.4.
        pos.y = Mathf.Max(__instance.transform.position.y, user.transform.position.y) + 0.4f;

        // The level is 1 to 3 because Random.Range excludes its integer upper bound, and the
        // ritual lasts 6 s.
        DelayedMistDuoRitual.Schedule(pos, UnityEngine.Random.Range(1, 4), 6.0f);
        
        user.Message(MessageHud.MessageType.Center, MistDuoLoc.Get("summoned"));
        __result = true;
        return false;
    }
}
}
