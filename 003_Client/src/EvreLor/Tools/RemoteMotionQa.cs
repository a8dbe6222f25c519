/*
 * Runs a fixed set of client-side movement regression cases against NetworkEntityView,
 * RemotePlayerController and ClientWorld, with no server process involved. Each case pins a
 * NetworkRenderClock to chosen ticks, feeds hand-built baselines and snapshots, and asserts
 * positions or rotations through Check, which throws. Case turns a throw into a printed failure
 * and a counter increment, so later cases still run. Cases attach their views as children of this
 * node. Run frees those children at the end and quits the tree with a nonzero exit code if any
 * case failed.
 */
using System;
using System.Linq;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using EvreLor.Gameplay;
using Godot;

namespace EvreLor.Tools;

/// <summary>
/// Focused movement regressions that do not depend on an external server process.
/// </summary>
public partial class RemoteMotionQa : Node
{
    public override void _Ready()
    {
        // CallDeferred delays Run until after the current ready notification has finished, rather
        // than running the whole suite inside _Ready.
        Callable.From(Run).CallDeferred();
    }

    private async void Run()
    {
        var failures = 0;
        Case("creature_packet_gap", CreaturePacketGap, ref failures);
        Case("creature_startup", CreatureStartup, ref failures);
        Case("remote_player_packet_gap", RemotePlayerPacketGap, ref failures);
        Case("creature_creation_buffer", CreatureCreationBuffer, ref failures);
        Case("stale_creature_snapshot", StaleCreatureSnapshot, ref failures);
        Case("boss_smooth_turn", BossSmoothTurn, ref failures);
        GD.Print($"REMOTE_MOTION_QA failures={failures}");
        foreach (var child in GetChildren()) child.QueueFree();
        // QueueFree deletes nodes at the end of a frame, so waiting two process frames lets the
        // freed views go before Quit.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        GetTree().Quit(failures == 0 ? 0 : 1);
    }

    /// <summary>
    /// The counter is passed by ref so it accumulates across calls. Only the exception message is
    /// reported.
    /// </summary>
    private static void Case(string name, Action test, ref int failures)
    {
        try
        {
            test();
            GD.Print("REMOTE_MOTION_PASS " + name);
        }
        catch (Exception error)
        {
            failures++;
            GD.Print("REMOTE_MOTION_FAIL " + name + ": " + error.Message);
        }
    }

    /// <summary>
    /// There is one snapshot at tick 100 with x = 100 and velocity 120, then twelve ticks with no
    /// data. X may never drop (0.001 tolerance) and must stay within (100, 112]. A late snapshot at
    /// x = 124 must pull the view forward without reaching 124 in one frame.
    /// </summary>
    private void CreaturePacketGap()
    {
        var clock = new NetworkRenderClock();
        SetTick(clock, 100);
        var view = new NetworkEntityView(Baseline(), 100, clock);
        AddChild(view);
        view.PushSnapshot(100, Snapshot(100));
        var previous = 100.0f;
        for (var tick = 100; tick <= 112; ++tick)
        {
            SetTick(clock, tick);
            view.AdvancePresentation(1.0 / 60.0);
            Check(view.Position.X >= previous - 0.001f, $"forward-moving creature reversed at tick {tick}: {previous} -> {view.Position.X}");
            previous = view.Position.X;
        }
        Check(previous > 100.0f && previous <= 112.0f, "bounded forward stop during packet loss");
        view.PushSnapshot(112, Snapshot(124));
        view.AdvancePresentation(1.0 / 60.0);
        Check(view.Position.X >= previous && view.Position.X < 124.0f, "smooth recovery toward authoritative position");
        view.Deactivate();
        // The pooled view is reactivated at x = 400 with zero velocity. An exact 400 on the first
        // frame proves no offset from its previous life survived.
        var recycled = Baseline();
        recycled.Position = new NetVector2(400, 100);
        view.Activate(recycled, 112);
        view.PushSnapshot(112, Snapshot(400) with { Velocity = NetVector2.Zero });
        view.AdvancePresentation(1.0 / 60.0);
        Check(MathF.Abs(view.Position.X - 400.0f) < 0.001f, "pooled creature clears convergence history");
    }

    /// <summary>
    /// The baseline puts x = 100 at tick 100 and the only snapshot puts x = 106 at tick 103. At
    /// render tick 101, linear interpolation gives 100 + 6 × (1/3) = 102. Any leftover offset from
    /// the frame at tick 97 would miss that.
    /// </summary>
    private void CreatureStartup()
    {
        var clock = new NetworkRenderClock();
        SetTick(clock, 97);
        var view = new NetworkEntityView(Baseline(), 100, clock);
        AddChild(view); view.AdvancePresentation(1.0 / 60.0);
        view.PushSnapshot(103, Snapshot(106));
        SetTick(clock, 101);
        view.AdvancePresentation(1.0 / 60.0);
        Check(MathF.Abs(view.Position.X - 102.0f) < 0.001f,
            $"startup interpolation should reach 102 without a false recovery offset, got {view.Position.X}");
    }

    /// <summary>
    /// Same packet gap as the creature case, but it calls _Process directly and checks only that X
    /// never decreases.
    /// </summary>
    private void RemotePlayerPacketGap()
    {
        var clock = new NetworkRenderClock();
        SetTick(clock, 100);
        var player = new RemotePlayerController(2, clock);
        AddChild(player);
        player.PushSnapshot(100, new PlayerSnapshot { PeerId = 2, Position = new NetVector2(100, 100), Velocity = new NetVector2(120, 0), Aim = new NetVector2(1, 0), Facing = Facing4.Right, IsAlive = true });
        var x = 100.0f;
        for (var tick = 100; tick <= 112; ++tick)
        {
            SetTick(clock, tick);
            player._Process(1.0 / 60.0);
            Check(player.Position.X >= x - 0.001f, $"remote player reversed at tick {tick}");
            x = player.Position.X;
        }
    }

    /// <summary>
    /// Snapshots for entity 1 arrive at ticks 100, 103 and 106, each 50 ms apart, before its
    /// baseline exists. The tick-106 packet also carries entity 2, which never gets a baseline.
    /// </summary>
    private void CreatureCreationBuffer()
    {
        var world = new ClientWorld(interactive: true);
        AddChild(world);
        var start = Time.GetTicksMsec() + 60000UL;
        world.ApplyEntitySnapshot(new(0, 100, new[] { Snapshot(100) }, 0, 1, 0), start);
        world.ApplyEntitySnapshot(new(0, 103, new[] { Snapshot(106) }, 0, 1, 0), start + 50);
        world.ApplyEntitySnapshot(new(0, 106, new EntitySnapshot[]
        {
            Snapshot(112), Snapshot(900) with { EntityId = 2 },
        }, 0, 1, 0), start + 100);
        world.ApplyEntityBaseline(new(0, 100, new[] { Baseline() }, 0));

        // The clock node is processed before the world, so the world reads the updated tick when
        // it places the new view.
        world.GetNode("RenderClock")._Process(0);
        world._Process(0);
        var view = Descendants(world).OfType<NetworkEntityView>().Single(node => node.EntityId == 1);
        Check(MathF.Abs(view.Position.X - 106.0f) < 0.001f,
            $"newly created creature must start at buffered position 106 before first draw, got {view.Position.X}");
        // Reads a private field by reflection. If that field is renamed, the null-forgiving
        // GetField result throws at run time instead of failing to compile.
        var unknownSnapshots = (int)typeof(ClientWorld)
            .GetField("_unknownSnapshotCount", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .GetValue(world)!;
        Check(unknownSnapshots == 1,
            $"expected one unconsumed snapshot, counted {unknownSnapshots}");
    }

    /// <summary>
    /// A snapshot for tick 102 arrives after tick 103 and carries x = 900 and the boss flag. It
    /// must change neither position nor IsBoss.
    /// </summary>
    private void StaleCreatureSnapshot()
    {
        var clock = new NetworkRenderClock(); SetTick(clock, 103);
        var view = new NetworkEntityView(Baseline(), 100, clock); AddChild(view);
        view.PushSnapshot(103, Snapshot(106)); view.AdvancePresentation(1.0 / 60.0);
        view.PushSnapshot(102, Snapshot(900) with { StatusFlags = EntityStatusFlags.Boss });
        view.AdvancePresentation(1.0 / 60.0);
        Check(!view.IsBoss && MathF.Abs(view.Position.X - 106.0f) < 0.001f,
            "out-of-order snapshot must not modify rank or movement");
    }

    private void BossSmoothTurn()
    {
        var clock = new NetworkRenderClock(); SetTick(clock, 103);
        // The boss faces right with zero velocity, then is told to face left, which is a half turn
        // of π radians.
        var view = new NetworkEntityView(Baseline() with { VisualId = EclipseTempleContentCatalog.HollowSunSovereignVisualId }, 100, clock); AddChild(view);
        var boss = Snapshot(100) with { Velocity = NetVector2.Zero, Facing = Facing8.Right, Action = 3,
            StatusFlags = EntityStatusFlags.Boss };
        view.PushSnapshot(103, boss); view.AdvancePresentation(1.0 / 60.0);
        float before = view.DeathTextureRotation;
        view.PushSnapshot(106, boss with { Facing = Facing8.Left });
        SetTick(clock, 106); float previous = before;
        // Every visual step must remain below the 6° per-frame budget until a
        // full half turn has completed.
        for (var frame = 0; frame < 60; ++frame)
        {
            view.AdvancePresentation(1.0 / 60.0);
            var rotation = view.DeathTextureRotation;
            // IEEERemainder wraps the difference into [-π, π], so crossing the ±π seam is not
            // counted as a jump. Sixty frames at roughly 6° each allow up to 360°, which is enough
            // for the 180° turn.
            var delta = MathF.Abs(MathF.IEEERemainder(rotation - previous, MathF.PI * 2.0f));
            Check(delta <= 0.10481976f, $"boss snapped by {delta} radians in one frame");
            previous = rotation;
        }
        // The net change after 60 frames must be π within 0.002, so the turn has to finish, not
        // just move slowly.
        Check(MathF.Abs(MathF.Abs(MathF.IEEERemainder(previous - before, MathF.PI * 2.0f)) - MathF.PI) < 0.002f,
            "boss failed to finish its half turn");
        view.Deactivate();
        // After reuse, the first frame must already show exactly π, so no turn from the old angle
        // carries over.
        view.Activate(Baseline() with { VisualId = EclipseTempleContentCatalog.HollowSunSovereignVisualId }, 200);
        view.PushSnapshot(203, boss with { Facing = Facing8.Down });
        SetTick(clock, 203);
        view.AdvancePresentation(1.0 / 60.0);
        Check(MathF.Abs(view.DeathTextureRotation - MathF.PI) < 0.001f,
            "pooled boss retained previous body angle");
    }

    /// <summary>
    /// Depth-first, pre-order and lazy. Each node is yielded before its subtree.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Node> Descendants(Node parent)
    {
        foreach (var child in parent.GetChildren())
        {
            yield return child;
            foreach (var grandchild in Descendants(child)) yield return grandchild;
        }
    }

    /// <summary>
    /// Entity 1 is a creature at (100, 100) moving at (120, 0). Snapshot keeps the same identity
    /// and velocity and varies only x.
    /// </summary>
    private static EntityBaseline Baseline() => new(1, EntityKind.Creature, 1, 1,
        new NetVector2(100, 100), 100, 18, 0, 0, 100, 0, new NetVector2(120, 0),
        RuneKind.None, RuneKind.None);
    private static EntitySnapshot Snapshot(float x) => new(1, EntityKind.Creature,
        new NetVector2(x, 100), new NetVector2(120, 0), 100, 1, Facing8.Right,
        EntityStatusFlags.None, 0, 0.0f);
    /// <summary>
    /// Resets the clock, observes tick + 3 stamped a minute ahead, and advances by zero time. The
    /// cases treat the result as rendering at exactly tick, as CreatureStartup's 102 at tick 101
    /// shows.
    /// </summary>
    private static void SetTick(NetworkRenderClock clock, int tick)
    { clock.Reset(0); clock.Observe((uint)(tick + 3),
        Time.GetTicksMsec() + 60000); clock.Advance(0.0); }
    private static void Check(bool condition, string message)
    { if (!condition) throw new System.InvalidOperationException(message); }
}
