/*
 * Client network-quality report, plus a probe pair whose reply carries the same sequence and
 * client timestamp fields as the probe.
 */
namespace TorlaRia.Shared.Protocol;

public record struct NetworkQualityReportMessage(
    uint Sequence,
    float LossPercent,
    float JitterMsec,
    ushort DroppedPackets,
    float DecodeP95Msec,
    float ProbeRttMsec,
    float InputAckRttMsec,
    float SnapshotAgeMsec,
    ushort InboxDepth,
    float ExtrapolationPercent);

public record struct NetworkProbeMessage(uint Sequence, ulong ClientTimestampMsec);

public record struct NetworkProbeReplyMessage(uint Sequence, ulong ClientTimestampMsec);
