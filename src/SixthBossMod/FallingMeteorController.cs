/*
 * Animates a falling meteor and resolves its impact. Spawn creates a bare object at the start
 * point. Each frame, Update moves it in a straight line toward the impact point over Duration
 * seconds and drops tinted trail effects. On arrival, ExplodeAtImpact plays its sound and effects,
 * damages every non-boss character within 5.2 units, and records each player it hits in
 * SixthBossPlugin.ShockedPlayers, after which the object destroys itself.
 */
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace SixthBossMod;

public class FallingMeteorController : MonoBehaviour
{
    /// <summary>
    /// Spawn does not set Duration, so every spawned meteor uses this 1.1-second flight time.
    /// </summary>
    public float Duration = 1.1f;
    public Vector3 StartPos;
    public Vector3 ImpactPos;
    public Character Attacker;

    private float _t = 0f;
    private float _trailTimer = 0f;

    public static void Spawn(Vector3 startPos, Vector3 impactPos, Character attacker)
    {
        GameObject obj = new GameObject("SolarFallingMeteor");
        obj.transform.position = startPos;
        // The fields are set right after AddComponent, so they hold their values before the
        // meteor's first Update.
        FallingMeteorController c = obj.AddComponent(typeof(FallingMeteorController)) as FallingMeteorController;
        c.StartPos = startPos;
        c.ImpactPos = impactPos;
        c.Attacker = attacker;
    }

    void Update()
    {
        // _t is the flight progress from 0 to 1; at 60 frames per second each frame adds about
        // 0.0167 / 1.1 ≈ 0.015, so _t reaches 1 after about 66 frames.
        _t += Time.deltaTime / Duration;
        transform.position = Vector3.Lerp(StartPos, ImpactPos, Mathf.Clamp01(_t));

        _trailTimer += Time.deltaTime;
        if (_trailTimer >= 0.08f)
        {
            // The timer resets to zero instead of subtracting 0.08, so at most one puff spawns per
            // frame, about 13 over a 1.1-second flight.
            _trailTimer = 0f;
            GameObject particle = ZNetScene.instance.GetPrefab("vfx_FireballHit") ?? ZNetScene.instance.GetPrefab("fx_lightning_hit");
            if (particle != null)
            {
                GameObject fx = Instantiate(particle, transform.position, Quaternion.identity);
                fx.transform.localScale *= 1.4f;
                Tint(fx, new Color(1.0f, 0.92f, 0.45f, 1f));
            }
        }

        if (_t >= 1f)
        {
            ExplodeAtImpact();
            // The explosion runs before Destroy, while ImpactPos and Attacker are still available.
            Destroy(gameObject);
        }
    }

    void ExplodeAtImpact()
    {
        Color solarGold = new Color(1.0f, 0.94f, 0.65f, 1f);
        GameObject explodePrefab = ZNetScene.instance.GetPrefab("fx_lightning_hit") ?? ZNetScene.instance.GetPrefab("fx_eikthyr_stomp");
        GameObject ringPrefab = ZNetScene.instance.GetPrefab("vfx_FireballHit") ?? ZNetScene.instance.GetPrefab("vfx_gdking_stomp");
        GameObject soundPrefab = ZNetScene.instance.GetPrefab("sfx_thunder") ?? ZNetScene.instance.GetPrefab("sfx_fireball_hit");

        if (soundPrefab != null)
            Instantiate(soundPrefab, ImpactPos, Quaternion.identity);

        if (explodePrefab != null)
        {
            var vfxObj = Instantiate(explodePrefab, ImpactPos, Quaternion.identity);
            vfxObj.transform.localScale *= 2.4f;
            Tint(vfxObj, solarGold);
        }
        if (ringPrefab != null)
        {
            var ring = Instantiate(ringPrefab, ImpactPos, Quaternion.identity);
            ring.transform.localScale *= 2.6f;
            Tint(ring, solarGold);
        }

        var hitChars = new List<Character>();
        // The hits are taken around ImpactPos, not the meteor's current position, although both
        // coincide once _t reaches 1.
        Character.GetCharactersInRange(ImpactPos, 5.2f, hitChars);
        foreach (var ch in hitChars)
        {
            // The attacker, dead characters and anything in the Boss faction are skipped, so the
            // boss and its crystal take no meteor damage.
            if (ch == null || ch == Attacker || ch.IsDead() || ch.GetFaction() == Character.Faction.Boss) continue;

            HitData hit = new HitData();
            if (Attacker != null) hit.m_attacker = Attacker.GetZDOID();
            hit.m_hitCollider = ch.GetCollider();
            hit.m_point = ch.GetCenterPoint();
            // The push points from the impact point outward, so nearby characters are knocked away
            // from it.
            hit.m_dir = (ch.transform.position - ImpactPos).normalized;
            hit.m_pushForce = 14f; // Мощный отброс
            hit.m_damage.m_fire = 85f; // Прибавка стихии Огня
            hit.m_damage.m_lightning = 85f; // Прибавка стихии Молнии
            ch.Damage(hit);

            var player = ch as Player;
            if (player != null)
            {
                // The shock lasts 4 seconds from this hit. A hit at Time.time 100 stores 104, and
                // a second hit at 102 replaces it with 106.
                SixthBossPlugin.ShockedPlayers[player.GetPlayerID()] = Time.time + 4f;
                player.Message(MessageHud.MessageType.TopLeft, SolarFaderLoc.Get("shocked"));
            }
        }
    }

    void Tint(GameObject go, Color col)
    {
        // Only the particle systems' start colour is changed; other renderers on the effect keep
        // their own colours.
        foreach (var comp in go.GetComponentsInChildren(typeof(ParticleSystem), true))
        {
            var sys = comp as ParticleSystem;
            if (sys != null)
            {
                var psm = sys.main;
                psm.startColor = col;
            }
        }
    }
}
