/*
 * Client input records: sequenced, tick-stamped move and aim vectors, sent in batches.
 */
namespace TorlaRia.Shared.Protocol;

public record struct InputCommand(uint Sequence, uint ClientTick, NetVector2 Move, NetVector2 Aim);

public sealed record InputBatch(IReadOnlyList<InputCommand> Commands);
