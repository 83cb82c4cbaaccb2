/*
 * Registers the fifth boss, an ash-grey wolf cloned from the stock Ulv whose alert sound, trophy and
 * claw the other Fifth files name. FifthBossPlugin.Awake applies the Harmony patches and adds names
 * in three languages for the "$" token the clone uses as its display name. RegisterInScene builds
 * Boss_AshenWolf once, attaches AshenWolfController and adds the clone to the scene's prefab list
 * and name-hash table, so a lookup by name finds it. AshWolfLoc gives message texts by key for the
 * selected game language.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace FifthBossMod
{
    public static class AshWolfLoc
    {
        /// <summary>
        /// Falls back to English when no Localization instance exists; an unknown key is returned
        /// unchanged.
        /// </summary>
        public static string Get(string key)
        {
            string lang = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English";
            if (lang == "Russian")
            {
                if (key == "boss_name") return "Пепельный Волк Сурта";
                if (key == "need_item") return "Нужен Разорванный дух для призыва Пепельного Волка!";
                if (key == "summoned") return "Пепельный Волк Сурта вырвался из огня!";
                if (key == "defeated") return "Пепельный Волк Сурта повержен!";
            }
            else if (lang == "Ukrainian")
            {
                if (key == "boss_name") return "Попелястий Вовк Сурта";
                if (key == "need_item") return "Потрібен Розірваний дух для призову Попелястого Вовка!";
                if (key == "summoned") return "Попелястий Вовк Сурта вирвався з вогню!";
                if (key == "defeated") return "Попелястий Вовк Сурта переможений!";
            }
            if (key == "boss_name") return "Ashen Wolf of Surtr";
            if (key == "need_item") return "Requires a Torn Spirit to summon the Ashen Wolf!";
            if (key == "summoned") return "The Ashen Wolf of Surtr bursts out of the flames!";
            if (key == "defeated") return "The Ashen Wolf of Surtr has been defeated!";
            return key;
        }
    }

    [BepInPlugin("com.custom.fifth.boss", "FifthBossMod", "1.0.0")]
    public class FifthBossPlugin : BaseUnityPlugin
    {
        public static bool IsProxyLoot = false;
        public static float BlockVanillaDropsUntil = 0f;
        /// <summary>
        /// Set to the scene only after the clone is built in it, so an exception leaves it unset and
        /// the next call tries again, and each new scene gets the clone too.
        /// </summary>
        private static ZNetScene _registeredScene = null;

        public void Awake()
        {
            new Harmony("com.custom.fifth.boss").PatchAll();

            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            // AddTranslation takes the language by ref, so each name is held in a local.
            string ru = "Russian"; string uk = "Ukrainian"; string en = "English";
            loc.AddTranslation(ref ru, new Dictionary<string, string> { { "boss_ashenwolf_name", "Пепельный Волк Сурта" } });
            loc.AddTranslation(ref uk, new Dictionary<string, string> { { "boss_ashenwolf_name", "Попелястий Вовк Сурта" } });
            loc.AddTranslation(ref en, new Dictionary<string, string> { { "boss_ashenwolf_name", "Ashen Wolf of Surtr" } });
        }

        public static void RegisterInScene(ZNetScene scene)
        {
            if (_registeredScene == scene || scene == null) return;
            try
            {
                CreateAshenWolf(scene, "Boss_AshenWolf");
                _registeredScene = scene;
                Debug.Log("[FifthBoss] v1.0.0 Пепельный Волк Сурта зарегистрирован!");
            }
            catch (Exception ex) { Debug.LogError("[FifthBoss] " + ex); }
        }

        private static void AddToZNetScene(ZNetScene scene, GameObject go)
        {
            if (!scene.m_prefabs.Contains(go)) scene.m_prefabs.Add(go);
            var dict = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs").GetValue(scene) as Dictionary<int, GameObject>;
            if (dict != null) dict[go.name.GetStableHashCode()] = go;
        }

        private static void CreateAshenWolf(ZNetScene scene, string newName)
        {
            if (scene.GetPrefab(newName) != null) return;
            GameObject go = PrefabManager.Instance.CreateClonedPrefab(newName, "Ulv");
            if (go == null) return;

            Humanoid humanoid = go.GetComponent(typeof(Humanoid)) as Humanoid;
            if (humanoid != null)
            {
                humanoid.m_name = "$boss_ashenwolf_name";
                humanoid.m_boss = true;
                // The altar's own boss event is reused for the fight.
                humanoid.m_bossEvent = "boss_goblinking";
                humanoid.m_health = 8000f;
                humanoid.m_faction = Character.Faction.Boss;
                humanoid.m_tolerateFire = true;
                humanoid.m_tolerateWater = true;
                humanoid.m_staggerWhenBlocked = false;
                humanoid.m_defeatSetGlobalKey = "";
                humanoid.m_deathEffects = new EffectList();
            }
            MonsterAI ai = go.GetComponent(typeof(MonsterAI)) as MonsterAI;
            if (ai != null) { ai.m_deathMessage = ""; ai.m_alertedMessage = ""; }
            CharacterDrop drop = go.GetComponent(typeof(CharacterDrop)) as CharacterDrop;
            if (drop != null) drop.m_drops.Clear();

            go.AddComponent(typeof(AshenWolfController));
            AddToZNetScene(scene, go);
        }
    }
}
