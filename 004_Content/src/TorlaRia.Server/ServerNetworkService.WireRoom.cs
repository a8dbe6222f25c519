/*
 * Connects one room's world to the service's shared handlers. Every lambda captures its room, so a
 * single set of handlers can serve many rooms and still act on the room that raised the call.
 */
using Godot;

namespace TorlaRia.Server;

public partial class ServerNetworkService : Node
{
    // Every world callback runs its handler inside the room's context (_contextRoom).
    private void WireRoom(RoomRuntime room)
    {
        var world = room.World;
        // Handlers added with += accumulate, so each room is wired once; a second call would run
        // every event handler twice.
        world.SnapshotReady += snapshot => InRoom(room, () => OnSnapshotReady(snapshot));
        // Assigned rather than added because the world reads a send result back; the lambda hands
        // the handler's result through InRoom, and assigning replaces any earlier handler.
        world.EntityBaselineReady = (playerId, batch) => InRoom(room, () => OnEntityBaselineReady(playerId, batch));
        world.EntityExitReady += (playerId, batch) => InRoom(room, () => OnEntityExitReady(playerId, batch));
        // The result returned here decides whether the world sends the chunk, skips it or stops
        // sending to this player.
        world.EntitySnapshotAdmissionRequested = (playerId, bytes, priority) =>
            InRoom(room, () => OnEntitySnapshotAdmissionRequested(playerId, bytes, priority));
        world.EntitySnapshotReady = (playerId, batch) => InRoom(room, () => OnEntitySnapshotReady(playerId, batch));
        world.AbilityResolvedReady += (playerId, message) => InRoom(room, () => OnAbilityResolvedReady(playerId, message));
        world.DungeonStateReady += (playerId, message) => InRoom(room, () => OnDungeonStateReady(playerId, message));
        world.DungeonEditorStateReady += (playerId, message) =>
            InRoom(room, () => OnDungeonEditorStateReady(playerId, message));
        world.DungeonEditorResultReady += (playerId, message) =>
            InRoom(room, () => OnDungeonEditorResultReady(playerId, message));
        world.RuneEffectsReady += (playerId, batch) => InRoom(room, () => OnRuneEffectsReady(playerId, batch));
        world.CombatEventsReady += (playerId, batch) => InRoom(room, () => OnCombatEventsReady(playerId, batch));
        world.InventoryStateReady += (playerId, state) => InRoom(room, () => OnInventoryStateReady(playerId, state));
        world.CoopActionResultReady += (playerId, result) => InRoom(room, () => OnCoopActionResultReady(playerId, result));
        world.CombatEventObserved += combatEvent => InRoom(room, () => OnCombatEventObserved(combatEvent));
        world.RunCompleted += record => InRoom(room, () => OnRunCompleted(record));
        world.EvolvingRuneRewardReady += (playerId, receipt) =>
            InRoom(room, () => OnEvolvingRuneRewardReady(playerId, receipt));
        // Assigned as well, so only the latest handler is kept.
        world.PersistRuneRewardEntitlements = awards => InRoom(room, () => TryCommitRuneRewardEntitlements(awards));
    }
}
