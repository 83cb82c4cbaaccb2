/*
 * Builds two cloned creatures, a fixed golden crystal and a recoloured, faster boss, registers
 * them in the game's network scene, and supplies the messages shown to players in three languages.
 * Awake applies Harmony patches and adds the name translations that the clones' "$"-prefixed
 * m_name tokens resolve to. RegisterInScene builds the crystal first and then the boss. Each
 * builder clones a donor prefab through Jotunn, rewrites stats, AI, visuals, effects and drops,
 * attaches its controller component, and only then adds the clone to the scene's prefab list and
 * name-hash dictionary. ShockedPlayers is static state that the meteor code writes shock end times
 * into.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace SixthBossMod;

// Локализация Солнечного Фейдера
public static class SolarFaderLoc
{
    public static string Get(string key)
    {
        // Falls back to "English" when no Localization instance exists yet, so a message still
        // resolves before the game's localization is up.
        var lang = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English";
        // Only Russian and Ukrainian get their own branches; any other language, and any key
        // missing from those branches, drops through to the English checks below.
        if (lang == "Russian") {
            if (key == "boss_name") return "Солнечный Серафим Фейдер";
            if (key == "totem_name") return "Солнечный Кристалл Алтаря";
            if (key == "need_item") return "Нужна Реликвия Фейдера для призыва Солнечного Серафима!";
            if (key == "summoned") return "Небеса озарились! Солнечный Серафим Фейдер сошёл на арену!";
            if (key == "defeated") return "Солнечный Серафим пал!";
            if (key == "shocked") return "Шок! Вы замедлены электрическим разрядом!";
            if (key == "crystal_shield") return "Кристалл защищает Фейдера (-75% урона)! Разбейте Кристалл над алтарём!";
            if (key == "crystal_broken") return "Солнечный Кристалл разрушен! Связь нанесла 3000 урона Фейдеру!";
        } else if (lang == "Ukrainian") {
            if (key == "boss_name") return "Сонячний Серафим Фейдер";
            if (key == "totem_name") return "Сонячний Кристал Вівтаря";
            if (key == "need_item") return "Потрібна Реліквія Фейдера для призову Сонячного Серафима!";
            if (key == "summoned") return "Небеса осяялися! Сонячний Серафим Фейдер зійшов на арену!";
            if (key == "defeated") return "Сонячний Серафим Фейдер переможений!";
            if (key == "shocked") return "Шок! Ви сповільнені електричним розрядом!";
            if (key == "crystal_shield") return "Кристал захищає Фейдера (-75% шкоди)! Розбийте Кристал над вівтарем!";
            if (key == "crystal_broken") return "Сонячний Кристал зруйновано! Зв'язок завдав 3000 шкоди Фейдеру!";
        }
        // A key matching none of the checks comes back unchanged, so Get("foo") returns "foo".
        if (key == "boss_name") return "Solar Seraph Fader";
        if (key == "totem_name") return "Altar Solar Crystal";
        if (key == "need_item") return "Requires a Relic of Fader to summon the Solar Seraph!";
        if (key == "summoned") return "The skies blaze with gold! Solar Seraph Fader descends!";
        if (key == "defeated") return "Solar Seraph Fader has been defeated!";
        if (key == "shocked") return "Shocked! Slowed by solar lightning!";
        if (key == "crystal_shield") return "The Crystal shields Fader (-75% damage)! Destroy the Altar Crystal!";
        if (key == "crystal_broken") return "Solar Crystal shattered! Soul-link deals 3000 damage to Fader!";
        else return key;
    }
}

[BepInPlugin("com.custom.sixth.boss", "SixthBossMod", "3.2.0")]
public class SixthBossPlugin : BaseUnityPlugin
{
    public static bool IsProxyLoot = false;

    public static float BlockVanillaDropsUntil = 0f;

    /// <summary>
    /// Maps a player ID to the Time.time at which that player's shock ends. A repeat meteor hit
    /// overwrites the entry with a later time rather than adding a second one.
    /// </summary>
    public static readonly Dictionary<long, float> ShockedPlayers = new Dictionary<long, float>();

    public void Awake()
    {
        // PatchAll applies every Harmony patch class found in this assembly under this ID.
        new Harmony("com.custom.sixth.boss").PatchAll();

        var loc = LocalizationManager.Instance.GetLocalization();
        // The language names are held in locals because AddTranslation takes them by ref.
        string ru = "Russian";
        string uk = "Ukrainian";
        string en = "English";

        // Keys are written without the "$" that m_name uses on the clones, e.g.
        // "$boss_solarfader_name" resolves through the "boss_solarfader_name" entry.
        loc.AddTranslation(ref ru, new Dictionary<string, string>()
        {
            { "boss_solarfader_name", "Солнечный Серафим Фейдер" },
            { "minion_solarcrystal_name", "Солнечный Кристалл Алтаря" }
        });
        loc.AddTranslation(ref uk, new Dictionary<string, string>()
        {
            { "boss_solarfader_name", "Сонячний Серафим Фейдер" },
            { "minion_solarcrystal_name", "Сонячний Кристал Вівтаря" }
        });
        loc.AddTranslation(ref en, new Dictionary<string, string>()
        {
            { "boss_solarfader_name", "Solar Seraph Fader" },
            { "minion_solarcrystal_name", "Altar Solar Crystal" }
        });
    }

    /// <summary>
    /// Guards RegisterInScene so that the crystal and the boss are built once per scene, and again
    /// for each new scene.
    /// </summary>
    private static ZNetScene _registeredScene = null;

    public static void RegisterInScene(ZNetScene scene)
    {
        // A null scene returns without setting the flag, so a later call with a real scene still
        // registers.
        if (_registeredScene == scene || scene == null) return;
        try
        {
            // The crystal is built before the boss; if the crystal builder throws, the boss is not
            // attempted on this call.
            CreateSolarCrystal(scene, "Minion_SolarCrystal");
            CreateSolarFader(scene, "Boss_SolarSeraphFader");
            // Set only after both builders return. An exception leaves it unset so that a later
            // call retries, and the builders' existing-prefab checks then skip whatever was
            // already created.
            _registeredScene = scene;
            Debug.Log("[SixthBoss] v3.2.0 Солнечный Серафим Фейдер зарегистрирован!");
        }
        catch (Exception ex)
        {
            Debug.LogError("[SixthBoss] " + ex);
        }
    }

    // ЖЕЛЕЗОБЕТОННАЯ РЕГИСТРАЦИЯ В ZNETSCENE
    private static void AddToZNetScene(ZNetScene scene, GameObject go)
    {
        // The Contains check keeps repeated calls from adding the same prefab to the list twice.
        if (!scene.m_prefabs.Contains(go))
            scene.m_prefabs.Add(go);

        // m_namedPrefabs is private, so it is read through reflection. The entry is keyed by the
        // name's stable hash, and assigning it replaces any earlier prefab that has the same name.
        var dict = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene) 
                   as Dictionary<int, GameObject>;
        if (dict != null)
            dict[go.name.GetStableHashCode()] = go;
    }

    // МАТЕРИАЛ ТЕКСТУРЫ ДЛЯ АЛХИМИЧЕСКОГО КРИСТАЛЛА
    public static Material CloneGameMaterial(ZNetScene scene, params string[] donorNames)
    {
        if (scene == null) return null;
        // Donors are tried in the given order, and the first one with a renderer (inactive
        // children included) carrying a shared material wins. The result is a new Material, so
        // tinting it leaves the donor unchanged. It is null when the scene is null or no donor
        // matches.
        foreach (var name in donorNames)
        {
            GameObject donor = scene.GetPrefab(name);
            if (donor == null) continue;
            var renderer = donor.GetComponentInChildren(typeof(Renderer), true) as Renderer;
            if (renderer != null && renderer.sharedMaterial != null)
                return new Material(renderer.sharedMaterial);
        }
        return null;
    }

    // СОЛНЕЧНЫЙ КРИСТАЛ АЛТАРЯ (1500 HP)
    private static void CreateSolarCrystal(ZNetScene scene, string newName)
    {
        // An existing prefab with this name makes the call a no-op, so retries cannot build a
        // second copy.
        if (scene.GetPrefab(newName) != null) return;
        var newPrefab = PrefabManager.Instance.CreateClonedPrefab(newName, "Blob");
        if (newPrefab == null) return;

        var humanoid = newPrefab.GetComponent(typeof(Humanoid)) as Humanoid;
        if (humanoid != null)
        {
            humanoid.m_name = "$minion_solarcrystal_name";
            // With zero walk and run speed and the AI disabled below, the crystal stays where it
            // is spawned.
            humanoid.m_health = 1500f;
            humanoid.m_faction = Character.Faction.Boss;
            humanoid.m_speed = 0f;
            humanoid.m_runSpeed = 0f;
            humanoid.m_tolerateFire = true;
            humanoid.m_tolerateWater = true;
            humanoid.m_staggerWhenBlocked = false;
            humanoid.m_defaultItems = new GameObject[0];
            humanoid.m_randomWeapon = new GameObject[0];
        }

        // Отключаем звуки и частицы
        foreach (var comp in newPrefab.GetComponentsInChildren(typeof(AudioSource), true))
        {
            var audio = comp as AudioSource;
            if (audio != null)
            {
                // Sounds are both stopped and disabled, so the clone inherits no running audio
                // from the donor.
                audio.Stop();
                audio.enabled = false;
            }
        }
        foreach (var comp in newPrefab.GetComponentsInChildren(typeof(ParticleSystem), true))
        {
            var sys = comp as ParticleSystem;
            if (sys != null) sys.Stop();
        }

        // Массивный каменный стержень‑монолит 1.1 x 3.5
        var capsule = newPrefab.GetComponent(typeof(CapsuleCollider)) as CapsuleCollider;
        if (capsule != null)
        {
            capsule.radius = 1.1f;
            capsule.height = 3.5f;
            // Centering at half the height makes the capsule span from the pivot up to 3.5 units,
            // so it stands on the ground instead of sinking halfway.
            capsule.center = new Vector3(0f, 1.75f, 0f);
        }

        // Физика гравитации
        var rigidbody = newPrefab.GetComponent(typeof(Rigidbody)) as Rigidbody;
        if (rigidbody != null)
        {
            rigidbody.useGravity = false;
            rigidbody.isKinematic = false;
            // FreezeAll with gravity off keeps the body fixed even though it stays non-kinematic.
            rigidbody.constraints = RigidbodyConstraints.FreezeAll;
        }

        // Отключаем стандартный ИИ блоба
        var monsterAI = newPrefab.GetComponent(typeof(MonsterAI)) as MonsterAI;
        if (monsterAI != null)
        {
            monsterAI.m_deathMessage = "";
            monsterAI.m_alertedMessage = "";
            // The death and alert messages are blanked as well as the AI being disabled.
            monsterAI.enabled = false;
        }

        // ОТКЛЮЧАЕМ СТАРЫЙ СИЛУЭТ БЛОБА
        foreach (var comp in newPrefab.GetComponentsInChildren(typeof(Renderer), true))
        {
            // This loop runs before any new visual is created, so it hides only the donor's own
            // renderers. The crystal mesh or cubes made below stay visible.
            var renderer = comp as Renderer;
            if (renderer != null)
                renderer.enabled = false;
        }

        var visualRoot = new GameObject("SolarCrystalVisual");
        visualRoot.transform.SetParent(newPrefab.transform, false);
        // 3.15 places the visual near the top of the 3.5-unit capsule, so the crystal sits over
        // its hitbox.
        visualRoot.transform.localPosition = new Vector3(0f, 3.15f, 0f);

        // The first donor prefab found in this chain supplies the mesh. If all four are missing,
        // the cube fallback below is used.
        GameObject donorCrystal = scene.GetPrefab("ice_rock1")
                                  ?? scene.GetPrefab("caverock_ice_stalagmite")
                                  ?? scene.GetPrefab("Crystal")
                                  ?? scene.GetPrefab("StoneGolem");
        bool hasMesh = false;
        if (donorCrystal != null)
        {
            var donorMeshFilter = donorCrystal.GetComponentInChildren(typeof(MeshFilter), true) as MeshFilter;
            var donorMeshRenderer = donorCrystal.GetComponentInChildren(typeof(MeshRenderer), true) as MeshRenderer;
            // The mesh path needs a mesh and a material together. If either is missing, hasMesh
            // stays false and the cubes are built instead.
            if (donorMeshFilter != null && donorMeshFilter.sharedMesh != null && donorMeshRenderer != null && donorMeshRenderer.sharedMaterial != null)
            {
                var cMesh = new GameObject("NorthCrystalMesh");
                cMesh.transform.SetParent(visualRoot.transform, false);
                cMesh.transform.localPosition = Vector3.zero;
                cMesh.transform.localScale = new Vector3(0.45f, 0.9f, 0.45f); // МАССИВНЫЙ ЛИТОЙ КАМЕНЬ

                var mf = cMesh.AddComponent(typeof(MeshFilter)) as MeshFilter;
                mf.sharedMesh = donorMeshFilter.sharedMesh;

                var mr = cMesh.AddComponent(typeof(MeshRenderer)) as MeshRenderer;
                var mat = new Material(donorMeshRenderer.sharedMaterial);
                Color solarGold = new Color(1.0f, 0.84f, 0.25f, 1f); // ЗОЛОТОЙ ТОН
                if (mat.HasProperty("_Color")) mat.SetColor("_Color", solarGold);
                if (mat.HasProperty("_EmissionColor"))
                {
                    mat.EnableKeyword("_EMISSION");
                    // The emission is the gold scaled by 0.45, roughly (0.45, 0.38, 0.11), so the
                    // crystal glows dimmer than its base colour.
                    mat.SetColor("_EmissionColor", solarGold * 0.45f);
                }
                mr.material = mat;
                hasMesh = true;
            }
        }

        if (!hasMesh)
        {
            Material solarMat = CloneGameMaterial(scene, "Crystal", "StoneGolem", "piece_marble_floor_2x2");
            if (solarMat != null)
            {
                Color solarGold = new Color(1.0f, 0.84f, 0.25f, 1f); // ЗОЛОТОЙ ТОН
                if (solarMat.HasProperty("_Color")) solarMat.SetColor("_Color", solarGold);
                if (solarMat.HasProperty("_EmissionColor"))
                {
                    solarMat.EnableKeyword("_EMISSION");
                    solarMat.SetColor("_EmissionColor", solarGold * 0.45f);
                }
            }
            // Two cubes, each tilted 45° and then turned 90° apart about the vertical axis, cross
            // to form one faceted crystal shape.
            for (int i = 0; i < 2; i++)
            {
                var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
                cube.transform.SetParent(visualRoot.transform, false);
                cube.transform.localRotation = Quaternion.Euler(45f, i * 90f, 45f);
                cube.transform.localScale = new Vector3(0.55f, 1.05f, 0.55f); // МАССИВНОЕ ТЕЛО
                var colliderBlock = cube.GetComponent(typeof(Collider)) as Collider;
                // CreatePrimitive gives each cube its own collider; removing it leaves the capsule
                // as the only collider.
                if (colliderBlock != null) UnityEngine.Object.Destroy(colliderBlock);
                var meshRenderer = cube.GetComponent(typeof(MeshRenderer)) as MeshRenderer;
                // When no donor material was found, the cubes keep the primitive's default
                // material.
                if (meshRenderer != null && solarMat != null) meshRenderer.material = solarMat;
            }
        }

        // Мощное свечение вокруг кристалла
        var light = visualRoot.AddComponent(typeof(Light)) as Light;
        // The light sits on visualRoot, so it shines from the crystal's height rather than from
        // the ground.
        light.type = LightType.Point;
        light.range = 12f;
        light.intensity = 2.0f;
        light.color = new Color(1.0f, 0.82f, 0.25f, 1f);

        // АБСОЛЮТНОЕ ОТСУТСТВИЕ ЩЕПОК И КАМНЯ ПРИ ПОПАДАНИИ (ГАСИМ ЭФФЕКТЫ В КОРНЕ)
        var characterBase = newPrefab.GetComponent(typeof(Character)) as Character;
        if (characterBase != null)
        {
            // Fresh empty EffectLists replace the donor's lists, so death, hits and jumps spawn no
            // effects.
            characterBase.m_deathEffects = new EffectList();
            characterBase.m_hitEffects = new EffectList();
            characterBase.m_jumpEffects = new EffectList();
        }

        var characterDrop = newPrefab.GetComponent(typeof(CharacterDrop)) as CharacterDrop;
        if (characterDrop != null)
        {
            // Clearing the drop list stops the crystal from dropping the donor's loot.
            characterDrop.m_drops.Clear();
        }

        // The controller is added before registration, so the registered prefab already carries
        // it.
        newPrefab.AddComponent(typeof(SolarCrystalController));
        AddToZNetScene(scene, newPrefab);
    }

    // КЛОНИРОВАНИЕ СОЛНЕЧНОГО ФЕЙДЕРА
    private static void CreateSolarFader(ZNetScene scene, string newName)
    {
        // As with the crystal, an existing prefab with this name makes the call a no-op.
        if (scene.GetPrefab(newName) != null) return;
        var newPrefab = PrefabManager.Instance.CreateClonedPrefab(newName, "Fader");
        if (newPrefab == null) return;

        var humanoid = newPrefab.GetComponent(typeof(Humanoid)) as Humanoid;
        if (humanoid != null)
        {
            humanoid.m_name = "$boss_solarfader_name";
            humanoid.m_boss = true;
            // The boss reuses the donor's "boss_fader" event name.
            humanoid.m_bossEvent = "boss_fader";
            humanoid.m_health = 30000f; // 30000 HP
            humanoid.m_faction = Character.Faction.Boss;
            humanoid.m_tolerateWater = true;
            humanoid.m_tolerateFire = true;
            humanoid.m_tolerateSmoke = true;
            humanoid.m_staggerWhenBlocked = false;
            // An empty key means the defeat writes no global key of its own.
            humanoid.m_defeatSetGlobalKey = "";

            // ОЧИЩАЕМ КЛАССИЧЕСКИЕ ОРУЖИЯ ФЕЙДЕРА (РАЗЛОМЫ, ШИПЫ, МЕТЕОРЫ)
            List<GameObject> cleanDefaultItems = new List<GameObject>();
            if (humanoid.m_defaultItems != null)
            {
                foreach (var item in humanoid.m_defaultItems)
                {
                    if (item == null) continue;
                    string n = item.name.ToLower();
                    // The names are matched lowercased, so an item named "Meteor_Attack" or
                    // "fader_spikes" is dropped, while the rest are kept in their original order.
                    if (n.Contains("fissure") || n.Contains("spike") || n.Contains("meteor")) continue;
                    cleanDefaultItems.Add(item);
                }
            }
            // If filtering leaves nothing, or the array was null, m_defaultItems keeps the donor's
            // original items.
            if (cleanDefaultItems.Count > 0)
                humanoid.m_defaultItems = cleanDefaultItems.ToArray();
            humanoid.m_randomWeapon = new GameObject[0];
        }

        // СВЕРХБЫСТРАЯ СОЛНЕЧНАЯ МОБИЛЬНОСТЬ!
        if (humanoid != null)
        {
            // These scale the donor's values; for example, a run speed of 10 becomes 14.5.
            humanoid.m_speed *= 1.35f;
            humanoid.m_runSpeed *= 1.45f;
            humanoid.m_turnSpeed *= 1.6f;
        }

        var monsterAI = newPrefab.GetComponent(typeof(MonsterAI)) as MonsterAI;
        if (monsterAI != null)
        {
            monsterAI.m_deathMessage = "";
            monsterAI.m_alertedMessage = "";
            // Alert, view and hearing all reach 120 units, so the boss notices players across a
            // wide arena.
            monsterAI.m_alertRange = 120f;
            monsterAI.m_viewRange = 120f;
            monsterAI.m_hearRange = 120f;
            monsterAI.m_fleeIfNotAlerted = false;
            // The boss may attack every 0.55 seconds, and random wandering is turned off.
            monsterAI.m_minAttackInterval = 0.55f;
            monsterAI.m_circulateWhileCharging = false;
            monsterAI.m_randomMoveInterval = 0f;
        }

        Color whiteTunic = new Color(0.84f, 0.82f, 0.78f, 1f);
        Color solarGold = new Color(1.0f, 0.84f, 0.3f, 1f);

        foreach (var comp in newPrefab.GetComponentsInChildren(typeof(Renderer), true))
        {
            var r = comp as Renderer;
            if (r == null) continue;
            // Particle renderers only get the gold start colour and skip the material pass below.
            if (r is ParticleSystemRenderer)
            {
                var ps = r.GetComponent(typeof(ParticleSystem)) as ParticleSystem;
                if (ps != null)
                {
                    var psm = ps.main;
                    psm.startColor = solarGold;
                }
                continue;
            }
            // The edited array takes effect only once it is assigned back to r.materials after the
            // loop.
            var mats = r.materials;
            for (int i = 0; i < mats.Length; i++)
            {
                // Replacing the texture with plain white lets the whiteTunic colour show unmixed
                // with the donor's texture.
                mats[i].mainTexture = Texture2D.whiteTexture;
                if (mats[i].HasProperty("_MainTex")) mats[i].SetTexture("_MainTex", Texture2D.whiteTexture);
                if (mats[i].HasProperty("_Color")) mats[i].SetColor("_Color", whiteTunic);
                if (mats[i].HasProperty("_TintColor")) mats[i].SetColor("_TintColor", whiteTunic);
                if (mats[i].HasProperty("_EmissionColor"))
                {
                    mats[i].EnableKeyword("_EMISSION");
                    // The emission is the gold scaled by 0.95, nearly full strength, which is much
                    // brighter than the crystal's 0.45.
                    mats[i].SetColor("_EmissionColor", solarGold * 0.95f);
                }
            }
            r.materials = mats;
        }

        // Интенсивное свечение для Солнечного Фейдера
        var light = newPrefab.AddComponent(typeof(Light)) as Light;
        // A range of 20 and an intensity of 4.2 make this light larger and brighter than the
        // crystal's 12 and 2.0.
        light.type = LightType.Point;
        light.range = 20f;
        light.intensity = 4.2f;
        light.color = solarGold;

        var solarCharacter = newPrefab.GetComponent(typeof(Character)) as Character;
        if (solarCharacter != null)
        {
            solarCharacter.m_deathEffects = new EffectList();
            // This new DamageModifiers replaces the donor's whole set; fields not named here take
            // the struct's default values.
            solarCharacter.m_damageModifiers = new HitData.DamageModifiers
            {
                m_fire = HitData.DamageModifier.Immune,
                m_lightning = HitData.DamageModifier.Immune,
                m_frost = HitData.DamageModifier.Weak,
                m_spirit = HitData.DamageModifier.Normal
            };
        }

        var drop = newPrefab.GetComponent(typeof(CharacterDrop)) as CharacterDrop;
        // The drop list is emptied, so the boss drops none of the donor's loot.
        if (drop != null) drop.m_drops.Clear();

        // The controller is attached before registration, so every spawned boss instance has it.
        newPrefab.AddComponent(typeof(SolarFaderController));
        AddToZNetScene(scene, newPrefab);
    }
}
