/*
 * Holds a checked set of creature spawn slots plus the center point of each group they belong to,
 * and builds a default layout from dungeon geometry. CreateDefault walks three archetype
 * compositions and splits each into groups of at most EvolvingDungeonCatalog.MaxCreaturesPerGroup
 * creatures. Each creature is spread around its group's grid cell and moved to walkable ground,
 * and the result goes through the same constructor checks.
 */
namespace TorlaRia.Server.Core;

public sealed class DungeonEncounterDefinition
{
    public DungeonEncounterDefinition(
        IReadOnlyList<SpawnSlotDefinition> slots,
        IReadOnlyDictionary<byte, Shared.Protocol.NetVector2> groupCenters)
    {
        if (slots.Count == 0)
        {
            throw new ArgumentException("An encounter needs at least one spawn slot.", nameof(slots));
        }

        // Slot IDs must be unique, so a list with a repeated ID is rejected.
        if (slots.Select(slot => slot.SlotId).Distinct().Count() != slots.Count)
        {
            throw new ArgumentException("Spawn slot IDs must be unique.", nameof(slots));
        }

        // A group center may exist without any slot, but every slot's GroupId must have a center.
        if (slots.Any(slot => !groupCenters.ContainsKey(slot.GroupId)))
        {
            throw new ArgumentException("Every spawn slot must reference a group center.", nameof(groupCenters));
        }

        Slots = slots;
        GroupCenters = groupCenters;
    }

    public IReadOnlyList<SpawnSlotDefinition> Slots { get; }

    public IReadOnlyDictionary<byte, Shared.Protocol.NetVector2> GroupCenters { get; }

    public static DungeonEncounterDefinition CreateDefault(Shared.Gameplay.DungeonGeometryDefinition geometry)
    {
        var centers = new Dictionary<byte, Shared.Protocol.NetVector2>();
        // The compositions sum to 74, 74 and 112, which is 260 slots in all.
        var slots = new List<SpawnSlotDefinition>(260);
        var columnStarts = new[] { 7, 21, 35, 49 };
        var rowStarts = new[] { 6, 17, 27 };
        ushort slotId = 0;
        byte groupId = 0;
        (int Hunters, int Brutes, int Spitters, int Mages, int Shamans)[] counts =
        [
            (30, 20, 10, 8, 6),
            (30, 20, 10, 8, 6),
            (42, 26, 22, 12, 10)
        ];

        for (var groupIndex = 0; groupIndex < counts.Length; groupIndex++)
        {
            var composition = counts[groupIndex];
            var groupSize = composition.Hunters + composition.Brutes + composition.Spitters + composition.Mages + composition.Shamans;
            for (var indexInGroup = 0; indexInGroup < groupSize; indexInGroup++)
            {
                // Overflow past the group cap starts a new group, and the same quotient also picks
                // the column. With only four column starts, one composition can fill at most four
                // groups.
                var assignedGroup = (byte)(groupId + indexInGroup / EvolvingDungeonCatalog.MaxCreaturesPerGroup);
                var cell = new Shared.Simulation.GridCell(columnStarts[indexInGroup / EvolvingDungeonCatalog.MaxCreaturesPerGroup], rowStarts[groupIndex]);
                var center = geometry.Grid.CellCenter(cell);
                // Every slot in a group writes the same center, so repeated writes are harmless.
                centers[assignedGroup] = center;

                var offsetIndex = indexInGroup % EvolvingDungeonCatalog.MaxCreaturesPerGroup;
                // Spreads slots in rows of six, 72 units apart, centered horizontally on the group
                // center.
                var offset = new Shared.Protocol.NetVector2((offsetIndex % 6 - 2.5f) * 72, (offsetIndex / 6 - 2f) * 72);
                // Archetypes fill the composition in order: hunters first, then brutes, spitters,
                // mages and shamans.
                var archetype = indexInGroup < composition.Hunters
                    ? CreatureArchetype.SwiftHunter
                    : indexInGroup < composition.Hunters + composition.Brutes
                        ? CreatureArchetype.Brute
                        : indexInGroup < composition.Hunters + composition.Brutes + composition.Spitters
                            ? CreatureArchetype.Spitter
                            : indexInGroup < composition.Hunters + composition.Brutes + composition.Spitters + composition.Mages
                                ? CreatureArchetype.ArcaneMage
                                : CreatureArchetype.SupportShaman;
                var position = geometry.FindNearestWalkable(center + offset, CreatureDefinition.For(archetype).Radius);
                slots.Add(new SpawnSlotDefinition(slotId++, assignedGroup, archetype, position));
            }

            // Ceiling division moves groupId past every group used, so the next composition never
            // shares one.
            groupId = (byte)(groupId + (groupSize + EvolvingDungeonCatalog.MaxCreaturesPerGroup - 1) / EvolvingDungeonCatalog.MaxCreaturesPerGroup);
        }

        return new DungeonEncounterDefinition(slots, centers);
    }
}
