/*
 * Builds one cube boss and three minion prefabs by cloning existing creatures and reskinning them,
 * then registers them in the game's network scene. Awake applies the Harmony patches and adds
 * names in three languages for the "$" tokens the clones use as display names. RegisterInScene
 * copies materials from blob prefabs into the static fields first; the minion and boss builders
 * and ApplySlimeLook read those fields, so that gathering has to come first. Each clone goes into
 * the scene's prefab list and its name-hash dictionary, so a lookup by name finds it.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace SlimeBossMod
{
    [BepInPlugin("com.custom.slimecube.boss", "SlimeBossMod", "2.7.0")]
    public class SlimeBossPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Filled by RegisterInScene and read by ApplySlimeLook. Each field stays null if none of
        /// its source prefabs has a renderer with a material.
        /// </summary>
        public static Material BaseSlimeMaterial;
        public static Material MatFire;
        public static Material MatFrost;
        public static Material MatPoison;
        public static Material MatShield;

        /// <summary>
        /// Set to the scene only after a whole pass finishes without an exception, so later calls
        /// with that scene return at once. After an exception the next call tries again, and the
        /// name checks in the builders skip clones that already exist.
        /// </summary>
        private static ZNetScene _registeredScene = null;
        public static bool IsProxyLoot = false;
        public static float BlockBonemassDropsUntil = 0f;

        public void Awake()
        {
            new Harmony("com.custom.slimecube.boss").PatchAll();

            CustomLocalization lang = LocalizationManager.Instance.GetLocalization();
            // Kept in locals because AddTranslation takes the language by ref.
            string ruLang = "Russian"; string uaLang = "Ukrainian"; string enLang = "English";

            // Keys have no leading "$", while the display names on the clones are the same keys
            // with "$" in front.
            lang.AddTranslation(ref ruLang, new Dictionary<string, string> {
                {"boss_slimecube_name",  "Первородный Куб Слизи"},
                {"minion_slime_archer",  "Слизистый драугр-лучник"},
                {"minion_slime_mage",    "Слизистый дверг-маг"},
                {"minion_slime_wraith",  "Слизистый призрак болот"}
            });

            lang.AddTranslation(ref uaLang, new Dictionary<string, string> {
                {"boss_slimecube_name",  "Первородний Куб Слизу"},
                {"minion_slime_archer",  "Слизовий драугр-лучник"},
                {"minion_slime_mage",    "Слизовий дверг-маг"},
                {"minion_slime_wraith",  "Слизовий привид боліт"}
            });

            lang.AddTranslation(ref enLang, new Dictionary<string, string> {
                {"boss_slimecube_name",  "Primordial Slime Cube"},
                {"minion_slime_archer",  "Slimy Draugr Archer"},
                {"minion_slime_mage",    "Slimy Dvergr Mage"},
                {"minion_slime_wraith",  "Slimy Swamp Wraith"}
            });
        }

        /// <summary>
        /// Tries the names in order and returns a new copy of the material from the first prefab
        /// that has a renderer, inactive children included. Editing the copy leaves the source
        /// prefab untouched. For example, with ("Blob", "BlobElite"), a missing "Blob" falls
        /// through to "BlobElite". The result is null if no name matches.
        /// </summary>
        private static Material GrabMat(ZNetScene scene, params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                GameObject go = scene.GetPrefab(names[i]);
                if (go != null)
                {
                    Renderer rend = go.GetComponentInChildren(typeof(Renderer), true) as Renderer;
                    if (rend != null && rend.sharedMaterial != null) return new Material(rend.sharedMaterial);
                }
            }
            return null;
        }

        public static void RegisterInScene(ZNetScene scene)
        {
            if (_registeredScene == scene || scene == null) return;

            try
            {
                // СБОР РОДНЫХ ИГРОВЫХ МАТЕРИАЛОВ НА ЛЕТУ
                GameObject bossRef = scene.GetPrefab("BlobMorkBig") ?? scene.GetPrefab("BlobMork") ?? scene.GetPrefab("BlobFrost");

                MatFire = GrabMat(scene, "BlobLava", "Surtling", "BlobElite");                 // Огонь из Лавового Блоба / Сурта
                MatFrost = GrabMat(scene, "BlobFrost", "BlobMorkBig", "BlobLava");
                MatPoison = GrabMat(scene, "Blob", "BlobElite");
                MatShield = GrabMat(scene, "BlobTar", "BlobMorkBig", "BlobElite");

                // Minions are reskinned with the poison copy. If it is null, they keep their own
                // materials but are still tinted.
                BaseSlimeMaterial = MatPoison;
                // КЛОНИРОВАНИЕ МИНИОНОВ (с базовыми фоллбэками)
                CreateMinion(scene, "Minion_SlimeDraugrArcher", new string[] { "Draugr_Ranged", "Draugr", "Skeleton_Bow" }, "$minion_slime_archer", 350f, 1.0f, new Color(0.15f, 1f, 0.25f, 0.75f));
                CreateMinion(scene, "Minion_SlimeDvergerMage", new string[] { "DvergerMage", "DvergerMageFire", "DvergerMageIce", "DvergerMageSupport", "GoblinShaman" }, "$minion_slime_mage", 450f, 1.0f, new Color(1.0f, 0.25f, 0.10f, 0.75f));
                CreateMinion(scene, "Minion_DeepNorthImp", new string[] { "Wraith", "Ghost" }, "$minion_slime_wraith", 280f, 0.85f, new Color(0.05f, 0.55f, 1.0f, 0.85f));

                // КЛОНИРОВАНИЕ БОССА КУБА И ВСТАВЛЕНИЕ В БАЗУ ИГРЫ
                CreateCubeBoss(scene, "Boss_SlimeCube", bossRef);

                _registeredScene = scene;
                Debug.Log("[SlimeBoss] v2.7.0 Боевой Куб Слизи (4 родных материала) создан!");
            }
            catch (Exception ex) { Debug.LogError("[SlimeBoss] " + ex); }
        }

        // Безопасное добавление префабов в нативное зарегистрированное ядро Valheim
        private static void AddToZNetScene(ZNetScene scene, GameObject go)
        {
            // The Contains check keeps the list free of duplicates on repeat calls. The dictionary
            // indexer overwrites an existing hash instead of throwing.
            if (!scene.m_prefabs.Contains(go)) scene.m_prefabs.Add(go);
            // The name dictionary is read by reflection. If its value is not a Dictionary<int,
            // GameObject>, only the list gets the prefab.
            var field = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
            if (field.GetValue(scene) is Dictionary<int, GameObject> dict)
            {
                dict[StringExtensionMethods.GetStableHashCode(go.name)] = go;
            }
        }

        private static void CreateMinion(ZNetScene scene, string newName, string[] bases, string displayName, float hp, float scale, Color slimeColor)
        {
            // An existing prefab of this name means it was already built, so the call does
            // nothing.
            if (scene.GetPrefab(newName) != null) return;

            string baseFound = null;
            for (int i = 0; i < bases.Length; i++)
            {
                if (scene.GetPrefab(bases[i]) != null) { baseFound = bases[i]; break; }
            }
            // No base creature exists, so this minion is skipped and no error is raised.
            if (baseFound == null) return;

            GameObject go = PrefabManager.Instance.CreateClonedPrefab(newName, baseFound);
            if (go == null) return;

            // Multiplies the scale inherited from the base, so 0.85 makes the clone 15% smaller
            // than the creature it copies.
            go.transform.localScale *= scale;
            if (go.GetComponent(typeof(Character)) is Character c)
            {
                c.m_name = displayName;
                c.m_health = hp;
                // Minions join the boss faction.
                c.m_faction = Character.Faction.Boss;
            }
            ApplySlimeLook(go, slimeColor, true);
            AddToZNetScene(scene, go);
        }

        private static void CreateCubeBoss(ZNetScene scene, string newName, GameObject cubeRef)
        {
            if (scene.GetPrefab(newName) != null) return;

            // Cloned from Bonemass so it keeps that creature's AI and components; the boss event
            // name is reused as well.
            GameObject bossGo = PrefabManager.Instance.CreateClonedPrefab(newName, "Bonemass");
            if (bossGo == null) return;

            if (bossGo.GetComponent(typeof(Humanoid)) is Humanoid h)
            {
                h.m_name = "$boss_slimecube_name";
                h.m_boss = true;
                h.m_bossEvent = "boss_bonemass";
                h.m_health = 7500f;
                h.m_faction = Character.Faction.Boss;
                h.m_speed = 1.1f;
                h.m_runSpeed = 1.3f;
                h.m_tolerateWater = true;
                h.m_tolerateFire = true;
                h.m_tolerateSmoke = true;
                h.m_staggerWhenBlocked = false;
                h.m_defeatSetGlobalKey = "";

                GameObject blobRef = scene.GetPrefab("BlobElite");
                Humanoid hRef = blobRef != null ? blobRef.GetComponent(typeof(Humanoid)) as Humanoid : null;
                // Takes its attacks from BlobElite's default items, or none if that prefab or its
                // list is missing. The array reference is shared with BlobElite, not copied.
                h.m_defaultItems = (hRef != null && hRef.m_defaultItems != null) ? hRef.m_defaultItems : new GameObject[0];
                h.m_randomWeapon = new GameObject[0];
            }

            if (bossGo.GetComponent(typeof(CapsuleCollider)) is CapsuleCollider col)
            {
                // The collider is resized for the bigger cube body: radius 3.5 and height 6.5,
                // with the centre raised to about half the height.
                col.radius = 3.5f;
                col.height = 6.5f;
                col.center = new Vector3(0f, 3.2f, 0f);
            }
            if (bossGo.GetComponent(typeof(Rigidbody)) is Rigidbody rb)
            {
                // A very high mass and damping make the boss very hard to push around.
                rb.mass = 50000f;
                rb.linearDamping = 25f;
            }
            if (bossGo.GetComponent(typeof(MonsterAI)) is MonsterAI ai)
            {
                // A 999-second interval keeps the AI from jumping in practice.
                ai.m_jumpInterval = 999f;
                ai.m_alertRange = 50f;
                ai.m_deathMessage = "";
                ai.m_alertedMessage = "";
            }

            // КЛОНИРОВАНИЕ МЕША И ГЕНЕЗИС СИСТЕМЫ МАТЕРИАЛОВ
            if (cubeRef != null && cubeRef.GetComponentInChildren(typeof(MeshFilter), true) is MeshFilter bankFilter && bankFilter.sharedMesh != null)
            {
                var rends = bossGo.GetComponentsInChildren(typeof(Renderer), true);
                for (int i = 0; i < rends.Length; i++) if (rends[i] is Renderer r) r.enabled = false;

                var lights = bossGo.GetComponentsInChildren(typeof(Light), true);
                for (int i = 0; i < lights.Length; i++) if (lights[i] is Light l) l.enabled = false;

                var parts = bossGo.GetComponentsInChildren(typeof(ParticleSystem), true);
                for (int i = 0; i < parts.Length; i++) if (parts[i] is ParticleSystem ps) { ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); ps.gameObject.SetActive(false); }

                // ApplySlimeLook looks for this exact name to pick a material for each colour.
                GameObject visualCube = new GameObject("VisualSlimeCube");
                visualCube.transform.SetParent(bossGo.transform, false);
                visualCube.transform.localPosition = new Vector3(0, -0.55f, 0);
                visualCube.transform.localScale = new Vector3(1.9f, 1.9f, 1.9f);

                MeshFilter cubeVisualFilter = visualCube.AddComponent(typeof(MeshFilter)) as MeshFilter;
                cubeVisualFilter.sharedMesh = bankFilter.sharedMesh;

                MeshRenderer cubeVisualRenderer = visualCube.AddComponent(typeof(MeshRenderer)) as MeshRenderer;
                // Each boss clone gets its own copy of the poison material. Without it, the
                // renderer has no material set here.
                if (MatPoison != null) cubeVisualRenderer.material = new Material(MatPoison);

                // This box collider is added on the child alongside the resized capsule on the
                // root.
                BoxCollider cubeVisualCol = visualCube.AddComponent(typeof(BoxCollider)) as BoxCollider;
                cubeVisualCol.center = new Vector3(0f, 1.7f, 0f);
                cubeVisualCol.size = new Vector3(3.4f, 3.4f, 3.4f);

                Light cubeLight = visualCube.AddComponent(typeof(Light)) as Light;
                cubeLight.type = LightType.Point;
                cubeLight.range = 18f;
                cubeLight.intensity = 6.0f;
                cubeLight.color = Color.green;
            }

            if (bossGo.GetComponent(typeof(CharacterDrop)) is CharacterDrop drop)
            {
                // Clearing the list first means only one trophy drops, with chance 1.0 and amount
                // 1. If TrophyBlob is missing, nothing drops.
                drop.m_drops.Clear();
                GameObject trophyRef = scene.GetPrefab("TrophyBlob");
                if (trophyRef != null) drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = trophyRef, m_amountMin = 1, m_amountMax = 1, m_chance = 1.0f });
            }

            bossGo.AddComponent(typeof(SlimeCubeController));
            // Registration comes last, so the scene gets the fully configured prefab.
            AddToZNetScene(scene, bossGo);
        }

        /// <summary>
        /// Tints the first light it finds, then recolours every enabled renderer that is not a
        /// particle renderer. The materials getter hands back an array of per-renderer instances,
        /// so the edited array must be assigned back at the end.
        /// </summary>
        public static void ApplySlimeLook(GameObject obj, Color color, bool replaceWithSlimeMat)
        {
            if (obj.GetComponentInChildren(typeof(Light), true) is Light l)
            {
                // Cyan here means red and blue both above 0.6. For the wraith colour (0.05, 0.55,
                // 1.0), red is 0.05, so it is not cyan and the light takes that colour at
                // intensity 5.5.
                bool isCyan = color.r > 0.6f && color.b > 0.6f;
                l.color = isCyan ? new Color(0.75f, 0.10f, 1.0f, 1.0f) : color;
                l.intensity = isCyan ? 8.5f : 5.5f;
            }

            var comps = obj.GetComponentsInChildren(typeof(Renderer), true);
            for (int i = 0; i < comps.Length; i++)
            {
                if (!(comps[i] is Renderer r) || r is ParticleSystemRenderer || !r.enabled) continue;

                Material[] mats = r.materials;
                for (int m = 0; m < mats.Length; m++)
                {
                    // These defaults apply to renderers other than the cube: the caller's colour,
                    // with emission at 1.4 times that colour.
                    float emissionBoostMult = 1.4f;
                    Color finalColor = color;

                    if (r.gameObject.name == "VisualSlimeCube")
                    {
                        // Смена материалов без сдвигов цвета по альфе
                        bool isRed = color.r > 0.8f && color.b < 0.3f;
                        bool isBlue = color.b > 0.8f && color.r < 0.3f;
                        bool isCyan = color.r > 0.6f && color.b > 0.6f;

                        Material nativeMat = isRed ? MatFire : isBlue ? MatFrost : isCyan ? MatShield : MatPoison;
                        if (nativeMat != null) mats[m] = new Material(nativeMat);

                        if (isRed)
                        {
                            // In the cube branch, fixed colours and emission levels replace the
                            // caller's colour entirely.
                            finalColor = new Color(0.55f, 0.03f, 0.01f, 0.95f);
                            emissionBoostMult = 0.08f;
                        }
                        else if (isBlue)
                        {
                            finalColor = new Color(0.02f, 0.30f, 1.0f, 0.92f);
                            emissionBoostMult = 0.95f;
                        }
                        else if (isCyan)
                        {
                            finalColor = new Color(0.02f, 0.01f, 0.04f, 0.98f);
                            emissionBoostMult = 0.12f;
                        }
                        else
                        {
                            finalColor = new Color(0.12f, 0.85f, 0.15f, 0.88f);
                            emissionBoostMult = 0.05f;
                        }
                    }
                    else if (replaceWithSlimeMat && BaseSlimeMaterial != null)
                    {
                        // Materials are replaced only when the caller asks and a base material
                        // exists. The tint below still applies either way.
                        mats[m] = new Material(BaseSlimeMaterial);
                    }

                    // Sets whichever colour properties the shader exposes, since shaders name them
                    // differently.
                    if (mats[m].HasProperty("_Color")) mats[m].SetColor("_Color", finalColor);
                    if (mats[m].HasProperty("_MainColor")) mats[m].SetColor("_MainColor", finalColor);
                    if (mats[m].HasProperty("_TintColor")) mats[m].SetColor("_TintColor", finalColor);
                    if (mats[m].HasProperty("_EmissionColor"))
                    {
                        // The emission keyword is enabled so the emission colour actually takes
                        // effect.
                        mats[m].EnableKeyword("_EMISSION");
                        // Unity multiplies all four channels, alpha included. With the default 1.4
                        // and the archer colour (0.15, 1, 0.25, 0.75), this gives (0.21, 1.4,
                        // 0.35, 1.05).
                        mats[m].SetColor("_EmissionColor", finalColor * emissionBoostMult);
                    }
                }
                // Without this write-back, the edits to the array would never reach the renderer.
                r.materials = mats;
            }
        }
    }
}
