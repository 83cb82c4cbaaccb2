// The host's part, done with the stand-ins: a small world of the stock prefabs the mods clone or
// look up, the seven plugins loaded as BepInEx would, the scene start, a local player and one altar
// per boss. Nothing here adds behaviour to the mods.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

public static class World
{
    /// <summary>
    /// Each type is added as a component on its own GameObject during Start, so its Awake runs the
    /// way the loader would run it.
    /// </summary>
    public static readonly Type[] Plugins =
    {
        typeof(SlimeBossMod.SlimeBossPlugin), typeof(SecondBossMod.SecondBossPlugin), typeof(ThirdBossMod.ThirdBossPlugin),
        typeof(FourthBossMod.FourthBossPlugin), typeof(FifthBossMod.FifthBossPlugin), typeof(SixthBossMod.SixthBossPlugin),
        typeof(SeventhBossMod.SeventhBossPlugin)
    };

    /// <summary>Altar boss, offered item and the boss the mod summons there.</summary>
    public static readonly (string altar, string item, string boss)[] Altars =
    {
        ("Bonemass", "Wishbone", "Boss_SlimeCube"), ("Eikthyr", "HardAntler", "Boss_SpiritEikthyr"),
        ("gd_king", "CryptKey", "Boss_ElderBranch"), ("Dragon", "DragonTear", "Boss_ModerBroodAnchor"),
        ("GoblinKing", "YagluthDrop", "Boss_AshenWolf"), ("Fader", "FaderDrop", "Boss_SolarSeraphFader"),
        ("SeekerQueen", "QueenDrop", "Boss_PlagueValkyrie")
    };

    public static ZNetScene Scene;
    public static Player Player;
    public static MessageHud Hud;
    /// <summary>
    /// Filled in Start with one bowl per altar name; Program looks bowls up by that name.
    /// </summary>
    public static readonly Dictionary<string, OfferingBowl> Bowls = new Dictionary<string, OfferingBowl>();
    /// <summary>
    /// The prefab templates are children of an inactive root, so their components never wake or
    /// update. Instantiate gives a copy with no parent that is active and does wake.
    /// </summary>
    private static GameObject s_prefabRoot;
    /// <summary>
    /// Every template made by Prefab, in creation order. Creature looks up its drops here, and the
    /// list becomes the scene's prefab list.
    /// </summary>
    private static readonly List<GameObject> s_prefabs = new List<GameObject>();

    /// <summary>Builds everything once per process, as the game starts once.</summary>
    public static void Start(string configDir)
    {
        // Makes Start run only once; later calls change nothing, not even the config path.
        if (Scene != null) return;
        // A fixed seed makes drop chances, drop offsets and loot scatter the same on every run.
        UnityEngine.Random.InitState(7);
        // Points BepInEx config files, such as the loot file, at the host's folder before any
        // plugin binds an entry.
        BepInEx.Paths.ConfigPath = configDir;
        // Localization exists before the plugins wake and before any message text is looked up.
        Localization.instance = new Localization();
        // The HUD, weather and music singletons share one object; Program reads all three after
        // the fights.
        Hud = new GameObject("_GameMain").AddComponent<MessageHud>();
        Hud.gameObject.AddComponent<EnvMan>();
        Hud.gameObject.AddComponent<MusicMan>();
        s_prefabRoot = new GameObject("_Prefabs");
        s_prefabRoot.SetActive(false);

        // Items must exist before creatures, because Creature resolves its drop names against the
        // templates already made. This list covers the offerings, the trophies and every prefab
        // named in the default loot lists.
        foreach (string item in new[] { "Wishbone", "HardAntler", "CryptKey", "DragonTear", "YagluthDrop", "FaderDrop", "QueenDrop",
            "TrophyBonemass", "TrophyEikthyr", "TrophyTheElder", "TrophyDragonQueen", "TrophyGoblinKing", "TrophyFader", "TrophySeekerQueen",
            "TrophyBlob", "TrophyUlv", "WolfClaw", "IronScrap", "Tin", "Flint", "Copper", "FineWood", "Silver", "FreezeGland",
            "BlackMetalScrap", "SurtlingCore", "FlametalOre", "BlackCore", "Sap" })
            Item(item);

        Creature("Bonemass", 5000f, new[] { "bonemass_attack_aoe" }, "Wishbone", "TrophyBonemass");
        Creature("Eikthyr", 500f, new[] { "Eikthyr_stomp", "Eikthyr_antler" }, "HardAntler", "TrophyEikthyr");
        Creature("gd_king", 2500f, new[] { "gd_king_stomp" }, "CryptKey", "TrophyTheElder");
        Creature("Dragon", 7500f, new[] { "dragon_bite", "dragon_coldbreath" }, "DragonTear", "TrophyDragonQueen");
        Creature("GoblinKing", 10000f, new[] { "GoblinKing_Meteors" }, "YagluthDrop", "TrophyGoblinKing");
        Creature("Fader", 20000f, new[] { "Fader_Fissure", "Fader_Claw" }, "FaderDrop", "TrophyFader");
        Creature("SeekerQueen", 12500f, new[] { "SeekerQueen_Pierce" }, "QueenDrop", "TrophySeekerQueen");
        // Six blob variants share 50 health and one trophy drop, with no attack items.
        foreach (string blob in new[] { "Blob", "BlobElite", "BlobFrost", "BlobLava", "BlobTar", "BlobMorkBig" }) Creature(blob, 50f, new string[0], "TrophyBlob");
        Creature("Draugr_Ranged", 100f, new[] { "draugr_bow" });
        Creature("DvergerMage", 200f, new[] { "dvergr_staff_fire" });
        Creature("Wraith", 100f, new[] { "wraith_melee" });
        Creature("Troll", 600f, new[] { "troll_punch" });
        Creature("troll_log_swing", 1f, new string[0]);
        Creature("Ulv", 400f, new[] { "Ulv_attack1_claw", "Ulv_attack2_lunge" }, "TrophyUlv", "WolfClaw");
        Creature("FallenValkyrie", 3000f, new[] { "FallenValkyrie_sword", "FallenValkyrie_spit" });
        Creature("BogWitchKvastur", 60f, new[] { "Kvastur_ram" });
        Creature("DvergerMageFire", 300f, new[] { "dvergr_staff_fire" });
        Creature("BogWitch", 800f, new string[0]);
        Creature("GoblinShaman_attack_fireball", 1f, new string[0]);
        Creature("GoblinShaman_attack_poke", 1f, new string[0]);
        Creature("TentaRoot", 20f, new string[0]);
        // The player template gets a Player component, no MonsterAI and 1e6 health, so boss
        // attacks cannot end the run.
        Creature("Player", 1e6f, new string[0]);

        // The plugins wake before the scene object exists, so their Harmony patches are already
        // applied when the scene wakes.
        foreach (Type plugin in Plugins) new GameObject("BepInEx_" + plugin.Name).AddComponent(plugin);

        // The scene object stays inactive while its prefab list is filled. The ZNetScene
        // component's Awake is deferred until SetActive(true), so it starts with every template in
        // place.
        var sceneGo = new GameObject("_NetScene");
        sceneGo.SetActive(false);
        Scene = sceneGo.AddComponent<ZNetScene>();
        Scene.m_prefabs.AddRange(s_prefabs);
        sceneGo.SetActive(true);

        // The player spawns at (3, 0, 4). Setting m_localPlayer is what lets Player.Message reach
        // the HUD.
        Player = Object.Instantiate(Scene.GetPrefab("Player"), new Vector3(3f, 0f, 4f), Quaternion.identity).GetComponent<Player>();
        Player.m_localPlayer = Player;
        foreach (var altar in Altars)
        {
            // Each altar bowl summons the stock creature of that name and asks for its offering
            // item, e.g. "Eikthyr" with "HardAntler".
            var bowl = new GameObject("offeraltar_" + altar.altar).AddComponent<OfferingBowl>();
            bowl.m_bossPrefab = Scene.GetPrefab(altar.altar);
            bowl.m_bossItem = Scene.GetPrefab(altar.item).GetComponent<ItemDrop>();
            Bowls[altar.altar] = bowl;
        }
    }

    /// <summary>
    /// The template keeps local coordinates under the root (worldPositionStays false) and is
    /// recorded in s_prefabs.
    /// </summary>
    private static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(s_prefabRoot.transform, false);
        s_prefabs.Add(go);
        return go;
    }

    private static void Item(string name)
    {
        var drop = Prefab(name).AddComponent<ItemDrop>();
        // The display token is the lower-cased prefab name, e.g. "HardAntler" becomes
        // "$item_hardantler". Inventory counts and removals match on this token.
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLower();
        drop.m_itemData.m_shared.m_maxStackSize = 100;
    }

    /// <summary>A creature with a network view, a body with a textured material, AI, drops and
    /// its attack items; the player prefab gets a Player instead.</summary>
    private static void Creature(string name, float health, string[] attacks, params string[] drops)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>();
        // Only the "Player" template gets Player instead of Humanoid; every other creature also
        // gets a MonsterAI below.
        Humanoid h = name == "Player" ? go.AddComponent<Player>() : go.AddComponent<Humanoid>();
        h.m_name = "$enemy_" + name.ToLower();
        h.m_health = health;
        if (name != "Player") go.AddComponent<MonsterAI>();
        go.AddComponent<CapsuleCollider>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<AudioSource>();
        var body = new GameObject("Body");
        body.transform.SetParent(go.transform, false);
        body.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        var material = new Material(Shader.Find("Custom/Creature"));
        material.SetColor("_Color", Color.white);
        material.SetColor("_EmissionColor", Color.black);
        material.SetTexture("_MainTex", new Texture { name = name + "_d" });
        body.AddComponent<SkinnedMeshRenderer>().sharedMaterial = material;
        var sparks = new GameObject("sparcs");
        sparks.transform.SetParent(go.transform, false);
        sparks.AddComponent<ParticleSystem>();
        var drop = go.AddComponent<CharacterDrop>();
        // First throws if a drop name has no template yet, which is why the items are built first.
        // Each drop keeps the default amount of one, chance 1 and level multiplier.
        foreach (string d in drops) drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = s_prefabs.First(p => p.name == d) });
        // ToArray runs the Select at once, so every attack becomes its own template, named after
        // the attack, before the creature is finished.
        h.m_defaultItems = attacks.Select(a =>
        {
            GameObject attack = Prefab(a);
            attack.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = a;
            return attack;
        }).ToArray();
    }

    /// <summary>The item as it lies in an inventory.</summary>
    public static ItemDrop.ItemData ItemOf(string name, int stack = 1)
    {
        // Builds a fresh inventory entry from the template's shared data, so its name token
        // matches what CountItems and RemoveItem compare. m_dropPrefab points back at the
        // template.
        ItemDrop prefab = Scene.GetPrefab(name).GetComponent<ItemDrop>();
        return new ItemDrop.ItemData { m_shared = prefab.m_itemData.m_shared, m_stack = stack, m_dropPrefab = prefab.gameObject };
    }

    /// <summary>One hit of every damage type from the player.</summary>
    public static void Strike(Character target, float amount)
    {
        // The attacker is the player's network ID, so HitData.GetAttacker resolves to the player.
        // m_point is the target's own position.
        var hit = new HitData { m_attacker = Player.GetZDOID(), m_point = target.transform.position, m_hitType = HitData.HitType.PlayerHit };
        // Eight damage types each carry the full amount, so Strike(c, 400) deals 3200 before
        // resistances. A level-1 Ashen Wolf with 8000 health and no modifiers would die on the
        // third strike.
        hit.m_damage.m_slash = hit.m_damage.m_blunt = hit.m_damage.m_pierce = hit.m_damage.m_fire = hit.m_damage.m_frost = amount;
        hit.m_damage.m_poison = hit.m_damage.m_lightning = hit.m_damage.m_spirit = amount;
        target.Damage(hit);
    }

    /// <summary>
    /// Always leaves out dead characters and the player before applying the filter.
    /// </summary>
    public static List<Character> Living(Func<Character, bool> which) =>
        Character.GetAllCharacters().Where(c => !c.IsDead() && c != Player && which(c)).ToList();

    /// <summary>Strikes every living boss-faction creature once a second until none is left or the
    /// time runs out; returns the seconds it took.</summary>
    public static float FightToTheEnd(float amount, float maxSeconds)
    {
        float start = Time.time;
        // The living boss-faction set is queried again every second, so minions that appear
        // mid-fight are struck too.
        while (Time.time - start < maxSeconds && Living(c => c.GetFaction() == Character.Faction.Boss).Count > 0)
        {
            foreach (Character c in Living(c => c.GetFaction() == Character.Faction.Boss)) Strike(c, amount);
            Frames.Run(1f);
        }
        // The time check happens before each one-second step, so the result can exceed maxSeconds
        // by up to one second.
        return Time.time - start;
    }

    /// <summary>
    /// Templates sit under the inactive prefab root, so only items with no parent count as lying on
    /// the ground.
    /// </summary>
    public static List<ItemDrop> ItemsOnGround() =>
        Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None).Where(i => i.transform.parent == null).ToList();

    /// <summary>
    /// Joins, with " | ", every HUD message shown from index `from` onward; the result is empty if
    /// nothing new was shown.
    /// </summary>
    public static string Messages(int from) => string.Join(" | ", Hud.m_shown.Skip(from).Select(m => m.Value));
}
