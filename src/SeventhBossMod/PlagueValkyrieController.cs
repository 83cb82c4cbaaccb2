/*
 * Runs the plague valkyrie's behaviour in the world: it forces the swamp mist environment while it
 * exists, triggers boss music, and spawns green effect objects around itself. On the owning client
 * it also steers toward the nearest player and deals poison damage each second to nearby players.
 * Awake caches the components that Update uses, Start switches the environment on and OnDestroy
 * switches it off. Effects run on every client, while movement and damage stop early on clients
 * that do not own the network view.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SeventhBossMod
{
    public class PlagueValkyrieController : MonoBehaviour
    {
        /// <summary>
        /// Cached in Awake; if there is no Character, Update does nothing.
        /// </summary>
        private Character _char;
        private ZNetView _nview;
        /// <summary>
        /// Each tick accumulates Time.deltaTime and is reset to zero once it passes its threshold.
        /// </summary>
        private float _poisonTick = 0f;
        private float _mistVfxTick = 0f;
        private float _arenaMistTick = 0f;

        void Start()
        {
            // Принудительно включаем ЗЕЛЁНЫЙ болотный туман вместо чёрной грозы!
            SetGreenArenaEnv(true);
        }

        void OnDestroy()
        {
            // Возвращаем обычный туман/погоду при уничтожении (смерти/засыпании) Валькирии
            SetGreenArenaEnv(false);
        }

        private void SetGreenArenaEnv(bool on)
        {
            // Without an environment manager there is nothing to change; exceptions from the call
            // below are swallowed.
            if (EnvMan.instance == null) return;
            try
            {
                // Устанавливаем гарантированно зелёное болотное небо (SwampMist)
                EnvMan.instance.SetForceEnvironment(on ? "SwampMist" : "");
            }
            catch { }
        }

        public void Awake()
        {
            _char = GetComponent<Character>();
            _nview = GetComponent<ZNetView>();
        }

        void Update()
        {
            // Stops all effects, movement and damage once the valkyrie is dead or has no
            // Character.
            if (_char == null || _char.IsDead()) return;

            // МУЗЫКА БОССА
            if (MusicMan.instance != null && Player.GetClosestPlayer(transform.position, 85f) != null)
                MusicMan.instance.TriggerMusic("boss_queen");

            // --- ЭФФЕКТЫ (Болотные миазмы и частицы по арене круга 34м) ---
            _mistVfxTick += Time.deltaTime;
            // The two effect timers advance together, both with a 0.45 s threshold.
            _arenaMistTick += Time.deltaTime;

            // Густой болотный туман вообще по всей арене зоны босса 34м (в прозрачных пузырях миазмов)
            if (_arenaMistTick >= 0.45f)
            {
                // Resetting to zero instead of subtracting drops any leftover time, so the
                // interval is at least 0.45 s.
                _arenaMistTick = 0f;
                var bogBubble = ZNetScene.instance.GetPrefab("vfx_greydwarf_shaman_heal") ??
                                ZNetScene.instance.GetPrefab("vfx_Potion_health_medium");
                if (bogBubble != null)
                {
                    // Seven mist bubbles per interval, each at a random point within 34 m
                    // horizontally and 0.4–8 m up, scaled by 1.3.
                    for(int m = 0; m < 7; m++)
                    {
                        Vector2 arenaOff = Random.insideUnitCircle * 34f; // ВЕСЬ РАДИУС 34М ЗАКРЫТ ТУМАНОМ
                        GameObject mistB = Object.Instantiate(bogBubble, transform.position + new Vector3(arenaOff.x, Random.Range(0.4f, 8.0f), arenaOff.y), Quaternion.identity);
                        mistB.transform.localScale *= 1.3f; 
                    }
                }
            }

            // Ядовитые брызги вокруг тела
            if (_mistVfxTick >= 0.45f)
            {
                _mistVfxTick = 0f;
                var mAura = ZNetScene.instance.GetPrefab("vfx_blob_attack") ??
                            ZNetScene.instance.GetPrefab("vfx_greydwarf_shaman_heal");
                if (mAura != null)
                {
                    // A single spray within 9.5 m of the body, 0.5 m up, scaled by 1.35.
                    Vector2 circ = Random.insideUnitCircle * 9.5f;
                    GameObject o = Object.Instantiate(mAura, transform.position + new Vector3(circ.x, 0.5f, circ.y), Quaternion.identity);
                    o.transform.localScale *= 1.35f; 
                }
            }

            // Clients that do not own the network view stop here; without a ZNetView, movement and
            // damage still run.
            if (_nview != null && !_nview.IsOwner()) return;

            // Only the nearest living player within 55 m is chased, measured on the flat plane
            // because y is zeroed. At 20 m it runs and turns toward the player; at 10 m it stops
            // moving.
            Player player = Player.GetClosestPlayer(transform.position, 55f);
            if (player != null && !player.IsDead())
            {
                if (_char != null)
                {
                    Vector3 dir = player.transform.position - transform.position;
                    dir.y = 0;
                    if (dir.magnitude > 13f)
                    {
                        _char.SetMoveDir(dir.normalized);
                        _char.SetRun(true);
                        // Turns gradually at a rate of deltaTime × 5 instead of snapping to face
                        // the player.
                        transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(dir.normalized), Time.deltaTime * 5.0f);
                    }
                    else
                    {
                        _char.SetMoveDir(Vector3.zero);
                    }
                }
            }

            // Зачарование отравы
            _poisonTick += Time.deltaTime;
            // Once per second, every living player within 10 m takes 22 poison damage credited to
            // the valkyrie.
            if (_poisonTick >= 1.0f)
            {
                _poisonTick = 0f;
                List<Character> nearby = new List<Character>();
                Character.GetCharactersInRange(transform.position, 10f, nearby);
                foreach (var ch in nearby)
                {
                    Player pl = ch as Player;
                    if (pl != null && !pl.IsDead())
                    {
                        HitData pHit = new HitData();
                        if (_char != null) pHit.m_attacker = _char.GetZDOID();
                        pHit.m_point = pl.GetCenterPoint();
                        pHit.m_damage.m_poison = 22f;
                        pl.Damage(pHit);
                    }
                }
            }
        }
    }
}
