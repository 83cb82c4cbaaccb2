/*
 * Holds a temporary object that plays a ritual and then spawns both bosses. Schedule creates it
 * and sets position, level and delay before its first frame, so Start can already use them to
 * start music, a large pulse and a sound. Update pulses once a second until Delay passes, then
 * spawns the valkyrie and the witch 5 m apart at the given level and destroys itself.
 */
using UnityEngine;

namespace SeventhBossMod
{
public class DelayedMistDuoRitual : MonoBehaviour
{
    /// <summary>
    /// Same point as the object's position, and every effect and spawn is placed relative to it.
    /// </summary>
    public Vector3 CenterPos;
    public int BossLevel = 1;
    public float Delay = 6f;
    private float _timer = 0f;
    private float _fxTimer = 0f;
    /// <summary>
    /// Stops a second spawn before Destroy takes effect at the end of the frame.
    /// </summary>
    private bool _done = false;

    /// <summary>
    /// Fields are set right after AddComponent and Start runs later, so Start sees the scheduled
    /// values.
    /// </summary>
    public static void Schedule(Vector3 pos, int level, float delay)
    {
        var go = new GameObject("BossRitual_MistDuo");
        go.transform.position = pos;
        var r = go.AddComponent<DelayedMistDuoRitual>();
        r.CenterPos = pos;
        r.BossLevel = level;
        r.Delay = delay;
    }

    private void Start()
    {
        if (MusicMan.instance != null) MusicMan.instance.TriggerMusic("boss_queen");
        SpawnRitualPulse(2.5f);
        GameObject sound = ZNetScene.instance != null ? (ZNetScene.instance.GetPrefab("sfx_spawn") ?? ZNetScene.instance.GetPrefab("sfx_dverger_heal_finish")) : null;
        if (sound != null) Instantiate(sound, CenterPos, Quaternion.identity);
    }

    private void SpawnRitualPulse(float scaleMult)
    {
        if (ZNetScene.instance == null) return;
        GameObject ritual = ZNetScene.instance.GetPrefab("vfx_spawn_small") ?? ZNetScene.instance.GetPrefab("vfx_Potion_health_medium");
        if (ritual != null)
        {
            GameObject fx = Instantiate(ritual, CenterPos + Vector3.up * 0.6f, Quaternion.identity);
            fx.transform.localScale *= scaleMult;
        }
    }

    private void Update()
    {
        if (_done) return;
        _timer += Time.deltaTime;
        _fxTimer += Time.deltaTime;
        // Example: with Delay 6, about six pulses at scale 2.2 follow the opening pulse at 2.5.
        if (_fxTimer >= 1f)
        {
            _fxTimer = 0f;
            SpawnRitualPulse(2.2f);
        }

        if (_timer >= Delay)
        {
            _done = true;
            if (ZNetScene.instance != null)
            {
                GameObject vPrefab = ZNetScene.instance.GetPrefab("Boss_PlagueValkyrie");
                GameObject wPrefab = ZNetScene.instance.GetPrefab("Boss_BogWitch");

                if (vPrefab != null)
                {
                    // The valkyrie appears 2.5 m left and 2.2 m up and the witch 2.5 m right near
                    // the ground; a missing prefab skips only that boss.
                    GameObject valk = Instantiate(vPrefab, CenterPos + new Vector3(-2.5f, 2.2f, 0f), Quaternion.identity);
                    Character vBoss = valk.GetComponent<Character>();
                    if (vBoss != null) vBoss.SetLevel(BossLevel);
                }
                if (wPrefab != null)
                {
                    GameObject witch = Instantiate(wPrefab, CenterPos + new Vector3(2.5f, 0.3f, 0f), Quaternion.identity);
                    Character wBoss = witch.GetComponent<Character>();
                    if (wBoss != null) wBoss.SetLevel(BossLevel);
                }
            }
            Destroy(gameObject);
        }
    }
}
}
