using System;
using TorlaRia.Shared.Protocol;

namespace EvreLor.Gameplay;

/// <summary>
/// Reliable editor state and requests travel on independent reliable-ordered
/// channels. A mutation is authoritative only after the client has observed a
/// newer state snapshot and that observed state accounts for the requester's
/// accepted result. Each manager state advances its revision by exactly one, so
/// waiting for the immediately following revision is both correct and compact.
/// </summary>
public sealed class EditorCommandFence
{
    private long _stateVersion;
    private long _sentAtStateVersion;
    private uint _stateRevision;
    private uint _resultRevision;
    private uint _sequence;
    private bool _hasResult;
    public bool IsPending { get; private set; }

    public void Begin(uint sequence)
    {
        if (IsPending) throw new InvalidOperationException("An editor request is already pending.");
        _sequence = sequence;
        // Only state snapshots observed after this call count, so a snapshot that arrived before
        // the request was sent cannot complete it.
        _sentAtStateVersion = _stateVersion;
        _hasResult = false;
        IsPending = true;
    }

    public void ObserveState(uint revision)
    {
        _stateRevision = revision;
        // Local counter of observed snapshots, kept separate from the server revision so "seen
        // since Begin" is a plain comparison.
        _stateVersion++;
        TryComplete();
    }

    public bool AcceptResult(uint sequence, uint revision)
    {
        // Results for any other sequence, or arriving when nothing is pending, are rejected so a
        // late reply cannot complete a newer request.
        if (!IsPending || sequence != _sequence) return false;
        _hasResult = true;
        _resultRevision = revision;
        TryComplete();
        return true;
    }

    public void Cancel()
    {
        IsPending = false;
        _hasResult = false;
    }

    private void TryComplete()
    {
        if (!IsPending || !_hasResult || _stateVersion <= _sentAtStateVersion) return;
        // The observed state must be the result's revision or later.
        if (_stateRevision == _resultRevision || SequenceMath.IsNewer(_stateRevision, _resultRevision))
            Cancel();
    }
}
