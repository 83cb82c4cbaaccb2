// The rules the fights rest on, grouped per mod, plus the summon guard and the loot config.
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// Many tests call Host.Load twice: once with peer set, to make a copy as a non-owning client loads
/// it, and once without, to rebuild the owner from its record. Together these check that state and
/// spawns survive both loads without being doubled.
/// </summary>
public class RuleTests
{
    [Fact]
    public void SlimeResistsByPhaseIgnoresItsOwnHitsAndSwitchesPhaseEveryMinute()
    {
        Character boss = Host.Summon(0);
        // Minions are counted before the loads, so the equality after them shows neither load
        // spawned a second set.
        int minions = World.Living(c => c.name.StartsWith("Minion_")).Count;
        // The peer copy must be made first, because a load without peer destroys the original
        // object.
        var peer = Host.Load(boss, peer: true).GetComponent<SlimeBossMod.SlimeCubeController>();
        boss = Host.Load(boss);
        Frames.Step();
        Assert.Equal(minions, World.Living(c => c.name.StartsWith("Minion_")).Count);
        var ctrl = boss.GetComponent<SlimeBossMod.SlimeCubeController>();
        Assert.Equal(SlimeBossMod.SlimePhase.Poison, ctrl.GetPhase());
        // In the Poison phase, 100 blunt deals 0 and 100 fire deals 150 (1.5x). The boss's own
        // 100-blunt hit on the player also deals 0.
        Assert.Equal(0f, Host.Hit(boss, h => h.m_damage.m_blunt = 100f));
        Assert.Equal(150f, Host.Hit(boss, h => h.m_damage.m_fire = 100f), 2);
        Assert.Equal(0f, Host.Hit(Host.Player, h => h.m_damage.m_blunt = 100f, boss));

        int seen = World.Hud.m_shown.Count;
        // After 60 seconds the phase must have changed, the peer copy must report the same phase,
        // and a "Slime Cube:" message must have been shown. If the new phase is Shield, 100 fire
        // deals nothing.
        Frames.Run(60f);
        Assert.NotEqual(SlimeBossMod.SlimePhase.Poison, ctrl.GetPhase());
        Assert.Equal(ctrl.GetPhase(), peer.GetPhase());
        Assert.Contains(World.Hud.m_shown.Skip(seen), m => m.Value.StartsWith("Slime Cube:"));
        if (ctrl.GetPhase() == SlimeBossMod.SlimePhase.Shield) Assert.Equal(0f, Host.Hit(boss, h => h.m_damage.m_fire = 100f));
    }

    [Fact]
    public void SpiritHitsHarderAndKeepsTwoOrbsAlive()
    {
        Character boss = Host.Summon(1);
        // 40 lightning from the boss costs the player 50, i.e. 1.25x.
        Assert.Equal(50f, Host.Hit(Host.Player, h => h.m_damage.m_lightning = 40f, boss), 2);
        // A peer copy is loaded before the orbs are counted, so finding exactly two shows the copy
        // added none.
        Host.Load(boss, peer: true);
        Frames.Step();

        var orbs = World.Living(c => c.name.StartsWith("Minion_LightningOrb"));
        Assert.Equal(2, orbs.Count);
        foreach (Character orb in orbs) World.Strike(orb, 1e4f);
        // Once every orb is struck down, none returns within 11 seconds. Two are back by 12.5
        // seconds.
        Frames.Run(11f);
        Assert.Empty(World.Living(c => c.name.StartsWith("Minion_LightningOrb")));
        Frames.Run(1.5f);
        Assert.Equal(2, World.Living(c => c.name.StartsWith("Minion_LightningOrb")).Count);
    }

    [Fact]
    public void ElderBranchIsImmuneWhileItsTrollsLive()
    {
        Character boss = Host.Summon(2);
        Host.Load(boss, peer: true);
        boss = Host.Load(boss);
        Frames.Step();
        // Two trolls remain after both loads, so neither load adds trolls.
        Assert.Equal(2, World.Living(c => c.m_name == "$minion_treetroll_name").Count);
        int seen = World.Hud.m_shown.Count;
        Assert.Equal(0f, Host.Hit(boss, h => h.m_damage.m_slash = 100f));
        Assert.True(Host.Shown(seen, "Branch of the Elder is invulnerable while Woodland Trolls live!"));

        // Once both trolls are struck down, 0.1 second lets the boss notice, and the same
        // 100-slash hit then deals its full 100.
        foreach (Character troll in World.Living(c => c.m_name == "$minion_treetroll_name")) World.Strike(troll, 1e5f);
        Frames.Run(0.1f);
        Assert.True(Host.Shown(seen, "The guardians have fallen! Branch of the Elder is now vulnerable!"));
        Assert.Equal(100f, Host.Hit(boss, h => h.m_damage.m_slash = 100f), 2);
    }

    [Fact]
    public void BroodAnchorTakesNoHitsOffspringHitsAreWeakAndTheWyrmRisesWhenAllSevenFall()
    {
        Character anchor = Host.Summon(3);
        var brood = World.Living(c => c.name.StartsWith("Minion_ModerOffspring"));
        Assert.Equal(7, brood.Count);
        // The anchor's health equals the sum of the seven offspring's health. A hit on the anchor
        // deals 0, and an offspring's 100 slash costs the player 40 (0.4x).
        Assert.Equal(brood.Sum(c => c.GetHealth()), anchor.GetHealth(), 2);
        Assert.Equal(0f, Host.Hit(anchor, h => h.m_damage.m_slash = 100f));
        Assert.Equal(40f, Host.Hit(Host.Player, h => h.m_damage.m_slash = 100f, brood[0]), 2);

        int seen = World.Hud.m_shown.Count;
        // With six of the seven dead there is no wyrm. The seventh death brings exactly one wyrm
        // and the phase message; the anchor then takes the wyrm's max health and name token.
        foreach (Character c in brood.Skip(1)) World.Strike(c, 1e5f);
        Frames.Run(0.1f);
        Assert.Empty(World.Living(c => c.name.StartsWith("Boss_PlagueBoneWyrm")));
        World.Strike(brood[0], 1e5f);
        Frames.Run(0.1f);
        Character wyrm = Assert.Single(World.Living(c => c.name.StartsWith("Boss_PlagueBoneWyrm")));
        Assert.True(Host.Shown(seen, "PHASE 2: The fallen brood fused into the Plague Bone Wyrm!"));
        Assert.Equal(wyrm.GetMaxHealth(), anchor.GetMaxHealth());
        Assert.Equal("$boss_plaguewyrm_name", anchor.m_name);
    }

    [Fact]
    public void BroodReloadedMidFightKeepsItsOffspringThenItsWyrmAndPaysOnce()
    {
        Character anchor = Host.Summon(3);
        var brood = World.Living(c => c.name.StartsWith("Minion_ModerOffspring"));
        foreach (Character c in brood.Skip(1)) World.Strike(c, 1e5f);
        anchor = Host.Load(anchor);
        Frames.Run(0.1f);
        Assert.Empty(World.Living(c => c.name.StartsWith("Boss_PlagueBoneWyrm")));
        // After six deaths and an owner reload, the anchor's max health is seven times one
        // offspring's max, not the sum of the living offspring.
        Assert.Equal(brood[0].GetMaxHealth() * 7f, anchor.GetMaxHealth(), 2);

        World.Strike(brood[0], 1e5f);
        Frames.Run(0.1f);
        Character wyrm = Assert.Single(World.Living(c => c.name.StartsWith("Boss_PlagueBoneWyrm")));
        // After the wyrm rises, an owner reload and a peer copy still leave the anchor alive with
        // no drops, and its max health still matches the wyrm's.
        anchor = Host.Load(anchor);
        Host.Load(anchor, peer: true);
        Frames.Run(0.1f);
        Assert.False(anchor.IsDead());
        Assert.Empty(World.ItemsOnGround());
        Assert.Equal(wyrm.GetMaxHealth(), anchor.GetMaxHealth());

        World.Strike(wyrm, 1e6f);
        Frames.Run(1f);
        // Killing the wyrm yields exactly 15 Silver in all, so the reloads and the peer copy did
        // not pay out a second time.
        Assert.Equal(15, World.ItemsOnGround().Where(i => i.m_itemData.m_dropPrefab.name == "Silver").Sum(i => i.m_itemData.m_stack));
    }

    [Fact]
    public void AshenWolfTarsPlayersNearbyAndStockTrophiesGoOnlyRightAfterItsDeath()
    {
        Character wolf = Host.Summon(4);
        Frames.Run(1.1f);
        // After 1.1 seconds near the wolf, the player carries the "Tared" status effect, looked up
        // by its stable hash.
        Assert.True(Host.Player.GetSEMan().HaveStatusEffect("Tared".GetStableHashCode()));

        // A trophy spawned while the wolf lives stays on the ground. After the wolf dies, another
        // one spawned within 0.1 second is gone again, so the ground count does not grow.
        Object.Instantiate(World.Scene.GetPrefab("TrophyUlv"), Vector3.zero, Quaternion.identity);
        Frames.Run(0.1f);
        Assert.Contains(World.ItemsOnGround(), i => i.m_itemData.m_dropPrefab.name == "TrophyUlv");

        World.Strike(wolf, 1e6f);
        Frames.Run(0.1f);
        int before = World.ItemsOnGround().Count(i => i.m_itemData.m_dropPrefab.name == "TrophyUlv");
        Object.Instantiate(World.Scene.GetPrefab("TrophyUlv"), Vector3.zero, Quaternion.identity);
        Frames.Run(0.1f);
        Assert.Equal(before, World.ItemsOnGround().Count(i => i.m_itemData.m_dropPrefab.name == "TrophyUlv"));
    }

    [Fact]
    public void SolarCrystalShieldsFaderUntilItBreaksAndCostsFader3000()
    {
        Character boss = Host.Summon(5);
        Host.Load(boss, peer: true);
        Frames.Step();
        // Basalt islands are grouped by their x and z position. Every spot must hold exactly two,
        // one built by the owner and one by the peer copy.
        var islands = Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name == "BasaltRockIsland")
            .GroupBy(t => (t.position.x, t.position.z)).ToList();
        Assert.All(islands, seenTwice => Assert.Equal(2, seenTwice.Count()));
        Character crystal = Assert.Single(World.Living(c => c.name.StartsWith("Minion_SolarCrystal")));
        // While the crystal lives, 100 slash deals 25 (0.25x). Striking the crystal down costs the
        // Fader 3000 health at once, with no frames run, and afterwards 100 slash deals 100.
        Assert.Equal(25f, Host.Hit(boss, h => h.m_damage.m_slash = 100f), 2);

        float before = boss.GetHealth();
        World.Strike(crystal, 1e5f);
        Assert.Equal(3000f, before - boss.GetHealth(), 2);
        Assert.Equal(100f, Host.Hit(boss, h => h.m_damage.m_slash = 100f), 2);
    }

    [Fact]
    public void FadersLavaBurnsTheLocalPlayerOffTheIslandsOnceASecondAndNoOtherPeersPlayer()
    {
        Character boss = Host.Summon(5);
        // Samples 36 points, 10 degrees apart, on a 50-unit circle around the boss, and takes the
        // first that counts as custom lava. First throws if none does.
        Vector3 lava = Enumerable.Range(0, 36).Select(i => boss.transform.position + Quaternion.Euler(0f, i * 10f, 0f) * Vector3.forward * 50f)
            .First(SixthBossMod.SolarFaderController.IsPlayerInCustomLava);
        Player other = Object.Instantiate(World.Scene.GetPrefab("Player"), lava, Quaternion.identity).GetComponent<Player>();
        Host.Player.transform.position = lava;
        float before = Host.Player.GetHealth(), otherBefore = other.GetHealth();
        // Over 1.01 seconds on that spot, the local player loses 45 health, while a second Player
        // placed there loses none.
        Frames.Run(1.01f);
        Object.DestroyImmediate(other.gameObject);
        Assert.Equal(45f, before - Host.Player.GetHealth(), 2);
        Assert.Equal(otherBefore, other.GetHealth());
    }

    [Fact]
    public void MistDuoPaysOutOnlyWhenBothAreDead()
    {
        Character valkyrie = Host.Summon(6);
        Character witch = Assert.Single(World.Living(c => c.name.StartsWith("Boss_BogWitch")));
        int seen = World.Hud.m_shown.Count;
        // Killing the valkyrie alone shows no defeat text and drops nothing. Only the witch's
        // death then brings the text and Sap on the ground.
        World.Strike(valkyrie, 1e6f);
        Frames.Run(1f);
        Assert.False(Host.Shown(seen, "The Mist Wardens have been defeated!"));
        Assert.Empty(World.ItemsOnGround());

        World.Strike(witch, 1e6f);
        Frames.Run(1f);
        Assert.True(Host.Shown(seen, "The Mist Wardens have been defeated!"));
        Assert.Contains(World.ItemsOnGround(), i => i.m_itemData.m_dropPrefab.name == "Sap");
    }

    [Fact]
    public void GuardRefusesWhileARitualWaitsAndTheItemIsKept()
    {
        Host.Calm();
        Host.Player.GetInventory().AddItem(World.ItemOf("Wishbone"));
        Host.Player.GetInventory().AddItem(World.ItemOf("HardAntler"));
        Host.Offer("Bonemass", "Wishbone");
        // The second offer is refused while the first ritual waits, and the HardAntler stays in
        // the inventory. Seven seconds later there is still no Spirit boss.
        Assert.Equal("Another boss is still fighting or being summoned! Defeat it first.", Host.Offer("Eikthyr", "HardAntler"));
        Assert.Equal(1, Host.Count("HardAntler"));
        Frames.Run(7f);
        Assert.Empty(World.Living(c => c.name.StartsWith("Boss_SpiritEikthyr")));
    }

    [Fact]
    public void LootFileIsWrittenOnFirstUseAndAnEditTakesEffectSkippingBadParts()
    {
        Host.Calm();
        // The first drop writes the loot file with its defaults and drops 15 Tin.
        AdditionalBossesMod.BossLootConfig.DropConfiguredLoot("2_SpiritEikthyr", Vector3.zero);
        Assert.Contains(World.ItemsOnGround(), i => i.m_itemData.m_dropPrefab.name == "Tin" && i.m_itemData.m_stack == 15);
        string path = Path.Combine(BepInEx.Paths.ConfigPath, "AdditionalBossesMod.Loot.cfg");
        string original = File.ReadAllText(path);
        Assert.Contains("1_SlimeCube = IronScrap:20, TrophyBlob:2", original);
        try
        {
            // Of the four replacement entries, only Copper:3 survives. The unknown item, the entry
            // with no amount and the one with a non-numeric amount are all skipped, so exactly one
            // stack of 3 Copper drops.
            File.WriteAllText(path, original.Replace("Tin:15, Flint:10", "Copper:3, NoSuchItem:2, Flint, Sap:x"));
            // Calm clears the ground, so the next drop is the only one counted. The finally block
            // restores the original file for later tests.
            Host.Calm();
            AdditionalBossesMod.BossLootConfig.DropConfiguredLoot("2_SpiritEikthyr", Vector3.zero);
            var items = World.ItemsOnGround();
            Assert.Equal("Copper", Assert.Single(items).m_itemData.m_dropPrefab.name);
            Assert.Equal(3, items[0].m_itemData.m_stack);
        }
        finally { File.WriteAllText(path, original); }
    }
}
