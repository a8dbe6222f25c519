namespace TorlaRia.Shared.Protocol;

public enum PartyActivityKind : byte
{
    TestRun = 1,
    ProgressionRun = 2,
    CheckpointRun = 3,
    TargetRun = 4,
}
