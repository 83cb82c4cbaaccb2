/*
 * Runs a boss built on a Character. On start it forces a weather environment and the owner spawns
 * two tree-troll guards once per fight, and each frame Update uses the guards' survival as its
 * phase switch. While a guard lives, the boss moves faster, glows green and draws a green 10m ring.
 * Once they are dead it slowly scales up, resizes its collider, turns red and adds a periodic leap
 * with a landing stomp. Visuals run on every client, but chasing, rooting and stomping run only
 * where the ZNetView is owned or missing. DropBranchLoot runs once, and DelayedBossRitual spawns
 * any named boss prefab after a timed run of effects.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ThirdBossMod
{
    public class ElderBranchController : MonoBehaviour
    {
        /// <summary>
        /// Absolute Time.time of the next root cast. Start sets it to 10s ahead, and each cast
        /// pushes it another 10s.
        /// </summary>
        private float _nextVineTime = 0f;
        /// <summary>
        /// Set before the prefab lookup, so a missing troll prefab is not retried on later calls.
        /// </summary>
        private bool _trollsSpawned;
        private bool _shieldBrokenAnnounced;
        /// <summary>
        /// Makes DropBranchLoot act once even if it is called from several death paths.
        /// </summary>
        private bool _lootDropped;
        /// <summary>
        /// Time.time before which further immunity messages are suppressed.
        /// </summary>
        private float _immuneMsgCooldown;

        /// <summary>
        /// Seconds since the last spore effect. It is reset to zero each time it reaches 1.1s.
        /// </summary>
        private float _sporeTimer;
        /// <summary>
        /// True once the warning ring for the current root cycle has been drawn. The cast resets
        /// it, so each 10s cycle warns exactly once.
        /// </summary>
        private bool _vineWarned;
        /// <summary>
        /// Starts at 2 rather than 0, so the first leap comes 8s after the guards fall and later
        /// leaps every 10s.
        /// </summary>
        private float _leapTimer = 2f;
        /// <summary>
        /// Time.time at which a pending leap lands and stomps. Zero means no landing is pending.
        /// </summary>
        private float _slamLandingTime;

        /// <summary>
        /// Only the trolls spawned by this boss. Entries can become null once Unity destroys the
        /// objects, which AreTrollsAlive tolerates.
        /// </summary>
        private readonly List<GameObject> _trolls = new List<GameObject>();
        private Character _char;
        private ZNetView _nview;

        public void Awake()
        {
            _char = GetComponent<Character>();
            _nview = GetComponent(typeof(ZNetView)) as ZNetView;
        }

        private void Start()
        {
            // Applies the forced environment for as long as the boss exists. OnDestroy lifts it
            // again.
            SetForestMist(true);
            _nextVineTime = Time.time + 10f;
            SpawnTwoTreeTrolls();
        }

        private void OnDestroy()
        {
            SetForestMist(false);
        }

        /// <summary>
        /// Any exception from EnvMan is swallowed, so weather failures never break Start or
        /// OnDestroy.
        /// </summary>
        private void SetForestMist(bool active)
        {
            if (EnvMan.instance == null) return;
            try
            {
                if (active) EnvMan.instance.SetForceEnvironment("Twilight_Snow");
                else EnvMan.instance.SetForceEnvironment("");
            }
            catch {}
        }

        /// <summary>
        /// Places one troll 4.5m to the boss's right and one 4.5m to its left, each 0.5m above the
        /// sampled ground. Random.Range with ints excludes the upper bound, so each troll gets
        /// level 1, 2 or 3.
        /// </summary>
        private void SpawnTwoTreeTrolls()
        {
            if (_trollsSpawned) return;
            _trollsSpawned = true;
            if (_nview != null && _nview.GetZDO() != null)
            {
                // Only the owner spawns the networked trolls, and the ZDO flag survives reloads, so
                // they spawn once per fight; AreTrollsAlive still finds them nearby.
                if (!_nview.IsOwner() || _nview.GetZDO().GetBool("trolls_spawned", false)) return;
                _nview.GetZDO().Set("trolls_spawned", true);
            }
            GameObject trollPrefab = ZNetScene.instance.GetPrefab("Minion_TreeTroll");
            if (trollPrefab == null) return;

            for (int i = 0; i < 2; i++)
            {
                Vector3 side = (i == 0 ? transform.right : -transform.right) * 4.5f;
                Vector3 spawnPos = transform.position + side + Vector3.up * 0.5f;
                if (ZoneSystem.instance != null)
                    spawnPos.y = ZoneSystem.instance.GetGroundHeight(spawnPos) + 0.5f;

                GameObject troll = Instantiate(trollPrefab, spawnPos, transform.rotation);
                Character tc = troll.GetComponent(typeof(Character)) as Character;
                if (tc != null) tc.SetLevel(Random.Range(1, 4));
                _trolls.Add(troll);
            }
        }

        /// <summary>
        /// First checks the trolls this boss spawned. If none of them lives, it scans 60m for any
        /// living character with the tree-troll name, so trolls from other sources also keep the
        /// shield up. Returns false only when both checks find nothing.
        /// </summary>
        public bool AreTrollsAlive()
        {
            for (int i = 0; i < _trolls.Count; i++)
            {
                if (_trolls[i] != null)
                {
                    Character tc = _trolls[i].GetComponent(typeof(Character)) as Character;
                    if (tc != null && !tc.IsDead()) return true;
                }
            }
            List<Character> chars = new List<Character>();
            Character.GetCharactersInRange(transform.position, 60f, chars);
            for (int i = 0; i < chars.Count; i++)
            {
                if (chars[i] != null && !chars[i].IsDead() && chars[i].m_name == "$minion_treetroll_name") return true;
            }
            return false;
        }

        /// <summary>
        /// Throttled to one centre message every 3s and shown only to the local player. Callers can
        /// invoke it on every blocked hit without spamming.
        /// </summary>
        public void NotifyImmuneHit()
        {
            if (Time.time > _immuneMsgCooldown)
            {
                _immuneMsgCooldown = Time.time + 3f;
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, BranchLoc.Get("immune"), 0, null);
            }
        }

        /// <summary>
        /// All effects above the ownership check are cosmetic and run on every client. Movement and
        /// attacks below it run only on the owning peer, so they are not applied once per client.
        /// </summary>
        private void Update()
        {
            if (_char == null || _char.IsDead()) return;

            _sporeTimer += Time.deltaTime;
            if (_sporeTimer >= 1.1f)
            {
                _sporeTimer = 0f;
                // Tries the shaman heal effect first and falls back to the medium health potion
                // effect. Nothing spawns if both are missing.
                GameObject healFx = ZNetScene.instance.GetPrefab("vfx_greydwarf_shaman_heal")
                    ?? ZNetScene.instance.GetPrefab("vfx_Potion_health_medium");
                if (healFx != null)
                {
                    // Healing spores: ~22m burst around the branch.
                    Vector2 rv = Random.insideUnitCircle * 22f;
                    Vector3 sporePos = transform.position + new Vector3(rv.x, Random.Range(0.5f, 4.5f), rv.y);
                    GameObject fx = Instantiate(healFx, sporePos, Quaternion.identity);
                    fx.transform.localScale *= 1.15f;
                }
            }

            bool trollsAlive = AreTrollsAlive();
            if (_char != null)
            {
                // Guards alive gives walk 4.4 and run 5.2. Once they are gone it drops to 3.6 and
                // 4.3.
                _char.m_speed = trollsAlive ? 4.4f : 3.6f;
                _char.m_runSpeed = trollsAlive ? 5.2f : 4.3f;
            }

            if (!trollsAlive)
            {
                float curScale = transform.localScale.x;
                // Growth stops at scale 1. MoveTowards never overshoots, so the last step lands
                // exactly on 1.
                if (curScale < 1f)
                {
                    float newScale = Mathf.MoveTowards(curScale, 1f, 0.00955f * Time.deltaTime);
                    transform.localScale = new Vector3(newScale, newScale, newScale);

                    CapsuleCollider col = GetComponent(typeof(CapsuleCollider)) as CapsuleCollider;
                    if (col != null)
                    {
                        // The collider is sized relative to a base scale of 0.14. At scale 0.14
                        // the ratio is 1, giving radius 0.2025 and height 0.935. At scale 1 the
                        // ratio is about 7.14, giving radius about 1.45 (under the 1.6 cap) and
                        // height about 6.68, capped to 6.5. The centre is then lifted to half the
                        // height.
                        float ratio = newScale / 0.14f;
                        col.radius = Mathf.Min(1.6f, 0.45f * ratio * 0.45f);
                        col.height = Mathf.Min(6.5f, 1.1f * ratio * 0.85f);
                        col.center = new Vector3(0f, col.height * 0.5f, 0f);
                    }
                }
            }

            Light branchLight = GetComponent(typeof(Light)) as Light;
            if (branchLight != null)
            {
                branchLight.color = trollsAlive
                    ? new Color(0.25f, 1f, 0.4f, 1f)
                    : new Color(1f, 0.25f, 0.1f, 1f);
                branchLight.intensity = trollsAlive ? 2.8f : 3.6f;
            }

            LineRenderer shield = GetComponent(typeof(LineRenderer)) as LineRenderer;
            // The LineRenderer is created lazily on the first frame and reused afterwards.
            if (shield == null)
            {
                shield = gameObject.AddComponent(typeof(LineRenderer)) as LineRenderer;
                shield.positionCount = 49;
                shield.startWidth = 0.14f;
                shield.endWidth = 0.14f;
                shield.useWorldSpace = true;
                Shader sh = Shader.Find("Particles/Standard Unlit2") ?? Shader.Find("Sprites/Default");
                if (sh != null) shield.material = new Material(sh);
            }
            if (shield != null)
            {
                Color shieldColor = trollsAlive
                    ? new Color(0.25f, 0.95f, 0.35f, 0.45f)
                    : new Color(1f, 0.35f, 0.15f, 0.55f);
                shield.startColor = shieldColor;
                shield.endColor = shieldColor;

                // 49 points stepped by 360/48 degrees put the last point back at 360°, closing a
                // 10m circle. Each point is lifted 0.22m above the sampled ground height.
                for (int i = 0; i < 49; i++)
                {
                    float angle = i * 360f / 48f * Mathf.Deg2Rad;
                    Vector3 p = transform.position + new Vector3(Mathf.Cos(angle) * 10f, 0.2f, Mathf.Sin(angle) * 10f);
                    if (ZoneSystem.instance != null)
                        p.y = ZoneSystem.instance.GetGroundHeight(p) + 0.22f;
                    shield.SetPosition(i, p);
                }
            }

            // The announcement fires once, on the first frame the guards are found dead.
            if (!trollsAlive && !_shieldBrokenAnnounced)
            {
                _shieldBrokenAnnounced = true;
                if (Player.m_localPlayer != null)
                    Player.m_localPlayer.Message(MessageHud.MessageType.Center, BranchLoc.Get("shield_broken"), 0, null);
            }

            // A missing ZNetView does not stop the logic below. Only a non-owning view returns
            // early.
            if (_nview != null && !_nview.IsOwner())
                return;

            // Targets the nearest living player within 50m. It alerts the AI and runs at them
            // until within 2.2m horizontally, then stops moving. With no target, the previous move
            // direction is left unchanged.
            Player closest = Player.GetClosestPlayer(transform.position, 50f);
            MonsterAI ai = GetComponent(typeof(MonsterAI)) as MonsterAI;
            if (closest != null && !closest.IsDead())
            {
                if (ai != null) ai.Alert();

                Vector3 dir = closest.transform.position - transform.position;
                // Flattening the direction keeps height differences from affecting the stop
                // distance or tilting the move direction.
                dir.y = 0f;
                if (dir.magnitude > 2.2f)
                {
                    _char.SetMoveDir(dir.normalized);
                    _char.SetRun(true);
                }
                else
                {
                    _char.SetMoveDir(Vector3.zero);
                }
            }

            // The warning ring appears 1.2s before each cast. With the first cast at 10s after
            // Start, it shows at 8.8s.
            if (!_vineWarned && Time.time >= _nextVineTime - 1.2f)
            {
                _vineWarned = true;
                DrawVineRing10m(0.45f);
            }

            if (Time.time >= _nextVineTime)
            {
                _nextVineTime = Time.time + 10f;
                _vineWarned = false;
                CastVineRoot10m();
            }

            // Leap-and-stomp cycle, only in the unshielded phase. The boss gets an upward velocity
            // change of 25.5, and the stomp resolves 0.95s later by timer rather than by ground
            // contact.
            if (!trollsAlive)
            {
                _leapTimer += Time.deltaTime;
                if (_leapTimer >= 10f)
                {
                    _leapTimer = 0f;
                    Rigidbody rb = GetComponent(typeof(Rigidbody)) as Rigidbody;
                    if (rb != null) rb.AddForce(Vector3.up * 25.5f, ForceMode.VelocityChange);
                    _slamLandingTime = Time.time + 0.95f;
                }
                if (_slamLandingTime > 0f && Time.time >= _slamLandingTime)
                {
                    _slamLandingTime = 0f;
                    TriggerStomp10mBonusDamage();
                }
            }
        }

        /// <summary>
        /// Spawns 12 healing-effect copies 10m from the boss, one every 30°. Each is scaled by
        /// scaleMult, and every particle system inside it, including inactive ones, is tinted
        /// translucent green.
        /// </summary>
        private void DrawVineRing10m(float scaleMult)
        {
            GameObject ringFx = ZNetScene.instance.GetPrefab("vfx_Potion_health_medium")
                ?? ZNetScene.instance.GetPrefab("vfx_greydwarf_shaman_heal");
            if (ringFx == null) return;

            Color warnColor = new Color(0.25f, 0.95f, 0.35f, 0.7f);
            for (int i = 0; i < 12; i++)
            {
                float angle = i * 360f / 12f * Mathf.Deg2Rad;
                Vector3 p = transform.position + new Vector3(Mathf.Cos(angle) * 10f, 0.15f, Mathf.Sin(angle) * 10f);
                if (ZoneSystem.instance != null)
                    p.y = ZoneSystem.instance.GetGroundHeight(p) + 0.15f;
                GameObject fx = Instantiate(ringFx, p, Quaternion.identity);
                fx.transform.localScale *= scaleMult;

                Component[] systems = fx.GetComponentsInChildren(typeof(ParticleSystem), true);
                for (int s = 0; s < systems.Length; s++)
                {
                    ParticleSystem ps = systems[s] as ParticleSystem;
                    if (ps != null)
                    {
                        ParticleSystem.MainModule main = ps.main;
                        main.startColor = warnColor;
                    }
                }
            }
        }

        /// <summary>
        /// Hits every living non-Boss-faction character within 10m, except the boss itself, for 18
        /// blunt damage. Each hit carries push force 16 and stagger multiplier 2, aimed outward
        /// from the boss. The stomp effect is spawned at twice its scale.
        /// </summary>
        private void TriggerStomp10mBonusDamage()
        {
            GameObject stompVfx = ZNetScene.instance.GetPrefab("fx_gdking_stomp")
                ?? ZNetScene.instance.GetPrefab("vfx_gdking_stomp");
            if (stompVfx != null)
            {
                GameObject fx = Instantiate(stompVfx, transform.position + Vector3.up * 0.2f, Quaternion.identity);
                fx.transform.localScale *= 2.0f;
            }

            // A fresh list per call, so results from earlier queries never carry over.
            List<Character> chars = new List<Character>();
            Character.GetCharactersInRange(transform.position, 10f, chars);
            for (int i = 0; i < chars.Count; i++)
            {
                Character c = chars[i];
                if (c == null || c == _char || c.IsDead() || c.GetFaction() == Character.Faction.Boss) continue;
                HitData hit = new HitData();
                if (_char != null) hit.m_attacker = _char.GetZDOID();
                hit.m_hitCollider = c.GetCollider();
                hit.m_point = c.GetCenterPoint();
                hit.m_dir = (c.transform.position - transform.position).normalized;
                hit.m_pushForce = 16f;
                hit.m_staggerMultiplier = 2f;
                hit.m_damage.m_blunt = 18f;
                c.Damage(hit);
            }
        }

        /// <summary>
        /// Spawns 8 small stomp effects 10m out, one every 30°. Then every living Player within 10m
        /// is rooted, poisoned and surrounded by tentacles. Other characters are skipped.
        /// </summary>
        private void CastVineRoot10m()
        {
            // Root ring at 10m radius
            GameObject rootVfx = ZNetScene.instance.GetPrefab("vfx_gdking_stomp")
                ?? ZNetScene.instance.GetPrefab("vfx_spawn_small");
            if (rootVfx != null)
            {
                for (int i = 0; i < 8; i++)
                {
                    float ang = i * 360f / 12f * Mathf.Deg2Rad;
                    Vector3 p = transform.position + new Vector3(Mathf.Cos(ang) * 10f, 0.2f, Mathf.Sin(ang) * 10f);
                    if (ZoneSystem.instance != null)
                        p.y = ZoneSystem.instance.GetGroundHeight(p) + 0.2f;
                    GameObject fx = Instantiate(rootVfx, p, Quaternion.identity);
                    fx.transform.localScale *= 0.45f;
                }
            }

            List<Character> chars = new List<Character>();
            Character.GetCharactersInRange(transform.position, 10f, chars);
            for (int i = 0; i < chars.Count; i++)
            {
                Player pl = chars[i] as Player;
                if (pl == null || pl.IsDead()) continue;
                long pid = pl.GetPlayerID();
                // Stores an expiry time 3s ahead, keyed by player ID. A player rooted again
                // overwrites the entry rather than stacking it.
                ThirdBossPlugin.RootedPlayers[pid] = Time.time + 3f;
                pl.Message(MessageHud.MessageType.Center, BranchLoc.Get("rooted"), 0, null);

                HitData hit = new HitData();
                if (_char != null) hit.m_attacker = _char.GetZDOID();
                hit.m_point = pl.GetCenterPoint();
                // Poison damage only, with the boss recorded as attacker when its Character
                // exists.
                hit.m_damage.m_poison = 18f;
                pl.Damage(hit);

                GameObject tentaPrefab = ZNetScene.instance.GetPrefab("TentaRoot");
                if (tentaPrefab != null)
                {
                    // Four tentacles 0.9m out at 90° steps, each rotated to face the player. Their
                    // default and random weapons are emptied, and each is removed after 3s,
                    // matching the root duration.
                    for (int j = 0; j < 4; j++)
                    {
                        float ang = j * 90f * Mathf.Deg2Rad;
                        Vector3 p = pl.transform.position + new Vector3(Mathf.Cos(ang) * 0.9f, 0f, Mathf.Sin(ang) * 0.9f);
                        GameObject tenta = Instantiate(tentaPrefab, p, Quaternion.LookRotation(pl.transform.position - p));
                        tenta.transform.localScale *= 0.45f;
                        Humanoid th = tenta.GetComponent(typeof(Humanoid)) as Humanoid;
                        if (th != null) { th.m_defaultItems = new GameObject[0]; th.m_randomWeapon = new GameObject[0]; }
                        TimedZNetDestroy timedDesp = tenta.AddComponent(typeof(TimedZNetDestroy)) as TimedZNetDestroy;
                        if (timedDesp != null) timedDesp.LifeTime = 3.0f;
                    }
                }
            }
        }

        /// <summary>
        /// First drops the configured loot for the "3_ElderBranch" key at the boss's position. Then
        /// it spawns a gd_king copy at 1% scale with rendering, colliders and audio disabled,
        /// non-persistent, and with its own drop list cleared. The copy is killed at once with an
        /// oversized blunt hit credited to the nearest player within 60m, or else the local player.
        /// Any exception is logged as a warning rather than thrown.
        /// </summary>
        public void DropBranchLoot()
        {
            if (_lootDropped) return;
            _lootDropped = true;

            AdditionalBossesMod.BossLootConfig.DropConfiguredLoot("3_ElderBranch", transform.position);

            try
            {
                GameObject kingPrefab = ZNetScene.instance.GetPrefab("gd_king");
                if (kingPrefab != null)
                {
                    ThirdBossPlugin.IsProxyLoot = true;
                    GameObject proxy = UnityEngine.Object.Instantiate(kingPrefab, transform.position + Vector3.up * 0.5f, Quaternion.identity);
                    proxy.name = "gd_king";
                    proxy.transform.localScale = new Vector3(0.01f, 0.01f, 0.01f);
                    ZNetView pnv = proxy.GetComponent(typeof(ZNetView)) as ZNetView;
                    if (pnv != null) pnv.m_persistent = false;

                    Component[] renderers = proxy.GetComponentsInChildren(typeof(Renderer), true);
                    for (int r = 0; r < renderers.Length; r++)
                    {
                        Renderer rend = renderers[r] as Renderer;
                        if (rend != null) rend.enabled = false;
                    }
                    Component[] cols = proxy.GetComponentsInChildren(typeof(Collider), true);
                    for (int c = 0; c < cols.Length; c++)
                    {
                        Collider col = cols[c] as Collider;
                        if (col != null) col.enabled = false;
                    }
                    Component[] audios = proxy.GetComponentsInChildren(typeof(AudioSource), true);
                    for (int a = 0; a < audios.Length; a++)
                    {
                        AudioSource audio = audios[a] as AudioSource;
                        if (audio != null) audio.enabled = false;
                    }

                    Character pc = proxy.GetComponent(typeof(Character)) as Character;
                    CharacterDrop pd = proxy.GetComponent(typeof(CharacterDrop)) as CharacterDrop;
                    if (pd != null) pd.m_drops.Clear();
                    if (pc != null)
                    {
                        // Empty effect lists mean the hidden copy's death and hit play no visible
                        // or audible effects.
                        pc.m_deathEffects = new EffectList();
                        pc.m_hitEffects = new EffectList();
                        pc.m_defeatSetGlobalKey = "";
                        pc.m_boss = true;
                        // With health 1, the 999999 blunt hit is certain to kill the copy
                        // regardless of its level.
                        pc.m_health = 1f;
                        if (_char != null) pc.SetLevel(_char.GetLevel());
                        Player killerP = Player.GetClosestPlayer(transform.position, 60f) ?? Player.m_localPlayer;
                        HitData kill = new HitData();
                        if (killerP != null) kill.m_attacker = killerP.GetZDOID();
                        kill.m_point = proxy.transform.position;
                        kill.m_damage.m_blunt = 999999f;
                        kill.m_hitType = HitData.HitType.PlayerHit;
                        // The static flags are raised just before Damage so other code can tell
                        // that this kill is the proxy. The finally block lowers IsProxyLoot again
                        // even if Damage throws. BlockVanillaDropsUntil stays 15s ahead.
                        ThirdBossPlugin.IsProxyLoot = true;
                        ThirdBossPlugin.BlockVanillaDropsUntil = Time.time + 15f;
                        try { pc.Damage(kill); }
                        finally { ThirdBossPlugin.IsProxyLoot = false; }
                    }
                    if (pc != null) pc.m_boss = false;
                    // The copy is destroyed 0.35s after the kill, whether or not Damage succeeded.
                    Destroy(proxy, 0.35f);
                }
            }
            catch (System.Exception pe)
            {
                Debug.LogWarning("[ThirdBoss] Proxy loot trigger: " + pe.Message);
            }
        }
        /// <summary>
        /// Spawns one stack of the named item at a random point within 1.5m of a spot 1.5m above
        /// the boss. Unknown prefabs and amounts below 1 are ignored.
        /// </summary>
        private void SpawnStack(string itemName, int amount)
        {
            GameObject drop = ZNetScene.instance.GetPrefab(itemName);
            if (drop == null || 1 > amount) return;
            Vector3 pos = transform.position + Vector3.up * 1.5f + Random.insideUnitSphere * 1.5f;
            GameObject go = Instantiate(drop, pos, Quaternion.identity);
            ItemDrop id = go.GetComponent(typeof(ItemDrop)) as ItemDrop;
            if (id != null) id.SetStack(amount);
        }
    }

    /// <summary>
    /// Self-contained spawner object. Schedule builds it, Start plays music, a pulse and a sound,
    /// and Update pulses once per second until Delay, then spawns the boss and destroys itself.
    /// </summary>
    public class DelayedBossRitual : MonoBehaviour
    {
        public string BossPrefabName;
        public int BossLevel = 1;
        public float Delay = 6f;

        private float _timer;
        private float _fxTimer;
        private bool _done;

        /// <summary>
        /// The fields are assigned right after AddComponent, before Start and Update first run, so
        /// the first frame already sees the requested prefab, level and delay.
        /// </summary>
        public static void Schedule(string prefabName, Vector3 pos, int level, float delay)
        {
            GameObject go = new GameObject("BossRitual_" + prefabName);
            go.transform.position = pos;
            DelayedBossRitual cmp = go.AddComponent(typeof(DelayedBossRitual)) as DelayedBossRitual;
            cmp.BossPrefabName = prefabName;
            cmp.BossLevel = level;
            cmp.Delay = delay;
        }

        private void Start()
        {
            if (MusicMan.instance != null) MusicMan.instance.TriggerMusic("boss_gdking");
            SpawnRitualPulse(2.5f);
            ZNetScene scene = ZNetScene.instance;
            // Prefers the spawn sound and falls back to thunder. Nothing plays if ZNetScene is
            // absent.
            GameObject sfxSpawn = scene != null
                ? (scene.GetPrefab("sfx_spawn") ?? scene.GetPrefab("sfx_thunder"))
                : null;
            if (sfxSpawn != null) Instantiate(sfxSpawn, transform.position, Quaternion.identity);
        }

        private void SpawnRitualPulse(float scaleMult)
        {
            if (ZNetScene.instance == null) return;
            GameObject fx = ZNetScene.instance.GetPrefab("vfx_spawn_small")
                ?? ZNetScene.instance.GetPrefab("vfx_Potion_health_medium");
            if (fx != null)
            {
                GameObject spawned = Instantiate(fx, transform.position + Vector3.up * 0.6f, Quaternion.identity);
                spawned.transform.localScale *= scaleMult;
            }
        }

        private void Update()
        {
            // _done stops a second spawn in the frame between Destroy being called and the object
            // actually going away.
            if (_done) return;
            _timer += Time.deltaTime;
            _fxTimer += Time.deltaTime;
            if (_fxTimer >= 1f)
            {
                _fxTimer = 0f;
                SpawnRitualPulse(2.2f);
            }
            if (_timer >= Delay)
            {
                _done = true;
                // Without a ZNetScene, no effect or boss is spawned, but the ritual object is
                // still destroyed.
                if (ZNetScene.instance != null)
                {
                    GameObject stompVfx = ZNetScene.instance.GetPrefab("vfx_gdking_stomp") ?? ZNetScene.instance.GetPrefab("vfx_spawn_small");
                    if (stompVfx != null)
                    {
                        GameObject fx = Instantiate(stompVfx, transform.position + Vector3.up * 0.5f, Quaternion.identity);
                        fx.transform.localScale *= 2.8f;
                    }

                    GameObject bossPrefab = ZNetScene.instance.GetPrefab(BossPrefabName);
                    if (bossPrefab != null)
                    {
                        GameObject boss = Instantiate(bossPrefab, transform.position, Quaternion.identity);
                        Character bc = boss.GetComponent(typeof(Character)) as Character;
                        // The level is applied only when the spawned prefab has a Character
                        // component.
                        if (bc != null) bc.SetLevel(BossLevel);
                    }
                }
                Destroy(gameObject);
            }
        }
    }
}
