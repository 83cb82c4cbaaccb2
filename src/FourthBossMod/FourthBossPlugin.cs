/*
 * Supplies the localized texts for a brood-and-wyrm fight and builds its three creature prefabs by
 * cloning stock ones. BroodLoc.Get picks Russian, Ukrainian or English text for a key based on the
 * selected game language. FourthBossPlugin.Awake applies this assembly's Harmony patches and
 * registers the $-prefixed display names with Jotunn's localization. RegisterInScene clones Dragon
 * into a small frost minion and a larger bone wyrm, and clones Blob into an invisible, motionless
 * anchor that carries the boss flag. Each clone is recolored or hidden, stripped of drops and
 * death effects, given a behaviour component, and added to the scene's prefab list and name-hash
 * table.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Jotunn.Configs;
using UnityEngine;

namespace FourthBossMod
{
    public static class BroodLoc
    {
        public static string Get(string key)
        {
            // Defaults to English when the localization system does not exist yet; the language is
            // matched by its exact name.
            string lang = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English";
            if (lang == "Russian") {
                if (key == "boss_name") return "Потомки Моудер";
                if (key == "phase2_name") return "Чумной Костяной Вирм";
                if (key == "need_item") return "Нужна Слеза дракона для призыва Потомков Моудер!";
                if (key == "summoned") return "Семь ледяных потомков Моудер спустились с вершин!";
                if (key == "remaining") return "Потомков Моудер осталось: ";
                if (key == "phase2_start") return "2 СТАДИЯ: Останки потомков слились в Чумного Костяного Вирма!";
                if (key == "defeated") return "Чумной Костяной Вирм повержен!";
            } else if (lang == "Ukrainian") {
                if (key == "boss_name") return "Нащадки Моудер";
                if (key == "phase2_name") return "Чумний Кістяний Вірм";
                if (key == "need_item") return "Потрібна Сльоза дракона для призову Нащадків Моудер!";
                if (key == "summoned") return "Сім крижаних нащадків Моудер спустилися з вершин!";
                if (key == "remaining") return "Нащадків Моудер залишилося: ";
                if (key == "phase2_start") return "2 СТАДІЯ: Останки нащадків злилися у Чумного Кістяного Вірма!";
                if (key == "defeated") return "Чумний Кістяний Вірм переможений!";
            }
            // Reached for English, any other language, or a key missing from the Russian and
            // Ukrainian branches, so those fall back to English text.
            if (key == "boss_name") return "Offspring of Moder";
            if (key == "phase2_name") return "Plague Bone Wyrm";
            if (key == "need_item") return "Requires a Dragon Tear to summon the Offspring of Moder!";
            if (key == "summoned") return "Seven frost offspring of Moder descend from the peaks!";
            if (key == "remaining") return "Offspring of Moder remaining: ";
            if (key == "phase2_start") return "PHASE 2: The fallen brood fused into the Plague Bone Wyrm!";
            if (key == "defeated") return "The Plague Bone Wyrm has been defeated!";
            // An unknown key comes back unchanged, so a typo shows up as the raw key rather than
            // as null.
            return key;
        }
    }

    [BepInEx.BepInPlugin("com.custom.fourth.boss", "FourthBossMod", "1.1.0")]
    public class FourthBossPlugin : BepInEx.BaseUnityPlugin
    {
        public static bool IsProxyLoot = false;
        public static bool ForceBossNight = false;
        public static float BlockVanillaDropsUntil = 0f;

        public void Awake()
        {
            // PatchAll with no arguments applies the [HarmonyPatch] classes of the assembly that
            // calls it.
            new Harmony("com.custom.fourth.boss").PatchAll();
            
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            // AddTranslation takes the language by ref, so each name is held in a local.
            string ru = "Russian"; string uk = "Ukrainian"; string en = "English";
            // These keys match the m_name values set below without the leading $, which is how
            // those names are looked up.
            loc.AddTranslation(ref ru, new Dictionary<string, string> { { "boss_moderoffspring_name", "Потомки Моудер" }, { "boss_plaguewyrm_name", "Чумной Костяной Вирм" } });
            loc.AddTranslation(ref uk, new Dictionary<string, string> { { "boss_moderoffspring_name", "Нащадки Моудер" }, { "boss_plaguewyrm_name", "Чумний Кістяний Вірм" } });
            loc.AddTranslation(ref en, new Dictionary<string, string> { { "boss_moderoffspring_name", "Offspring of Moder" }, { "boss_plaguewyrm_name", "Plague Bone Wyrm" } });
        }

        /// <summary>
        /// Set to the scene only after all three prefabs are created in it; an exception leaves it
        /// unset, so a later call tries again, and each new scene gets them too.
        /// </summary>
        private static ZNetScene _registeredScene = null;

        public static void RegisterInScene(ZNetScene scene)
        {
            // Each Create method also skips names the scene already knows, so a retry after a
            // partial failure does not duplicate prefabs.
            if (_registeredScene == scene || scene == null) return;
            try
            {
                CreateModerOffspring(scene, "Minion_ModerOffspring");
                CreatePlagueBoneWyrm(scene, "Boss_PlagueBoneWyrm");
                CreateBroodAnchor(scene, "Boss_ModerBroodAnchor");

                _registeredScene = scene;
                UnityEngine.Debug.Log("[FourthBoss] v1.1.0 Потомки Моудер (1 стадия) + Чумной Костяной Вирм (2 стадия) зарегистрированы!");
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogError("[FourthBoss] " + e);
            }
        }

        private static void AddToZNetScene(ZNetScene scene, GameObject go)
        {
            // The list entry is added only once, while the dictionary write below overwrites any
            // earlier entry with the same hash.
            if (!scene.m_prefabs.Contains(go)) scene.m_prefabs.Add(go);
            // The private name-hash table is what lookup by name searches, so without this write
            // GetPrefab would not find the clone.
            var dict = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene) as Dictionary<int, GameObject>;
            if (dict != null) dict[go.name.GetStableHashCode()] = go;
        }

        private static void CreateModerOffspring(ZNetScene scene, string newName)
        {
            // The whole method is skipped when a prefab with this name already exists.
            if (scene.GetPrefab(newName) != null) return;
            GameObject go = PrefabManager.Instance.CreateClonedPrefab(newName, "Dragon");
            if (go == null) return;
            // Shrinks the cloned Dragon to 38 percent of its size.
            go.transform.localScale *= 0.38f;
            
            Humanoid humanoid = go.GetComponent(typeof(Humanoid)) as Humanoid;
            if (humanoid != null) {
                humanoid.m_name = "$boss_moderoffspring_name";
                // Individual offspring are not bosses; the anchor prefab below carries the boss
                // flag and boss event for the fight.
                humanoid.m_boss = false;
                humanoid.m_bossEvent = "";
                humanoid.m_health = 1000f;
                humanoid.m_faction = Character.Faction.Boss;
                humanoid.m_tolerateWater = true;
                humanoid.m_tolerateFire = false;
                humanoid.m_staggerWhenBlocked = false;
                humanoid.m_defeatSetGlobalKey = "";
                
                var safeAttacks = new List<GameObject>();
                if (humanoid.m_defaultItems != null) {
                    for (int i = 0; i < humanoid.m_defaultItems.Length; i++) {
                        var atk = humanoid.m_defaultItems[i];
                        if (atk == null) continue;
                        string n = atk.name.ToLower();
                        // Keeps default attacks whose lowercased names contain bite, breath or
                        // claw.
                        if (n.Contains("bite") || n.Contains("breath") || n.Contains("claw")) safeAttacks.Add(atk);
                    }
                }
                // If nothing matches, the original attack array stays in place instead of leaving
                // the creature unarmed.
                if (safeAttacks.Count > 0) humanoid.m_defaultItems = safeAttacks.ToArray();
                humanoid.m_randomWeapon = new GameObject[0];
            }
            
            MonsterAI ai = go.GetComponent(typeof(MonsterAI)) as MonsterAI;
            if (ai != null) {
                ai.m_deathMessage = "";
                ai.m_alertedMessage = "";
                // A 99-second random-move interval and 120-unit sensing ranges keep the creature
                // engaged rather than wandering.
                ai.m_randomMoveInterval = 99f;
                ai.m_alertRange = 120f;
                ai.m_viewRange = 120f;
                ai.m_hearRange = 120f;
                ai.m_fleeIfNotAlerted = false;
                ai.m_circulateWhileCharging = false;
                ai.m_randomMoveRange = 10f;
            }

            Texture frostTex = null;
            Texture frostBump = null;
            // The first listed prefab whose renderer has a main texture supplies the frost
            // texture; if none does, only the colors below are applied.
            string[] fallbacks = new string[] { "StoneGolem", "BlobFrost", "Hatchling" };
            for (int f = 0; f < fallbacks.Length; f++) {
                GameObject fallbackGo = scene.GetPrefab(fallbacks[f]);
                if (fallbackGo != null) {
                    // Passing true includes inactive children in the search.
                    var fallbackRend = fallbackGo.GetComponentInChildren(typeof(Renderer), true) as Renderer;
                    if (fallbackRend != null && fallbackRend.sharedMaterial != null && fallbackRend.sharedMaterial.mainTexture != null) {
                        frostTex = fallbackRend.sharedMaterial.mainTexture;
                        if (fallbackRend.sharedMaterial.HasProperty("_BumpMap")) frostBump = fallbackRend.sharedMaterial.GetTexture("_BumpMap");
                        break;
                    }
                }
            }

            var comps = go.GetComponentsInChildren(typeof(Renderer), true);
            for (int i = 0; i < comps.Length; i++) {
                var r = comps[i] as Renderer;
                // Particle renderers are skipped so effects keep their own materials.
                if (r == null || r is ParticleSystemRenderer) continue;
                // Reading materials gives this renderer its own instances, so the edits below do
                // not reach the stock Dragon's shared materials.
                var mats = r.materials;
                for (int m = 0; m < mats.Length; m++) {
                    if (frostTex != null) mats[m].mainTexture = frostTex;
                    if (frostBump != null && mats[m].HasProperty("_BumpMap")) mats[m].SetTexture("_BumpMap", frostBump);
                    Color iceBlue = new Color(0.42f, 0.85f, 1.0f, 0.92f);
                    if (mats[m].HasProperty("_Color")) mats[m].SetColor("_Color", iceBlue);
                    if (mats[m].HasProperty("_TintColor")) mats[m].SetColor("_TintColor", iceBlue);
                    if (mats[m].HasProperty("_EmissionColor")) {
                        mats[m].EnableKeyword("_EMISSION");
                        // Unity multiplies all four channels, so the emission color ends as
                        // (0.135, 0.4875, 0.75, 0.75).
                        mats[m].SetColor("_EmissionColor", new Color(0.18f, 0.65f, 1.0f, 1) * 0.75f);
                    }
                }
                // The edited array must be assigned back, or the renderer keeps its previous
                // materials.
                r.materials = mats;
            }

            Light l = go.AddComponent(typeof(Light)) as Light;
            l.type = LightType.Point;
            l.range = 9f;
            l.intensity = 2.8f;
            l.color = new Color(0.3f, 0.8f, 1.0f);
            
            Character ch = go.GetComponent(typeof(Character)) as Character;
            // With flying turned off, the clone moves as a ground creature.
            if (ch != null) ch.m_flying = false;
            // An empty effect list means nothing is spawned when the minion dies.
            if (ch != null) ch.m_deathEffects = new EffectList();
            CharacterDrop cd = go.GetComponent(typeof(CharacterDrop)) as CharacterDrop;
            // Clearing the drop table leaves the minion with no loot.
            if (cd != null) cd.m_drops.Clear();
            
            // Marks each offspring instance with the tag component.
            go.AddComponent(typeof(ModerOffspringTag));
            AddToZNetScene(scene, go);
        }

        private static void CreatePlagueBoneWyrm(ZNetScene scene, string newName)
        {
            if (scene.GetPrefab(newName) != null) return;
            GameObject go = PrefabManager.Instance.CreateClonedPrefab(newName, "Dragon");
            if (go == null) return;
            // The wyrm is kept at 85 percent of Dragon size, more than twice the scale of the
            // offspring.
            go.transform.localScale *= 0.85f;
            
            Humanoid humanoid = go.GetComponent(typeof(Humanoid)) as Humanoid;
            if (humanoid != null) {
                humanoid.m_name = "$boss_plaguewyrm_name";
                humanoid.m_boss = false;
                humanoid.m_bossEvent = "";
                humanoid.m_health = 6500f;
                humanoid.m_faction = Character.Faction.Boss;
                humanoid.m_tolerateWater = true;
                humanoid.m_tolerateFire = true;
                humanoid.m_staggerWhenBlocked = false;
                humanoid.m_defeatSetGlobalKey = "";
                
                var safeAttacks = new List<GameObject>();
                if (humanoid.m_defaultItems != null) {
                    for (int i = 0; i < humanoid.m_defaultItems.Length; i++) {
                        var atk = humanoid.m_defaultItems[i];
                        // Only breath attacks are kept here; as with the offspring, an empty
                        // result keeps the original array.
                        if (atk != null && atk.name.ToLower().Contains("breath")) safeAttacks.Add(atk);
                    }
                }
                if (safeAttacks.Count > 0) humanoid.m_defaultItems = safeAttacks.ToArray();
                humanoid.m_randomWeapon = new GameObject[0];
            }
            
            MonsterAI ai = go.GetComponent(typeof(MonsterAI)) as MonsterAI;
            if (ai != null) {
                ai.m_deathMessage = "";
                ai.m_alertedMessage = "";
                ai.m_randomMoveInterval = 99f;
                ai.m_alertRange = 120f;
                ai.m_viewRange = 120f;
                ai.m_hearRange = 120f;
                ai.m_fleeIfNotAlerted = false;
                ai.m_circulateWhileCharging = false;
                ai.m_randomMoveRange = 12f;
                // Requires at least 3.5 seconds between attacks.
                ai.m_minAttackInterval = 3.5f;
            }

            Texture boneTex = null;
            Texture boneBump = null;
            string[] boneFallbacks = new string[] { "Skeleton", "Skeleton_Poison", "Bonemass" };
            for (int f = 0; f < boneFallbacks.Length; f++) {
                GameObject fallbackGo = scene.GetPrefab(boneFallbacks[f]);
                if (fallbackGo != null) {
                    // Only skinned mesh renderers are considered for the bone texture source.
                    var fallbackSkin = fallbackGo.GetComponentInChildren<SkinnedMeshRenderer>(true);
                    if (fallbackSkin != null && fallbackSkin.sharedMaterial != null && fallbackSkin.sharedMaterial.mainTexture != null) {
                        boneTex = fallbackSkin.sharedMaterial.mainTexture;
                        if (fallbackSkin.sharedMaterial.HasProperty("_BumpMap")) boneBump = fallbackSkin.sharedMaterial.GetTexture("_BumpMap");
                        break;
                    }
                }
            }

            var comps = go.GetComponentsInChildren(typeof(Renderer), true);
            for (int i = 0; i < comps.Length; i++) {
                var r = comps[i] as Renderer;
                if (r == null || r is ParticleSystemRenderer) continue;
                var mats = r.materials;
                for (int m = 0; m < mats.Length; m++) {
                    if (boneTex != null) mats[m].mainTexture = boneTex;
                    if (boneBump != null && mats[m].HasProperty("_BumpMap")) mats[m].SetTexture("_BumpMap", boneBump);
                    Color deadGreen = new Color(0.14f, 0.28f, 0.14f, 0.96f);
                    if (mats[m].HasProperty("_Color")) mats[m].SetColor("_Color", deadGreen);
                    if (mats[m].HasProperty("_TintColor")) mats[m].SetColor("_TintColor", deadGreen);
                    if (mats[m].HasProperty("_EmissionColor")) {
                        mats[m].EnableKeyword("_EMISSION");
                        // The emission after scaling is (0.1275, 0.8075, 0.17, 0.85).
                        mats[m].SetColor("_EmissionColor", new Color(0.15f, 0.95f, 0.2f, 1) * 0.85f);
                    }
                }
                r.materials = mats;
            }

            Light l = go.AddComponent(typeof(Light)) as Light;
            l.type = LightType.Point;
            l.range = 16f;
            l.intensity = 4.5f;
            l.color = new Color(0.2f, 1.0f, 0.25f);

            Character ch = go.GetComponent(typeof(Character)) as Character;
            if (ch != null) ch.m_flying = false;
            if (ch != null) {
                ch.m_deathEffects = new EffectList();
                // Replaces the whole modifier set, so any type not listed takes the enum's default
                // value.
                ch.m_damageModifiers = new HitData.DamageModifiers {
                    m_poison = HitData.DamageModifier.Immune,
                    m_lightning = HitData.DamageModifier.Resistant,
                    m_frost = HitData.DamageModifier.Resistant,
                    m_fire = HitData.DamageModifier.Weak,
                    m_blunt = HitData.DamageModifier.Weak
                };
            }
            CharacterDrop cd = go.GetComponent(typeof(CharacterDrop)) as CharacterDrop;
            if (cd != null) cd.m_drops.Clear();
            
            // Gives the wyrm its behaviour component.
            go.AddComponent(typeof(PlagueWyrmController));
            AddToZNetScene(scene, go);
        }

        private static void CreateBroodAnchor(ZNetScene scene, string newName)
        {
            if (scene.GetPrefab(newName) != null) return;
            GameObject go = PrefabManager.Instance.CreateClonedPrefab(newName, "Blob");
            if (go == null) return;
            // Sets an absolute scale of 0.05, not a multiple of the Blob's own scale.
            go.transform.localScale = new Vector3(0.05f, 0.05f, 0.05f);
            
            Humanoid humanoid = go.GetComponent(typeof(Humanoid)) as Humanoid;
            if (humanoid != null) {
                humanoid.m_name = "$boss_moderoffspring_name";
                humanoid.m_boss = true;
                // The anchor is the only one of the three prefabs flagged as a boss with a boss
                // event, and it holds the fight's largest health pool.
                humanoid.m_bossEvent = "boss_dragon";
                humanoid.m_health = 7000f;
                humanoid.m_faction = Character.Faction.Boss;
                // Zero walk and run speed keep the anchor in place.
                humanoid.m_speed = 0f;
                humanoid.m_runSpeed = 0f;
                humanoid.m_tolerateWater = true;
                humanoid.m_tolerateFire = true;
                humanoid.m_tolerateSmoke = true;
                humanoid.m_staggerWhenBlocked = false;
                humanoid.m_defeatSetGlobalKey = "";
                humanoid.m_defaultItems = new GameObject[0];
                humanoid.m_randomWeapon = new GameObject[0];
            }

            var comps = go.GetComponentsInChildren(typeof(Renderer), true);
            for (int i = 0; i < comps.Length; i++) {
                var r = comps[i] as Renderer;
                // Renderers, colliders and audio are disabled below so the anchor cannot be seen,
                // hit or heard.
                if (r != null) r.enabled = false;
            }
            var cols = go.GetComponentsInChildren(typeof(Collider), true);
            for (int i = 0; i < cols.Length; i++) {
                var c = cols[i] as Collider;
                if (c != null) c.enabled = false;
            }
            var audios = go.GetComponentsInChildren(typeof(AudioSource), true);
            for (int i = 0; i < audios.Length; i++) {
                var a = audios[i] as AudioSource;
                if (a != null) a.enabled = false;
            }

            var rb = go.GetComponent(typeof(Rigidbody)) as Rigidbody;
            // With gravity off and all position and rotation axes frozen, physics cannot move the
            // anchor.
            if (rb != null) { rb.useGravity = false; rb.isKinematic = false; rb.constraints = RigidbodyConstraints.FreezeAll; }
            var ai = go.GetComponent(typeof(MonsterAI)) as MonsterAI;
            // The AI is disabled so the anchor takes no actions of its own.
            if (ai != null) { ai.m_deathMessage = ""; ai.m_alertedMessage = ""; ai.enabled = false; }
            var ch = go.GetComponent(typeof(Character)) as Character;
            if (ch != null) ch.m_deathEffects = new EffectList();
            var cd = go.GetComponent(typeof(CharacterDrop)) as CharacterDrop;
            if (cd != null) cd.m_drops.Clear();
            
            // Gives the anchor its brood controller component.
            go.AddComponent(typeof(ModerBroodController));
            AddToZNetScene(scene, go);
        }
    }

    /// <summary>
    /// Empty marker with no state; only its presence on an object carries information.
    /// </summary>
    public class ModerOffspringTag : MonoBehaviour { }
}
