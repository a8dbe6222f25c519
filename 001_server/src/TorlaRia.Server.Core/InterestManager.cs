/*
 * Tracks, for each peer, which simulation entities lie near that peer's observer point, and
 * reports each update as sorted id lists of entered, left and still-relevant entities. All peers
 * share one index that maps ids to snapshots and groups snapshots into square grid cells. That
 * index is rebuilt only when a different list instance arrives. Hysteresis limits flicker: an
 * entity joins inside EnterRadius but drops out only beyond ExitRadius. Per-peer state lasts
 * between updates until RemovePeer, Clear or Reset.
 */
using System;
using System.Collections.Generic;
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Server.Core;

public sealed class InterestManager
{
    public const float EnterRadius = 1024f;
    public const float ExitRadius = 1280f;
    /// <summary>
    /// With ExitRadius 1280 and 256-unit cells, an observer at X 100 scans cells Cell(-1180) = -5
    /// through Cell(1380) = 5, which is 11 cells per axis.
    /// </summary>
    public const float SpatialCellSize = 256f;
    private readonly Dictionary<long, PeerInterestState> _relevantByPeer = [];
    private readonly Dictionary<(int X, int Y), List<SimulationEntitySnapshot>> _spatial = [];
    private readonly Stack<List<SimulationEntitySnapshot>> _bucketPool = [];
    private readonly Dictionary<uint, SimulationEntitySnapshot> _byId = new(640);
    private IReadOnlyList<SimulationEntitySnapshot> _indexedSource;
    /// <summary>
    /// Clearing the remembered source forces a rebuild, so a list that is reused and changed in
    /// place is re-indexed.
    /// </summary>
    public void BeginSnapshot(IReadOnlyList<SimulationEntitySnapshot> entities)
    {
        _indexedSource = null;
        EnsureIndex(entities);
    }
    public InterestUpdate Update(long peerId, NetVector2 observer, IReadOnlyList<SimulationEntitySnapshot> entities)
    {
        var buffers = new InterestUpdateBuffers();
        Update(peerId, observer, entities, buffers);
        return new InterestUpdate(buffers.Entered.ToArray(), buffers.Left.ToArray(), buffers.Relevant.ToArray());
    }
    public void Update(long peerId, NetVector2 observer, IReadOnlyList<SimulationEntitySnapshot> entities, InterestUpdateBuffers buffers)
    {
        buffers.Clear();
        EnsureIndex(entities);
        if (!_relevantByPeer.TryGetValue(peerId, out var state))
        {
            state = new PeerInterestState();
            _relevantByPeer.Add(peerId, state);
        }
        var candidates = state.Candidates;
        candidates.Clear();
        // The cell box covers the whole ExitRadius square, so every entity within either radius
        // becomes a candidate; the distance test below trims the corners.
        int x0 = Cell(observer.X - ExitRadius), x1 = Cell(observer.X + ExitRadius), y0 = Cell(observer.Y - ExitRadius), y1 = Cell(observer.Y + ExitRadius);
        for (int cy = y0; cy <= y1; cy++) for (int cx = x0; cx <= x1; cx++)
                if (_spatial.TryGetValue((cx, cy), out var bucket)) foreach (var entity in bucket) candidates.Add(entity.EntityId);
        var next = state.Next; next.Clear();
        // An entity that is already relevant is tested against ExitRadius, and a new one against
        // EnterRadius, comparing squared lengths. At distance 1100 a new entity stays out, but one
        // already relevant stays in.
        foreach (var entityId in candidates) { var entity = _byId[entityId]; float radius = state.Relevant.Contains(entityId) ? ExitRadius : EnterRadius; var delta = entity.Position - observer; if (delta.LengthSquared <= radius * radius) next.Add(entityId); }
        foreach (var entityId in next) if (!state.Relevant.Contains(entityId)) buffers.Entered.Add(entityId);
        foreach (var entityId in state.Relevant) if (!next.Contains(entityId) || !_byId.ContainsKey(entityId)) buffers.Left.Add(entityId);
        foreach (var entityId in next) buffers.Relevant.Add(entityId);
        // Sorting gives a deterministic order; then next replaces the peer's relevant set for the
        // following call.
        buffers.Entered.Sort(); buffers.Left.Sort(); buffers.Relevant.Sort(); state.Relevant.Clear(); state.Relevant.UnionWith(next);
    }
    public bool IsRelevant(long peerId, uint entityId) => _relevantByPeer.TryGetValue(peerId, out var state) && state.Relevant.Contains(entityId);
    public void RemovePeer(long peerId) => _relevantByPeer.Remove(peerId);
    /// <summary>
    /// Forgets peer state only and keeps the spatial index, unlike Reset.
    /// </summary>
    public void Clear() => _relevantByPeer.Clear();
    public void Reset()
    {
        _relevantByPeer.Clear();
        _indexedSource = null;
        _byId.Clear();
        ReturnSpatialBuckets();
        _spatial.Clear();
    }
    private void EnsureIndex(IReadOnlyList<SimulationEntitySnapshot> entities)
    {
        // Compares by reference, not content, so repeated calls with the same list within a
        // snapshot reuse the index.
        if (ReferenceEquals(_indexedSource, entities)) return;
        _indexedSource = entities;
        ReturnSpatialBuckets();
        _spatial.Clear();
        _byId.Clear();
        foreach (var entity in entities)
        {
            // With duplicate ids the last snapshot wins here, yet both land in buckets; the id is
            // then a candidate twice, but next is a set and both tests use this last snapshot.
            _byId[entity.EntityId] = entity;
            var value = (Cell(entity.Position.X), Cell(entity.Position.Y));
            if (!_spatial.TryGetValue(value, out var bucket))
            {
                // Buckets from earlier rebuilds are reused from the pool before new lists are
                // allocated.
                bucket = _bucketPool.Count > 0 ? _bucketPool.Pop() : new List<SimulationEntitySnapshot>(8);
                _spatial.Add(value, bucket);
            }
            bucket.Add(entity);
        }
    }
    private void ReturnSpatialBuckets()
    {
        foreach (var bucket in _spatial.Values) { bucket.Clear(); _bucketPool.Push(bucket); }
    }
    /// <summary>
    /// Floor rather than truncation keeps negatives in the lower cell: -1 maps to cell -1, not 0.
    /// </summary>
    private static int Cell(float value) => (int)MathF.Floor(value / SpatialCellSize);
    /// <summary>
    /// Next and Candidates are cleared and refilled on each update instead of being allocated anew.
    /// </summary>
    private sealed class PeerInterestState { public readonly HashSet<uint> Relevant = []; public readonly HashSet<uint> Next = []; public readonly List<uint> Candidates = new(640); }
}
