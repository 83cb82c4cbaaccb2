// One test a job for each mod, through the plugins, patches and controllers as the host joins them.
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

/// <summary>
/// Every test here begins with Host.Calm or Host.Summon, which calls it, so no boss, ritual, loot
/// or peer copy from an earlier test is left; the assembly turns off test parallelization because
/// all tests share one world.
/// </summary>
public class JobTests
{
    /// <summary>
    /// For each of the seven mods, the boss prefab and its companion prefab must be registered in
    /// the scene, and the boss's name token must localize to the given English and Russian text.
    /// </summary>
    [Theory]
    [InlineData("Boss_SlimeCube", "Minion_SlimeDraugrArcher", "$boss_slimecube_name", "Primordial Slime Cube", "Первородный Куб Слизи")]
    [InlineData("Boss_SpiritEikthyr", "Minion_LightningOrb", "$boss_spiriteikthyr_name", "Spirit of Eikthyr", "Дух Эйктюра")]
    [InlineData("Boss_ElderBranch", "Minion_TreeTroll", "$boss_elderbranch_name", "Branch of the Elder", "Ветка Древнего")]
    [InlineData("Boss_ModerBroodAnchor", "Boss_PlagueBoneWyrm", "$boss_moderoffspring_name", "Offspring of Moder", "Потомки Моудер")]
    [InlineData("Boss_AshenWolf", "Boss_AshenWolf", "$boss_ashenwolf_name", "Ashen Wolf of Surtr", "Пепельный Волк Сурта")]
    [InlineData("Boss_SolarSeraphFader", "Minion_SolarCrystal", "$boss_solarfader_name", "Solar Seraph Fader", "Солнечный Серафим Фейдер")]
    [InlineData("Boss_PlagueValkyrie", "Boss_BogWitch", "$boss_mistvalk_name", "Valkyrie of the Plagued Sky", "Валькирия Чумного Неба")]
    public void StartRegistersClonesAndTheirNames(string boss, string other, string token, string english, string russian)
    {
        Host.Calm();
        GameObject prefab = World.Scene.GetPrefab(boss);
        Assert.Contains(prefab, World.Scene.m_prefabs);
        Assert.NotNull(World.Scene.GetPrefab(other));
        Assert.Equal(token, prefab.GetComponent<Character>().m_name);
        Assert.Equal(english, Localization.instance.Localize(token));
        // Localization is global, so the language goes back to English right after the Russian
        // check.
        Localization.instance.SetLanguage("Russian");
        Assert.Equal(russian, Localization.instance.Localize(token));
        Localization.instance.SetLanguage("English");

        // A world loaded again brings a new scene of stock prefabs; it gets the clones too.
        var again = new GameObject("_NetScene");
        // The second scene is built inactive so its prefab list can be filled with only the stock
        // prefabs (those under "_Prefabs") first; the test then expects activating it to add the
        // mods' clones.
        again.SetActive(false);
        ZNetScene fresh = again.AddComponent<ZNetScene>();
        fresh.m_prefabs.AddRange(World.Scene.m_prefabs.Where(p => p.transform.parent.name == "_Prefabs"));
        again.SetActive(true);
        // The finally block destroys the extra scene and points ZNetScene.instance back at the
        // world's scene even when an assertion fails, so later tests see the usual scene.
        try { Assert.NotNull(fresh.GetPrefab(boss)); Assert.NotNull(fresh.GetPrefab(other)); }
        finally { Object.Destroy(again); ZNetScene.instance = World.Scene; }
    }

    /// <summary>
    /// Offering to an altar with an empty inventory yields a "Requires a..." message. With two
    /// items, exactly one is taken, and the boss appears after 5.5 seconds but by 6.5.
    /// </summary>
    [Theory]
    [InlineData(0)] [InlineData(1)] [InlineData(2)] [InlineData(3)] [InlineData(4)] [InlineData(5)] [InlineData(6)]
    public void AltarAsksForItemThenTakesOneAndSpawnsBossAfterRitual(int mod)
    {
        Host.Calm();
        var altar = World.Altars[mod];
        Assert.StartsWith("Requires a", Host.Offer(altar.altar, altar.item));

        // Two items are given so that taking one leaves a count of 1, which shows exactly one was
        // consumed.
        Host.Player.GetInventory().AddItem(World.ItemOf(altar.item, 2));
        string said = Host.Offer(altar.altar, altar.item);
        Assert.NotEmpty(said);
        Assert.Equal(1, Host.Count(altar.item));
        // At 5.5 seconds there is no boss yet; one more second, which is the same 6.5 seconds
        // Host.Summon waits, must bring exactly one.
        Frames.Run(5.5f);
        Assert.Empty(World.Living(c => c.name.StartsWith(altar.boss)));
        Frames.Run(1f);
        Character boss = Assert.Single(World.Living(c => c.name.StartsWith(altar.boss)));
        Assert.InRange(boss.GetLevel(), 1, 3);
        Assert.True(boss.IsBoss());
    }

    /// <summary>
    /// Killing each boss must show the given defeat text and drop the configured item in exactly
    /// that stack size. The stock boss's own drop and trophy must be absent.
    /// </summary>
    [Theory]
    [InlineData(0, "IronScrap", 20, "Первородный Куб Слизи распался!", "Wishbone", "TrophyBonemass")]
    [InlineData(1, "Tin", 15, "Дух Эйктюра побеждён!", "HardAntler", "TrophyEikthyr")]
    [InlineData(2, "Copper", 15, "The Branch of the Elder has been defeated!", "CryptKey", "TrophyTheElder")]
    [InlineData(3, "Silver", 15, "The Plague Bone Wyrm has been defeated!", "DragonTear", "TrophyDragonQueen")]
    [InlineData(4, "BlackMetalScrap", 15, "The Ashen Wolf of Surtr has been defeated!", "YagluthDrop", "TrophyGoblinKing")]
    [InlineData(5, "FlametalOre", 10, "Solar Seraph Fader has been defeated!", "FaderDrop", "TrophyFader")]
    [InlineData(6, "BlackCore", 3, "The Mist Wardens have been defeated!", "QueenDrop", "TrophySeekerQueen")]
    public void DeathDropsConfiguredLootAndDefeatTextWhileStockBossLeavesNothing(int mod, string loot, int amount, string defeated, string stockDrop, string stockTrophy)
    {
        Host.Summon(mod);
        int seen = World.Hud.m_shown.Count;
        // After the fight is ended, one second of frames lets death handling and drops run before
        // anything is checked.
        World.FightToTheEnd(1e6f, 400f);
        Frames.Run(1f);

        Assert.True(Host.Shown(seen, defeated));
        var items = World.ItemsOnGround();
        Assert.Contains(items, i => i.m_itemData.m_dropPrefab.name == loot && i.m_itemData.m_stack == amount);
        Assert.DoesNotContain(items, i => i.m_itemData.m_dropPrefab.name == stockDrop || i.m_itemData.m_dropPrefab.name == stockTrophy);
        // No character named after the altar may remain, and no ragdoll may be left.
        Assert.DoesNotContain(Character.GetAllCharacters(), c => c.name == World.Altars[mod].altar);
        Assert.Empty(Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None));
    }

    /// <summary>
    /// Every Harmony prefix and postfix must be owned by the GUID of the plugin in the patch
    /// method's assembly, and no patch method may be applied twice. OfferingBowl.UseItem must carry
    /// exactly one prefix per plugin.
    /// </summary>
    [Fact]
    public void EachPluginPatchesItsTargetsOnceUnderItsOwnId()
    {
        Host.Calm();
        // Maps each plugin's assembly to its BepInPlugin GUID. A patch from an assembly with no
        // plugin makes the owners lookup throw, which fails the test.
        var owners = World.Plugins.ToDictionary(p => p.Assembly, p => ((BepInEx.BepInPlugin)System.Attribute.GetCustomAttribute(p, typeof(BepInEx.BepInPlugin))).GUID);
        var patches = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
            .SelectMany(info => info.Prefixes.Concat(info.Postfixes)).ToList();
        Assert.All(patches, p => Assert.Equal(owners[p.PatchMethod.DeclaringType.Assembly], p.owner));
        // If the count of distinct patch methods equals the total count, no method was applied
        // twice.
        Assert.Equal(patches.Count, patches.Select(p => p.PatchMethod).Distinct().Count());
        var altarOwners = Harmony.GetPatchInfo(AccessTools.Method(typeof(OfferingBowl), "UseItem")).Prefixes.Select(p => p.owner);
        // Both lists are sorted before comparing, so the owners of UseItem prefixes must match the
        // plugin GUIDs one for one, in any order.
        Assert.Equal(owners.Values.OrderBy(o => o), altarOwners.OrderBy(o => o));
    }
}
