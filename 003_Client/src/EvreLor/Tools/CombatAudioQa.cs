/*
 * Runs a scripted, time-driven combat-audio acceptance pass against a real CombatAudioDirector,
 * prints an AUDIO_QA PASS or FAIL line per check and quits with exit code 1 if any check failed.
 * _Ready attaches the director, unmutes the Master and SFX buses, starts a recording effect on bus
 * 0 and runs synchronous presentation checks on NetworkAbilityEffectView instances. _Process then
 * moves a stage counter forward by elapsed seconds through beam lifecycle and identity races, a
 * saturation burst, timed meteors and resets. On each frame before completion it fails and stops
 * the run if the world voice pool exceeds the policy count or the director's child count changes.
 * Finish stops recording, saves a WAV and prints a summary.
 */
using EvreLor.Audio;
using EvreLor.Gameplay;
using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.Gameplay;
using Godot;

namespace EvreLor.Tools;

/// <summary>
/// Deterministic live-audio acceptance run: real mixer, decoded assets, 30s beams,
/// simultaneous boss meteors, spatial hazards, and saturation of the fixed voice pool.
/// </summary>
public partial class CombatAudioQa : Node2D
{
    private readonly CombatAudioDirector _audio = new();
    /// <summary>
    /// Captures the real mixer output as 16-bit PCM; recording is switched on in _Ready and
    /// collected in Finish.
    /// </summary>
    private readonly AudioEffectRecord _record = new() { Format = AudioStreamWav.FormatEnum.Format16Bits };
    private double _start;
    private int _stage;
    private int _meteorCount;
    /// <summary>
    /// Baseline child count of the director; any later difference is reported as per-event node
    /// creation.
    /// </summary>
    private int _nodes;
    private int _maxVoices;
    private int _failures;
    /// <summary>
    /// Counter for the third part of each event identity built in Play, so every played cue gets a
    /// distinct identity starting at 1000.
    /// </summary>
    private ulong _identity = 1000;
    private bool _done;
    /// <summary>
    /// Time of the final StopLocalBeam in stage 1; _releaseMeasured makes the release latency check
    /// run only once.
    /// </summary>
    private double _releaseAt;
    private bool _releaseMeasured;

    public override void _Ready()
    {
        AddChild(_audio);
        // Taken after AddChild, so nodes the director creates on entering the tree are part of the
        // baseline.
        _nodes = _audio.GetChildCount();
        foreach (string bus in new[] { "Master", "SFX" })
        {
            int index = AudioServer.GetBusIndex(bus);
            AudioServer.SetBusMute(index, false);
            AudioServer.SetBusVolumeDb(index, 0f);
        }
        // Bus 0 is the first bus in Godot's layout, so the recording sees the full mix.
        AudioServer.AddBusEffect(0, _record);
        _record.SetRecordingActive(true);
        _start = Time.GetTicksMsec() / 1000.0;
        Check(_audio.MissingAssetCount == 0, "all runtime assets loaded including PCM beam join");
        // These checks use their own clock and finish before the first _Process frame.
        RunPresentationChecks();
    }

    public override void _Process(double delta)
    {
        if (_done) { return; }
        double now = Time.GetTicksMsec() / 1000.0;
        double elapsed = now - _start;
        // Peak world voice count is kept for the final result line.
        _maxVoices = Math.Max(_maxVoices, _audio.ActiveWorldVoices);
        if (_audio.ActiveWorldVoices > CombatAudioPolicy.WorldVoiceCount || _audio.GetChildCount() != _nodes)
        {
            Check(false, "fixed pool overflow or per-event node creation");
            Finish();
            return;
        }

        // Stage 0 at 0.25s starts beam identity 1, resolves it against entity 100, then requires a
        // second start with the same identity to return false.
        if (_stage == 0 && elapsed >= 0.25)
        {
            Check(_audio.StartLocalBeam(new(1, CombatAudioCue.PlayerBeam, 1), Vector2.Zero, now),
                "beam intro starts");
            _audio.ResolveLocalBeam(1, 100, true);
            Check(!_audio.StartLocalBeam(new(1, CombatAudioCue.PlayerBeam, 1), Vector2.Zero, now),
                "duplicate intro suppressed");
            _stage++;
        }
        // Stage 1 fires 30s after the beam began and expects one active beam and only one
        // PlayerBeam start.
        if (_stage == 1 && elapsed >= 30.25)
        {
            Check(_audio.ActiveBeamCount == 1 && _audio.Started(CombatAudioCue.PlayerBeam) == 1,
                "30 second single beam");
            _audio.StopLocalBeam();
            _releaseAt = now;
            _stage++;
        }
        // Latency is measured on the first frame with no playing beam voice, so frame rate limits
        // its resolution: a stop at 30.25s seen silent at 30.31s reports 60ms and passes.
        if (_stage == 2 && !_releaseMeasured && _audio.PlayingBeamVoices == 0)
        {
            _releaseMeasured = true;
            Check(now - _releaseAt <= 0.08, $"beam player stops within 80ms ({(now - _releaseAt) * 1000.0:F1}ms)");
        }
        // Stage 2 runs identity races. Each replacement beam must stay active while stale
        // resolves, observations and entity exits for older identities arrive.
        if (_stage == 2 && elapsed >= 30.4)
        {
            Check(_audio.ActiveBeamCount == 0 && _audio.PlayingBeamVoices == 0,
                "release leaves no physical or logical orphan");
            _audio.StartLocalBeam(new(1, CombatAudioCue.PlayerBeam, 2), Vector2.Zero, now);
            // A late rejected resolve tied to the stopped identity must not kill the replacement.
            _audio.ResolveLocalBeam(2, 200, true);
            _audio.StopLocalBeam();
            _audio.StartLocalBeam(new(1, CombatAudioCue.PlayerBeam, 4), Vector2.Zero, now);
            // This tick rejects and exits entity 200 after a delayed success for the same entity.
            // The newer identity chose a different target and must survive ordinal 3.
            _audio.ResolveLocalBeam(2, 200, false);
            _audio.ObserveLocalBeam(3, 0, false, true);
            _audio.ResolveLocalBeam(4, 201, true);
            _audio.EndLocalBeamEntity(200);
            Check(_audio.LocalBeamState.Active, "old rejection/exit cannot stop re-press");
            _audio.StopLocalBeam();
            _stage++;
        }
        // Stage 3 floods the pool. x = index*7 mod 800 - 400 spans -400 to 399, for example index
        // 60 gives 420 - 400 = 20, and y = index mod 200 - 100 spans -100 to 99.
        if (_stage == 3 && elapsed >= 31.0)
        {
            for (int index = 0; index < 260; index++)
            {
                Play(CombatAudioCue.CreatureRanged, (index * 7 % 800) - 400, index % 200 - 100, normal: true);
            }
            // Five simultaneous boss shots must all start even in a fully saturated pool.
            for (int index = 0; index < 5; index++) { Play(CombatAudioCue.BossMeteor, index * 90 - 180, 0); }
            Play(CombatAudioCue.PlayerNova, 0, 0);
            Play(CombatAudioCue.PlayerDash, 0, 0);
            Play(CombatAudioCue.PlayerPrimary, 0, 0);
            Play(CombatAudioCue.HealResolve, 0, 0);
            Play(CombatAudioCue.RuneMove, 0, 0);
            // Three remote beams are requested, but only two may be active afterwards.
            _audio.StartRemoteBeam(4001, new(-200, 0), Vector2.Zero);
            _audio.StartRemoteBeam(4002, new(200, 0), Vector2.Zero);
            _audio.StartRemoteBeam(4003, new(0, 50), Vector2.Zero);
            Check(_audio.ActiveBeamCount == 2, "remote beam pool capped at two");
            _stage++;
        }
        if (_stage == 4 && elapsed >= 31.2)
        {
            // Checked one stage later, so the meteors are counted after the flood has been
            // processed.
            Check(_audio.Started(CombatAudioCue.BossMeteor) == 5,
                "all five simultaneous meteors survive saturated ingress");
            _stage++;
        }
        // Independent of the stage: every frame between 31.2s and 35s plays 260 more cues, cycling
        // through cue values 7, 8 and 9.
        if (elapsed >= 31.2 && elapsed < 35.0)
        {
            for (int index = 0; index < 260; index++)
            {
                Play((CombatAudioCue)(7 + index % 3), (index * 7 % 800) - 400, index % 200 - 100, normal: true);
            }
        }
        if (_stage == 5 && elapsed >= 35.0) { _audio.Reset(2); _stage++; }
        // Meteor n plays at 36.0 + n*0.6s, so the 13th (n = 12) plays at 43.2s, before the 44.5s
        // count check. x cycles through -60, 0 and 60.
        if (_stage == 6 && _meteorCount < 13 && elapsed >= 36.0 + _meteorCount * 0.6)
        {
            Play(CombatAudioCue.PlayerMeteor, _meteorCount % 3 * 60 - 60, 0);
            _meteorCount++;
        }
        if (_stage == 6 && elapsed >= 44.5)
        {
            Check(_audio.Started(CombatAudioCue.PlayerMeteor) == 13, "13 entity impacts each start exactly once");
            _audio.Reset(3);
            _stage++;
        }
        // Finishing at 44.7s keeps the recording well above the 30s minimum checked in Finish.
        if (_stage == 7 && elapsed >= 44.7) { Finish(); }
    }

    /// <summary>
    /// Family and priority come from the catalog entry for the cue. All events use source group 2
    /// and the listener at the origin.
    /// </summary>
    private void Play(CombatAudioCue cue, float x, float y, bool normal = false)
    {
        CombatAudioDefinition definition = CombatAudioCatalog.Get(cue);
        _audio.Play(new(new(2, cue, _identity++), cue, definition.Family, x, y, definition.Priority,
            normal, 96f, false, 0f), Vector2.Zero, Time.GetTicksMsec() / 1000.0);
    }

    private void RunPresentationChecks()
    {
        // Advance moves the shared clock with Reset(tick + 3) followed by Advance(0). Each call is
        // labelled with the tick the following check targets, and the clock can move backwards.
        NetworkRenderClock clock = new();
        void Advance(uint tick)
        {
            clock.Reset(tick + 3);
            clock.Advance(0);
        }
        Advance(147);
        EntityBaseline bossBaseline = new(7001, EntityKind.GroundArea, 0, 1016,
            NetVector2.Zero, 0, 60, 0, 1016, 100, 190, NetVector2.Zero,
            RuneKind.None, RuneKind.None);
        var bossEffect = new NetworkAbilityEffectView(bossBaseline, 150, clock);
        AddChild(bossEffect);
        int resolves = 0;
        bossEffect.Resolved += _ => resolves++;
        bossEffect.PushSnapshot(150, new EntitySnapshot(7001, EntityKind.GroundArea, NetVector2.Zero,
            NetVector2.Zero, 0, 3, 0, EntityStatusFlags.None, 154, 60));
        bossEffect.PresentAudioResolution();
        // Checked before the clock reaches 154, so the effect must not resolve yet.
        Check(resolves == 0, "boss windup is silent");
        Advance(154);
        // Two calls on the same tick test that resolution is not repeated.
        bossEffect.PresentAudioResolution();
        bossEffect.PresentAudioResolution();
        Check(resolves == 1, "boss resolve follows render tick exactly once");
        // A range-expiry exit at tick 180 must not trigger a second resolve for the already
        // resolved effect.
        bossEffect.ScheduleExit(new EntityExit(7001, 180, EntityExitReason.RangeExpired, NetVector2.Zero, NetVector2.Zero, 0));
        Advance(180);
        bossEffect.AdvancePresentation(0);
        bossEffect.PresentAudioResolution();
        Check(resolves == 1, "range expiration cannot duplicate boss impact");
        // A copy created at tick 180 models a baseline arriving after the hazard already resolved.
        var lateBoss = new NetworkAbilityEffectView(bossBaseline with { EntityId = 7002 }, 180, clock);
        AddChild(lateBoss);
        lateBoss.Resolved += _ => resolves++;
        lateBoss.PresentAudioResolution();
        Check(resolves == 1, "late baseline resync does not replay resolved hazard");
        // Created at 110 with a Cancelled exit at 120, so it must resolve nothing.
        var cancelledBoss = new NetworkAbilityEffectView(bossBaseline with { EntityId = 7003 }, 110, clock);
        AddChild(cancelledBoss);
        cancelledBoss.Resolved += _ => resolves++;
        cancelledBoss.ScheduleExit(new EntityExit(7003, 120, EntityExitReason.Cancelled,
            NetVector2.Zero, NetVector2.Zero, 0));
        cancelledBoss.PresentAudioResolution();
        Check(resolves == 1, "cancelled hazard stays silent");

        // The clock is moved back to 99 so the heal view, created at 100, is not yet due.
        Advance(99);
        var healBaseline = bossBaseline with { EntityId = 7004, VisualId = 1021, AbilityId = 1021 };
        var heal = new NetworkAbilityEffectView(healBaseline, 100, clock);
        AddChild(heal);
        heal.Resolved += _ => resolves++;
        heal.PresentAudioResolution();
        Check(resolves == 1, "heal waits for presentation");
        Advance(100);
        heal.PresentAudioResolution();
        Check(resolves == 2, "heal resolve emits once");
        // The views are children of this node, so they are freed here once the checks are done.
        bossEffect.QueueFree(); lateBoss.QueueFree(); cancelledBoss.QueueFree(); heal.QueueFree();
    }

    private void Check(bool condition, string label)
    {
        // Failures only increment the counter. The run continues so every result is printed.
        if (!condition) { _failures++; }
        GD.Print($"AUDIO_QA {(condition ? "PASS" : "FAIL")} {label}");
    }

    private void Finish()
    {
        _done = true;
        _record.SetRecordingActive(false);
        // Resolves to a builds folder beside the project directory, created if missing.
        string directory = ProjectSettings.GlobalizePath("res://../builds/audio-qa");
        DirAccess.MakeDirRecursiveAbsolute(directory);
        AudioStreamWav? recording = _record.GetRecording();
        Check(recording is not null && recording.GetLength() >= 30, "real mixer recording captured");
        if (recording is not null)
        {
            Check(recording.SaveToWav(directory + "/combat-mix.wav") == Error.Ok, "recording saved");
        }
        Check(_audio.ActiveBeamCount == 0 && _audio.PlayingBeamVoices == 0 && _audio.ActiveWorldVoices == 0,
            "run reset leaves no voices");
        // Counts from the director are printed with the local peak and baseline for external log
        // parsing.
        GD.Print($"AUDIO_QA_RESULT failures={_failures} max_world={_maxVoices} nodes={_nodes} started={_audio.StartedCount} dropped={_audio.DroppedCount} recording={directory}/combat-mix.wav");
        // The exit code lets an automated runner tell pass from fail.
        GetTree().Quit(_failures == 0 ? 0 : 1);
    }
}
