/*
 * Plays combat sound cues and beam loops through Godot players placed around a single 2D listener.
 * During a frame, Play adds requests to a bounded queue. Each _Process then ranks the queue by
 * priority and distance, asks the policy to admit each request and pick a voice slot, and starts
 * the admitted cues on two UI players or a fixed pool of spatial world players. If a slot is still
 * sounding, its old sound fades out over 15 ms before the new cue starts. The local beam
 * alternates between two non-spatial players that play an intro joined to a loop, and the beam
 * state object decides when to fade it; remote beams use two spatial players keyed by entity id.
 * _Ready must run first, because it builds every player and loads the streams.
 */
using Godot;
using System;

namespace EvreLor.Audio;
public partial class CombatAudioDirector : Node
{
    public int MissingAssetCount { get; private set; }
    public int StartedCount { get; private set; }
    public int StolenCount { get; private set; }
    public int QueueDropped { get; private set; }
    /// <summary>
    /// Combines requests the policy refused with requests lost when the queue overflowed.
    /// </summary>
    public int DroppedCount => _policy.Dropped + QueueDropped;
    public int ClusteredCount => _policy.Clustered;
    public int DuplicateCount => _policy.Duplicates;
    public int ActiveWorldVoices => _policy.ActiveVoices;
    /// <summary>
    /// A remote slot's id is cleared as soon as its stop begins, so a remote beam that is still
    /// fading is not counted here but can still appear in PlayingBeamVoices.
    /// </summary>
    public int ActiveBeamCount => (_beamState.Active ? 1 : 0) + (_remoteIds[0] != 0 ? 1 : 0) + (_remoteIds[1] != 0 ? 1 : 0);
    public int PlayingBeamVoices => (_local[0].Playing ? 1 : 0) + (_local[1].Playing ? 1 : 0) + (_remote[0].Playing ? 1 : 0) + (_remote[1].Playing ? 1 : 0);
    public int Started(CombatAudioCue cue) => _started[(byte)cue];
    public CombatBeamState LocalBeamState => _beamState;

    /// <summary>
    /// Pending marks a stolen slot that is fading out. Fade counts down from 0.015 s starting at
    /// FadeGain, the linear volume at the moment of the steal. Gain is the dB level applied by
    /// StartVoice.
    /// </summary>
    private sealed class WorldVoice
    {
        public required AudioStreamPlayer2D Player;
        public CombatAudioRequest Request;
        public bool Active, Pending;
        public float Gain, Fade, FadeGain;
    }
    private readonly CombatAudioPolicy _policy = new();
    private readonly WorldVoice[] _world = new WorldVoice[CombatAudioPolicy.WorldVoiceCount];
    private readonly AudioStreamPlayer[] _ui = new AudioStreamPlayer[2];
    private readonly float[] _uiFade = new float[2], _uiFadeGain = new float[2];
    private readonly AudioStreamPlayer[] _local = new AudioStreamPlayer[2];
    private readonly float[] _localFade = new float[2];
    private readonly AudioStreamPlayer2D[] _remote = new AudioStreamPlayer2D[2];
    private readonly uint[] _remoteIds = new uint[2];
    private readonly float[] _remoteFade = new float[2];
    /// <summary>
    /// Holds one entry per cue value, indexed by the cue's numeric value. A null entry means
    /// loading failed, and Flush skips that cue.
    /// </summary>
    private readonly AudioStream[] _streams = new AudioStream[11];
    /// <summary>
    /// _admissions is filled in parallel with this queue, one entry per index, during Flush.
    /// </summary>
    private readonly CombatAudioRequest[] _queue = new CombatAudioRequest[256];
    private readonly CombatAudioAdmission[] _admissions = new CombatAudioAdmission[256];
    private readonly int[] _started = new int[11];
    private readonly CombatBeamState _beamState = new();
    private readonly AudioListener2D _audioListener = new();
    private readonly StringName _localBus = "CombatLocal", _worldBus = "CombatWorld";
    private AudioStreamWav _beamStream, _beamLoop;
    private Vector2 _listener;
    private int _queued, _currentLocal, _uiCursor;

    public override void _Ready()
    {
        // Godot processes higher values later, so requests queued by earlier nodes in the same
        // frame are flushed in that frame.
        ProcessPriority = 100;
        AddChild(_audioListener);
        // Spatial panning for every 2D player is then computed relative to this listener, which
        // _Process moves to _listener.
        _audioListener.MakeCurrent();
        for (int i = 0; i < _world.Length; i++)
        { var p = SpatialPlayer($"WorldVoice_{i}"); _world[i] = new WorldVoice { Player = p }; }
        for (int i = 0; i < 2; i++)
        {
            _ui[i] = new AudioStreamPlayer { Name = $"UiVoice_{i}", Bus = "UI" };
            _local[i] = new AudioStreamPlayer { Name = $"LocalBeam_{i}", Bus = "CombatLocal" };
            AddChild(_ui[i]); AddChild(_local[i]);
            _remote[i] = SpatialPlayer($"RemoteBeam_{i}");
        }
        for (int i = 0; i < _streams.Length; i++)
        { var path = CombatAudioCatalog.Get((CombatAudioCue)i).Path; _streams[i] = Load(path); }
        _beamLoop = _streams[(int)CombatAudioCue.PlayerBeam] as AudioStreamWav;
        if (_beamLoop != null)
        {
            _beamLoop.LoopMode = AudioStreamWav.LoopModeEnum.Forward;
            _beamLoop.LoopBegin = 0;
            // LoopEnd is counted in frames as length times mix rate; for example, a 2.0 s clip at
            // 44100 Hz ends at frame 88200.
            _beamLoop.LoopEnd = (int)Math.Round(_beamLoop.GetLength() * _beamLoop.MixRate);
            _beamStream = JoinBeam(Load("res://Assets/Audio/CombatV1/player_beam_intro.wav") as AudioStreamWav, _beamLoop);
            if (_beamStream == null) { MissingAssetCount++; GD.PushWarning("COMBAT_AUDIO_INVALID beam must import as PCM16"); }
        }
    }
    private AudioStreamPlayer2D SpatialPlayer(string name)
    { var p = new AudioStreamPlayer2D { Name = name, Bus = "CombatWorld", PanningStrength = 0.65f, Attenuation = 0f, MaxDistance = 100000f }; AddChild(p); return p; }
    private AudioStream Load(string path)
    {
        AudioStream stream = null;
        try { if (ResourceLoader.Exists(path)) stream = ResourceLoader.Load<AudioStream>(path, null, ResourceLoader.CacheMode.Reuse); }
        catch (Exception e) { GD.PushWarning("COMBAT_AUDIO_INVALID path=" + path + " error=" + e.Message); }
        if (stream == null) { MissingAssetCount++; GD.PushWarning("COMBAT_AUDIO_MISSING path=" + path); }
        return stream;
    }
    private static AudioStreamWav JoinBeam(AudioStreamWav intro, AudioStreamWav loop)
    {
        // Returns null unless both clips are 16-bit PCM with the same mix rate and channel layout.
        if (intro == null || intro.Format != AudioStreamWav.FormatEnum.Format16Bits || loop.Format != AudioStreamWav.FormatEnum.Format16Bits || intro.MixRate != loop.MixRate || intro.Stereo != loop.Stereo) return null;
        var a = intro.Data; var b = loop.Data; int frame = loop.Stereo ? 4 : 2;
        if (a.Length < frame || b.Length < frame || a.Length % frame != 0 || b.Length % frame != 0) return null;
        // The crossfade lasts 40 ms, capped by the shorter clip. At 44100 Hz that is 1764 frames,
        // or 7056 bytes in stereo.
        int overlap = Math.Min((int)(0.04 * loop.MixRate), Math.Min(a.Length, b.Length) / frame); int overlapBytes = overlap * frame;
        var joined = new byte[a.Length + b.Length]; Array.Copy(a, joined, a.Length);
        // Uses an equal-power crossfade: the intro tail is scaled by cos and the loop head by sin,
        // and the result overwrites the intro's last frames. On the final frame fade is 1, so that
        // sample is pure loop.
        for (int i = 0; i < overlap; i++)
        { float fade = (i + 1f) / overlap; for (int c = 0; c < frame / 2; c++)
        { int ai = a.Length - overlapBytes + i * frame + c * 2, bi = i * frame + c * 2;
          float pa = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(a.AsSpan(ai, 2)), pb = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(b.AsSpan(bi, 2));
          System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(joined.AsSpan(ai, 2), (short)Math.Clamp(pa * Mathf.Cos(fade * Mathf.Pi * .5f) + pb * Mathf.Sin(fade * Mathf.Pi * .5f), short.MinValue, short.MaxValue)); } }
        // The rest of the loop follows the intro, and the loop's head, already blended into the
        // intro tail, is appended last. The looped region therefore plays b[overlap..] and then
        // b[0..overlap] before wrapping, which keeps it continuous.
        b.AsSpan(overlapBytes).CopyTo(joined.AsSpan(a.Length)); b.AsSpan(0, overlapBytes).CopyTo(joined.AsSpan(a.Length + b.Length - overlapBytes));
        return new AudioStreamWav { Data = joined, Format = AudioStreamWav.FormatEnum.Format16Bits, Stereo = loop.Stereo, MixRate = loop.MixRate, LoopMode = AudioStreamWav.LoopModeEnum.Forward, LoopBegin = a.Length / frame, LoopEnd = joined.Length / frame };
    }
    public bool Play(CombatAudioRequest request, Vector2 listenerPosition, double now)
    {
        _listener = listenerPosition;
        // When the queue is full, the scan finds the lowest-ranked entry. The drop is counted
        // whether the new request replaces that entry or is refused.
        if (_queued == _queue.Length)
        {
            var loserIndex = 0;
            for (int i = 1; i < _queued; i++) if (ComesBefore(_queue[loserIndex], _queue[i])) loserIndex = i;
            QueueDropped++;
            if (!ComesBefore(request, _queue[loserIndex])) return false;
            _queue[loserIndex] = request;
            return true;
        }
        _queue[_queued++] = request;
        return true;
    }
    public void SetListener(Vector2 position) => _listener = position;
    public override void _Process(double delta)
    {
        float dt = (float)delta;
        _audioListener.Position = _listener;
        for (int i = 0; i < _world.Length; i++)
        {
            var voice = _world[i];
            // Stolen slots ramp linearly from FadeGain to silence, then start the request that was
            // stored in Flush.
            if (voice.Pending)
            {
                voice.Fade = Mathf.Max(0, voice.Fade - dt);
                voice.Player.VolumeLinear = voice.FadeGain * voice.Fade / .015f;
                if (voice.Fade <= 0) { voice.Player.Stop(); voice.Pending = false; StartVoice(voice); }
            }
            else if (voice.Active && !voice.Player.Playing) { _policy.Release(voice.Request.Key); voice.Active = false; }
            else if (voice.Active && voice.Request.LocalCentered)
                voice.Player.Position = _listener;
        }
        for (int i = 0; i < 2; i++)
        {
            // When a UI fade ends, the player restarts whatever stream it already holds at full
            // volume, and the start is counted under RuneMove.
            if (_uiFade[i] > 0) { _uiFade[i] = Mathf.Max(0, _uiFade[i] - dt); _ui[i].VolumeLinear = _uiFadeGain[i] * _uiFade[i] / .015f; if (_uiFade[i] <= 0) { _ui[i].Stop(); _ui[i].VolumeLinear = 1f; _ui[i].Play(); StartedCount++; _started[(byte)CombatAudioCue.RuneMove]++; } }
            FadeLocal(i, dt);
            // Dividing the remaining time by the remaining time plus dt on each frame roughly
            // approximates a ramp to zero over 60 ms. For example, 0.06 drops to 0.044 after 16
            // ms, so volume is scaled by 0.044/0.06.
            if (_remoteFade[i] > 0) { _remoteFade[i] = Mathf.Max(0, _remoteFade[i] - dt); _remote[i].VolumeLinear *= _remoteFade[i] / Mathf.Max(.00001f, _remoteFade[i] + dt); if (_remoteFade[i] <= 0) _remote[i].Stop(); }
            else if (_remoteIds[i] != 0)
            {
                float distance = _remote[i].Position.DistanceTo(_listener);
                // Beams beyond 950 units are faded out. Closer beams follow the policy's distance
                // curve, lowered by 12 dB.
                if (distance > 950) StopRemoteBeam(_remoteIds[i]);
                else _remote[i].VolumeDb = CombatAudioPolicy.DistanceGainDb(distance) - 12f;
            }
        }
        // Admission timing uses engine ticks in seconds, not the time passed to Play.
        Flush(Time.GetTicksMsec() / 1000.0);
    }
    private void Flush(double now)
    {
        // A stable insertion sort puts the best-ranked requests first, so the policy admits them
        // before weaker ones.
        for (int i = 1; i < _queued; i++) { var value = _queue[i]; int j = i - 1; while (j >= 0 && ComesBefore(value, _queue[j])) { _queue[j + 1] = _queue[j]; j--; } _queue[j + 1] = value; }
        int meteorAccepted = 0;
        for (int i = 0; i < _queued; i++)
        {
            var request = _queue[i];
            // Cues with a missing stream get a default admission, which is not accepted, and never
            // reach the policy.
            _admissions[i] = _streams[(byte)request.Cue] == null ? default : _policy.Admit(request, now, _listener.X, _listener.Y);
            // The number of accepted meteors is counted first so that each meteor's gain can
            // account for the others admitted in this flush.
            if (_admissions[i].Accepted && request.Cue == CombatAudioCue.BossMeteor) meteorAccepted++;
        }
        for (int i = 0; i < _queued; i++)
        {
            var request = _queue[i]; if (_streams[(byte)request.Cue] == null) continue; var admission = _admissions[i]; if (!admission.Accepted) continue;
            // UI cues alternate between the two UI players. If the chosen player is busy, it only
            // starts a 15 ms fade, and _Process restarts it afterwards without changing its stream
            // here.
            if (CombatAudioCatalog.Get(request.Cue).Ui) { int index = _uiCursor; _uiCursor = (_uiCursor + 1) % 2; var ui = _ui[index];
                if (ui.Playing) { _uiFadeGain[index] = ui.VolumeLinear; _uiFade[index] = .015f; }
                else { ui.Stream = _streams[(byte)request.Cue]; ui.VolumeLinear = 1f; ui.Play(); StartedCount++; _started[(byte)request.Cue]++; } continue; }
            // A meteor's gain adds SimultaneousGainDb of the accepted meteor count, capped at 5,
            // to the admission gain.
            var voice = _world[admission.Slot]; bool stole = voice.Player.Playing; voice.FadeGain = voice.Player.VolumeLinear; voice.Request = request; voice.Gain = admission.GainDb + (request.Cue == CombatAudioCue.BossMeteor ? CombatAudioPolicy.SimultaneousGainDb(Math.Min(5, meteorAccepted)) : 0); voice.Active = true;
            // A slot that is still playing counts as stolen and waits for its fade in _Process; a
            // silent slot starts at once.
            if (stole) { StolenCount++; voice.Pending = true; voice.Fade = .015f; } else StartVoice(voice);
        }
        _queued = 0;
    }
    /// <summary>
    /// Higher priority ranks first, and ties go to the request closer to the listener.
    /// </summary>
    private bool ComesBefore(CombatAudioRequest a, CombatAudioRequest b) => a.Priority != b.Priority ? a.Priority > b.Priority : new Vector2(a.X, a.Y).DistanceSquaredTo(_listener) < new Vector2(b.X, b.Y).DistanceSquaredTo(_listener);
    private void StartVoice(WorldVoice voice)
    {
        var r = voice.Request; voice.Player.Position = r.LocalCentered ? _listener : new Vector2(r.X, r.Y);
        // The local primary and local ability families go to the CombatLocal bus; every other
        // family goes to CombatWorld.
        voice.Player.Bus = r.Family == CombatAudioFamily.LocalPrimary || r.Family == CombatAudioFamily.LocalAbility ? _localBus : _worldBus;
        voice.Player.PanningStrength = r.LocalCentered ? 0 : .65f; voice.Player.VolumeDb = voice.Gain; voice.Player.Stream = _streams[(byte)r.Cue]; voice.Player.Play(); StartedCount++; _started[(byte)r.Cue]++;
    }
    public bool StartLocalBeam(CombatAudioKey key, Vector2 position, double now)
    {
        // Fails when the joined beam stream could not be built or when the policy's once-mark for
        // this key refuses it.
        if (_beamStream == null || !_policy.MarkOnce(key, now, false)) return false;
        StopLocalBeam();
        _beamState.Begin((uint)key.Identity);
        // Alternating players lets the previous beam finish its 60 ms fade while the new one
        // starts from zero volume.
        _currentLocal = (_currentLocal + 1) % 2; var player = _local[_currentLocal]; _localFade[_currentLocal] = 0;
        player.Stop(); player.Stream = _beamStream; player.VolumeDb = 0; player.Play(); StartedCount++; _started[(byte)CombatAudioCue.PlayerBeam]++; return true;
    }
    public void ResolveLocalBeam(uint sequence, uint entityId, bool accepted)
    {
        if (_beamState.Resolve(sequence, entityId, accepted)) FadeLocalBeam();
    }
    public void ObserveLocalBeam(uint resolvedSequence, uint activeEntityId, bool channeling, bool alive)
    {
        if (_beamState.Observe(resolvedSequence, activeEntityId, channeling, alive)) FadeLocalBeam();
    }
    public void EndLocalBeamEntity(uint id)
    {
        if (_beamState.EndEntity(id)) FadeLocalBeam();
    }
    public void UpdateLocalBeam(Vector2 position) => SetListener(position);
    public void StopLocalBeam(bool hard = false)
    {
        if (_beamState.Stop()) FadeLocalBeam();
    }
    /// <summary>
    /// Starts a 60 ms fade only if the current player is sounding and not already fading.
    /// </summary>
    private void FadeLocalBeam() { if (_local[_currentLocal].Playing && _localFade[_currentLocal] == 0) _localFade[_currentLocal] = .06f; }
    private void FadeLocal(int i, float dt) { if (_localFade[i] <= 0) return; _localFade[i] = Mathf.Max(0, _localFade[i] - dt); _local[i].VolumeLinear = _localFade[i] / .06f; if (_localFade[i] <= 0) _local[i].Stop(); }
    public void StartRemoteBeam(uint entityId, Vector2 position, Vector2 listenerPosition)
    {
        // Ignores id 0, a missing loop asset, targets beyond 950 units and ids that already hold a
        // slot.
        if (entityId == 0 || _beamLoop == null || position.DistanceTo(listenerPosition) > 950 || Array.IndexOf(_remoteIds, entityId) >= 0) return;
        // Takes the first silent slot. A slot that is still fading counts as busy, and if both are
        // busy the request is dropped without notice.
        for (int i = 0; i < 2; i++) if (!_remote[i].Playing) { _remoteIds[i] = entityId; _remoteFade[i] = 0; _remote[i].Position = position; _remote[i].VolumeDb = CombatAudioPolicy.DistanceGainDb(position.DistanceTo(listenerPosition)) - 12; _remote[i].Stream = _beamLoop; _remote[i].Play(); return; }
    }
    public void UpdateRemoteBeam(uint entityId, Vector2 position) { var i = Array.IndexOf(_remoteIds, entityId); if (i >= 0) _remote[i].Position = position; }
    public bool IsRemoteBeamPlaying(uint id) => id != 0 && Array.IndexOf(_remoteIds, id) >= 0;
    /// <summary>
    /// A slot survives if its id matches either argument. Empty slots pass id 0, which
    /// StopRemoteBeam ignores.
    /// </summary>
    public void KeepRemoteBeams(uint first, uint second) { for (int i = 0; i < 2; i++) if (_remoteIds[i] != first && _remoteIds[i] != second) StopRemoteBeam(_remoteIds[i]); }
    public void StopRemoteBeam(uint entityId)
    { if (entityId == 0) return; var i = Array.IndexOf(_remoteIds, entityId); if (i < 0) return; _remoteIds[i] = 0; _remoteFade[i] = .06f; }
    public void Reset(uint runId = 0)
    { StopLocalBeam(); for (int i = 0; i < _world.Length; i++) { _world[i].Player.Stop(); _world[i].Active = _world[i].Pending = false; }
      for (int i = 0; i < 2; i++) { _ui[i].Stop(); _uiFade[i] = 0; StopRemoteBeam(_remoteIds[i]); }
      _queued = 0; _policy.Reset(runId); }
}
