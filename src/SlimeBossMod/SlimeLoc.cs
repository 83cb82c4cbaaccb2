/*
 * Maps a fixed set of keys to display text for the Slime Cube boss, using Russian or Ukrainian
 * strings when that language is selected and English otherwise.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Utils;

namespace SlimeBossMod
{
    public static class SlimeLoc
    {
        public static string Get(string key)
        {
            // Treated as English when no Localization instance exists yet.
            string lang = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English";
            if (lang == "Russian")
            {
                if (key == "boss_name") return "Первородный Куб Слизи";
                if (key == "m_archer") return "Слизистый драугр-лучник";
                if (key == "m_mage") return "Слизистый дверг-маг";
                if (key == "m_wraith") return "Слизистый призрак болот";
                if (key == "p_fire") return "Куб Слизи: ОГНЕННАЯ СТАДИЯ (Иммун: огонь/рубка)";
                if (key == "p_frost") return "Куб Слизи: ЛЕДЯНАЯ СТАДИЯ (Иммун: холод/колющий)";
                if (key == "p_poison") return "Куб Слизи: ЯДОВИТАЯ СТАДИЯ (Иммун: яд/дробящий)";
                if (key == "p_shield") return "Куб Слизи: ЭФИРНЫЙ ЩИТ (Полная неуязвимость!)";
                if (key == "need_trophies") return "Нужна Дужка для призыва Куба Слизи!";
                if (key == "summoned") return "Первородный Куб Слизи призван!";
            }
            else if (lang == "Ukrainian")
            {
                if (key == "boss_name") return "Первородний Куб Слизу";
                if (key == "m_archer") return "Слизовий драугр-лучник";
                if (key == "m_mage") return "Слизовий дверг-маг";
                if (key == "m_wraith") return "Слизовий привид боліт";
                if (key == "p_fire") return "Куб Слизу: ВОГНЯНА СТАДІЯ (Імун: вогонь/рубка)";
                if (key == "p_frost") return "Куб Слизу: КРИЖАНА СТАДІЯ (Імун: холод/колючий)";
                if (key == "p_poison") return "Куб Слизу: ОТРУЙНА СТАДІЯ (Імун: отрута/дробильний)";
                if (key == "p_shield") return "Куб Слизу: ЕФІРНИЙ ЩИТ (Повна невразливість!)";
                if (key == "need_trophies") return "Потрібна Дужка для призову Куба Слизу!";
                if (key == "summoned") return "Первородний Куб Слизу призваний!";
            }
            // Reached for English, for any other language, and for a key not handled in the
            // Russian or Ukrainian blocks, so such keys fall back to English text.
            if (key == "boss_name") return "Primordial Slime Cube";
            if (key == "m_archer") return "Slimy Draugr Archer";
            if (key == "m_mage") return "Slimy Dvergr Mage";
            if (key == "m_wraith") return "Slimy Swamp Wraith";
            if (key == "p_fire") return "Slime Cube: FIRE PHASE (Immune: Fire/Slash)";
            if (key == "p_frost") return "Slime Cube: FROST PHASE (Immune: Frost/Pierce)";
            if (key == "p_poison") return "Slime Cube: POISON PHASE (Immune: Poison/Blunt)";
            if (key == "p_shield") return "Slime Cube: ETHER SHIELD (Full Invulnerability!)";
            if (key == "need_trophies") return "Requires a Wishbone to summon the Slime Cube!";
            if (key == "summoned") return "Primordial Slime Cube has been summoned!";
            // An unknown key comes back unchanged: Get("foo") returns "foo".
            return key;
        }
    }
}
