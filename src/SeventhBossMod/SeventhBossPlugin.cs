/*
 * Builds three enemy prefabs by cloning existing game prefabs and adds names for them in three
 * languages. Awake applies Harmony patches and adds Russian, Ukrainian and English strings.
 * RegisterInScene builds the plague valkyrie, the bog witch and the broom, in that order. Each
 * builder clones a source through Jötunn, then rewrites its stats, AI ranges, weapons, visuals and
 * damage modifiers, clears its drops and attaches a controller component. Every built prefab,
 * including cloned weapons and projectiles, goes through AddToZNetScene so the scene can find it
 * by name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace SeventhBossMod
{
    [BepInPlugin("com.custom.seventh.boss", "SeventhBossMod", "1.0.1")]
    public class SeventhBossPlugin : BaseUnityPlugin
    {
        public static bool IsProxyLoot = false;
        public static float BlockVanillaDropsUntil = 0f;
        /// <summary>
        /// Set to the scene only after all three builders return without throwing, so a failed
        /// pass leaves it unset and a later call tries again; a new scene gets its own pass.
        /// </summary>
        private static ZNetScene _registeredScene = null;

        public void Awake()
        {
            // Any exception from patching is caught and logged, so the translations below are
            // still added.
            try { new Harmony("com.custom.seventh.boss").PatchAll(); } catch (Exception ex) { UnityEngine.Debug.LogError("[SeventhBoss] " + ex); }

            var loc = LocalizationManager.Instance.GetLocalization();
            // Keys are added without the leading $, and the m_name fields below refer to them as
            // $boss_..._name tokens.
            var ru = "Russian"; loc.AddTranslation(ref ru, new Dictionary<string, string>() { { "boss_mistvalk_name", "Валькирия Чумного Неба" }, { "boss_mistwitch_name", "Ведьма Гнилых Топей" }, { "boss_witchbroom_name", "Проклятая метла" } });
            var ua = "Ukrainian"; loc.AddTranslation(ref ua, new Dictionary<string, string>() { { "boss_mistvalk_name", "Валькірія Чумного Неба" }, { "boss_mistwitch_name", "Відьма Гнилих Боліт" }, { "boss_witchbroom_name", "Проклята мітла" } });
            var en = "English"; loc.AddTranslation(ref en, new Dictionary<string, string>() { { "boss_mistvalk_name", "Valkyrie of the Plagued Sky" }, { "boss_mistwitch_name", "Witch of the Rotting Bog" }, { "boss_witchbroom_name", "Cursed Broom" } });
        }

        public static void RegisterInScene(ZNetScene scene)
        {
            // Once a pass has succeeded, every later call with the same scene returns here.
            if (_registeredScene == scene || scene == null) return;
            try
            {
                // All three builders share one try, so if the valkyrie builder throws, the witch
                // and broom are skipped for this call and the error is logged.
                CreatePlagueValkyrie(scene, "Boss_PlagueValkyrie");
                CreateBogWitch(scene, "Boss_BogWitch");
                CreateWitchBroomMinion(scene, "Boss_WitchBroomMinion");
                _registeredScene = scene;
                UnityEngine.Debug.Log("[SeventhBoss] v1.0.1 Валькирия, Ведьма и призывная метла зарегистрированы!");
            }
            catch (Exception ex) { UnityEngine.Debug.LogError("[SeventhBoss] " + ex); }
        }

        /// <summary>
        /// Makes a prefab visible to the scene both in its prefab list and in its name lookup.
        /// </summary>
        private static void AddToZNetScene(ZNetScene scene, GameObject go)
        {
            // The Contains check keeps the list free of duplicates when the same object is added
            // twice.
            if (!scene.m_prefabs.Contains(go)) scene.m_prefabs.Add(go);
            // m_namedPrefabs is read by reflection; if the field is missing or has another type,
            // the cast gives null and only the list is updated.
            var namedPrefabs = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene) as Dictionary<int, GameObject>;
            // The key is the stable hash of the object's name, and indexer assignment overwrites
            // an existing entry instead of throwing on a duplicate key.
            if (namedPrefabs != null) namedPrefabs[go.name.GetStableHashCode()] = go;
        }

        // ==========================================
        //  ПРИЗЫВНАЯ ЗЕЛЁНАЯ МЕТЛА (РАДИУС 80м, ТАРАН 60хп)
        // ==========================================
        private static void CreateWitchBroomMinion(ZNetScene scene, string newName)
        {
            // An existing prefab with this name makes the call a no-op, so nothing is cloned
            // twice.
            if (scene.GetPrefab(newName) != null) return;
            // Clones the game's "BogWitchKvastur" prefab; a null result ends the builder with
            // nothing registered.
            var clone = PrefabManager.Instance.CreateClonedPrefab(newName, "BogWitchKvastur");
            if (clone == null) return;

            // Multiplies the source scale, so a scale of 1 becomes 1.35.
            clone.transform.localScale *= 1.35f; // Большая и внушительная метла

            var c = clone.GetComponent<Character>();
            if (c != null)
            {
                c.m_name = "$boss_witchbroom_name"; // Проклятая метла
                c.m_boss = false; // Не босс, простой мелкий таранщик
                c.m_health = 60.0f; 
                // Uses the same Boss faction as the two boss prefabs built in this class.
                c.m_faction = Character.Faction.Boss;
                c.m_speed = 7.5f; // Очень быстрый
                c.m_runSpeed = 9.5f; // Невероятно быстрый спринт
                c.m_tolerateWater = true; // Летает в любом болоте и воде
                c.m_tolerateSmoke = true;

                // ИДЕАЛЬНОЕ ИСЧЕЗНОВЕНИЕ БЕЗ ВЗРЫВОВ И ВСПЫШЕК
                c.m_deathEffects = new EffectList();
                // Cleared so that killing the clone does not carry over the source prefab's defeat
                // key.
                c.m_defeatSetGlobalKey = "";
            }

            var ai = clone.GetComponent<MonsterAI>();
            if (ai != null)
            {
                // Empty messages replace the source's death and alert texts.
                ai.m_deathMessage = "";
                ai.m_alertedMessage = "";
                // Alert, view and hearing all reach 80 m, so the minion notices targets across a
                // wide area.
                ai.m_alertRange = 80f;
                ai.m_viewRange = 80f;
                ai.m_hearRange = 80f;           // Исключительный слух
                ai.m_fleeIfNotAlerted = false;
                ai.m_randomMoveInterval = 1.0f;
                ai.m_randomMoveRange = 10f;
                ai.m_minAttackInterval = 0.8f;  // Почти без кулдауна между попытками протаранить!
            }

            // Дроп отключен
            var dropComp = clone.GetComponent<CharacterDrop>();
            // The drop component stays, but with an empty list it has nothing to drop.
            if (dropComp != null) dropComp.m_drops.Clear();

            // Наш таранный контроллер
            clone.AddComponent<SummonedBroomMinion>();

            AddToZNetScene(scene, clone);
        }

        // ==========================================
        //  PLAGUE VALKYRIE (УДЕЛЬНЫЙ КЛОН ВАЛЬКИРИИ)
        // ==========================================
        private static void CreatePlagueValkyrie(ZNetScene scene, string newName)
        {
            // Same guard as the broom: a name already in the scene stops the build.
            if (scene.GetPrefab(newName) != null) return;
            var clone = PrefabManager.Instance.CreateClonedPrefab(newName, "FallenValkyrie");
            if (clone == null) return;

            // Shrinks the cloned FallenValkyrie to 0.36 of its scale, e.g. 1 becomes 0.36.
            clone.transform.localScale *= 0.36f; 

            var c = clone.GetComponent<Humanoid>();
            if (c != null)
            {
                c.m_name = "$boss_mistvalk_name"; 
                c.m_boss = true;
                // The controller attached below triggers music with this same "boss_queen" name.
                c.m_bossEvent = "boss_queen";
                // 9000 hit points, the same value the bog witch gets.
                c.m_health = 9000.0f; 
                c.m_faction = Character.Faction.Boss;
                c.m_flying = true;
                c.m_speed = 6.5f;
                c.m_runSpeed = 10.5f;
                c.m_flySlowSpeed = 6.5f;
                c.m_flyFastSpeed = 11.5f;
                c.m_tolerateWater = true;
                c.m_tolerateSmoke = true;
                c.m_staggerWhenBlocked = false;
                // Cleared so this clone sets none of the source's defeat key.
                c.m_defeatSetGlobalKey = ""; 

                // Оставляем удары и плевок. Срезаем всё с 'spin', 'aoe' и 'whirl'
                var newWeapons = new List<GameObject>();
                // Each source weapon is either discarded, rebuilt as a poison ranged clone, or
                // rebuilt as a melee clone. The clones are edited, so the source weapons keep
                // their values.
                if (c.m_defaultItems != null)
                {
                    for (int idx = 0; idx < c.m_defaultItems.Length; idx++)
                    {
                        var item = c.m_defaultItems[idx];
                        if (item == null) continue;
                        // Lowercasing makes the substring tests below case-insensitive.
                        string n = item.name.ToLower();
                        
                        // Удаляем вращающийся аура-удар
                        if (n.Contains("spin") || n.Contains("aoe") || n.Contains("whirl")) continue;

                        var idrop = item.GetComponent<ItemDrop>();
                        // True only when every link down to m_attackProjectile exists. Without the
                        // null checks, a weapon with no attack data would throw.
                        bool isRanged = (idrop != null && idrop.m_itemData != null && idrop.m_itemData.m_shared != null &&
                                         idrop.m_itemData.m_shared.m_attack != null && idrop.m_itemData.m_shared.m_attack.m_attackProjectile != null);

                        // Базовый плевок (Secondary Attack) оставляем — он зелёный ядовитый, без ауры
                        if (isRanged || n.Contains("spit") || n.Contains("fire") || n.Contains("projectile") || n.Contains("ranged"))
                        {
                            // Every ranged source item is cloned under the same fixed name
                            // "PlagueValk_PoisonSpit".
                            var proj = PrefabManager.Instance.CreateClonedPrefab("PlagueValk_PoisonSpit", item.name);
                            if (proj != null)
                            {
                                var pItem = proj.GetComponent<ItemDrop>();
                                if (pItem != null && pItem.m_itemData != null && pItem.m_itemData.m_shared != null)
                                {
                                    // Sets poison to 95 and blunt to 25, and zeroes fire so none
                                    // of the source's fire damage remains.
                                    pItem.m_itemData.m_shared.m_damages.m_poison = 95.0f; 
                                    pItem.m_itemData.m_shared.m_damages.m_fire = 0.0f;
                                    pItem.m_itemData.m_shared.m_damages.m_blunt = 25.0f;

                                    if (pItem.m_itemData.m_shared.m_attack != null && pItem.m_itemData.m_shared.m_attack.m_attackProjectile != null)
                                    {
                                        // The projectile is cloned as well, so the green colouring
                                        // and damage changes do not touch the source projectile
                                        // used by other creatures.
                                        var spitProjPrefab = PrefabManager.Instance.CreateClonedPrefab("PlagueValk_GreenSpitProj", pItem.m_itemData.m_shared.m_attack.m_attackProjectile.name);
                                        if (spitProjPrefab != null)
                                        {
                                            // Bright green used for particles, material tint and,
                                            // doubled, for emission.
                                            Color pGreen = new Color(0.1f, 1.0f, 0.22f, 1.0f);
                                            var ps = spitProjPrefab.GetComponentsInChildren<ParticleSystem>(true);
                                            // main is a module accessor, so assigning startColor
                                            // through the local variable still changes the
                                            // particle system.
                                            foreach (var p in ps) { var main = p.main; main.startColor = pGreen; }

                                            var rends = spitProjPrefab.GetComponentsInChildren<Renderer>(true);
                                            foreach (var r in rends)
                                            {
                                                foreach (var m in r.materials)
                                                {
                                                    // Colours are written only to properties the
                                                    // material's shader has, so shaders without _Color
                                                    // or _TintColor are left alone.
                                                    if (m.HasProperty("_Color")) m.SetColor("_Color", pGreen);
                                                    if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", pGreen);
                                                    // The emission keyword is enabled so the doubled
                                                    // green glow is drawn.
                                                    if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", pGreen * 2.0f); }
                                                }
                                            }

                                            // Projectile damage is set to the item values (poison
                                            // 95, blunt 25, fire 0), so a hit deals the same as
                                            // the weapon.
                                            var projectile = spitProjPrefab.GetComponent<Projectile>();
                                            if (projectile != null)
                                            {
                                                projectile.m_damage.m_fire = 0.0f;
                                                projectile.m_damage.m_poison = 95.0f;
                                                projectile.m_damage.m_blunt = 25.0f;
                                                var hitEffects = new EffectList();
                                                // Falls back to the shaman heal effect if the blob
                                                // effect is missing; if both are missing, the hit
                                                // effect list stays empty.
                                                var hitFx = scene.GetPrefab("vfx_blob_attack") ?? scene.GetPrefab("vfx_greydwarf_shaman_heal");
                                                if (hitFx != null) hitEffects.m_effectPrefabs = new EffectList.EffectData[] { new EffectList.EffectData() { m_prefab = hitFx, m_enabled = true, m_scale = true } };
                                                projectile.m_hitEffects = hitEffects;
                                            }
                                            // The projectile is registered before the weapon
                                            // points at it, so the scene can look it up by name.
                                            AddToZNetScene(scene, spitProjPrefab);
                                            pItem.m_itemData.m_shared.m_attack.m_attackProjectile = spitProjPrefab;
                                        }
                                    }
                                }
                                // The weapon clone is registered and kept even if its projectile
                                // could not be cloned.
                                AddToZNetScene(scene, proj);
                                newWeapons.Add(proj);
                            }
                        }
                        else
                        {
                            // Удары мечом: рубящий урон и яд
                            var atk = PrefabManager.Instance.CreateClonedPrefab("PlagueValk_Atk_" + idx, item.name);
                            if (atk != null)
                            {
                                var atkItem = atk.GetComponent<ItemDrop>();
                                if (atkItem != null && atkItem.m_itemData != null && atkItem.m_itemData.m_shared != null)
                                {
                                    // Melee hits deal 95 slash plus 30 poison, and fire and blunt
                                    // are zeroed.
                                    atkItem.m_itemData.m_shared.m_damages.m_slash = 95.0f;
                                    atkItem.m_itemData.m_shared.m_damages.m_poison = 30.0f;
                                    atkItem.m_itemData.m_shared.m_damages.m_fire = 0.0f;
                                    atkItem.m_itemData.m_shared.m_damages.m_blunt = 0.0f;
                                }
                                AddToZNetScene(scene, atk);
                                newWeapons.Add(atk);
                            }
                        }
                    }
                    // Replaces the defaults with only the kept clones. If every item was filtered
                    // out, the array is empty.
                    c.m_defaultItems = newWeapons.ToArray();
                }
                // An empty array clears the source's random weapon sets.
                c.m_randomWeapon = new GameObject[0];
            }

            var ai = clone.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.m_deathMessage = ""; 
                ai.m_alertedMessage = ""; 
                // 120 m ranges, larger than the broom's 80 m.
                ai.m_alertRange = 120f;
                ai.m_viewRange = 120f;
                ai.m_hearRange = 120f;
                ai.m_fleeIfNotAlerted = false;
                ai.m_minAttackInterval = 1.6f; 
                ai.m_randomMoveInterval = 2.0f;
                ai.m_randomMoveRange = 20f;
            }

            // Текстура тела берётся у Unbjorn
            GameObject unbjornPrefab = scene.GetPrefab("Unbjorn");
            UnityEngine.Texture unbjornColor = null;
            if (unbjornPrefab != null)
            {
                var smr = unbjornPrefab.GetComponentInChildren<SkinnedMeshRenderer>(true);
                if (smr != null && smr.sharedMaterial != null) unbjornColor = smr.sharedMaterial.mainTexture;
            }

            var rendsList = clone.GetComponentsInChildren(typeof(Renderer), true);
            for (int i = 0; i < rendsList.Length; i++)
            {
                var r = rendsList[i] as Renderer;
                // Particle renderers are skipped so effects keep their own colours.
                if (r == null || r is ParticleSystemRenderer) continue;
                // The material array is edited and then assigned back, so the changes apply to
                // this renderer's materials.
                Material[] mats = r.materials;
                for (int j = 0; j < mats.Length; j++)
                {
                    // The texture goes only onto skinned meshes; the tint and emission below apply
                    // to every non-particle renderer.
                    if (unbjornColor != null && r is SkinnedMeshRenderer) mats[j].mainTexture = unbjornColor;
                    if (mats[j].HasProperty("_Color")) mats[j].SetColor("_Color", new Color(0.45f, 1f, 0.5f, 1));
                    // Emission is (0.15, 1, 0.25) × 1.10, giving (0.165, 1.1, 0.275).
                    if (mats[j].HasProperty("_EmissionColor")) { mats[j].EnableKeyword("_EMISSION"); mats[j].SetColor("_EmissionColor", new Color(0.15f, 1f, 0.25f, 1) * 1.10f); }
                }
                r.materials = mats;
            }

            // A green point light with a 32 m range is attached to the prefab.
            var pLight = clone.AddComponent<UnityEngine.Light>();
            pLight.type = LightType.Point;
            pLight.range = 32f; 
            pLight.intensity = 1.6f;
            pLight.color = new Color(0.08f, 0.55f, 0.22f, 1);

            // Чистый эффект исчезновения без взрыва
            var valkChar = clone.GetComponent<Character>();
            if (valkChar != null)
            {
                valkChar.m_deathEffects = new EffectList();
                // A new DamageModifiers replaces the whole set, so any damage type not listed
                // takes the struct's default value, not the source's setting.
                valkChar.m_damageModifiers = new HitData.DamageModifiers()
                {
                    m_poison = HitData.DamageModifier.Immune,
                    m_slash = HitData.DamageModifier.Resistant,
                    m_fire = HitData.DamageModifier.Weak
                };
            }

            // ДРОП ОТКЛЮЧЕН
            var dropComp = clone.GetComponent<CharacterDrop>();
            if (dropComp != null) dropComp.m_drops.Clear();

            // Подключаем управляющий скрипт Валькирии (зелёное небо, преследование, ядовитая аура)
            clone.AddComponent<PlagueValkyrieController>();

            // Registered last, after all edits and the controller are in place.
            AddToZNetScene(scene, clone);
        }

        // ==========================================
        //  BOG WITCH (КЛОН ДВЕРГА-МАГА ОГНЯ 1.85x)
        // ==========================================
        private static void CreateBogWitch(ZNetScene scene, string newName)
        {
            if (scene.GetPrefab(newName) != null) return;
            // Clones DvergerMageFire and scales it by 1.85.
            var clone = PrefabManager.Instance.CreateClonedPrefab(newName, "DvergerMageFire");
            if (clone == null) return;

            clone.transform.localScale *= 1.85f; 

            var vis = clone.GetComponent<VisEquipment>();
            // allowDestroyingAssets is true because this object is a prefab rather than a scene
            // instance.
            if (vis != null) UnityEngine.Object.DestroyImmediate(vis, true); 

            // Hides the mage's own meshes, both by disabling them and by forcing rendering off,
            // while particle renderers stay visible.
            var oldRenderers = clone.GetComponentsInChildren<Renderer>(true);
            foreach (var r in oldRenderers)
            {
                if (r is ParticleSystemRenderer) continue;
                r.enabled = false;
                r.forceRenderingOff = true;
            }

            GameObject bogWitchPrefab = scene.GetPrefab("BogWitch");
            if (bogWitchPrefab != null)
            {
                // A BogWitch copy is placed as a child to act as the visible body: lowered by 0.45
                // and at unit local scale, so it takes on the parent's 1.85 scale.
                var bodyModel = UnityEngine.Object.Instantiate(bogWitchPrefab, clone.transform);
                bodyModel.name = "BogWitchVisualModel";
                bodyModel.transform.localPosition = new Vector3(0f, -0.45f, 0f);
                bodyModel.transform.localRotation = Quaternion.identity;
                bodyModel.transform.localScale = Vector3.one;

                // Removes network views, transform sync, colliders and then every remaining
                // MonoBehaviour from the child, so it remains only a visual model.
                ZNetView[] nviews = bodyModel.GetComponentsInChildren<ZNetView>(true);
                for (int i = 0; i < nviews.Length; i++) UnityEngine.Object.DestroyImmediate(nviews[i], true);
                ZSyncTransform[] syncs = bodyModel.GetComponentsInChildren<ZSyncTransform>(true);
                for (int i = 0; i < syncs.Length; i++) UnityEngine.Object.DestroyImmediate(syncs[i], true);
                Collider[] cols = bodyModel.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < cols.Length; i++) UnityEngine.Object.DestroyImmediate(cols[i], true);
                MonoBehaviour[] mbs = bodyModel.GetComponentsInChildren<MonoBehaviour>(true);
                for (int i = 0; i < mbs.Length; i++) { if (mbs[i] != null) UnityEngine.Object.DestroyImmediate(mbs[i], true); }
            }

            var humanoid = clone.GetComponent<Humanoid>();
            if (humanoid != null)
            {
                humanoid.m_name = "$boss_mistwitch_name";
                humanoid.m_boss = true;
                humanoid.m_bossEvent = "boss_queen";
                humanoid.m_health = 9000.0f; 
                humanoid.m_faction = Character.Faction.Boss;
                humanoid.m_speed = 4.0f;
                humanoid.m_runSpeed = 7.0f;
                humanoid.m_tolerateWater = true;
                humanoid.m_tolerateSmoke = true;
                humanoid.m_staggerWhenBlocked = false;
                humanoid.m_defeatSetGlobalKey = ""; 

                var newWeapons = new List<GameObject>();

                // Fire bolt cloned from the goblin shaman fireball: 75 fire, 35 blunt, and an
                // attack range of 28.
                var boltPrefab = PrefabManager.Instance.CreateClonedPrefab("BogWitch_MagicBolt", "GoblinShaman_attack_fireball");
                if (boltPrefab != null)
                {
                    var boltItem = boltPrefab.GetComponent<ItemDrop>();
                    if (boltItem != null && boltItem.m_itemData != null && boltItem.m_itemData.m_shared != null)
                    {
                        boltItem.m_itemData.m_shared.m_damages.m_fire = 75.0f;
                        boltItem.m_itemData.m_shared.m_damages.m_blunt = 35.0f;
                        boltItem.m_itemData.m_shared.m_attack.m_attackRange = 28.0f; // Bigger
                        if (boltItem.m_itemData.m_shared.m_attack.m_attackProjectile != null)
                        {
                            // The projectile is cloned and given a 3.5 m area of effect, so the
                            // source fireball projectile is not changed.
                            var projPrefab = PrefabManager.Instance.CreateClonedPrefab("BogWitch_MagicBolt_Proj", boltItem.m_itemData.m_shared.m_attack.m_attackProjectile.name);
                            if (projPrefab != null)
                            {
                                var projectile = projPrefab.GetComponent<Projectile>();
                                if (projectile != null)
                                {
                                    projectile.m_aoe = 3.5f;
                                    var hitEffects = new EffectList();
                                    // The hit effect list is built from whichever of the visual
                                    // and sound prefabs exist; if neither exists, the list is
                                    // empty.
                                    var vHit = scene.GetPrefab("vfx_FireballHit") ?? scene.GetPrefab("vfx_gdking_stomp");
                                    var sHit = scene.GetPrefab("sfx_fireball_hit");
                                    var hitEffectsList = new List<EffectList.EffectData>();
                                    if (vHit != null) hitEffectsList.Add(new EffectList.EffectData() { m_prefab = vHit, m_enabled = true, m_scale = true });
                                    if (sHit != null) hitEffectsList.Add(new EffectList.EffectData() { m_prefab = sHit, m_enabled = true });
                                    hitEffects.m_effectPrefabs = hitEffectsList.ToArray();
                                    projectile.m_hitEffects = hitEffects;
                                }
                                AddToZNetScene(scene, projPrefab);
                                boltItem.m_itemData.m_shared.m_attack.m_attackProjectile = projPrefab;
                            }
                        }
                    }
                    AddToZNetScene(scene, boltPrefab);
                    newWeapons.Add(boltPrefab);
                }

                // Melee claw cloned from the shaman poke attack: 85 pierce plus 25 poison.
                var clawPrefab = PrefabManager.Instance.CreateClonedPrefab("BogWitch_Claw", "GoblinShaman_attack_poke");
                if (clawPrefab != null)
                {
                    var clawItem = clawPrefab.GetComponent<ItemDrop>();
                    if (clawItem != null && clawItem.m_itemData != null && clawItem.m_itemData.m_shared != null)
                    {
                        clawItem.m_itemData.m_shared.m_damages.m_pierce = 85.0f;
                        clawItem.m_itemData.m_shared.m_damages.m_poison = 25.0f; 
                    }
                    AddToZNetScene(scene, clawPrefab);
                    newWeapons.Add(clawPrefab);
                }
                // The witch ends up with at most these two weapons, holding only the clones that
                // were created.
                humanoid.m_defaultItems = newWeapons.ToArray();
                humanoid.m_randomWeapon = new GameObject[0];
            }

            var cap = clone.GetComponent<CapsuleCollider>();
            // The collider is enlarged for the bigger body. With its center at 1.6 and height 3.2,
            // the capsule spans 0 to 3.2 on the local y axis.
            if (cap != null) { cap.radius = 0.9f; cap.height = 3.2f; cap.center = new Vector3(0, 1.6f, 0); }

            var ai = clone.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.m_deathMessage = ""; 
                ai.m_alertedMessage = ""; 
                ai.m_alertRange = 120f;
                ai.m_viewRange = 120f;
                ai.m_hearRange = 120f;
                ai.m_fleeIfNotAlerted = false;
                ai.m_circulateWhileCharging = true;
                ai.m_randomMoveInterval = 2.5f;
                ai.m_randomMoveRange = 18f;
                ai.m_minAttackInterval = 1.4f;
                // Empty idle and alert effect lists replace the source's sounds.
                ai.m_idleSound = new EffectList();
                ai.m_alertedEffects = new EffectList();
            }

            var witchChar = clone.GetComponent<Character>();
            if (witchChar != null)
            {
                witchChar.m_deathEffects = new EffectList();
                // Hit effects are emptied too, so hits on the witch show none of the mage's
                // effects.
                witchChar.m_hitEffects = new EffectList();
                // Immune to frost, resistant to poison, weak to fire; every other type gets the
                // struct's default.
                witchChar.m_damageModifiers = new HitData.DamageModifiers()
                {
                    m_frost = HitData.DamageModifier.Immune,
                    m_poison = HitData.DamageModifier.Resistant,
                    m_fire = HitData.DamageModifier.Weak
                };
            }

            // ДРОП ОТКЛЮЧЕН
            var dropComp = clone.GetComponent<CharacterDrop>();
            if (dropComp != null) dropComp.m_drops.Clear();

            clone.AddComponent<BogWitchController>();
            AddToZNetScene(scene, clone);
        }
    }
}
