/*
 * Records evolving-rune reward receipts on a progress snapshot and moves their runes into the
 * owner's inventory, tracking per receipt how many runes have been delivered. Apply checks a fresh
 * award, stores it once per AttemptId, then calls DrainPending, which walks every receipt and adds
 * its undelivered runes until the inventory refuses one. If the receipt list or inventory is
 * invalid, the snapshot is returned as is rather than an exception being thrown. Results are new
 * snapshot copies made with record `with` expressions.
 */
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Server.Core;

public static class EvolvingRuneRewardSettlement
{
    /// <summary>
    /// Counts must chain as NotifiedCount &lt;= DeliveredCount &lt;= Runes.Count &lt;=
    /// RuneDropSlotCount, with at least one rune. For example, 3 runes with 2 delivered and 1
    /// notified passes, but 3 notified does not.
    /// </summary>
    public static bool IsValid(EvolvingRuneRewardReceipt? receipt) =>
        receipt is not null && receipt.AttemptId != Guid.Empty &&
        receipt.Runes is { Count: > 0 and <= ProtocolConstants.RuneDropSlotCount } &&
        receipt.Runes.All(rune => rune != RuneKind.None &&
                                  Enum.IsDefined(rune)) &&
        receipt.DeliveredCount is >= 0 and <= ProtocolConstants.RuneDropSlotCount &&
        receipt.DeliveredCount <= receipt.Runes.Count &&
        receipt.NotifiedCount >= 0 && receipt.NotifiedCount <= receipt.DeliveredCount;

    /// <summary>
    /// A missing list counts as valid. A single duplicate AttemptId makes the whole list invalid,
    /// which blocks both Apply and DrainPending.
    /// </summary>
    public static bool HasValidReceipts(EvolvingProgressSnapshot profile) =>
        profile.EvolvingRuneRewardReceipts is not { } plan ||
        plan.All(IsValid) && plan.Select(value => value.AttemptId).Distinct().Count() == plan.Count;
    /// <summary>
    /// Example: receipts with 3 runes and 1 delivered, plus 2 runes and 2 delivered, give 2
    /// pending.
    /// </summary>
    public static int PendingCount(EvolvingProgressSnapshot profile) =>
        profile.EvolvingRuneRewardReceipts?.Sum(receipt => receipt.Runes.Count - receipt.DeliveredCount) ?? 0;

    public static EvolvingProgressSnapshot Apply(
        EvolvingProgressSnapshot profile,
        EvolvingRuneRewardReceipt award)
    {
        // New awards must start at zero so that delivery progress is only ever set by
        // DrainPending.
        if (!IsValid(award) || award.DeliveredCount != 0 || award.NotifiedCount != 0)
            throw new ArgumentException("Expected an undelivered valid award.", nameof(award));
        if (!HasValidReceipts(profile) ||
            !FinalDungeonRewardSettlement.IsValidInventory(profile.OwnerInventory))
            return profile;
        var plan = profile.EvolvingRuneRewardReceipts?.ToList() ?? [];
        var existing = plan.FirstOrDefault(receipt => receipt.AttemptId == award.AttemptId);
        // Replaying the same AttemptId only retries delivery. A different RunId or rune sequence
        // throws instead of changing what was granted.
        if (existing is not null)
        {
            if (existing.RunId != award.RunId ||
                !existing.Runes.SequenceEqual(award.Runes))
                throw new InvalidOperationException(
                    "Reward identity cannot change its entitlement.");
            return DrainPending(profile);
        }
        plan.Add(award);
        return DrainPending(profile with
        {
            SchemaVersion = 7,
            EvolvingRuneRewardReceipts = plan
        });
    }

    /// <summary>
    /// Idempotently converts every persisted pending reward into owner's
    /// inventory once. Repeated calls never deliver the same rune twice.
    /// </summary>
    public static EvolvingProgressSnapshot DrainPending(EvolvingProgressSnapshot profile)
    {
        if (!HasValidReceipts(profile) ||
            !FinalDungeonRewardSettlement.IsValidInventory(profile.OwnerInventory) ||
            profile.EvolvingRuneRewardReceipts is not { Count: > 0 })
            return profile;
        var receipts = profile.EvolvingRuneRewardReceipts.ToArray();
        // A null inventory is drained into a fresh empty one.
        var inventory = profile.OwnerInventory ??
                        FinalDungeonRewardSettlement.EmptyInventory();
        var changed = false;
        for (var index = 0; index < receipts.Length; index++)
        {
            var receipt = receipts[index];
            var delivered = receipt.DeliveredCount;
            for (;
                 delivered < receipt.Runes.Count;)
            {
                // Each rune is added as a stack of one. On the first refusal, this receipt stops,
                // and its remaining runes stay pending for a later drain.
                if (!FinalDungeonRewardSettlement.TryAddRune(
                        inventory!,
                        new RuneStack(receipt.Runes[delivered], 1, 1, RuneKind.None),
                        out var nextInventory))
                    break;
                inventory = nextInventory;
                delivered++;
            }
            if (delivered != receipt.DeliveredCount)
            {
                // Only receipts whose count moved are rewritten. If none moved, the original
                // snapshot instance is returned.
                receipts[index] = receipt with { DeliveredCount = delivered };
                changed = true;
            }
        }
        if (!changed) return profile;
        return profile with
        {
            OwnerInventory = inventory,
            EvolvingRuneRewardReceipts = receipts,
            SchemaVersion = 7
        };
    }
}
