/*
 * Drops the loot of a defeated boss from a BepInEx config file that a user can edit. Each of the
 * seven keys has one entry in the [Loot] section, a list like "Prefab:amount, Prefab:amount", with
 * a default from its boss's biome. The file is written on first use and read again on every drop,
 * so a changed value takes effect on the next kill. Each item is spawned from the scene's prefab of
 * that name as one stack; an unknown prefab or a malformed part is skipped with a warning.
 */
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace AdditionalBossesMod
{
    public static class BossLootConfig
    {
        private static readonly Dictionary<string, string> Defaults = new Dictionary<string, string>
        {
            { "1_SlimeCube", "IronScrap:20, TrophyBlob:2" },
            { "2_SpiritEikthyr", "Tin:15, Flint:10" },
            { "3_ElderBranch", "Copper:15, FineWood:20" },
            { "4_ModerOffspring", "Silver:15, FreezeGland:5" },
            { "5_AshenSurtrWolf", "BlackMetalScrap:15, SurtlingCore:5" },
            { "6_SolarSeraphFader", "FlametalOre:10, SurtlingCore:10" },
            { "7_MistlandsDuo", "BlackCore:3, Sap:10" }
        };

        private static ConfigFile _config;
        private static readonly Dictionary<string, ConfigEntry<string>> _entries = new Dictionary<string, ConfigEntry<string>>();

        private static ConfigFile Config
        {
            get
            {
                if (_config != null) return _config;
                _config = new ConfigFile(Path.Combine(Paths.ConfigPath, "AdditionalBossesMod.Loot.cfg"), true);
                foreach (var pair in Defaults)
                    _entries[pair.Key] = _config.Bind("Loot", pair.Key, pair.Value, "Loot list as Prefab:amount, Prefab:amount");
                return _config;
            }
        }

        public static void DropConfiguredLoot(string key, Vector3 pos)
        {
            Config.Reload();
            if (!_entries.TryGetValue(key, out ConfigEntry<string> entry))
            {
                Debug.LogWarning("[AdditionalBosses] No loot entry for " + key);
                return;
            }
            foreach (string part in entry.Value.Split(','))
            {
                string item = part.Trim();
                if (item.Length == 0) continue;
                string[] pieces = item.Split(':');
                int amount;
                if (pieces.Length != 2 || !int.TryParse(pieces[1].Trim(), out amount) || amount < 1)
                {
                    Debug.LogWarning("[AdditionalBosses] " + key + ": skipped malformed loot entry '" + item + "'");
                    continue;
                }
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(pieces[0].Trim()) : null;
                if (prefab == null)
                {
                    Debug.LogWarning("[AdditionalBosses] " + key + ": skipped unknown prefab '" + pieces[0].Trim() + "'");
                    continue;
                }
                // Each stack lands inside a 1.5 m sphere centred 1.5 m above the boss, as the mods'
                // own SpawnStack helpers place theirs.
                Vector3 at = pos + Vector3.up * 1.5f + Random.insideUnitSphere * 1.5f;
                GameObject go = Object.Instantiate(prefab, at, Quaternion.identity);
                ItemDrop drop = go.GetComponent<ItemDrop>();
                if (drop != null) drop.SetStack(amount);
            }
        }
    }
}
