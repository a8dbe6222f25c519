/*
 * Settles final-dungeon rewards into a player's progress snapshot. Each victory is recorded as a
 * receipt keyed by attempt id, and the receipt's stones are then delivered into the owner's bag as
 * space allows. ApplyFinalVictory and ApplyVictory validate their input and return a snapshot
 * unchanged when its receipts or inventory fail validation. They append a receipt only for an
 * unseen attempt id, so a repeated call adds nothing but retries delivery, and both finish through
 * DrainPending. DrainPending records partial progress on each receipt, so a full bag leaves the
 * rest pending for a later call.
 */
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Server.Core;

public static class FinalDungeonRewardSettlement
{
    /// <summary>
    /// Builds the reward pool: every single kind, then every pair of singles that RuneCrafting
    /// classifies as Hybrid, all as level-one count-one stacks.
    /// </summary>
    public static RuneStack[] AllObtainableStones()
    {
        // None is excluded, as is any kind whose definition reports a different kind; sorting by
        // byte value fixes the order used for pairing below.
        RuneKind[] singles = Enum.GetValues<RuneKind>()
            .Where(kind => kind != RuneKind.None && RuneDefinition.For(kind).Kind == kind)
            .OrderBy(kind => (byte)kind)
            .ToArray();
        var stones = singles.Select(kind => new RuneStack(kind, 1, 1)).ToList();
        // Only later-indexed partners are tried, so each hybrid appears once with its lower kind
        // as primary, matching the Kind < SecondaryKind rule in IsValidReward.
        for (int first = 0; first < singles.Length; first++)
            for (int second = first + 1; second < singles.Length; second++)
                if (RuneCrafting.Classify(new RuneStack(singles[first], 1, 1), new RuneStack(singles[second], 1, 1)) == RuneCrafting.Outcome.Hybrid)
                    stones.Add(new RuneStack(singles[first], 1, 1, singles[second]));
        return stones.ToArray();
    }

    /// <summary>
    /// Used by DrainPending when the owner has no inventory yet, so the first delivery creates one
    /// with revision 1, an empty bag and no equipped runes.
    /// </summary>
    public static PlayerInventorySnapshot EmptyInventory() => new(
        1,
        new RuneStack[ProtocolConstants.RuneInventorySlotCount],
        0,
        new EquippedRune[AbilityCatalog.AbilityCount]);

    public static EvolvingProgressSnapshot ApplyFinalVictory(EvolvingProgressSnapshot personal,
        Guid attemptId, IReadOnlyList<RuneStack> runes)
    {
        if (attemptId == Guid.Empty)
            throw new ArgumentException("A victory requires an attempt id.", nameof(attemptId));
        // Rejects an empty list, any stone IsValidReward refuses, and duplicates by value
        // equality.
        if (runes.Count == 0 || runes.Any(rune => !IsValidReward(rune)) || runes.Distinct().Count() != runes.Count)
            throw new ArgumentException("A final victory requires distinct obtainable level-one stones.", nameof(runes));
        // A snapshot that fails validation is returned as is rather than throwing, so invalid
        // stored data is left alone.
        if (!HasValidReceipts(personal) || !IsValidInventory(personal.OwnerInventory))
            return personal;
        // A repeated attempt id adds no second receipt and no second title grant; it only retries
        // pending delivery.
        if (personal.FinalRewardReceipts?.Any(value => value.AttemptId == attemptId) == true)
            return DrainPending(personal);

        // The receipt starts with zero stones delivered and keeps its own copy of the list; its
        // last argument is true only when the snapshot lacked the slayer title before this
        // victory.
        var receipt = new FinalRewardReceipt(attemptId, RuneKind.None, true, 0, runes.ToArray(),
            0, true, !personal.HasDallevexSlayerTitle);

        var receipts = personal.FinalRewardReceipts?.ToList() ?? [];
        receipts.Add(receipt);
        // The receipt is committed together with the title, schema version 7 and cleared
        // PermanentRewards before delivery is attempted.
        return DrainPending(personal with
        {
            SchemaVersion = 7,
            PermanentRewards = default,
            HasDallevexSlayerTitle = true,
            FinalRewardReceipts = receipts
        });
    }

    public static EvolvingProgressSnapshot ApplyVictory(EvolvingProgressSnapshot personal,
        Guid attemptId, FinalRewardKind reward, RuneKind rune, bool blessingAlreadyApplied = false)
    {
        if (attemptId == Guid.Empty)
            throw new ArgumentException("A victory requires an attempt id.", nameof(attemptId));
        // None is allowed and means no stone is owed; any other undefined value throws.
        if (rune != RuneKind.None && !Enum.IsDefined(rune))
            throw new ArgumentOutOfRangeException(nameof(rune));
        if (!HasValidReceipts(personal) || !IsValidInventory(personal.OwnerInventory))
            return personal;

        var receipts = personal.FinalRewardReceipts?.ToList() ?? [];
        if (!receipts.Any(receipt => receipt.AttemptId == attemptId))
        {
            // The third argument is true exactly when no rune is owed, and GrantedRunes stays
            // null, so DrainPending takes the single-rune branch for this receipt.
            receipts.Add(new FinalRewardReceipt(attemptId, rune,
                rune == RuneKind.None, 0, null, 0, false, false));
            personal = personal with { FinalRewardReceipts = receipts };
        }
        return DrainPending(personal);
    }

    public static EvolvingProgressSnapshot DrainPending(EvolvingProgressSnapshot personal)
    {
        // Nothing is changed when there are no receipts or the snapshot fails validation.
        if (personal.FinalRewardReceipts is not { Count: > 0 } ||
            !HasValidReceipts(personal) || !IsValidInventory(personal.OwnerInventory))
            return personal;

        FinalRewardReceipt[] receipts =
            personal.FinalRewardReceipts.ToArray();
        PlayerInventorySnapshot inventory = personal.OwnerInventory ?? EmptyInventory();
        bool changed = false;
        for (int item = 0; item < receipts.Length; item++)
        {
            FinalRewardReceipt receipt = receipts[item];
            IReadOnlyList<RuneStack>? runes = receipt.GrantedRunes;
            if (runes is not null)
            {
                int delivered = receipt.DeliveredRuneCount;
                // Delivery resumes at DeliveredRuneCount and stops at the first stone that fits
                // nowhere. For example, with 3 granted stones, 1 delivered and room for one new
                // stack only, the second stone is added, the third fails and the count becomes 2.
                while (delivered < runes.Count && TryAddRune(inventory, runes[delivered],
                           out PlayerInventorySnapshot granted))
                {
                    inventory = granted; delivered++;
                }
                if (delivered != receipt.DeliveredRuneCount)
                {
                    receipts[item] = receipt with { DeliveredRuneCount = delivered };
                    changed = true;
                }
            }
            else if (!receipt.RuneDelivered && receipt.Rune != RuneKind.None &&
                     TryAddRune(inventory, new RuneStack(receipt.Rune, 1, 1), out PlayerInventorySnapshot granted))
            {
                inventory = granted;
                receipts[item] = receipt with { RuneDelivered = true };
                changed = true;
            }
        }
        // The snapshot is rebuilt only if something was delivered.
        return changed
            ? personal with
              {
                  SchemaVersion = 7,
                  OwnerInventory = inventory,
                  FinalRewardReceipts = receipts
              }
            : personal;
    }

    public static PlayerInventorySnapshot? ExpandLegacyInventory(PlayerInventorySnapshot? inventory)
    {
        // Only a bag of exactly 36 slots is widened; the copied stacks keep their slots and the
        // added slots stay default.
        if (inventory?.Bag is not { Count: 36 } legacy) return inventory;
        var bag = new RuneStack[ProtocolConstants.RuneInventorySlotCount];
        for (int slot = 0; slot < inventory.Bag.Count; slot++) bag[slot] = inventory.Bag[slot];
        return inventory with { Bag = bag };
    }

    public static bool IsValidInventory(PlayerInventorySnapshot? inventory)
    {
        // A missing inventory counts as valid because DrainPending creates one on demand.
        if (inventory is null) return true;
        // Both array lengths must match their constants, and every non-default bag stack must pass
        // IsValidStoredStone.
        if (inventory.Bag is not { Count: ProtocolConstants.RuneInventorySlotCount } ||
            inventory.EquippedRunes is not { Count: AbilityCatalog.AbilityCount } ||
            inventory.Bag.Any(value => value != default && !IsValidStoredStone(value)))
            return false;

        // One bit is set per occupied equipped slot, and the result must equal the stored mask;
        // for example, slots 0 and 3 occupied give 0b1001 = 9.
        ushort mask = 0;
        for (int slot = 0; slot < inventory.EquippedRunes.Count; slot++)
        {
            EquippedRune equipped = inventory.EquippedRunes[slot];
            if (equipped.IsEmpty)
            {
                // An empty entry must be fully default, with no leftover fields.
                if (equipped != default) return false;
            }
            else
            {
                // An equipped stone is checked as a one-count stack and must sit in the slot of
                // its ability's index.
                if (!IsValidStoredStone(new RuneStack(equipped.Kind, equipped.Level, 1, equipped.SecondaryKind)) ||
                    AbilityCatalog.ToIndex(RuneDefinition.For(equipped.Kind).AbilityId) != slot)
                    return false;
                mask |= (ushort)(1 << slot);
            }
        }
        return mask == inventory.EquippedRuneMask;
    }

    /// <summary>
    /// Pure stones may be level 1 or 2; any other stone must be a valid level-one hybrid reward
    /// once its count is ignored.
    /// </summary>
    private static bool IsValidStoredStone(RuneStack stone) =>
        stone != default && stone.Count > 0 &&
        (stone.IsPure
            ? Enum.IsDefined(stone.Kind) && stone.Level is 1 or 2
            : IsValidReward(stone with { Count = 1 }));

    /// <summary>
    /// Each receipt must pass IsValidReceipt, and no attempt id may appear twice.
    /// </summary>
    public static bool HasValidReceipts(EvolvingProgressSnapshot personal) =>
        personal.FinalRewardReceipts is null ||
        (personal.FinalRewardReceipts.All(IsValidReceipt) &&
         personal.FinalRewardReceipts.Select(value => value.AttemptId).Distinct().Count() ==
         personal.FinalRewardReceipts.Count);

    /// <summary>
    /// A receipt without granted stones must report zero delivered. With stones, it must hold 1 to
    /// 255 distinct valid rewards, and the delivered count must lie within the list.
    /// </summary>
    public static bool IsValidReceipt(FinalRewardReceipt? receipt) =>
        receipt is not null && receipt.AttemptId != Guid.Empty &&
        (receipt.Rune == RuneKind.None || Enum.IsDefined(receipt.Rune)) &&
        receipt.DeliveredRuneCount >= 0 &&
        (receipt.GrantedRunes is null
            ? receipt.DeliveredRuneCount == 0
            : receipt.GrantedRunes.Count is > 0 and <= 255 &&
              receipt.DeliveredRuneCount <= receipt.GrantedRunes.Count &&
              receipt.GrantedRunes.All(IsValidReward) &&
              receipt.GrantedRunes.Distinct().Count() == receipt.GrantedRunes.Count);

    /// <summary>
    /// Accepts only level-one count-one stacks: either a defined single kind, or a hybrid whose
    /// primary is lower than its secondary. The reversed pair of the same hybrid is rejected.
    /// </summary>
    public static bool IsValidReward(RuneStack rune) => rune is { Level: 1, Count: 1 } &&
        Enum.IsDefined(rune.Kind) && (rune.SecondaryKind == RuneKind.None ||
            (rune.Kind < rune.SecondaryKind && Enum.IsDefined(rune.SecondaryKind) &&
             RuneCrafting.Classify(new RuneStack(rune.Kind, 1, 1),
                new RuneStack(rune.SecondaryKind, 1, 1)) ==
                RuneCrafting.Outcome.Hybrid));

    /// <summary>
    /// Works on a copy of the bag. It adds one to the first matching stack below 255; otherwise it
    /// places the stone in the first empty slot, and it fails when the bag has the wrong size or no
    /// slot is free.
    /// </summary>
    internal static bool TryAddRune(PlayerInventorySnapshot inventory, RuneStack rune,
        out PlayerInventorySnapshot granted)
    {
        granted = inventory;
        if (inventory.Bag.Count != ProtocolConstants.RuneInventorySlotCount) return false;
        RuneStack[] bag = inventory.Bag.ToArray();
        int match = Array.FindIndex(bag, stack => stack.Kind == rune.Kind &&
                                                   stack.SecondaryKind == rune.SecondaryKind &&
                                                   stack.Level == rune.Level && stack.Count < 255);
        // The stone's own Count is ignored; a match always gains exactly one, so a stack at 254
        // reaches 255 and the next identical stone needs a new slot.
        if (match >= 0) bag[match] = bag[match] with { Count = (byte)(bag[match].Count + 1) };
        else
        {
            int empty = Array.FindIndex(bag, stack => stack.IsEmpty);
            if (empty < 0) return false;
            bag[empty] = rune;
        }
        // The revision advances on each successful add and wraps on overflow instead of throwing.
        granted = inventory with { Revision = unchecked(inventory.Revision + 1), Bag = bag };
        return true;
    }
}
