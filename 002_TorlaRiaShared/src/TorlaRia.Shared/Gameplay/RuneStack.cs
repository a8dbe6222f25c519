namespace TorlaRia.Shared.Gameplay;

/// <summary>One bag cell: a pure rune, or a hybrid when <see cref="SecondaryKind"/> is set.</summary>
public record struct RuneStack(RuneKind Kind, byte Level = 1, byte Count = 1, RuneKind SecondaryKind = RuneKind.None)
{
    public readonly bool IsEmpty => Kind == RuneKind.None || Count == 0;
    public readonly bool IsHybrid => SecondaryKind != RuneKind.None;
    public readonly bool IsPure => !IsEmpty && !IsHybrid;
}
