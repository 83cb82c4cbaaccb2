/*
 * Registers two creatures by cloning existing game prefabs into a supplied ZNetScene. The first is
 * a shrunken troll with a log swing and a brown tint. The second is a tiny boss built from gd_king
 * with lowered stats, bark textures, a green glow, a point light and an ElderBranchController.
 * Both clones lose their drop tables and are added to the scene's prefab list and its name-hash
 * table, so lookups by name find them. Awake applies the Harmony patches and registers the
 * translation tokens the clones use as names. BranchLoc returns message text for the selected
 * language, and TimedZNetDestroy removes an object after a set time.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Configs;

namespace ThirdBossMod
{
    public static class BranchLoc
    {
        /// <summary>
        /// Before Localization.instance exists the language counts as English.
        /// </summary>
        public static string Get(string key)
        {
            string lang = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English";
            // Russian and Ukrainian return on a match; an unmatched key falls through to the
            // English set below.
            if (lang == "Russian")
            {
                if (key == "boss_name") return "Ветка Древнего";
                if (key == "troll_name") return "Древесный тролль";
                if (key == "need_item") return "Нужен Болотный ключ для призыва Ветки Древнего!";
                if (key == "summoned") return "Ветка Древнего и её древесные стражи пробудились!";
                if (key == "immune") return "Ветка Древнего неуязвима, пока живы Древесные тролли!";
                if (key == "shield_broken") return "Стражи пали! Ветка Древнего теперь уязвима!";
                if (key == "rooted") return "Лозы Ветки Древнего приковали вас на 3 сек и отравили на 4 сек!";
                if (key == "defeated") return "Ветка Древнего повержена!";
            }
            else if (lang == "Ukrainian")
            {
                if (key == "boss_name") return "Гілка Стародавнього";
                if (key == "troll_name") return "Дерев'яний троль";
                if (key == "need_item") return "Потрібен Болотний ключ для призову Гілки Стародавнього!";
                if (key == "summoned") return "Гілка Стародавнього та її дерев'яні вартові пробудилися!";
                if (key == "immune") return "Гілка Стародавнього невразлива, поки живі Дерев'яні тролі!";
                if (key == "shield_broken") return "Вартові впали! Гілка Стародавнього тепер вразлива!";
                if (key == "rooted") return "Лози Гілки Стародавнього прикували вас на 3 сек і отруїли на 4 сек!";
                if (key == "defeated") return "Гілка Стародавнього переможена!";
            }

            if (key == "boss_name") return "Branch of the Elder";
            if (key == "troll_name") return "Woodland Troll";
            if (key == "need_item") return "Requires a Swamp Key to summon the Branch of the Elder!";
            if (key == "summoned") return "Branch of the Elder and its woodland guardians awaken!";
            if (key == "immune") return "Branch of the Elder is invulnerable while Woodland Trolls live!";
            if (key == "shield_broken") return "The guardians have fallen! Branch of the Elder is now vulnerable!";
            if (key == "rooted") return "Elder vines root you for 3 seconds and poison you for 4 seconds!";
            if (key == "defeated") return "The Branch of the Elder has been defeated!";

            // Unknown keys come back unchanged, e.g. Get("foo") returns "foo".
            return key;
        }
    }

    [BepInEx.BepInPlugin("com.custom.third.boss", "ThirdBossMod", "1.0.0")]
    public class ThirdBossPlugin : BepInEx.BaseUnityPlugin
    {
        public static bool IsProxyLoot = false;
        public static float BlockVanillaDropsUntil = 0f;
        /// <summary>
        /// Readonly fixes only the reference; entries can still be added and removed.
        /// </summary>
        public static readonly Dictionary<long, float> RootedPlayers = new Dictionary<long, float>();

        public void Awake()
        {
            // PatchAll applies every Harmony patch found in the calling assembly under this id.
            new Harmony("com.custom.third.boss").PatchAll();

            // These tokens match the "$"-prefixed m_name values set on the clones, so creature
            // names follow the selected language. AddTranslation takes the language by ref, hence
            // the locals r, u and e.
            var loc = LocalizationManager.Instance.GetLocalization();
            string r = "Russian", u = "Ukrainian", e = "English";
            loc.AddTranslation(ref r, new Dictionary<string, string>{
                {"boss_elderbranch_name","Ветка Древнего"},
                {"minion_treetroll_name","Древесный тролль"}
            });
            loc.AddTranslation(ref u, new Dictionary<string, string>{
                {"boss_elderbranch_name","Гілка Стародавнього"},
                {"minion_treetroll_name","Дерев'яний троль"}
            });
            loc.AddTranslation(ref e, new Dictionary<string, string>{
                {"boss_elderbranch_name","Branch of the Elder"},
                {"minion_treetroll_name","Woodland Troll"}
            });
        }

        /// <summary>
        /// Set to the scene only after both clones succeed, so an exception leaves it unset and the
        /// next scene passed in retries.
        /// </summary>
        private static ZNetScene _registeredScene = null;

        public static void RegisterInScene(ZNetScene scene)
        {
            if (_registeredScene == scene || scene == null) return;
            try
            {
                // Each Create method returns early if its prefab is already in the scene, so a
                // retry after a partial failure does not clone twice.
                CreateTreeTroll(scene, "Minion_TreeTroll");
                CreateElderBranch(scene, "Boss_ElderBranch");
                _registeredScene = scene;
                Debug.Log("[ThirdBoss] v1.0.0 Ветка Древнего и Древесные тролли зарегистрированы!");
            }
            catch (Exception ex) { Debug.LogError("[ThirdBoss] " + ex); }
        }

        /// <summary>
        /// Adding to m_prefabs alone does not touch the private m_namedPrefabs table, which is
        /// keyed by the name's stable hash; it is written through reflection, overwriting any entry
        /// with the same hash.
        /// </summary>
        private static void AddToZNetScene(ZNetScene scene, GameObject go)
        {
            if (!scene.m_prefabs.Contains(go)) scene.m_prefabs.Add(go);
            var dict = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene) as Dictionary<int, GameObject>;
            if (dict != null) dict[go.name.GetStableHashCode()] = go;
        }

        private static void CreateTreeTroll(ZNetScene scene, string newName)
        {
            if (scene.GetPrefab(newName) != null) return;
            GameObject go = PrefabManager.Instance.CreateClonedPrefab(newName, "Troll");
            // A null clone means nothing is registered for this name.
            if (go == null) return;
            // Multiplies the troll's existing scale, so it ends at three quarters of the source
            // size.
            go.transform.localScale *= 0.75f;
            var hum = go.GetComponent(typeof(Humanoid)) as Humanoid;
            if (hum != null)
            {
                hum.m_name = "$minion_treetroll_name";
                hum.m_health = 2100f;
                hum.m_faction = Character.Faction.Boss;
                hum.m_tolerateFire = false;
                hum.m_tolerateWater = true;
                var weap = scene.GetPrefab("troll_log_swing");
                // The default items are replaced only when troll_log_swing exists; otherwise the
                // cloned troll's items stay.
                if (weap != null) hum.m_defaultItems = new GameObject[] { weap };
            }
            Material gdKingMat = null;
            GameObject gdKing = scene.GetPrefab("gd_king");
            if (gdKing != null)
            {
                var kRend = gdKing.GetComponentInChildren<SkinnedMeshRenderer>(true);
                // A copy of gd_king's skinned material is made so edits never reach the shared
                // original; if gd_king is missing, only the tint below applies.
                if (kRend != null && kRend.sharedMaterial != null) gdKingMat = new Material(kRend.sharedMaterial);
            }
            foreach (Renderer r in go.GetComponentsInChildren(typeof(Renderer), true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                // Renderer.materials hands out per-renderer instances in a new array, so the
                // edited array must be assigned back or the changes are lost.
                Material[] mats = r.materials;
                for (int i = 0; i < mats.Length; i++)
                {
                    // Only skinned meshes take the gd_king material, each as its own copy; every
                    // material with _Color is then tinted brown (0.62, 0.50, 0.36).
                    if (gdKingMat != null && r is SkinnedMeshRenderer) mats[i] = new Material(gdKingMat);
                    if (mats[i].HasProperty("_Color")) mats[i].SetColor("_Color", new Color(0.62f, 0.50f, 0.36f, 1.0f));
                }
                r.materials = mats;
            }
            var drop = go.GetComponent(typeof(CharacterDrop)) as CharacterDrop; if (drop != null) drop.m_drops.Clear();
            AddToZNetScene(scene, go);
        }

        private static void CreateElderBranch(ZNetScene scene, string newName)
        {
            if (scene.GetPrefab(newName) != null) return;
            GameObject go = PrefabManager.Instance.CreateClonedPrefab(newName, "gd_king");
            if (go == null) return;
            // The clone is scaled to 0.14 of the gd_king size, which is why the collider below is
            // resized by hand.
            go.transform.localScale *= 0.14f;
            var hum = go.GetComponent(typeof(Humanoid)) as Humanoid;
            if (hum != null)
            {
                hum.m_name = "$boss_elderbranch_name";
                hum.m_boss = true;
                hum.m_bossEvent = "boss_gdking";
                // The boss has 500 health against 2100 for each troll.
                hum.m_health = 500f;
                hum.m_faction = Character.Faction.Boss;
                hum.m_speed = 3.8f;
                hum.m_runSpeed = 4.5f;
                hum.m_tolerateWater = true;
                hum.m_staggerWhenBlocked = false;
                hum.m_defeatSetGlobalKey = "";
                var kStomp = scene.GetPrefab("gd_king_stomp");
                // With no stomp prefab the boss gets an empty item list, and random weapons are
                // always cleared.
                hum.m_defaultItems = kStomp != null ? new GameObject[] { kStomp } : new GameObject[0];
                hum.m_randomWeapon = new GameObject[0];
            }
            var col = go.GetComponent(typeof(CapsuleCollider)) as CapsuleCollider;
            // A centre at 0.55 with height 1.10 makes the capsule run from the feet (0.55 − 0.55)
            // to 1.10.
            if (col != null) { col.radius = 0.45f; col.height = 1.10f; col.center = new Vector3(0, 0.55f, 0); }
            var mon = go.GetComponent(typeof(MonsterAI)) as MonsterAI;
            if (mon != null)
            {
                mon.m_deathMessage = "";
                mon.m_alertedMessage = "";
                // Alert range 50, a random move interval of 99 and at least 4 between attacks.
                mon.m_alertRange = 50f;
                mon.m_circulateWhileCharging = false;
                mon.m_randomMoveInterval = 99f;
                mon.m_minAttackInterval = 4f;
            }
            // Bark texture from Abomination or Greydwarf_Elite, plus a green emission glow
            Texture barkTex = null;
            Texture barkNorm = null;
            // Sources are tried in order; the first with a main texture wins, and its normal map
            // is taken only if its material has _BumpMap.
            string[] sources = new string[] { "Abomination", "Greydwarf_Elite" };
            foreach (var src in sources)
            {
                GameObject s = scene.GetPrefab(src);
                if (s == null) continue;
                var sr = s.GetComponentInChildren<SkinnedMeshRenderer>(true);
                if (sr != null && sr.sharedMaterial != null && sr.sharedMaterial.mainTexture != null)
                {
                    barkTex = sr.sharedMaterial.mainTexture;
                    if (sr.sharedMaterial.HasProperty("_BumpMap")) barkNorm = sr.sharedMaterial.GetTexture("_BumpMap");
                    break;
                }
            }
            foreach (Renderer r in go.GetComponentsInChildren(typeof(Renderer), true))
            {
                if (r == null || r is ParticleSystemRenderer) continue;
                Material[] mats = r.materials;
                for (int i = 0; i < mats.Length; i++)
                {
                    if (barkTex != null) mats[i].mainTexture = barkTex;
                    if (barkNorm != null && mats[i].HasProperty("_BumpMap")) mats[i].SetTexture("_BumpMap", barkNorm);
                    // The green channel above 1 (1.15) shifts the tint toward green.
                    if (mats[i].HasProperty("_Color")) mats[i].SetColor("_Color", new Color(0.95f, 1.15f, 0.85f, 1.0f));
                    if (mats[i].HasProperty("_EmissionColor"))
                    {
                        // The _EMISSION keyword must be enabled for _EmissionColor to show; the
                        // colour scales to about (0.099, 0.29, 0.11).
                        mats[i].EnableKeyword("_EMISSION");
                        mats[i].SetColor("_EmissionColor", new Color(0.22f, 0.65f, 0.25f, 1.0f) * 0.45f);
                    }
                }
                r.materials = mats;
            }
            // The light sits on the root object, so it follows the boss at range 8.
            var light = go.AddComponent(typeof(Light)) as Light;
            light.type = LightType.Point; light.range = 8f; light.intensity = 2.8f;
            light.color = new Color(0.35f, 1.0f, 0.45f, 1.0f);
            // An empty EffectList means no death effects are spawned.
            var ch = go.GetComponent(typeof(Character)) as Character; if (ch != null) ch.m_deathEffects = new EffectList();
            var drop = go.GetComponent(typeof(CharacterDrop)) as CharacterDrop; if (drop != null) drop.m_drops.Clear();
            // Added before registration, so every spawned copy of the prefab carries the
            // controller.
            go.AddComponent(typeof(ElderBranchController));
            AddToZNetScene(scene, go);
        }
    }

    public class TimedZNetDestroy : MonoBehaviour
    {
        public float LifeTime = 1.2f;
        private float _t = 0f;
        /// <summary>
        /// Time accumulates from deltaTime, so with the default 1.2 the object is destroyed once
        /// 1.2 seconds of frames have passed since it became active; ZNetScene.Destroy is used when
        /// a scene exists, plain Destroy otherwise.
        /// </summary>
        private void Update()
        {
            _t += Time.deltaTime;
            if (_t >= LifeTime)
            {
                if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
                else Destroy(gameObject);
            }
        }
    }
}
