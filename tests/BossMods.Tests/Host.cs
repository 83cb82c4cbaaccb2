// Test helpers: the example's world, brought to a calm state before each test (no boss, ritual,
// loot or other peer's copy left, the mods' block windows over), and short ways to offer, summon
// and hit.
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Host
{
    public static Player Player => World.Player;

    public static void Calm()
    {
        World.Start(Path.Combine(Path.GetTempPath(), "boss-mods-tests-" + Environment.ProcessId));
        Localization.instance.SetLanguage("English");
        foreach (Character peerCopy in Character.GetAllCharacters().Where(c => c.GetComponent<ZNetView>()?.GetZDO()?.m_remote == true))
            UnityEngine.Object.DestroyImmediate(peerCopy.gameObject);
        World.FightToTheEnd(1e6f, 400f);
        Frames.Run(16f);
        foreach (ItemDrop item in World.ItemsOnGround()) UnityEngine.Object.Destroy(item.gameObject);
        foreach (var item in Player.GetInventory().GetAllItems().ToList()) Player.GetInventory().RemoveItem(item.m_shared.m_name, item.m_stack);
        Player.Heal(Player.GetMaxHealth());
        Frames.Step();
    }

    public static string Offer(string altar, string item)
    {
        int seen = World.Hud.m_shown.Count;
        World.Bowls[altar].UseItem(Player, World.ItemOf(item));
        return World.Messages(seen);
    }

    public static int Count(string item) => Player.GetInventory().CountItems(World.ItemOf(item).m_shared.m_name);

    public static Character Summon(int mod)
    {
        Calm();
        var altar = World.Altars[mod];
        Player.GetInventory().AddItem(World.ItemOf(altar.item));
        Offer(altar.altar, altar.item);
        Frames.Run(6.5f);
        return World.Living(c => c.name.StartsWith(altar.boss)).Single();
    }

    /// <summary>Damage the target took from one hit.</summary>
    public static float Hit(Character target, Action<HitData> setup, Character attacker = null)
    {
        var hit = new HitData { m_attacker = (attacker ?? Player).GetZDOID() };
        setup(hit);
        float before = target.GetHealth();
        target.Damage(hit);
        return before - target.GetHealth();
    }

    /// <summary>Loads the character again from its record, as a zone reload does, or, for a peer,
    /// a copy of it as another client that does not own it loads it.</summary>
    public static Character Load(Character c, bool peer = false)
    {
        ZDO zdo = c.GetComponent<ZNetView>().GetZDO();
        GameObject prefab = World.Scene.GetPrefab(c.name.Replace("(Clone)", ""));
        Vector3 at = c.transform.position;
        if (peer) zdo = zdo.SeenByPeer();
        else UnityEngine.Object.DestroyImmediate(c.gameObject);
        ZNetView.m_initZDO = zdo;
        return UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity).GetComponent<Character>();
    }

    public static bool Shown(int from, string text) => World.Hud.m_shown.Skip(from).Any(m => m.Value == text);
}
