/*
 * Runs a boss encounter around an altar point: on start it forces clear weather, builds a local
 * lava arena from a visual lava sheet, hidden floor colliders, bobbing rock islands and a rim wall,
 * and the owner spawns a shielding crystal. Each frame, Update bobs the islands, scatters fire
 * effects and burns the local player when inside the lava ring but not on an island. Only the
 * network owner, or an object with no ZNetView, also steers the AI toward the closest player,
 * respawns the crystal and runs a warn-then-strike meteor cycle. The static ActiveInstance lets
 * other code query the lava zone and report crystal events. DropAshlandsBossLoot tears the arena
 * down and lands a lethal hit on a hidden, shrunken copy of the Fader prefab.
 */
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;

namespace SixthBossMod
{
    public class SolarFaderController : MonoBehaviour
    {
        /// <summary>
        /// World point the arena is built around; if it is still Vector3.zero when Start runs, the
        /// boss's own position is used instead.
        /// </summary>
        public Vector3 AltarPos;
        /// <summary>
        /// Cached in Awake from the same GameObject; it can be null, and Update, the crystal
        /// callback and the lava check all test it first.
        /// </summary>
        private Character _char;
        private ZNetView _nview;

        private bool _arenaBuilt = false;
        /// <summary>
        /// The owner's seed for the island layout, read from the ZDO; 0 leaves the draws unseeded.
        /// </summary>
        private int _islandSeed = 0;
        private bool _lootDropped = false;
        private float _lavaTickTimer = 0f;
        private float _lavaVfxTimer = 0f;
        /// <summary>
        /// Starts at 8 rather than 0, so the first warning ring appears 5.5 s after spawn (13.5 −
        /// 8) and the first meteors fall 8 s after spawn (16 − 8).
        /// </summary>
        private float _meteorTimer = 8.0f;
        /// <summary>
        /// Set once the warning ring for the current cycle has been shown, so the ring spawns once
        /// per 16 s cycle and not every frame between 13.5 s and 16 s.
        /// </summary>
        private bool _meteorWarned = false;
        /// <summary>
        /// Fixed when the warning is shown and reused at impact, so the meteors land inside the
        /// ring players were warned about even if the target moves.
        /// </summary>
        private Vector3 _meteorTargetCenter = Vector3.zero;
        /// <summary>
        /// Only grows while no crystal is alive and is reset when a respawn is attempted.
        /// </summary>
        private float _crystalRespawnTimer = 0f;
        /// <summary>
        /// Holds the Time.time value before which another shield message is suppressed.
        /// </summary>
        private float _shieldMsgCooldown = 0f;
        private Vector3 _arenaCenter;

        /// <summary>
        /// Every piece of arena geometry spawned here; CleanupArenaAndCrystal destroys whatever is
        /// still present in this list.
        /// </summary>
        private readonly List<GameObject> _arenaObjects = new List<GameObject>();
        /// <summary>
        /// Parallel to _platformBaseY by index: entry i of each list describes the same island, and
        /// Update relies on the two staying aligned.
        /// </summary>
        private readonly List<Transform> _floatingPlatforms = new List<Transform>();
        private readonly List<float> _platformBaseY = new List<float>();
        private GameObject _activeCrystal = null;
        /// <summary>
        /// Set in Start so static callers such as IsPlayerInCustomLava can reach the current boss.
        /// </summary>
        public static SolarFaderController ActiveInstance = null;

        public void Awake()
        {
            _char = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
        }

        private void Start()
        {
            // This runs in Start, not Awake, so a spawner can assign AltarPos between
            // instantiation and the first frame.
            if (AltarPos == Vector3.zero) AltarPos = transform.position;
            ActiveInstance = this;
            _arenaCenter = AltarPos;
            ZDO zdo = _nview != null ? _nview.GetZDO() : null;
            if (zdo != null)
            {
                // The owner stores the arena's centre and island seed once, so every client, and a
                // reload, builds the same arena in the same place.
                if (_nview.IsOwner() && zdo.GetInt("arena_seed", 0) == 0) { zdo.Set("arena_center", _arenaCenter); zdo.Set("arena_seed", Random.Range(1, int.MaxValue)); }
                _arenaCenter = zdo.GetVec3("arena_center", _arenaCenter);
                _islandSeed = zdo.GetInt("arena_seed", 0);
            }
            SetSunnyWeather(true);
            BuildFullLavaArenaAndBasaltPlatforms();
            // Runs after the arena is built, so the crystal appears 3.15 m above the same centre
            // the arena uses. Only the owner spawns the networked crystal.
            if (_nview == null || _nview.IsOwner()) SpawnAltarCrystal();
        }

        private void OnDestroy()
        {
            SetSunnyWeather(false);
            // Repeats the teardown for the case where the boss object is removed without
            // DropAshlandsBossLoot; a second call is harmless because the lists are cleared and
            // the crystal reference is nulled.
            CleanupArenaAndCrystal();
        }

        private void SetSunnyWeather(bool active)
        {
            if (EnvMan.instance == null) return;
            // Any exception from the weather call is swallowed, so a weather failure cannot stop
            // Start from building the arena or spawning the crystal.
            try { if (active) EnvMan.instance.SetForceEnvironment("Clear"); else EnvMan.instance.SetForceEnvironment(""); } catch { }
        }

        public bool IsCrystalAlive()
        {
            // A destroyed Unity object compares equal to null here, so a removed crystal counts as
            // not alive as well as a dead one.
            if (_activeCrystal == null) return false;
            Character c = _activeCrystal.GetComponent<Character>();
            return c != null && !c.IsDead();
        }

        public void NotifyCrystalShieldHit()
        {
            // Throttles the centre message to one every 3.5 s no matter how often hits are
            // reported; it is shown only to the local player.
            if (Time.time > _shieldMsgCooldown)
            {
                _shieldMsgCooldown = Time.time + 3.5f;
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, SolarFaderLoc.Get("crystal_shield"));
            }
        }

        public void OnAltarCrystalDestroyed()
        {
            if (_char != null && !_char.IsDead())
            {
                // The crystal costs the boss 3000 health but can never kill it. For example, at
                // 2500 health Max(1, −500) leaves it at 1.
                float hp = Mathf.Max(1f, _char.GetHealth() - 3000f);
                _char.SetHealth(hp);
                if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, SolarFaderLoc.Get("crystal_broken"));
            }
        }

        private void SpawnAltarCrystal()
        {
            // Prevents a second crystal while one is still alive, so the respawn timer cannot
            // stack crystals.
            if (IsCrystalAlive()) return;
            GameObject prefab = ZNetScene.instance.GetPrefab("Minion_SolarCrystal");
            if (prefab == null) return;
            Vector3 cryPos = new Vector3(_arenaCenter.x, _arenaCenter.y + 3.15f, _arenaCenter.z);
            _activeCrystal = Object.Instantiate(prefab, cryPos, Quaternion.identity);
            SolarCrystalController ctrl = _activeCrystal.GetComponent<SolarCrystalController>();
            // Gives the crystal a back-reference to this boss, presumably for its shield and
            // destruction callbacks.
            if (ctrl != null) ctrl.OwnerFader = this;
        }

        private void BuildFullLavaArenaAndBasaltPlatforms()
        {
            // Guards against building twice, which would duplicate every piece of geometry.
            if (_arenaBuilt) return;
            _arenaBuilt = true;
            float floorY = _arenaCenter.y;
            Material lavaFlowMat = null;
            // Reuses the look of a lava material already in the loaded scene if one exists. The
            // first renderer whose material or shader name contains "lava" wins, except materials
            // named with "leviathan" and objects whose name contains "Solar", such as this arena's
            // own lava sheet.
            MeshRenderer[] sceneRenderers = Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None);
            if (sceneRenderers != null)
            {
                for (int i = 0; i < sceneRenderers.Length; i++)
                {
                    MeshRenderer rend = sceneRenderers[i];
                    if (rend == null || rend.sharedMaterial == null) continue;
                    string matName = rend.sharedMaterial.name.ToLower();
                    string shaderName = rend.sharedMaterial.shader != null ? rend.sharedMaterial.shader.name.ToLower() : "";
                    if ((matName.Contains("lava") || shaderName.Contains("lava")) && !matName.Contains("leviathan") && !rend.gameObject.name.Contains("Solar"))
                    {
                        // Copies the material so the 22× tiling does not change the original scene
                        // material shared by other renderers.
                        lavaFlowMat = new Material(rend.sharedMaterial);
                        lavaFlowMat.mainTextureScale = new Vector2(22f, 22f);
                        if (lavaFlowMat.HasProperty("_MainTex")) lavaFlowMat.SetTextureScale("_MainTex", new Vector2(22f, 22f));
                        if (lavaFlowMat.HasProperty("_BumpMap")) lavaFlowMat.SetTextureScale("_BumpMap", new Vector2(22f, 22f));
                        break;
                    }
                }
            }

            if (lavaFlowMat == null)
            {
                // Used only when no lava material was found in the scene; the copy is tinted
                // orange and given an emission colour so the sheet still reads as lava.
                lavaFlowMat = SixthBossPlugin.CloneGameMaterial(ZNetScene.instance, "BlobLava", "Surtling");
                if (lavaFlowMat != null)
                {
                    if (lavaFlowMat.HasProperty("_Color")) lavaFlowMat.SetColor("_Color", new Color(1f, 0.35f, 0.05f, 1f));
                    if (lavaFlowMat.HasProperty("_EmissionColor"))
                    {
                        lavaFlowMat.EnableKeyword("_EMISSION");
                        lavaFlowMat.SetColor("_EmissionColor", new Color(1f, 0.25f, 0.02f, 1f));
                    }
                }
            }

            GameObject seaSurface = GameObject.CreatePrimitive(PrimitiveType.Cube);
            seaSurface.name = "SolarFullLavaSea96m";
            seaSurface.transform.position = new Vector3(_arenaCenter.x, floorY + 0.85f, _arenaCenter.z);
            // A unit cube scaled to a 192 m square sheet 0.12 m thick, spanning from floorY + 0.79
            // to floorY + 0.91.
            seaSurface.transform.localScale = new Vector3(192.0f, 0.12f, 192.0f);

            Collider seaSurfCol = seaSurface.GetComponent<Collider>();
            // The lava sheet is visual only; removing its collider lets players sink to the hidden
            // floor ring built below.
            if (seaSurfCol != null) Object.Destroy(seaSurfCol);

            MeshRenderer lavaRend = seaSurface.GetComponent<MeshRenderer>();
            if (lavaRend != null && lavaFlowMat != null) lavaRend.material = lavaFlowMat;
            _arenaObjects.Add(seaSurface);

            // Builds a walkable floor from 36 boxes set 10° apart. Each box's local X axis is
            // rotated to point outward, so its 93.5 m length runs along the radius, centred 47 m
            // out: from about 0.25 m to 93.75 m. Its 17 m width runs around the circle. At the
            // outer edge one 10° step is about 2π × 93.75 / 36 ≈ 16.4 m, so neighbouring boxes
            // still overlap.
            for (int i = 0; i < 36; i++)
            {
                float a = i * 10.0f * Mathf.Deg2Rad;
                Vector3 segPos = new Vector3(_arenaCenter.x + Mathf.Cos(a) * 47f, floorY + 0.45f, _arenaCenter.z + Mathf.Sin(a) * 47f);
                GameObject seg = new GameObject("LavaFloorColliderSeg");
                seg.transform.position = segPos;
                seg.transform.rotation = Quaternion.Euler(0f, -i * 10f, 0f);
                BoxCollider bc = seg.AddComponent<BoxCollider>();
                // The 0.5 m thickness centred at floorY + 0.45 puts the walking surface at floorY
                // + 0.7, just under the visible lava sheet.
                bc.size = new Vector3(93.5f, 0.5f, 17.0f);
                _arenaObjects.Add(seg);
            }

            Material solidBasaltMat = SixthBossPlugin.CloneGameMaterial(ZNetScene.instance, "MineRock_Basalt", "MineRock_Obsidian", "stone_floor_2x2");
            if (solidBasaltMat != null)
            {
                if (solidBasaltMat.HasProperty("_Color")) solidBasaltMat.SetColor("_Color", new Color(0.16f, 0.15f, 0.17f, 1f));
                if (solidBasaltMat.HasProperty("_EmissionColor")) solidBasaltMat.SetColor("_EmissionColor", Color.black);
            }

            Mesh naturalRockMesh = null;
            // Only the first of these prefabs that exists is used, and only for its mesh. Each
            // island keeps the capsule collider of its cylinder primitive, so collision does not
            // follow the rock shape.
            GameObject rockPrefab = ZNetScene.instance.GetPrefab("Rock_4") ?? ZNetScene.instance.GetPrefab("Rock_3") ?? ZNetScene.instance.GetPrefab("MineRock_Basalt");
            if (rockPrefab != null)
            {
                MeshFilter mf = rockPrefab.GetComponentInChildren<MeshFilter>(true);
                if (mf != null) naturalRockMesh = mf.sharedMesh;
            }

            List<Vector3> spawnedPlatformCenters = new List<Vector3>();
            int attempts = 0;
            // The islands are drawn from the owner's seed, and the shared generator is put back
            // after them.
            Random.State outside = Random.state;
            if (_islandSeed != 0) Random.InitState(_islandSeed);
            // Rejection sampling: a random point between 15.5 m and 90 m from the centre is
            // dropped if it lies within 7.9 m (measured flat) of an island already placed. The
            // loop stops at 135 islands or 4500 tries, whichever comes first, so a crowded ring
            // yields fewer islands instead of looping forever.
            while (attempts < 4500 && spawnedPlatformCenters.Count < 135)
            {
                attempts++;
                float a = Random.Range(0f, 360f) * Mathf.Deg2Rad;
                float r = Random.Range(15.5f, 90f);
                Vector3 cand = new Vector3(_arenaCenter.x + Mathf.Cos(a) * r, floorY + 1.25f, _arenaCenter.z + Mathf.Sin(a) * r);

                bool collides = false;
                for (int k = 0; k < spawnedPlatformCenters.Count; k++)
                {
                    if (Vector2.Distance(new Vector2(cand.x, cand.z), new Vector2(spawnedPlatformCenters[k].x, spawnedPlatformCenters[k].z)) < 7.9f)
                    {
                        collides = true;
                        break;
                    }
                }
                if (collides) continue;

                spawnedPlatformCenters.Add(cand);
                GameObject plat = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                plat.name = "BasaltRockIsland";
                plat.transform.position = cand;
                plat.transform.rotation = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
                // The cylinder primitive is 1 m wide and 2 m tall, so islands are about 7.2–9.2 m
                // across and 1.7 m thick, with their tops near floorY + 2.1.
                plat.transform.localScale = new Vector3(Random.Range(7.4f, 9.2f), 0.85f, Random.Range(7.2f, 9.0f));

                if (naturalRockMesh != null)
                {
                    MeshFilter mf = plat.GetComponent<MeshFilter>();
                    if (mf != null) mf.sharedMesh = naturalRockMesh;
                }

                MeshRenderer prend = plat.GetComponent<MeshRenderer>();
                if (prend != null && solidBasaltMat != null) prend.material = solidBasaltMat;
                _arenaObjects.Add(plat);
                _floatingPlatforms.Add(plat.transform);
                // Stores the resting height that Update bobs each island around.
                _platformBaseY.Add(cand.y);
            }
            Random.state = outside;

            int wallSegs = 72;
            float wallRadius = 95f;
            // Segment length is the circumference divided by the segment count plus 0.6 m of
            // overlap: 2π × 95 / 72 ≈ 8.29, so about 8.89 m. This closes the gaps between
            // neighbouring slabs.
            float packedSegLen = ((Mathf.PI * 2f * wallRadius) / wallSegs) + 0.6f;

            for (int w = 0; w < wallSegs; w++)
            {
                float a = w * (360f / wallSegs) * Mathf.Deg2Rad;
                // The cylinder's local Z axis is turned to run along the circle, so each slab is
                // 1.8 m thick and 8.89 m long. Scaled to 32 m tall and centred 6.8 m below the
                // floor, it reaches from floorY − 22.8 to floorY + 9.2.
                Vector3 wPos = new Vector3(_arenaCenter.x + Mathf.Cos(a) * wallRadius, floorY - 6.8f, _arenaCenter.z + Mathf.Sin(a) * wallRadius);
                GameObject slab = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                slab.name = "SolarArenaBasaltRimWall";
                slab.transform.position = wPos;
                slab.transform.rotation = Quaternion.Euler(0f, -w * (360f / wallSegs), 0f);
                slab.transform.localScale = new Vector3(1.8f, 16.0f, packedSegLen);

                MeshRenderer sRend = slab.GetComponent<MeshRenderer>();
                if (sRend != null && solidBasaltMat != null) sRend.material = solidBasaltMat;
                _arenaObjects.Add(slab);
            }
        }

        private void CleanupArenaAndCrystal()
        {
            for (int i = 0; i < _arenaObjects.Count; i++) if (_arenaObjects[i] != null) Object.Destroy(_arenaObjects[i]);
            _arenaObjects.Clear(); _floatingPlatforms.Clear(); _platformBaseY.Clear();
            // The crystal is removed through ZNetScene rather than Object.Destroy. If ZNetScene is
            // missing, the reference is kept and the crystal stays.
            if (_activeCrystal != null && ZNetScene.instance != null) { ZNetScene.instance.Destroy(_activeCrystal); _activeCrystal = null; }
        }

        public static bool IsPlayerInCustomLava(Vector3 playerPos)
        {
            // Reports no lava whenever there is no active boss or the boss is dead, so the zone
            // stops hurting once the fight ends.
            if (ActiveInstance == null || ActiveInstance._char == null || ActiveInstance._char.IsDead()) return false;
            float distFromArenaCenter = Vector2.Distance(new Vector2(playerPos.x, playerPos.z), new Vector2(ActiveInstance._arenaCenter.x, ActiveInstance._arenaCenter.z));
            // The lava is a flat ring from 12 m to 96 m out, measured without height. For example,
            // a player 40 m out is in lava unless IsStandingOnPlatform finds an island under them.
            return distFromArenaCenter >= 12.0f && distFromArenaCenter <= 96.0f && !ActiveInstance.IsStandingOnPlatform(playerPos);
        }

        private bool IsStandingOnPlatform(Vector3 playerPos)
        {
            for (int i = 0; i < _floatingPlatforms.Count; i++)
            {
                Transform p = _floatingPlatforms[i];
                if (p == null) continue;
                float distXZ = Vector2.Distance(new Vector2(playerPos.x, playerPos.z), new Vector2(p.position.x, p.position.z));
                // An island counts within 4.3 m horizontally, about the radius of an average
                // island. The player must be no more than 0.6 m below the island's current,
                // bobbing centre, which lets feet resting on the island top pass.
                if (distXZ <= 4.3f && playerPos.y >= p.position.y - 0.6f) return true;
            }
            return false;
        }

        private void Update()
        {
            // Once the boss is dead or has no Character, all per-frame arena behaviour stops,
            // including lava damage.
            if (_char == null || _char.IsDead()) return;

            for (int i = 0; i < _floatingPlatforms.Count; i++)
            {
                if (_floatingPlatforms[i] == null) continue;
                Vector3 bob = _floatingPlatforms[i].position;
                // The bob is a 0.12 m sine wave with a period of about 2.86 s (2π / 2.2). The
                // index term shifts each island's phase by 0.7 rad, so the islands do not rise in
                // unison.
                bob.y = _platformBaseY[i] + Mathf.Sin(Time.time * 2.2f + i * 0.7f) * 0.12f;
                _floatingPlatforms[i].position = bob;
            }

            _lavaVfxTimer += Time.deltaTime;
            // About every 0.45 s, spawns five fire-hit effects at random points 15–94 m out, just
            // above the lava, scaled up by 1.3×.
            if (_lavaVfxTimer >= 0.45f)
            {
                _lavaVfxTimer = 0f;
                GameObject fx = ZNetScene.instance.GetPrefab("vfx_FireballHit");
                if (fx != null)
                {
                    for (int n = 0; n < 5; n++)
                    {
                        float ra = Random.Range(0f, 360f) * Mathf.Deg2Rad;
                        float rr = Random.Range(15f, 94f);
                        Vector3 fPos = new Vector3(_arenaCenter.x + Mathf.Cos(ra) * rr, _arenaCenter.y + 1.25f, _arenaCenter.z + Mathf.Sin(ra) * rr);
                        GameObject spawned = Object.Instantiate(fx, fPos, Quaternion.identity);
                        spawned.transform.localScale *= 1.3f;
                    }
                }
            }

            _lavaTickTimer += Time.deltaTime;
            // Once per second, the local player, if alive in the lava ring and off an island, takes
            // 45 fire damage, so each player is burned once, by the islands it sees. This repeats
            // the zone test in IsPlayerInCustomLava without the boss-alive check, which the return
            // at the top of Update already covers.
            if (_lavaTickTimer >= 1.0f)
            {
                _lavaTickTimer = 0f;
                List<Player> players = Player.GetAllPlayers();
                for (int i = 0; i < players.Count; i++)
                {
                    Player p = players[i];
                    if (p == null || p.IsDead() || p != Player.m_localPlayer) continue;
                    float distFromArenaCenter = Vector2.Distance(new Vector2(p.transform.position.x, p.transform.position.z), new Vector2(_arenaCenter.x, _arenaCenter.z));
                    if (distFromArenaCenter >= 12.0f && distFromArenaCenter <= 96.0f)
                    {
                        if (!IsStandingOnPlatform(p.transform.position))
                        {
                            HitData hit = new HitData();
                            hit.m_point = p.transform.position;
                            hit.m_damage.m_fire = 45f;
                            p.Damage(hit);
                        }
                    }
                }
            }

            // Everything above runs on every instance. Everything below — the AI, the crystal
            // respawn and the meteors — runs only on the owner, or when there is no ZNetView.
            if (_nview != null && !_nview.IsOwner()) return;

            MonsterAI ai = GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.SetHuntPlayer(true);
                Player target = Player.GetClosestPlayer(transform.position, 90f);
                if (target != null && !target.IsDead())
                {
                    // SetAlerted and m_targetCreature are reached through reflection. Each frame
                    // the boss is forced alert and locked onto the closest living player within 90
                    // m.
                    AccessTools.Method(typeof(BaseAI), "SetAlerted").Invoke(ai, new object[] { true });
                    AccessTools.Field(typeof(MonsterAI), "m_targetCreature").SetValue(ai, target);
                }
            }

            if (!IsCrystalAlive())
            {
                _crystalRespawnTimer += Time.deltaTime;
                // A respawn is tried 35 s of crystal-absent time after the last attempt. If the
                // crystal prefab is missing, the timer still resets and the next try comes 35 s
                // later.
                if (_crystalRespawnTimer >= 35f) { _crystalRespawnTimer = 0f; SpawnAltarCrystal(); }
            }

            _meteorTimer += Time.deltaTime;
            if (!_meteorWarned && _meteorTimer >= 13.5f)
            {
                _meteorWarned = true;
                Player target = Player.GetClosestPlayer(transform.position, 70f);
                // Aims at the closest player within 70 m; with nobody in range, the boss's own
                // position is used.
                _meteorTargetCenter = target != null ? target.transform.position : transform.position;
                ShowMeteorWarningRing16m(_meteorTargetCenter);
            }

            if (_meteorTimer >= 16.0f)
            {
                // Resetting to 0 starts a 16 s cycle: 13.5 s of quiet, then a 2.5 s warning before
                // impact.
                _meteorTimer = 0f; _meteorWarned = false;
                LaunchFallingMeteors(_meteorTargetCenter);
            }
        }

        private void ShowMeteorWarningRing16m(Vector3 center)
        {
            // Uses the first of two existing effect prefabs; with neither available, no warning is
            // shown, but the meteors still fall.
            GameObject warnFx = ZNetScene.instance.GetPrefab("vfx_Potion_health_medium") ?? ZNetScene.instance.GetPrefab("vfx_spawn_small");
            if (warnFx == null) return;
            Color sunWarnColor = new Color(1f, 0.92f, 0.45f, 1f);
            for (int i = 0; i < 36; i++)
            {
                float a = i * (360f / 36f) * Mathf.Deg2Rad;
                Vector3 wp = center + new Vector3(Mathf.Cos(a) * 16f, 0.25f, Mathf.Sin(a) * 16f);
                // Each of the 36 markers, placed 10° apart on a 16 m circle, is snapped to ground
                // height so the ring follows uneven terrain.
                if (ZoneSystem.instance != null) wp.y = ZoneSystem.instance.GetGroundHeight(wp) + 0.3f;
                GameObject spawned = Object.Instantiate(warnFx, wp, Quaternion.identity);
                spawned.transform.localScale *= 2.5f;
                Component[] parts = spawned.GetComponentsInChildren(typeof(ParticleSystem), true);
                for (int j = 0; j < parts.Length; j++)
                {
                    ParticleSystem ps = parts[j] as ParticleSystem;
                    // Tints every particle system in the spawned effect, including inactive ones,
                    // to the warning colour.
                    if (ps != null) { var mm = ps.main; mm.startColor = sunWarnColor; }
                }
            }
        }

        private void LaunchFallingMeteors(Vector3 center)
        {
            // A zero centre falls back to the boss's position, so meteors never aim at the world
            // origin.
            if (center == Vector3.zero) center = transform.position;
            for (int i = 0; i < 8; i++)
            {
                // Impacts are spread within 15 m of the centre, inside the 16 m warning ring.
                Vector2 offset = Random.insideUnitCircle * 15f;
                Vector3 impactSpot = center + new Vector3(offset.x, 0.2f, offset.y);
                if (ZoneSystem.instance != null) impactSpot.y = ZoneSystem.instance.GetGroundHeight(impactSpot) + 0.25f;
                // Each meteor starts 28 m above its impact point, shifted up to 7 m on each
                // horizontal axis, so it falls at a slant.
                Vector3 spawnPos = impactSpot + new Vector3(
                    Random.Range(-7f, 7f),
                    28f,
                    Random.Range(-7f, 7f));
                // The boss Character is passed along, presumably so meteor hits are credited to
                // the boss.
                FallingMeteorController.Spawn(spawnPos, impactSpot, _char);
            }
        }

        public void DropAshlandsBossLoot()
        {
            // Makes loot and teardown happen once even if defeat is reported more than once.
            if (_lootDropped) return;
            _lootDropped = true;

            // Возвращаем стандартную сумеречную атмосферу сразу при падении Фейдера
            SetSunnyWeather(false);
            // Removes the arena and crystal at once, without waiting for the boss object to be
            // destroyed.
            CleanupArenaAndCrystal();

            AdditionalBossesMod.BossLootConfig.DropConfiguredLoot("6_SolarSeraphFader", transform.position);

            try
            {
                // Any exception from this block is caught and logged, so a failure here cannot
                // undo the configured loot that has already dropped.
                GameObject faderPrefab = ZNetScene.instance.GetPrefab("Fader");
                if (faderPrefab != null)
                {
                    SixthBossPlugin.IsProxyLoot = true;
                    // The copy is named "Fader" without the clone suffix, shrunk to 1/100 scale,
                    // and placed 0.5 m above the boss.
                    GameObject lootProxy = Object.Instantiate(faderPrefab, transform.position + Vector3.up * 0.5f, Quaternion.identity);
                    lootProxy.name = "Fader";
                    lootProxy.transform.localScale = new Vector3(0.01f, 0.01f, 0.01f);

                    ZNetView pnv = lootProxy.GetComponent<ZNetView>();
                    // Marks the copy non-persistent on its ZNetView.
                    if (pnv != null) pnv.m_persistent = false;

                    // Turns off rendering, collision and sound in the copy and all its children,
                    // including inactive ones, so it is neither seen, heard nor bumped into.
                    Component[] renderers = lootProxy.GetComponentsInChildren(typeof(Renderer), true);
                    for (int r = 0; r < renderers.Length; r++)
                    {
                        Renderer rendObj = renderers[r] as Renderer;
                        if (rendObj != null) rendObj.enabled = false;
                    }

                    Component[] cols = lootProxy.GetComponentsInChildren(typeof(Collider), true);
                    for (int c = 0; c < cols.Length; c++)
                    {
                        Collider colObj = cols[c] as Collider;
                        if (colObj != null) colObj.enabled = false;
                    }

                    Component[] auds = lootProxy.GetComponentsInChildren(typeof(AudioSource), true);
                    for (int a = 0; a < auds.Length; a++)
                    {
                        AudioSource audObj = auds[a] as AudioSource;
                        if (audObj != null) audObj.enabled = false;
                    }

                    Character pChar = lootProxy.GetComponent<Character>();
                    CharacterDrop pDrop = lootProxy.GetComponent<CharacterDrop>();
                    if (pDrop != null) pDrop.m_drops.Clear();

                    if (pChar != null)
                    {
                        // Empties the copy's drop list, death and hit effects, defeat global key
                        // and boss flag. Its death then adds none of the copy's own rewards,
                        // visuals or progress. Health is set to 1 so the single hit below is
                        // lethal.
                        pChar.m_deathEffects = new EffectList();
                        pChar.m_hitEffects = new EffectList();
                        pChar.m_defeatSetGlobalKey = "";
                        pChar.m_boss = false;
                        pChar.m_health = 1f;

                        if (_char != null) pChar.SetLevel(_char.GetLevel());

                        // Credits the kill to the closest player within 80 m, or to the local
                        // player when nobody is near.
                        Player hitAttacker = Player.GetClosestPlayer(transform.position, 80f) ?? Player.m_localPlayer;
                        HitData killHit = new HitData();
                        if (hitAttacker != null) killHit.m_attacker = hitAttacker.GetZDOID();
                        killHit.m_point = lootProxy.transform.position;
                        killHit.m_damage.m_blunt = 999999f;
                        killHit.m_hitType = HitData.HitType.PlayerHit;

                        SixthBossPlugin.IsProxyLoot = true;
                        // Both flags are raised just before the lethal hit. The finally block
                        // clears IsProxyLoot even if Damage throws, while BlockVanillaDropsUntil
                        // stays set for 15 s.
                        SixthBossPlugin.BlockVanillaDropsUntil = Time.time + 15.0f;
                        try
                        {
                            pChar.Damage(killHit);
                        }
                        finally
                        {
                            SixthBossPlugin.IsProxyLoot = false;
                        }
                    }

                    if (pChar != null) pChar.m_boss = false;
                    // The short delay lets the copy's death handling finish before the object is
                    // removed.
                    Object.Destroy(lootProxy, 0.35f);
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning("[SixthBoss] Proxy loot trigger: " + ex.Message);
            }
        }

        private void SpawnStack(string itemName, int amount)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(itemName);
            if (prefab == null || 1 > amount) return;
            Vector3 lootPos = transform.position + Vector3.up * 1.5f + Random.insideUnitSphere * 2f;
            GameObject spawned = Object.Instantiate(prefab, lootPos, Quaternion.identity);
            ItemDrop drop = spawned.GetComponent<ItemDrop>();
            if (drop != null) drop.SetStack(amount);
        }
    }
}
