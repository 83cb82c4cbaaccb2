// Example host run: starts the world, then for each mod offers its item at its altar without and
// with the item, waits out the ritual, lets the fight run, kills the boss and prints what the
// player sees. Also shows a second summon refused while a boss lives. Language: args[0] if given.
using System;
using System.IO;
using System.Linq;
using UnityEngine;

/// <summary>
/// Runs every mod's summon in turn against the one world World.Start builds, so anything a pass
/// leaves behind (bosses, items on the ground, forced weather) is still there at the start of the
/// next pass.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        // World.Start returns at once if a scene already exists, so the config folder under the
        // temp path is fixed by the first call.
        World.Start(Path.Combine(Path.GetTempPath(), "additional-bosses-example"));
        if (args.Length > 0) Localization.instance.SetLanguage(args[0]);
        Player player = World.Player;

        foreach (var (altar, item, bossName) in World.Altars)
        {
            Console.WriteLine($"\n=== {altar} altar, offering {item} ===");
            OfferingBowl bowl = World.Bowls[altar];
            // Each step notes how many HUD messages exist before it, so World.Messages(seen)
            // prints only the messages that step produced.
            int seen = World.Hud.m_shown.Count;
            // The player's inventory does not hold the item yet at this point, so this offer shows
            // the reply to an empty-handed summon.
            bowl.UseItem(player, World.ItemOf(item));
            Console.WriteLine("Without the item: " + World.Messages(seen));

            // A stack of two is added, so the "left" count printed after the offer shows how many
            // the summon consumed.
            player.GetInventory().AddItem(World.ItemOf(item, 2));
            seen = World.Hud.m_shown.Count;
            bowl.UseItem(player, World.ItemOf(item));
            Console.WriteLine($"With the item: {World.Messages(seen)} (left: {player.GetInventory().CountItems(World.ItemOf(item).m_shared.m_name)})");

            // Runs 6.5 s of frames so the summon, which waits out its ritual first, has appeared
            // before the boss is looked up.
            Frames.Run(6.5f);
            // Living skips dead characters and the player, so this finds the first live
            // boss-flagged creature.
            Character boss = World.Living(c => c.IsBoss()).FirstOrDefault();
            if (boss == null) { Console.WriteLine("No boss appeared."); continue; }
            Console.WriteLine($"Boss: {boss.name} \"{Localization.instance.Localize(boss.m_name)}\" level {boss.GetLevel()}, health {boss.GetHealth():F0}");

            seen = World.Hud.m_shown.Count;
            // Every pass offers a Wishbone at the Bonemass altar while this pass's boss still
            // lives, to show a second summon being refused.
            World.Bowls["Bonemass"].UseItem(player, World.ItemOf("Wishbone"));
            Console.WriteLine("Another summon meanwhile: " + World.Messages(seen));

            seen = World.Hud.m_shown.Count;
            Frames.Run(20f);
            Console.WriteLine($"After 20 s: weather '{EnvMan.instance.m_forceEnv}', music '{MusicMan.instance.m_triggeredMusic}', " +
                $"{World.Living(c => c.GetFaction() == Character.Faction.Boss && !c.IsBoss()).Count} minions, boss health {(boss != null ? boss.GetHealth() : 0f):F0}");
            Console.WriteLine("Messages: " + World.Messages(seen));

            seen = World.Hud.m_shown.Count;
            // Strikes every living boss-faction creature with 400 of each damage type once a
            // second, stopping after at most 600 s.
            float took = World.FightToTheEnd(400f, 600f);
            Frames.Run(1f);
            Console.WriteLine($"Killed in {took:F0} s. Messages: " + World.Messages(seen));
            var items = World.ItemsOnGround();
            Console.WriteLine("On the ground: " + string.Join(", ", items.Select(i => $"{i.m_itemData.m_dropPrefab?.name ?? i.name} x{i.m_itemData.m_stack}")));
            Console.WriteLine($"Remains: {UnityEngine.Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None).Length} ragdolls, " +
                $"weather now '{EnvMan.instance.m_forceEnv}'");
            // Removes this pass's loot so the next pass's ItemsOnGround lists only its own drops.
            foreach (ItemDrop i in items) UnityEngine.Object.Destroy(i.gameObject);
            // 16 s lets timed remains, such as ragdolls with their default 8 s lifetime, expire
            // before the next altar.
            Frames.Run(16f);
        }
    }
}
