/*
 * Holds one connected peer's server-side state: who it is, its input and ability rate limits, its
 * snapshot byte budgets and the baselines and ability results still outstanding.
 */
using System.Collections.Generic;
using Godot;
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Server;

public partial class ServerNetworkService : Node
{
    // Fields of the per-peer state whose behaviour lives in TorlaRiaServer/Scripts/ServerNetworkService.cs.
    private sealed partial class PeerInputState
    {
        /// <summary>
        /// Identity fields are init-only, so they are fixed once the state is created.
        /// </summary>
        public string DisplayName { get; init; } = string.Empty;
        public string SessionToken { get; init; } = string.Empty;
        public GolgufusIdentity Identity { get; init; } = null!;
        /// <summary>
        /// Starts at 15 ticks and can only be changed from inside this class.
        /// </summary>
        public uint InputHoldTicks { get; private set; } = 15;
        // Token buckets start full: 24 KiB at 64 KiB/s, priority 48 KiB at 96 KiB/s.
        private double _snapshotTokens = 24576;
        private double _prioritySnapshotTokens = 49152;
        /// <summary>
        /// Room for 120 input gap samples, allocated once per peer.
        /// </summary>
        private readonly double[] _inputGapSamples = new double[120];
        private readonly InputRateLimiter _inputRateLimiter = new(ProtocolConstants.MaxInputPacketsPerSecond);
        private readonly InputRateLimiter _abilityRateLimiter = new(ProtocolConstants.MaxAbilityPacketsPerSecond);
        /// <summary>
        /// Each peer has its own controller, so quality streaks never mix between peers.
        /// </summary>
        private readonly NetworkQualityController _networkQuality = new();
        /// <summary>
        /// Each pending baseline records its run, batch sequence and the time it was sent.
        /// </summary>
        private readonly List<(uint RunId, uint BatchSequence, ulong SentAtMsec)> _pendingBaselines = new();
        private readonly HashSet<uint> _pendingAbilitySequences = new();
        private readonly List<(AbilityResolvedMessage Message, ulong StoredAtMsec)> _abilityResults = new();
    }
}
