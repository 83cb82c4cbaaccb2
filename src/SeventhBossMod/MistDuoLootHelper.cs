/*
 * Decides when the pair is finished and pays out the reward. When a boss dies, the check looks
 * within 90 m for another living boss. Only if none remains does it drop the configured loot, show
 * a centre message, and spawn a tiny hidden one-health SeekerQueen that it kills with a huge hit
 * credited to the nearest player. Two static values in SeventhBossPlugin, set around that kill,
 * let the Harmony patches strip that copy's drops, ragdoll and messages. A 5 s cooldown keeps a
 * repeated death call from paying out twice.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SeventhBossMod
{
public static class MistDuoLootHelper
{
    /// <summary>
    /// Starts at -99 so the first check is never blocked by the cooldown.
    /// </summary>
    private static float _lastRewardTime = -99f;

    public static void CheckAndDropIfBothDead(Character dyingBoss)
    {
        if (dyingBoss == null || Time.time - _lastRewardTime < 5f) return;

        var allEntities = new List<Character>();
        Character.GetCharactersInRange(dyingBoss.transform.position, 90f, allEntities);
        // The dying boss is skipped by reference, and any other living boss within 90 m cancels
        // the payout; a partner standing beyond 90 m therefore lets the first death pay out.
        for (int i = 0; i < allEntities.Count; i++) { Character t = allEntities[i]; if (t == null || t == dyingBoss || t.IsDead()) continue; if (t.GetComponent<PlagueValkyrieController>() != null || t.GetComponent<BogWitchController>() != null) return; }

        // Stamped before any spawning, so the cooldown holds even if the proxy section throws.
        _lastRewardTime = Time.time;
        Vector3 dropCenter = dyingBoss.transform.position;

        AdditionalBossesMod.BossLootConfig.DropConfiguredLoot("7_MistlandsDuo", dropCenter);

        if (MessageHud.instance != null)
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, MistDuoLoc.Get("defeated"), 0, null, false, true);

        try
        {
            var queenPrefab = ZNetScene.instance.GetPrefab("SeekerQueen");
            if (queenPrefab != null)
            {
                // Both values are raised before Instantiate so anything the copy produces while
                // spawning or dying is filtered; the time window lasts 15 s beyond the kill for
                // anything that happens later.
                SeventhBossPlugin.IsProxyLoot = true;
                SeventhBossPlugin.BlockVanillaDropsUntil = Time.time + 15f;
                var queen = UnityEngine.Object.Instantiate(queenPrefab, dropCenter + Vector3.up * 0.5f, Quaternion.identity);
                queen.name = "SeekerQueen";
                // Shrunk to 1/100 with renderers, colliders and audio disabled, so players neither
                // see nor touch it.
                queen.transform.localScale = new Vector3(0.01f, 0.01f, 0.01f);
                var queenZ = queen.GetComponent<ZNetView>();
                if (queenZ != null) queenZ.m_persistent = false;

                foreach (var r in queen.GetComponentsInChildren<UnityEngine.Renderer>(true)) r.enabled = false;
                foreach (var c in queen.GetComponentsInChildren<UnityEngine.Collider>(true)) c.enabled = false;
                foreach (var snd in queen.GetComponentsInChildren<UnityEngine.AudioSource>(true)) snd.enabled = false;

                var queenChar = queen.GetComponent<Character>();
                var queenDrop = queen.GetComponent<CharacterDrop>();
                // Its drop table is emptied, its death and hit effects are replaced with empty
                // lists and its defeat key is cleared.
                if (queenDrop != null) queenDrop.m_drops.Clear();

                if (queenChar != null)
                {
                    queenChar.m_deathEffects = new EffectList();
                    queenChar.m_hitEffects = new EffectList();
                    queenChar.m_defeatSetGlobalKey = "";
                    queenChar.m_boss = true;
                    // One health point against 999999 blunt makes the single hit fatal whatever
                    // level is copied from the dying boss.
                    queenChar.m_health = 1f;
                    queenChar.SetLevel(dyingBoss.GetLevel());

                    // Falls back to the local player when nobody is within 60 m; with neither, the
                    // hit carries no attacker.
                    var closest = Player.GetClosestPlayer(dropCenter, 60f) ?? Player.m_localPlayer;
                    var hit = new HitData();
                    if (closest != null) hit.m_attacker = closest.GetZDOID();
                    hit.m_point = queen.transform.position;
                    hit.m_damage.m_blunt = 999999f;
                    hit.m_hitType = HitData.HitType.PlayerHit;
                    try
                    {
                        queenChar.Damage(hit);
                    }
                    finally
                    {
                        // The finally clears IsProxyLoot even if Damage throws, while
                        // BlockVanillaDropsUntil is left to expire on its own.
                        SeventhBossPlugin.IsProxyLoot = false;
                    }
                }

                if (queenChar != null) queenChar.m_boss = false;
                // The copy is removed 0.35 s after the kill.
                UnityEngine.Object.Destroy(queen, 0.35f);
            }
        }
        catch (Exception ex)
        {
            SeventhBossPlugin.IsProxyLoot = false;
            UnityEngine.Debug.LogWarning("[SeventhBoss] Proxy loot: " + ex.Message);
        }
    }

    private static void SpawnStack(Vector3 center, string itemName, int amount)
    {
        var prefab = ZNetScene.instance.GetPrefab(itemName);
        if (prefab == null || amount <= 0) return;
        var item = UnityEngine.Object.Instantiate(prefab, center + Vector3.up * 1.5f + UnityEngine.Random.insideUnitSphere * 2f, Quaternion.identity);
        var comp = item.GetComponent<ItemDrop>();
        if (comp != null) comp.SetStack(amount);
    }
}
}
