/*
 * Builds each replication round from the simulation's entities. It publishes the players' world
 * snapshot, feeds the entity list into the InterestManager, then for each connected player sends
 * exits, baselines and entity snapshots, in that order, through the world's delegates. The
 * current, killed and terminated sets and the last positions are shared by those sends and reset
 * at the end of the round. A peer's mode only changes how many chunks go out. A failed baseline
 * clears the peer's interest, so its entities enter again next round.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using TorlaRia.Server.Core;
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Server;

// 20 Hz replication: the players' WorldSnapshot, then per player the entities of its interest area through
// the core InterestManager: baselines for entered entities, exits for left ones and chunked entity snapshots
// (nearest chunk first and always sent; the rest thinned by the peer's SnapshotNetworkMode).
public partial class ServerWorld
{
    private readonly InterestManager _interest = new();
    private readonly InterestUpdateBuffers _interestBuffers = new();
    /// <summary>
    /// A player without an entry reads the enum's default value.
    /// </summary>
    private readonly Dictionary<long, SnapshotNetworkMode> _snapshotModes = new();
    private readonly Dictionary<uint, SimulationEntitySnapshot> _currentEntities = new();
    private readonly Dictionary<uint, NetVector2> _lastEntityPositions = new();
    private readonly HashSet<uint> _killedEntities = new();
    private readonly HashSet<uint> _terminatedEntities = new();
    private uint _snapshotRound;

    public void SetSnapshotNetworkMode(long playerId, SnapshotNetworkMode mode) => _snapshotModes[playerId] = mode;

    // Forgetting the player's interest makes every relevant entity enter again on the next snapshot.
    public void RequestFullBaseline(long playerId) => _interest.RemovePeer(playerId);

    /// <summary>
    /// The interest and the mode are dropped together, so a returning player starts from a full
    /// baseline and default mode.
    /// </summary>
    private void ForgetReplication(long playerId)
    {
        _interest.RemovePeer(playerId);
        _snapshotModes.Remove(playerId);
    }

    // Players always see each other's combat; creature and projectile events only inside their interest area.
    private bool IsVisibleTo(long playerId, uint sourceEntityId, uint targetEntityId)
        => (sourceEntityId & 0x80000000u) != 0 || (targetEntityId & 0x80000000u) != 0 ||
           _interest.IsRelevant(playerId, sourceEntityId) || _interest.IsRelevant(playerId, targetEntityId);

    private void PublishSnapshots()
    {
        var runId = RunId;
        var players = new List<PlayerSnapshot>(_players.Count);
        foreach (var (playerId, player) in _players)
        {
            if (_simulation.TryGetPlayer(playerId, out var combat))
                players.Add(player.CreateSnapshot(combat));
        }
        // Sent every round, even when no player is connected, before any entity work.
        SnapshotReady?.Invoke(new WorldSnapshot(runId, ServerTick, players));

        _snapshotRound++;
        var entities = _simulation.EntitySnapshots();
        // BeginSnapshot takes the round's entity list before any per-player Update uses it.
        _interest.BeginSnapshot(entities);
        _currentEntities.Clear();
        foreach (var entity in entities)
            _currentEntities[entity.EntityId] = entity;
        foreach (var (playerId, player) in _players)
        {
            // Players without a transport are skipped and their interest is left as it was.
            if (!player.TransportConnected)
                continue;
            var observer = ToNet(player.GlobalPosition);
            _interest.Update(playerId, observer, entities, _interestBuffers);
            SendExits(runId, playerId);
            if (!SendBaselines(runId, playerId))
            {
                // Not delivered: the entities enter again on the next snapshot.
                _interest.RemovePeer(playerId);
                // Skips this player's entity snapshots for the round.
                continue;
            }
            SendEntitySnapshots(runId, playerId, observer);
        }
        // Positions are kept after all players are served, so an entity missing next round still
        // exits at its position from this round.
        _lastEntityPositions.Clear();
        foreach (var entity in entities)
            _lastEntityPositions[entity.EntityId] = entity.Position;
        _killedEntities.Clear();
        _terminatedEntities.Clear();
    }

    private void SendExits(uint runId, long playerId)
    {
        // Terminated entities get no exit. Killed ones exit as Killed. The position comes from
        // this round, else the last round, else the default.
        var exits = _interestBuffers.Left
            .Where(entityId => !_terminatedEntities.Contains(entityId))
            .Select(entityId => new EntityExit(
                entityId,
                ServerTick,
                _killedEntities.Contains(entityId) ? EntityExitReason.Killed : EntityExitReason.InterestLeave,
                _currentEntities.TryGetValue(entityId, out var entity)
                    ? entity.Position
                    : _lastEntityPositions.GetValueOrDefault(entityId),
                default));
        SendInChunks(exits, ProtocolConstants.MaxEntityExitsPerPacket,
            chunk => EntityExitReady?.Invoke(playerId, new EntityExitBatch(runId, chunk)));
    }

    private bool SendBaselines(uint runId, long playerId)
    {
        foreach (var chunk in _interestBuffers.Entered.Chunk(ProtocolConstants.MaxEntityBaselinesPerPacket))
        {
            var baselines = chunk.Select(entityId => Baseline(_currentEntities[entityId])).ToArray();
            // With no handler attached the send counts as PeerUnavailable.
            var result = EntityBaselineReady?.Invoke(playerId, new EntityBaselineBatch(runId, ServerTick, baselines, 0))
                ?? SnapshotSendResult.PeerUnavailable;
            // Stops at the first failed chunk; earlier chunks may have gone out, but the caller's
            // RemovePeer makes all of them enter again.
            if (result != SnapshotSendResult.Sent)
                return false;
        }
        return true;
    }

    private void SendEntitySnapshots(uint runId, long playerId, NetVector2 observer)
    {
        // Nearest first by squared distance, so the always-sent first chunk holds the closest
        // entities.
        var relevant = _interestBuffers.Relevant
            .Select(entityId => _currentEntities[entityId])
            .OrderBy(entity => (entity.Position - observer).LengthSquared)
            .ToArray();
        if (relevant.Length == 0)
            return;
        var every = _snapshotModes.GetValueOrDefault(playerId) switch
        {
            SnapshotNetworkMode.Recovery => 2u,
            SnapshotNetworkMode.Constrained => 4u,
            _ => 1u,
        };
        var chunks = relevant.Chunk(ProtocolConstants.MaxEntitySnapshotsPerPacket).ToArray();
        // Recovery sends every chunk on even rounds and only the nearest on others; Constrained
        // sends all on every fourth round. With 3 chunks in Constrained, rounds 4 and 8 send 3 and
        // the rest send 1, and the batch then reports a count of 1.
        var chunkCount = _snapshotRound % every == 0 ? chunks.Length : 1;
        for (var index = 0; index < chunkCount; index++)
        {
            var batch = new EntitySnapshotBatch(runId, ServerTick,
                chunks[index].Select(Snapshot).ToArray(), (byte)index, (byte)chunkCount, 1);
            // Header, batch fields and 23 bytes per entity, as PacketCodec.EncodeEntitySnapshot writes them.
            var bytes = 7 + 12 + batch.Entities.Count * 23;
            // Only the first chunk asks for admission with priority.
            var admission = EntitySnapshotAdmissionRequested?.Invoke(playerId, bytes, index == 0)
                ?? SnapshotSendResult.PeerUnavailable;
            // PeerUnavailable ends the round for this player; any other result that is not Sent
            // skips only this chunk and tries the next.
            if (admission == SnapshotSendResult.PeerUnavailable)
                return;
            if (admission == SnapshotSendResult.Sent)
                EntitySnapshotReady?.Invoke(playerId, batch);
        }
    }

    /// <summary>
    /// The rune pair is looked up from the simulation for each entity; all other fields are copied
    /// from the entity snapshot.
    /// </summary>
    private EntityBaseline Baseline(SimulationEntitySnapshot entity)
    {
        var (primary, secondary) = _simulation.GetEntityRunePair(entity.EntityId);
        return new EntityBaseline(entity.EntityId, entity.Kind, (byte)entity.Archetype, entity.VisualId,
            entity.Position, entity.MaxHealth, entity.Radius, entity.OwnerEntityId, entity.AbilityId, entity.SpawnTick,
            entity.EndTick, entity.Velocity, primary, secondary);
    }

    private static EntitySnapshot Snapshot(SimulationEntitySnapshot entity) => new(
        entity.EntityId, entity.Kind, entity.Position, entity.Velocity, entity.Health, (byte)entity.State,
        entity.Facing, entity.StatusFlags, entity.StatusEndTick, entity.Extent);
}
