/*
 * Runs the boss's attacks by numeric id. Choose picks an id from health, distance and the previous
 * id. Tick (hits, spawns, tree clearing) and Visual (charge, warning and impact effects) then each
 * take the time t since the attack began. Tick keeps its step counter and cooldowns in the unit's
 * shared ZDO, while Visual tracks its own progress on the Rig, so the two advance separately. Both
 * get each step's target from Point, which depends only on the stored aim, direction and seed, so
 * warnings, impacts and hits land in the same places.
 */
using System;
using UnityEngine;

namespace EvreRia.Nature;

internal static class Arts {
    /// <summary>
    /// Indexed by attack id 0–10: the charge delay before the first step, the gap between steps,
    /// and the number of steps.
    /// </summary>
    static readonly float[] delay = [0f, 1.55f, 1.4f, 1.7f, 1.9f, 1.45f, 2.3f, .62f, 0f, 1.65f, 2.65f];
    static readonly float[] gap = [0f, 0f, .32f, .34f, .2f, .39f, .94f, 0f, 0f, .1f, .55f];
    static readonly int[] repeat = [0, 1, 6, 7, 13, 5, 3, 1, 1, 9, 3];

    /// <summary>
    /// Time of the last step. For example, id 2 gives 1.4 + .32 * 5 = 3.0 s.
    /// </summary>
    internal static float Length(int id) => delay[id] + gap[id] * (repeat[id] - 1);
    internal static float Charge(int id) => delay[id];

    /// <summary>
    /// Checks run in priority order: a one-time bloom (6) at or below 25% health, a wall (9) at
    /// range 3–21 on a 30–40 s cooldown, a colony (3) below 76% health every 33 s, and then picks
    /// by range.
    /// </summary>
    internal static int Choose(Brain b, float d, int prev) {
        float health = b.unit.GetHealthPercentage();
        if (health <= .25f && !b.Data.GetBool("br_bloom", false)) {
            b.Data.Set("br_bloom", true);
            return 6;
        }
        // Cooldown times are stored as long milliseconds and compared in seconds after dividing by
        // 1000.
        if (d > 3f && d < 21f && Brain.Now > b.Data.GetLong("br_wall_next", 0) / 1000.0) {
            b.Data.Set("br_wall_next", (long)((Brain.Now + UnityEngine.Random.Range(30f, 40f)) * 1000));
            return 9;
        }
        if (health < .76f && Brain.Now > b.Data.GetLong("br_colony", 0) / 1000.0) {
            b.Data.Set("br_colony", (long)((Brain.Now + 33.0) * 1000));
            return 3;
        }
        if (d > 10f && prev != 10) return 10;
        // At close range, 1 and 2 alternate, so 1 never repeats.
        if (d < 5f) return prev == 1 ? 2 : 1;
        if (d < 10f && prev != 2 && UnityEngine.Random.value < .55f) return 2;
        // 4 and 5 alternate, and either is picked at random after any other id.
        return prev switch {
            5 => 4,
            4 => 5,
            _ => UnityEngine.Random.value < .5f ? 5 : 4,
        };
    }

    static Vector3 Point(Brain b, int id, int i) {
        ZDO d = b.Data;
        Vector3 aim = d.GetVec3("br_aim", b.Pos);
        Vector3 dir = d.GetVec3("br_dir", b.transform.forward);
        int seed = d.GetInt("br_seed", 0);
        // r is a fraction in [0,1) that depends only on seed and step, so repeated calls give the
        // same point.
        float r = Mathf.Repeat(Mathf.Sin(seed % 997 + i * 74.71f) * 139.3f, 1f);
        // Ids 3/4 spread points around aim 137.51° apart: id 3 at 3–6 m, and id 4 with step 0 at
        // aim and the rest at 1–7 m. Id 5 makes a line along dir that starts 1.65 behind aim. Id
        // 10 uses aim, then 2.65 left and right (Cross(up, dir) points right), each pushed .85
        // ahead. Id 9 uses k = 0, -1, 1, -2, 2… and places each point k*1.22 sideways and 5.6 -
        // .12*(k*1.22)² along dir. For example, k = ±2 gives ±2.44 sideways at 4.89 ahead.
        return id switch {
            3 or 4 => aim + Quaternion.Euler(0f, seed % 360 + i * 137.51f, 0f) * Vector3.forward * (id == 3 ? 3f + r * 3f : i == 0 ? 0f : 1f + r * 6f),
            5 => aim + dir * (i - 1) * 1.65f,
            7 => b.Pos + dir * .8f,
            10 => aim + Vector3.Cross(Vector3.up, dir) * (i switch { 1 => -2.65f, 0 => 0f, _ => 2.65f }) + dir * (i == 0 ? 0f : .85f),
            9 => aim + dir * (5.6f - .12f * (i == 0 ? 0 : (i + 1) / 2 * (i % 2 == 1 ? -1 : 1)) * 1.22f * (i == 0 ? 0 : (i + 1) / 2 * (i % 2 == 1 ? -1 : 1)) * 1.22f) + Vector3.Cross(Vector3.up, dir) * ((i == 0 ? 0 : (i + 1) / 2 * (i % 2 == 1 ? -1 : 1)) * 1.22f),
            _ => b.Pos,
        };
    }

    static bool Locate(Brain b, int id, int i, out Vector3 p) {
        p = Point(b, id, i);
        // Ids 3, 4, 5, 9 and 10 count only if Brain.Ground succeeds on the point. Other ids always
        // succeed.
        return id != 3 && id != 4 && id != 5 && id != 9 && id != 10 || Brain.Ground(ref p, 3f);
    }

    internal static void Tick(Brain b, int id, float t) {
        ZDO d = b.Data;
        int step = d.GetInt("br_step", 0);
        // Fires at most one step per call, and step i fires once t reaches delay + i*gap.
        if (step >= repeat[id] || t < delay[id] + step * gap[id]) return;
        // The step counter advances before Locate, so a point that fails is skipped instead of
        // retried.
        d.Set("br_step", step + 1);
        if (!Locate(b, id, step, out Vector3 pos)) return;
        if (b.boss) {
            float clear = id == 3 ? 2.3f : id == 9 ? 1.75f : Radius(id, step);
            if (id == 2) {
                Vector3 endDir = d.GetVec3("br_dir", b.transform.forward);
                // Clears three circles along dir at 2.65, 5.3 and 7.95 with radii 1.65, 3.3 and
                // 4.95.
                for (int j = 1; j <= 3; j++) b.ClearTrees(b.Pos + endDir * (j * 2.65f), j * 1.65f);
            }
            else b.ClearTrees(pos, clear);
        }
        // A comet whose path from 3.5 above the boss is blocked by floor does nothing.
        if (id == 10 && Physics.Linecast(b.Pos + Vector3.up * 3.5f, pos + Vector3.up * .45f, Brain.FloorMask, QueryTriggerInteraction.Ignore)) return;
        // A colony step spawns a minion and deals no damage.
        if (id == 3) { Plugin.Spawn(false, pos, ""); return; }
        if (id == 9) {
            Vector3 facing = d.GetVec3("br_dir", b.transform.forward);
            // Spawns the wall only if its box overlaps no piece or static_solid collider.
            if (!Physics.CheckBox(pos + Vector3.up * 1.3f, new Vector3(.48f, 1.1f, .4f), Quaternion.LookRotation(facing), LayerMask.GetMask("piece", "static_solid"), QueryTriggerInteraction.Ignore)) Wall.Spawn(pos, facing);
            return;
        }
        // The bloom's third step also spawns five minions at the colony points.
        if (id == 6 && step == 2)
            for (int i = 0; i < 5; i++)
                if (Locate(b, 3, i, out Vector3 wild)) Plugin.Spawn(false, wild, "");
        float radius = Radius(id, step);
        foreach (Player player in Player.GetAllPlayers()) {
            if (!player || player.IsDead()) continue;
            Vector3 delta = player.transform.position - pos;
            // A player is hit only within the radius and within 3 vertically.
            if (delta.magnitude > radius || Mathf.Abs(delta.y) > 3f) continue;
            // Id 2 hits only inside a cone of about 45° either side of dir, since .71 is close to
            // cos 45°.
            if (id == 2 && Vector3.Dot(delta.normalized, d.GetVec3("br_dir", b.transform.forward)) < .71f) continue;
            // The bloom hits a ring 3.8 wide. For example, step 2 (radius 12) hits players 8.2–12
            // away.
            if (id == 6 && delta.magnitude < radius - 3.8f) continue;
            // Floor geometry between the point and the player blocks the hit.
            if (Physics.Linecast(pos + Vector3.up * .6f, player.transform.position + Vector3.up, Brain.FloorMask, QueryTriggerInteraction.Ignore)) continue;
            HitData hit = new() {
                m_point = player.transform.position + Vector3.up * .6f,
                m_dir = delta.normalized,
                m_pushForce = id == 5 ? 0f : id == 1 ? 20f : 3f,
                m_damage = {
                    m_blunt = id == 7 ? 8 : id == 6 ? 32 : id == 2 ? 4 : id == 1 ? 42 : 17,
                    m_poison = id == 7 ? 4 : id == 2 ? 7 : id == 1 ? 0 : 14,
                },
            };
            hit.SetAttacker(b.unit);
            player.Damage(hit);
        }
    }

    /// <summary>
    /// The bloom's radius grows per step: 4, 8, 12.
    /// </summary>
    static float Radius(int id, int i) => id switch { 1 => 6f, 2 => 10f, 6 => 4 + 4 * i, 7 => 1.55f, 10 => 2.45f, _ => 1.95f };

    internal static void Visual(Brain b, int id, float t) {
        if (t < 0) return;
        Rig r = b.rig;
        // r.step 0 means the attack has not started. Later, r.step minus 1 is the next step to
        // show.
        if (r.step == 0) {
            r.step = 1;
            if (id == 10) r.shots = 0;
            // Charge and warning effects appear only if the first call comes during the charge,
            // each lasting until its step lands.
            if (t < delay[id]) {
                Fx.Charge(b.Pos, id, delay[id] - t, b.Data.GetVec3("br_dir", b.transform.forward));
                if (id == 10)
                    for (int i = 0; i < 3; i++)
                        if (Locate(b, id, i, out Vector3 cp)) Fx.Warn(b.Pos, cp, delay[id] + gap[id] * i - t, id);
                if (id is >= 3 and <= 5 or 9)
                    for (int i = 0; i < repeat[id]; i++) {
                        float at = delay[id] + i * gap[id] - t;
                        if (Locate(b, id, i, out Vector3 p)) Fx.Warn(b.Pos, p, at, id);
                    }
            }
        }
        if (id == 10)
            while (r.shots < 3 && t >= 1.6f + r.shots * .55f) {
                int i = r.shots++;
                float left = delay[id] + i * gap[id] - t;
                // Comets with under .04 s left are dropped, but still counted.
                if (left > .04f && Locate(b, id, i, out Vector3 m)) {
                    Vector3 from = r.Mouth;
                    if (Physics.Linecast(b.Pos + Vector3.up * 3.5f, m + Vector3.up * .45f, out RaycastHit trace, Brain.FloorMask, QueryTriggerInteraction.Ignore))
                        m = trace.point;
                    Fx.Comet(from, m, left);
                }
            }
        // Resumes at the first step not yet shown. Setting r.step = i + 2 marks step i as done.
        for (int i = r.step - 1; i < repeat[id]; i++) {
            float since = t - delay[id] - gap[id] * i;
            if (since < 0) break;
            r.step = i + 2;
            // Steps found more than .35 s late are marked done without an effect. Id 9 has no
            // impact effect.
            if (id != 9 && since < .35f && Locate(b, id, i, out Vector3 at))
                if (id == 10 && Physics.Linecast(b.Pos + Vector3.up * 3.5f, at + Vector3.up * .45f, out RaycastHit trace, Brain.FloorMask, QueryTriggerInteraction.Ignore))
                    Fx.Burst(trace.point, 1f, 24);
                else Fx.Impact(id == 2 ? r.Mouth : at, id, Radius(id, i), b.Data.GetVec3("br_dir", b.transform.forward));
        }
    }
}
