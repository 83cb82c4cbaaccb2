// Stand-in for Jotunn, the modding library: LocalizationManager with CustomLocalization, which hands
// translations to the game's Localization, and PrefabManager.CreateClonedPrefab, which copies a
// scene prefab under a new name without waking it. Not Jotunn's code: only what the mods call.
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        /// <summary>Adds the texts for one language; the "$" tokens on objects then resolve to them.</summary>
        public void AddTranslation(ref string language, Dictionary<string, string> translations)
        {
            foreach (var pair in translations) Localization.AddWord(language, pair.Key, pair.Value);
        }
    }
}

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization m_localization = new CustomLocalization();
        public CustomLocalization GetLocalization() => m_localization;
    }

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();
        private readonly Dictionary<string, GameObject> m_clones = new Dictionary<string, GameObject>();
        private GameObject m_container;

        /// <summary>Looks the base up among the scene's prefabs and earlier clones; the copy sits
        /// under an inactive holder, so it never wakes. Null when the base is unknown.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = (ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(baseName) : null);
            if (source == null) m_clones.TryGetValue(baseName, out source);
            if (source == null)
            {
                Debug.LogWarning($"[Jotunn] Could not find prefab {baseName} to clone as {name}");
                return null;
            }
            if (m_container == null) { m_container = new GameObject("_JotunnPrefabContainer"); m_container.SetActive(false); }
            GameObject clone = Object.Instantiate(source, m_container.transform);
            clone.name = name;
            m_clones[name] = clone;
            return clone;
        }
    }
}

// The mods import these namespaces; nothing in them is called.
namespace Jotunn { internal static class NamespaceHolder { } }
namespace Jotunn.Configs { internal static class NamespaceHolder { } }
namespace Jotunn.Utils { internal static class NamespaceHolder { } }
namespace Jotunn.Extensions { internal static class NamespaceHolder { } }
