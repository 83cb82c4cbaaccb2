/*
 * Keeps the boss mods to one fight at a time. Every mod forces its own weather, night and music
 * while its boss lives, so a second summon during a fight would clash. A fight counts as active
 * while a living Character carries the boss flag (every summoned boss sets it), or while a summon
 * ritual object ("BossRitual_" + prefab, made by each mod's Schedule) still waits in the scene.
 * A refused summon is told to the local player in the center of the screen.
 */
using System.Linq;
using UnityEngine;

namespace AdditionalBossesMod
{
    public static class BossSummonGuard
    {
        public static bool CanSummon()
        {
            bool ritualPending = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Any(t => t.name.StartsWith("BossRitual_"));
            bool bossFighting = Character.GetAllCharacters().Any(c => c.IsBoss() && !c.IsDead());
            if (!ritualPending && !bossFighting) return true;
            if (Player.m_localPlayer != null) Player.m_localPlayer.Message(MessageHud.MessageType.Center, Get("busy"));
            return false;
        }

        private static string Get(string key)
        {
            string lang = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English";
            if (lang == "Russian")
            {
                if (key == "busy") return "Другой босс ещё сражается или призывается! Сначала победите его.";
            }
            else if (lang == "Ukrainian")
            {
                if (key == "busy") return "Інший бос ще б'ється або призивається! Спершу переможіть його.";
            }
            if (key == "busy") return "Another boss is still fighting or being summoned! Defeat it first.";
            return key;
        }
    }
}
