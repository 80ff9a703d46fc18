/*
 * Runs a boss and its minions from state shared through ZDO keys prefixed br_, so every client can
 * read that state while only the owner writes it. A Harmony prefix replaces MonsterAI.UpdateAI and
 * has the owner call Think instead. Think picks between trial handling, burrowing, skills, tree
 * clearing and chasing. Update, LateUpdate and OnGUI read the same keys on every client to scale
 * the collider and drive the rig, the arena and the HUD. When the boss falls to a tenth of its
 * health, StartTrial spawns ten runners tagged with a random token. TrialTick counts the runners
 * and hurts players outside the shrinking ring, while each runner's RunnerTick flees inside it;
 * prefixes on SetHealth and OnDeath hold the boss's health until a trial is won and drop loot once
 * per creature.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace EvreRia.Nature
{
/// <summary>
/// One instance sits on each creature, and the boss field decides in every method whether the boss
/// path or the minion path runs.
/// </summary>
public sealed class Brain : MonoBehaviour
{
    /// <summary>
    /// Radius is the ring's starting radius in metres. Interval is the number of seconds between
    /// the 2 m shrink steps in Safe.
    /// </summary>
    internal const float Radius = 15f, Interval = 6f;
    /// <summary>
    /// Bosses add themselves in InitEncounter and leave in OnDestroy. Runners search this list for
    /// the boss whose Token matches their br_flee value.
    /// </summary>
    internal static readonly List<Brain> bosses = new();
    internal static readonly int FloorMask = LayerMask.GetMask("terrain", "Default", "static_solid", "piece");
    /// <summary>
    /// Both methods are found by reflection. When move is null, callers fall back to SetMoveDir,
    /// and when look is null, Face does nothing. look tries the two-parameter overload first.
    /// </summary>
    private static readonly MethodInfo move = AccessTools.Method(typeof(BaseAI), "MoveTo", new[] { typeof(float), typeof(Vector3), typeof(float), typeof(bool) });
    private static readonly MethodInfo look = AccessTools.Method(typeof(Character), "SetLookDir", new[] { typeof(Vector3), typeof(float) })
        ?? AccessTools.Method(typeof(Character), "SetLookDir", new[] { typeof(Vector3) });
    private const int Count = 10;
    /// <summary>
    /// Runner ZDOIDs are decoded from the br_member keys once per trial token in TrialTick.
    /// </summary>
    private readonly ZDOID[] members = new ZDOID[Count];
    private int pulseSeen = -1;
    private int previous = -1;
    private int seen = -1;
    /// <summary>
    /// tell and boom hold the br_blip and br_boom stamps already handled on this client, so each
    /// one is handled only once.
    /// </summary>
    private long tell;
    private bool blocked;
    private long boom;
    private float ownerGrace;
    private float nextCount;
    private float nextFlee;
    private float missing;
    private float emptySince;
    private float watch;
    private Vector3 runTo;
    private Vector3 lastCheck;
    private long watched;
    private long phaseId;
    private float absentSince;
    private TrialView arena;
    private Grove grove;
    private Transform bud;
    private CapsuleCollider hull;
    private float baseRadius;
    private float baseHeight;
    private Vector3 baseCenter;
    private Brain parentBoss;
    public bool boss;
    internal ZNetView view;
    internal Character unit;
    internal Rig rig;
    private Player target;
    private float seek;
    private float oldHp;
    private long seenAlert;
    private bool hadTarget;
    private Vector3 lastTargetPoint;
    private Vector3 targetVelocity;
    private Player observed;
    private double lastTargetTime;
    private float nextClear;

    /// <summary>
    /// Gives the scale used while a burrow runs. up eases to 1 over the first 0.8 s and hold eases
    /// to 1 between 1.65 s and 2.4 s, so the scale goes from 1 to 0.03 by 0.8 s, stays there until
    /// 1.65 s and is back to 1 at 2.4 s. For example, at age 2 s hold is about 0.45, which gives a
    /// scale of about 0.47.
    /// </summary>
    private float DigScale()
    {
        long born = Data.GetLong("br_blip");
        if (born == 0) return 1f;
        // br_blip is stored in milliseconds of network time, so it is divided by 1000 before
        // subtracting from Now, which is in seconds.
        float age = (float)(Now - born / 1000.0);
        if (Plugin.Graphics && born != tell && age < 2.35f)
        {
            tell = born; Vector3 exit = Data.GetVec3("br_exit", Pos); Fx.Warn(Pos, exit, 2.4f - age, 5); Fx.Charge(exit, 1, 2.4f - age, transform.forward); Fx.Burst(Pos, 3f, 80);
        }
        float up = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(age / 0.8f));
        float hold = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1.65f, 2.4f, age));
        return 1f - 0.97f * up * (1f - hold);
    }

    /// <summary>
    /// Owner side of a burrow. It returns true for as long as br_blip is nonzero, including the
    /// frame the burrow ends, so Think does nothing else meanwhile.
    /// </summary>
    private bool Erupt()
    {
        ZDO d = Data;
        long born = d.GetLong("br_blip");
        if (born == 0) return false;
        float age = (float)(Now - born / 1000.0);
        unit.SetMoveDir(Vector3.zero);
        Vector3 exit = d.GetVec3("br_exit", Pos);
        // The br_moved flag makes the tree cut and the teleport to the exit happen once, even
        // though this branch is reached on every tick after 1.17 s.
        if (age > 1.17f && !d.GetBool("br_moved"))
        {
            d.Set("br_moved", true); grove.Cut(exit, 4f); Relocate(exit);
        }
        if (age >= 2.4f)
        {
            // Clearing br_blip ends the burrow, br_next holds off the next skill for 1.9 s, and
            // br_boom lets every client's BoomVisual react. Players within 5.4 m then take 14
            // poison and 34 blunt damage.
            d.Set("br_blip", 0L); d.Set("br_next", Ms(Now + 1.9)); d.Set("br_boom", Ms(Now)); grove.Cut(Pos, 6f);
            foreach (Player p in Player.GetAllPlayers())
                if (p && !p.IsDead() && Vector3.Distance(p.transform.position, Pos) < 5.4f) Strike(this, p, 14f, 34f);
        }
        return true;
    }

    /// <summary>
    /// Every 4 s the boss is marked blocked when the target is over 6 m away but the boss moved
    /// less than 0.9 m horizontally since the last check. It never digs outside 3 to 45 m. While
    /// the cooldown runs, it digs only if blocked and no more than 39 s remain, so a stuck boss can
    /// burrow early.
    /// </summary>
    private bool TryDig(Player player, float d)
    {
        if (Time.time > watch) { blocked = d > 6f && Flat(Pos, lastCheck) < 0.9f; lastCheck = Pos; watch = Time.time + 4f; }
        // Holds the seconds left until the br_dig time, which is stored in milliseconds; the value
        // is negative once the cooldown has passed.
        double untilMs = Data.GetLong("br_dig") / 1000.0 - Now;
        if (d > 45f || d < 3f || untilMs > 0 && (!blocked || untilMs > 39)) return false;
        Vector3 toward = player.transform.forward; toward.y = 0f; toward.Normalize();
        for (int tries = 0; tries < 14; tries++)
        {
            // The angle alternates sides in growing 19° steps: tries 0 and 1 aim straight behind,
            // tries 2 and 3 aim at ±19°, tries 4 and 5 at ±38°, and each gets ±9° of jitter.
            float spread = (tries % 2 == 0 ? 1 : -1) * (tries / 2) * 19f + UnityEngine.Random.Range(-9f, 9f);
            // Subtracting the player's forward direction places the exit 3.2 to 4.7 m behind the
            // player.
            Vector3 exit = player.transform.position - Quaternion.Euler(0f, spread, 0f) * toward * UnityEngine.Random.Range(3.2f, 4.7f);
            if (!Floor(ref exit) || Mathf.Abs(exit.y - player.transform.position.y) > 4f || exit.y < 30f) continue;
            if (Physics.CheckCapsule(exit + Vector3.up * 1.5f, exit + Vector3.up * 4f, 1.35f, LayerMask.GetMask("piece", "Default"), QueryTriggerInteraction.Ignore)) continue;
            // Tree colliders are ignored because Erupt cuts the trees at the exit. Any other
            // static_solid collider in the capsule rejects the spot.
            var hits = Physics.OverlapCapsule(exit + Vector3.up * 1.6f, exit + Vector3.up * 4f, 1.4f, LayerMask.GetMask("static_solid"), QueryTriggerInteraction.Ignore);
            bool obstructed = false;
            foreach (Collider h in hits) if (!h.GetComponentInParent<TreeBase>()) { obstructed = true; break; }
            if (obstructed) continue;
            // Setting br_skill to 0 cancels a running skill. The millisecond stamp in br_blip is
            // what Erupt and DigScale time the burrow from.
            ZDO data = Data; data.Set("br_skill", 0); data.Set("br_exit", exit); data.Set("br_moved", false); data.Set("br_blip", Ms(Now));
            data.Set("br_dig", Ms(Now + UnityEngine.Random.Range(53f, 68f))); blocked = false; return true;
        }
        // After 14 failed spots, the boss retries in 6 s and blocked is reset so the stuck check
        // starts over.
        Data.Set("br_dig", Ms(Now + 6f)); blocked = false; return false;
    }

    private void BoomVisual()
    {
        long b = Data.GetLong("br_boom");
        // Stamps older than 1.1 s are recorded but not played.
        if (b == 0 || boom == b) return;
        boom = b;
        if (Plugin.Graphics && Now - b / 1000.0 < 1.1) { Fx.Impact(Pos, 6, 5.4f, transform.forward); Fx.Poison(Pos, 5.4f); }
    }
    /// <summary>
    /// Copies b's height into a. For example, (0,5,0) and (3,0,4) are 5 m apart.
    /// </summary>
    internal static float Flat(Vector3 a, Vector3 b) { a.y = b.y; return Vector3.Distance(a, b); }
    private static long Ms(double seconds) { return (long)(seconds * 1000.0); }
    /// <summary>
    /// Gives the safe radius. It stays 15 until age 8, then drops 2 m every 6 s: age 20 gives 9,
    /// age 46 gives 1, and from age 50 it gives 0.
    /// </summary>
    internal static float Safe(float age)
    { return Mathf.Max(0f, Radius - 2f * Mathf.Floor(Mathf.Max(0f, age - 2f) / Interval)); }
    internal bool Valid { get { return view && view.IsValid(); } }
    internal Vector3 Center { get { return Data.GetVec3("br_center", Pos); } }
    /// <summary>
    /// The value is nonzero only while a trial runs.
    /// </summary>
    internal long Token { get { return Valid ? Data.GetLong("br_trial") : 0; } }
    internal float Age { get { return (float)(Now - Data.GetLong("br_begin") / 1000.0); } }
    private void InitEncounter()
    {
        if (!boss) return; bosses.Add(this); grove = new Grove(this);
        // With the test option on, the owner cuts health to 10% once per boss (br_tested), which
        // lets Think's threshold check start a trial.
        if (view.IsOwner() && Plugin.TrialTest.Value && !Data.GetBool("br_tested") && Token == 0 && !Data.GetBool("br_pass"))
        { Data.Set("br_tested", true); unit.SetHealth(unit.GetMaxHealth() * .10f); }
        hull = GetComponent<CapsuleCollider>();
        // The collider's original size is stored once here; Update scales from these values.
        if (hull) { baseHeight = hull.height; baseRadius = hull.radius; baseCenter = hull.center; }
        // Only the first owner sets the initial dig cooldown, 32 to 48 s ahead.
        if (view.IsOwner() && Data.GetLong("br_dig") == 0)
            Data.Set("br_dig", Ms(Now + UnityEngine.Random.Range(32f, 48f)));
    }
    private void OnDestroy()
    {
        bosses.Remove(this);
        arena?.Close(); grove?.Restore();
    }
    /// <summary>
    /// First casts a terrain-only ray from 25 m above the point, which reaches 30 m below it. If
    /// that misses, Ground searches 5 m either way against FloorMask. A hit point is raised 0.08 m.
    /// </summary>
    internal static bool Floor(ref Vector3 pos)
    {
        if (Physics.Raycast(pos + Vector3.up * 25f, Vector3.down, out RaycastHit hit, 55f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore))
        { pos = hit.point + Vector3.up * .08f; return true; }
        return Ground(ref pos, 5f);
    }
    /// <summary>
    /// A spot needs a floor above height 30 and a capsule of the given radius clear of pieces and
    /// solids.
    /// </summary>
    private static bool Spot(ref Vector3 p, float radius)
    {
        return Floor(ref p) && p.y > 30f && !Physics.CheckCapsule(p + Vector3.up * (radius + .08f), p + Vector3.up * (radius + 1f), radius, LayerMask.GetMask("piece", "static_solid", "Default"), QueryTriggerInteraction.Ignore);
    }
    private void StartTrial(Player player)
    {
        // Random.Range(1, int.MaxValue) cannot return 0, so a token of 0 always means no trial.
        Vector3 c = player.transform.position; Floor(ref c); long token = UnityEngine.Random.Range(1, int.MaxValue);
        ZDO d = Data; d.Set("br_center", c); d.Set("br_begin", Ms(Now)); d.Set("br_skill", 0);
        d.Set("br_left", Count); d.Set("br_tick", 0); d.Set("br_trial", token); d.Set("br_blip", 0L); unit.SetMoveDir(Vector3.zero);
        // Trees are cut over 16 m, wider than the 15 m ring.
        grove.Cut(c, 16f);
        // The boss goes 2.7 m along world forward from the centre if that spot is clear; otherwise
        // it goes to the centre raised 0.4 m.
        Vector3 spot = c + Vector3.forward * 2.7f;
        if (Spot(ref spot, 0.48f)) Relocate(spot);
        else Relocate(c + Vector3.up * .4f);
        for (int i = 0; i < Count; i++)
        {
            // Runner i starts searching at 36·i degrees, so the ten runners begin spread around
            // the circle. Each try turns another 31° and picks a distance of 4 to 11.8 m. If all
            // 24 tries fail, the runner spawns at the centre.
            Vector3 p = c; for (int t = 0; t < 24; t++)
            { Vector3 candidate = c + Quaternion.Euler(0f, 36 * i + t * 31, 0f) * Vector3.forward * UnityEngine.Random.Range(4f, 11.8f); if (Spot(ref candidate, 0.3f) && Mathf.Abs(candidate.y - c.y) < 12) { p = candidate; break; } }
            ZDO o = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("BR_Sporeling"), p + Vector3.up * .2f, Quaternion.identity).GetComponent<ZNetView>().GetZDO();
            // The runner's ZDOID is serialised with ZPackage and stored as base64 under br_member
            // plus the slot number; TrialTick decodes it.
            var package = new ZPackage(); package.Write(o.m_uid); d.Set("br_member" + i, Convert.ToBase64String(package.GetArray()));
            // br_flee ties the runner to this token. br_slot staggers its pulses, and br_birth is
            // read by LateUpdate's Pose call.
            o.Set("br_birth", Ms(Now)); o.Set("br_slot", i); o.Set("br_pulse", 0); o.Set("br_flee", token);
        }
        // Setting watched to 0 makes TrialTick reload the members for the new token.
        watched = 0; emptySince = 0f;
    }
    private void Relocate(Vector3 pos)
    {
        Rigidbody body = GetComponent<Rigidbody>(); if (body) body.position = pos; transform.position = pos;
    }
    private void EndTrial(bool won)
    {
        // A win sets br_pass, so no later trial starts and Gate stops clamping health. A loss
        // resets health to 30%, so a new trial can begin when health falls to 10% again.
        ZDO d = Data; d.Set("br_trial", 0L); d.Set("br_pass", won); d.Set("br_next", Ms(Now + 2.2)); d.Set("br_dig", Ms(Now + 45)); if (!won) unit.SetHealth(unit.GetMaxHealth() * .3f); emptySince = 0f;
    }
    private static void Strike(Brain source, Player p, float poison, float blunt)
    { HitData hit = new HitData { m_point = p.transform.position + Vector3.up, m_dir = (p.transform.position - source.Pos).normalized }; hit.m_damage.m_poison = poison; hit.m_damage.m_blunt = blunt; hit.SetAttacker(source.unit); p.Damage(hit); }
    private void TrialTick()
    {
        // Runs every 0.15 s and keeps the boss still for the whole trial.
        unit.SetMoveDir(Vector3.zero); if (Time.time < nextCount) return; nextCount = Time.time + .15f;
        ZDO d = Data; Vector3 center = Center; float age = Age;
        if (watched != Token)
        {
            // The 2 s ownerGrace stops the runner count from updating br_left or ending the trial
            // right after the runners load.
            ownerGrace = Time.time + 2f; watched = Token; emptySince = 0f;
            for (int i = 0; i < Count; i++)
            {
                // If any member key is missing, watched is reset so the next tick tries again.
                string text = d.GetString("br_member" + i, ""); if (text.Length == 0) { watched = 0; return; }
                members[i] = new ZPackage(Convert.FromBase64String(text)).ReadZDOID();
            }
            absentSince = 0f;
        }
        // A runner counts as alive while its ZDO is known and not yet marked br_paid by the Death
        // patch.
        int alive = 0; for (int i = 0; i < Count; i++) { ZDO o = ZDOMan.instance.GetZDO(members[i]); if (o != null && !o.GetBool("br_paid")) alive++; }
        if (Time.time >= ownerGrace)
        {
            if (alive != d.GetInt("br_left")) d.Set("br_left", alive);
            if (alive == 0)
            { if (absentSince == 0f) absentSince = Time.time; if (Time.time - absentSince > .42f) EndTrial(true); return; }
            absentSince = 0f;
        }
        // rise is true once per whole second of age, because br_tick stores the last second
        // already handled.
        float safe = Safe(age); bool stand = false; int tick = Mathf.FloorToInt(age); bool rise = tick > d.GetInt("br_tick");
        if (rise) d.Set("br_tick", tick);
        foreach (Player p in Player.GetAllPlayers())
        {
            if (!p || p.IsDead() || Mathf.Abs(p.transform.position.y - center.y) > 32f) continue;
            float fromCenter = Flat(p.transform.position, center); if (fromCenter > Radius + .75f) continue; stand = true;
            // Damage starts once the ring shrinks (age 8). It hits players within 15.75 m of the
            // centre who stand at or beyond safe. At safe 0 the hit is 75 poison and 5000 blunt
            // instead of 9 and 6.
            if (rise && safe < Radius && fromCenter >= safe) Strike(this, p, safe == 0 ? 75 : 9, safe == 0 ? 5000 : 6);
        }
        // If no living player is inside 15.75 m for more than 4 s, the trial is lost.
        if (stand) emptySince = 0f; else if (emptySince == 0f) emptySince = Time.time; else if (Time.time - emptySince > 4f) EndTrial(false);
    }
    private void RunnerTick(MonsterAI ai, long id)
    {
        // A cached boss whose token has changed no longer owns this runner, so the search runs
        // again.
        bool stale = parentBoss && parentBoss.Token != id;
        if (stale) parentBoss = null;
        if (!parentBoss) foreach (var candidate in bosses) if (candidate && candidate.Token == id) { parentBoss = candidate; break; }
        // A runner whose boss stays unfound for more than 4 s destroys itself.
        if (!parentBoss) { unit.SetMoveDir(Vector3.zero); if (missing == 0) missing = Time.time; if (Time.time - missing > 4) ZNetScene.instance.Destroy(gameObject); return; }
        missing = 0f;
        ZDO d = Data; Vector3 center = parentBoss.Center; float age = parentBoss.Age;
        if (age < 1.6f) return;
        // Pulses come every 3 s after 1.6 s, offset 0.11 s per slot. br_pulse starts at 0, so slot
        // 0 first strikes at age 4.6 and slot 5 at age 5.15.
        int pulse = Mathf.FloorToInt((age - 1.6f - .11f * d.GetInt("br_slot")) / 3f);
        // br_at records where the pulse happened, so Update can show it on every client.
        if (pulse > d.GetInt("br_pulse")) { d.Set("br_at", Pos); d.Set("br_pulse", pulse); foreach (Player p in Player.GetAllPlayers()) if (p && !p.IsDead() && Vector3.Distance(p.transform.position, Pos) < 3.35f) Strike(this, p, 6f, 1f); }
        if (Time.time > watch)
        {
            // A runner that moved less than 0.42 m in 3 s teleports to a random clear spot 2 m to
            // clamp(Safe, 4, 10) m from the centre. The watch > 0 test skips the first check.
            if (watch > 0 && Flat(Pos, lastCheck) < .42f)
                for (int n = 0; n < 12; n++)
                { Vector3 p = center + Quaternion.Euler(0f, UnityEngine.Random.Range(0, 360), 0f) * Vector3.forward * UnityEngine.Random.Range(2f, Mathf.Clamp(Safe(age), 4f, Radius - 5f)); if (Spot(ref p, .32f)) { Relocate(p); nextFlee = 0f; break; } }
            watch = Time.time + 3f; lastCheck = Pos;
        }
        if (Time.time > nextFlee || Flat(Pos, runTo) < .85f)
        {
            // The runner flees away from the centre unless a living player is found, in which case
            // it flees away from the nearest one.
            nextFlee = Time.time + UnityEngine.Random.Range(.75f, 1.35f); float best = 1000000f; Vector3 away = Pos - center;
            foreach (Player p in Player.GetAllPlayers()) if (p && !p.IsDead() && Flat(p.transform.position, Pos) < best) { best = Flat(p.transform.position, Pos); away = Pos - p.transform.position; }
            // cap keeps targets inside the ring, for example Safe 9 at age 20 gives 8.3. It is
            // held between 3.8 and 12.6. If no candidate fits, runTo stays at the centre.
            away.y = 0f; if (away.sqrMagnitude < .01f) away = Vector3.right; float cap = Mathf.Clamp(Safe(age) - .7f, 3.8f, Radius - 2.4f); runTo = center;
            // Each candidate is 5 m out, first within ±40° of the away direction and then turning
            // 38° more per try. It is clamped to cap around the centre and must be over 1.3 m from
            // the runner and clear.
            for (int n = 0; n < 10; n++) { Vector3 option = Pos + Quaternion.Euler(0f, UnityEngine.Random.Range(-40, 41) + n * 38f, 0f) * away.normalized * 5f; Vector3 local = option - center; local.y = 0f; option = center + Vector3.ClampMagnitude(local, cap); if (Flat(option, Pos) > 1.3f && Spot(ref option, .28f)) { runTo = option; break; } }
        }
        // A runner more than 0.8 m outside the ring, or 18 m below the centre, is placed 65% of
        // the way from the centre toward runTo.
        if (Flat(Pos, center) > Radius + .8f || Pos.y < center.y - 18f) { Vector3 catchUp = center + (runTo - center) * .65f; Floor(ref catchUp); Relocate(catchUp); }
        Vector3 dir = runTo - Pos; dir.y = 0f; Face(dir.normalized);
        if (move == null) unit.SetMoveDir(dir.normalized);
        else { args[0] = Time.fixedDeltaTime; args[1] = runTo; args[2] = .35f; args[3] = true; move.Invoke(ai, args); }
    }
    private void Update()
    {
        if (!Valid || !ZNet.instance) return;
        if (!boss)
        {
            // On every client, a runner shows its own pulse once each time br_pulse changes.
            if (Data.GetLong("br_flee") != 0)
            {
                int pulse = Data.GetInt("br_pulse");
                if (pulse > 0 && pulse != pulseSeen && Plugin.Graphics) { pulseSeen = pulse; Fx.Poison(Data.GetVec3("br_at", Pos), 3.35f); }
            }
            return;
        }
        grove?.Sync(); BoomVisual();
        long phase = Token;
        // When the token changes, the old arena is closed. A new TrialView opens at the centre if
        // a trial started.
        if (phase != phaseId)
        {
            arena?.Close(); arena = null; phaseId = phase;
            if (phase != 0) arena = new TrialView(Center);
            else if (Plugin.Graphics) Fx.Impact(Pos, 6, 4f, Vector3.up);
        }
        if (arena != null) arena.Frame(Age, Data.GetInt("br_left"));
        // During a trial the boss shrinks from 1 to 0.16 over the first second. Otherwise the
        // burrow curve is used.
        float scale = phase != 0 ? 1f - Mathf.SmoothStep(0f, .84f, Mathf.Clamp01(Age)) : DigScale();
        // The collider is written only when its height differs from the target by more than 0.001.
        if (hull && Mathf.Abs(hull.height - baseHeight * scale) > .001f)
        { hull.radius = baseRadius * scale; hull.height = baseHeight * scale; hull.center = baseCenter * scale; }
        if (Plugin.Graphics && rig != null)
        {
            rig.Fold(scale);
            // The bud is created the first time a trial runs and is shown only while the scale is
            // below 0.36.
            if (phase != 0 && !bud) bud = Wall.Mushroom(transform, 1.05f);
            if (bud) bud.gameObject.SetActive(phase != 0 && scale < .36f);
        }
    }
    private void OnGUI()
    { if (boss && arena != null && Valid && Player.m_localPlayer && Flat(Player.m_localPlayer.transform.position, Center) < 16f) arena.Hud(Age, Data.GetInt("br_left")); }
    /// <summary>
    /// Converts network time from ticks, 10^7 per second, to seconds.
    /// </summary>
    internal static double Now { get { return ZNet.instance.GetTime().Ticks / 10000000.0; } }
    internal Vector3 Pos { get { return transform.position; } }
    internal ZDO Data { get { return view.GetZDO(); } }
    internal static bool Ground(ref Vector3 p, float height)
    { if (!Physics.Raycast(p + Vector3.up * height, Vector3.down, out RaycastHit h, height * 2f, FloorMask, QueryTriggerInteraction.Ignore) || h.normal.y < .68f) return false; p = h.point + Vector3.up * .08f; return true; }
    private void Start()
    {
        unit = GetComponent<Character>(); view = GetComponent<ZNetView>();
        if (!view || !view.IsValid()) return;
        InitEncounter();
        oldHp = unit.GetHealth();
        // The first owner stores a millisecond time 12 to 18 s ahead.
        if (boss && view.IsOwner() && Data.GetLong("br_wall_next") == 0)
            Data.Set("br_wall_next", (long)((Now + UnityEngine.Random.Range(12f, 18f)) * 1000.0));
        if (Plugin.Graphics)
        {
            Renderer[] native = GetComponentsInChildren<Renderer>(true);
            try
            {
                // Native renderers are hidden only after Rig.Create returns. If it throws, they
                // stay visible and the error is logged.
                rig = Rig.Create(transform, boss, 0f); foreach (Renderer r in native) if (r) r.enabled = false;
            }
            catch (Exception e) { Plugin.Error(e); Plugin.Log("[BR Visual] Native renderer fallback " + gameObject.name + " / assets=" + Plugin.Assets); }
        }
    }
    private void Face(Vector3 dir)
    {
        // lookArgs matches whichever overload was found; the optional second argument is 0.
        if (look == null) return; lookArgs[0] = dir; if (lookArgs.Length == 2) lookArgs[1] = 0f;
        look.Invoke(unit, lookArgs);
    }
    internal void ClearTrees(Vector3 p, float radius) { grove?.Cut(p, radius); }
    /// <summary>
    /// Runs only on the owner, called by the Override patch.
    /// </summary>
    private void Think(MonsterAI ai)
    {
        if (unit.IsDead()) return; ZDO d = Data; var now = Now;
        if (boss)
        {
            if (Token != 0) { TrialTick(); return; }
            // The 0.1001 limit lets health set to exactly 10% (Gate's floor, or the test option)
            // count. Without br_pass a trial can start.
            if (unit.GetHealthPercentage() <= .1001f && !d.GetBool("br_pass"))
            {
                // The nearest living player within 48 m becomes the centre. If there is none, the
                // boss keeps fighting at the floor.
                Player best = null; float distance = 48f;
                foreach (Player p in Player.GetAllPlayers()) if (p && !p.IsDead() && Vector3.Distance(p.transform.position, Pos) < distance) { distance = Vector3.Distance(p.transform.position, Pos); best = p; }
                if (best) { StartTrial(best); return; }
            }
            if (Erupt()) return;
        }
        else if (d.GetLong("br_flee") != 0) { RunnerTick(ai, d.GetLong("br_flee")); return; }
        int skill = d.GetInt("br_skill"); float age = (float)(now - d.GetLong("br_start") / 1000.0);
        // A running skill is ticked for its length plus 0.65 s.
        if (skill > 0 && age < Arts.Length(skill) + .65f) { unit.SetMoveDir(Vector3.zero); Arts.Tick(this, skill, age); return; }
        // New creatures stand still for 0.85 s after br_birth.
        if (now - d.GetLong("br_birth") / 1000.0 < .85) { unit.SetMoveDir(Vector3.zero); return; }
        if (Time.time >= seek || target && target.IsDead())
        {
            // The target is chosen again every 0.45 s, or when it dies: the boss looks 65 m out,
            // minions 23 m.
            seek = Time.time + .45f; target = null; float best = boss ? 65f : 23f;
            foreach (Player p in Player.GetAllPlayers()) if (p && !p.IsDead()) { float distance = Vector3.Distance(Pos, p.transform.position); if (distance < best) { best = distance; target = p; } }
        }
        if (!target)
        {
            if (boss && hadTarget) d.Set("br_gaze", Vector3.zero); hadTarget = false; unit.SetMoveDir(Vector3.zero); return;
        }
        // br_alert is stamped when a target is gained; LateUpdate reacts to it.
        if (!hadTarget) { hadTarget = true; d.Set("br_alert", (long)(now * 1000.0)); }
        Vector3 point = target.transform.position;
        if (observed != target) { observed = target; lastTargetPoint = point; lastTargetTime = now; targetVelocity = Vector3.zero; }
        else if (now - lastTargetTime > .14)
        {
            Vector3 measured = (point - lastTargetPoint) / (float)(now - lastTargetTime); measured.y = 0f;
            // Samples taken more than 0.14 s apart are clamped to 7 m/s and blended 55%. For
            // example, a first reading of 10 m/s gives 3.85 m/s.
            targetVelocity = Vector3.Lerp(targetVelocity, Vector3.ClampMagnitude(measured, 7f), .55f); lastTargetPoint = point; lastTargetTime = now;
            if (boss)
            {
                // Gaze aims from 3.55 m above the boss's origin to 1.35 m above the target. It is
                // sent only when it changes by more than 0.015 in squared length.
                Vector3 gaze = (((point + Vector3.up * 1.35f) - Pos) - Vector3.up * 3.55f).normalized;
                if ((gaze - d.GetVec3("br_gaze", Vector3.zero)).sqrMagnitude > .015f) d.Set("br_gaze", gaze);
            }
        }
        // range is the full 3D distance, taken before y is zeroed.
        Vector3 to = point - Pos; float range = to.magnitude; to.y = 0f;
        if (to.sqrMagnitude > .001f) Face(to.normalized);
        if (boss && TryDig(target, range)) return;
        // When a skill is ready within 32 m, every 0.75 s the boss cuts trees around itself and
        // along the ray to the target.
        if (boss && Time.time >= nextClear && now >= d.GetLong("br_next") / 1000.0 && range < 32f)
        {
            nextClear = Time.time + .75f; grove.Cut(Pos, 3.8f);
            RaycastHit[] hits = Physics.RaycastAll(Pos + Vector3.up * 2f, to.normalized, Mathf.Min(range, 32f), FloorMask, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit hit in hits) if (hit.collider.GetComponentInParent<TreeBase>()) grove.Cut(hit.point, 2.1f);
        }
        // A skill starts when the cooldown is over, the target is within range (32 m for the boss,
        // 1.75 m for a minion) and the line to it is clear.
        if (now >= d.GetLong("br_next") / 1000.0 && range < (boss ? 32f : 1.75f) && !Physics.Linecast(Pos + Vector3.up * (boss ? 2 : .5f), point + Vector3.up, FloorMask, QueryTriggerInteraction.Ignore))
        {
            // Minions always use skill 7.
            int next = boss ? Arts.Choose(this, range, previous) : 7; previous = next;
            Vector3 aim = point; Vector3 fixedDir = to.sqrMagnitude > .001f ? to.normalized : transform.forward;
            if (next == 10) aim += Vector3.ClampMagnitude(targetVelocity * 1.25f, 5f);
            // Skill 10 aims up to 5 m ahead of the target's path. Skill 9 leads by 0.65 s when the
            // target moves faster than 1.5 m/s, and takes the target's heading if it is within
            // about 81° of the attack direction.
            if (next == 9 && targetVelocity.magnitude > 1.5f) { aim += targetVelocity * .65f; if (Vector3.Dot(targetVelocity.normalized, fixedDir) > .15f) fixedDir = targetVelocity.normalized; }
            d.Set("br_aim", aim); d.Set("br_dir", fixedDir); d.Set("br_seed", UnityEngine.Random.Range(1, 10000000)); d.Set("br_step", 0);
            // The next skill is allowed after this skill's length plus 1.7 to 3.8 s for the boss,
            // or 1.3 s for a minion.
            d.Set("br_start", (long)(now * 1000.0)); d.Set("br_next", (long)((now + Arts.Length(next) + (boss ? UnityEngine.Random.Range(1.7f, 3.8f) : 1.3f)) * 1000.0));
            d.Set("br_skill", next); unit.SetMoveDir(Vector3.zero); return;
        }
        // The creature closes in until 2.45 m (boss) or 1.05 m (minion) away.
        if (range > (boss ? 2.45f : 1.05f)) { if (move != null) { args[0] = Time.fixedDeltaTime; args[1] = point; args[2] = boss ? 2f : .8f; args[3] = !boss; move.Invoke(ai, args); } else unit.SetMoveDir(to.normalized); }
        else unit.SetMoveDir(Vector3.zero);
    }
    private void LateUpdate()
    {
        if (rig == null || !view || !view.IsValid() || !Player.m_localPlayer) return;
        float distance = Vector3.Distance(Player.m_localPlayer.transform.position, Pos); ZDO d = Data; double now = Now;
        int skill = d.GetInt("br_skill"); int seed = d.GetInt("br_seed"); float age = (float)(now - d.GetLong("br_start") / 1000.0);
        if (distance < 75f)
        {
            long alert = d.GetLong("br_alert");
            // A new alert stamp triggers the roar only if it is under 1.2 s old.
            if (alert > 0 && alert != seenAlert) { seenAlert = alert; if (now - alert / 1000.0 < 1.2) { rig.roar = 2.1f; Fx.Alert(Pos, boss); } }
            if (unit.GetHealth() < oldHp) rig.Hurt(); oldHp = unit.GetHealth();
            // A new br_seed marks a new skill, so rig.step is reset.
            if (seed != seen) { rig.step = 0; seen = seed; }
            if (boss) rig.gaze = d.GetVec3("br_gaze", Vector3.zero);
            rig.Pose(skill, age, (float)(now - d.GetLong("br_birth") / 1000.0), unit.GetHealthPercentage(), distance);
            // The 0.7 s tail is slightly longer than the 0.65 s used in Think.
            if (skill > 0 && age < Arts.Length(skill) + .7f) Arts.Visual(this, skill, age);
        }
        else rig.Hide();
    }
    /// <summary>
    /// These buffers are reused for each reflected MoveTo call and filled just before Invoke.
    /// </summary>
    private readonly object[] args = new object[4];
    private readonly object[] lookArgs = look == null ? null : new object[look.GetParameters().Length];

    [HarmonyPatch(typeof(Character), "SetHealth")]
    private class Gate
    {
        private static void Prefix(Character __instance, ref float __0)
        {
            Brain b = __instance.GetComponent<Brain>(); if (!b || !b.boss || !b.Valid || !b.view.IsOwner() || b.Data.GetBool("br_pass")) return;
            // During a trial every health change is replaced by the current health, so the boss
            // takes no damage.
            if (b.Token != 0) { __0 = __instance.GetHealth(); return; }
            // Otherwise health cannot be set below 10% while the boss is alive, until br_pass is
            // set.
            float floor = __instance.GetMaxHealth() * .1f; if (__0 < floor && __instance.GetHealth() > 0) __0 = floor;
        }
    }
    /// <summary>
    /// Returns false for every creature with a Brain, so the original UpdateAI never runs for them.
    /// Non-owners skip Think.
    /// </summary>
    [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
    private class Override
    { private static bool Prefix(MonsterAI __instance) { Brain brain = __instance.GetComponent<Brain>(); if (!brain) return true; if (brain.view && brain.view.IsValid() && brain.view.IsOwner()) brain.Think(__instance); return false; } }
    [HarmonyPatch(typeof(Character), "OnDeath")]
    private class Death
    {
        private static void Prefix(Character __instance)
        {
            // br_paid makes loot drop once per creature, and TrialTick also counts a paid runner
            // as gone.
            Brain b = __instance.GetComponent<Brain>(); if (!b || !b.view || !b.view.IsValid() || !b.view.IsOwner() || b.Data.GetBool("br_paid")) return;
            b.Data.Set("br_paid", true); string item = b.Data.GetString("br_item");
            if (b.boss) Companion.BossLoot(b.Pos, item);
            else if (item != "")
            {
                GameObject loot = ZNetScene.instance.GetPrefab(item);
                if (loot && loot.GetComponent<ItemDrop>())
                    for (int i = UnityEngine.Random.Range(2, 6); i > 0; i--)
                        UnityEngine.Object.Instantiate(loot, b.Pos + Vector3.up * .4f + UnityEngine.Random.insideUnitSphere * .22f, Quaternion.identity);
            }
            Plugin.DeathSignal(b.Pos, b.boss);
        }
    }
}
}
