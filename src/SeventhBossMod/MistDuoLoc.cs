/*
 * Supplies names and ritual messages for the Mist duo bosses by string key, picked by the game's
 * selected language. Russian and Ukrainian each have their own branch of key checks, and the
 * English text after them serves as the shared fallback.
 */
using UnityEngine;
using Jotunn.Managers;
using HarmonyLib;
using BepInEx;

namespace SeventhBossMod
{
    public static class MistDuoLoc
    {
        public static string Get(string key)
        {
            // When Localization isn't initialised yet, English is assumed, so early callers still
            // get readable text.
            string lang = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English";
            if (lang == "Russian")
            {
                if (key == "valk_name") return "Валькирия Чумного Неба";
                if (key == "witch_name") return "Ведьма Гнилых Топей";
                if (key == "broom_name") return "Проклятая метла";
                if (key == "need_item") return "Нужен Королевский панцирь для призыва стражей Туманов!";
                if (key == "summoned") return "Валькирия Чумного Неба и Ведьма Гнилых Топей явились на зов!";
                if (key == "heal") return "Ведьма Гнилых Топей сотворила ритуал исцеления!";
                if (key == "defeated") return "Повелительницы Туманов повержены!";
            }
            else if (lang == "Ukrainian")
            {
                if (key == "valk_name") return "Валькірія Чумного Неба";
                if (key == "witch_name") return "Відьма Гнилих Боліт";
                if (key == "broom_name") return "Проклята мітла";
                if (key == "need_item") return "Потрібен Королівський панцир для призову вартових Туманів!";
                if (key == "summoned") return "Валькірія Чумного Неба та Відьма Гнилих Боліт з'явилися на поклик!";
                if (key == "heal") return "Відьма Гнилих Боліт створила ритуал зцілення!";
                if (key == "defeated") return "Володарки Туманів переможені!";
            }

            // Reached for English, for any other language, and for any key a translated branch
            // doesn't return.
            if (key == "valk_name") return "Valkyrie of the Plagued Sky";
            if (key == "witch_name") return "Witch of the Rotting Bog";
            if (key == "broom_name") return "Cursed Broom";
            if (key == "need_item") return "Requires a Queen Carapace to summon the Mist Wardens!";
            if (key == "summoned") return "Valkyrie of the Plagued Sky and Witch of the Rotting Bog answer the call!";
            if (key == "heal") return "Witch of the Rotting Bog casts a healing ritual!";
            if (key == "defeated") return "The Mist Wardens have been defeated!";
            // Unknown keys come back unchanged, so a misspelled key such as "sumoned" shows on
            // screen as the raw key rather than as empty text.
            return key;
        }
    }
}
