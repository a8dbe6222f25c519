/*
 * Builds dungeon rune requirement views from requirement text, and for unmet requirements suggests
 * an editor mutation by matching fixed phrases in that text. It also declares small record structs
 * for pending creature views, buffered entity snapshots and audio source details, plus a ten-entry
 * player color palette.
 */
using TorlaRia.Shared;
using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.Simulation;
using EvreLor.Audio;
using EvreLor.Presentation;
using EvreLor.UI;
using Godot;
using System;
using System.Linq;

namespace EvreLor.Gameplay;

public partial class ClientWorld : Node2D
{
    /// <summary>
    /// A met requirement never gets a mutation; an unmet one gets whatever RuneVentureText parses,
    /// which can still be null.
    /// </summary>
    internal static DungeonRuneRequirementView Rune(string text, bool met)
    {
        return new(text, met, met ? null : RuneVentureText(text));
    }

    internal static DungeonEditorMutation? RuneVentureText(string text)
    {
        // Markers are checked in order 1, 2, 3, so the first one found sets the phase; text with
        // none gives phase 0 and no mutation.
        var phase = text.Contains("Aşama 1", StringComparison.Ordinal)
            ? (byte)1 : text.Contains("Aşama 2", StringComparison.Ordinal)
                ? (byte)2 : text.Contains("Aşama 3", StringComparison.Ordinal)
                    ? (byte)3 : (byte)0;
        if (phase == 0) return null;
        // Arms are tried top to bottom and the first phrase found wins. For example, text holding
        // both the fortify phrase and "hasarı" maps to Fortify at cost 30. Only the fast-creature
        // phrase ignores case. A phase 2 heavy-creature text containing "30" anywhere gives
        // HeavyCreature, phase 2, cost 30; without "30" the cost is 24.
        var (kind, cost) = text switch
        {
            _ when text.Contains("Hız Baskısı", StringComparison.Ordinal) => (DungeonEditorMutationKind.Haste, 20),
            _ when text.Contains("Dayanıklılık Zırhı", StringComparison.Ordinal) => (DungeonEditorMutationKind.Fortify, 30),
            _ when text.Contains("Hasar Çılgınlığı", StringComparison.Ordinal) => (DungeonEditorMutationKind.Frenzy, 30),
            _ when text.Contains("Agresif Saldırı", StringComparison.Ordinal) => (DungeonEditorMutationKind.Aggression, 20),
            _ when text.Contains("Tehlike sıklığı", StringComparison.Ordinal) => (DungeonEditorMutationKind.HazardFrequency, 15),
            _ when text.Contains("hasarı", StringComparison.Ordinal) => (DungeonEditorMutationKind.HazardDamage, 15),
            _ when text.Contains("Hızlı avcı", StringComparison.OrdinalIgnoreCase) => (DungeonEditorMutationKind.FastCreature, 36),
            _ when text.Contains("Ağır yaratık", StringComparison.Ordinal) => (DungeonEditorMutationKind.HeavyCreature, text.Contains("30", StringComparison.Ordinal) ? 30 : 24),
            _ when text.Contains("Menzilli", StringComparison.Ordinal) => (DungeonEditorMutationKind.RangedCreature, 14),
            _ when text.Contains("Büyücü", StringComparison.Ordinal) => (DungeonEditorMutationKind.MageCreature, text.Contains("14", StringComparison.Ordinal) ? 14 : 12),
            _ when text.Contains("Şaman", StringComparison.Ordinal) => (DungeonEditorMutationKind.ShamanCreature, 10),
            _ when text.Contains("Elit oranı", StringComparison.Ordinal) => (DungeonEditorMutationKind.Elite, 10),
            _ when text.Contains("Yan skill", StringComparison.Ordinal) => (DungeonEditorMutationKind.SideSkill, 20),
            _ when text.Contains("İyileşme azalt", StringComparison.Ordinal) => (DungeonEditorMutationKind.HealDropReduction, 20),
            _ => (DungeonEditorMutationKind.FastCreature, -1)
        };
        // The default arm's cost of -1 marks "no phrase matched" and turns into null here; the
        // third constructor argument is always 0.
        return cost < 0 ? null : new DungeonEditorMutation(kind, phase, 0, cost);
    }

    private readonly record struct PendingCreatureView(uint EntityId, uint ServerTick);
    private readonly record struct BufferedEntitySnapshot(ulong ExpiresAtMsec, uint ServerTick, EntitySnapshot Snapshot);
    private readonly record struct AudioSourceInfo(uint Id, EntityKind Kind, uint OwnerEntityId, bool Ranked, bool RankKnown, double Expires);
    /// <summary>
    /// Ten colors parsed from hex strings.
    /// </summary>
    private static readonly Color[] PlayerColors =
    [
        new("46d9ff"), new("ff5f76"), new("73ef88"), new("ffd166"), new("b68cff"),
        new("ff9f43"), new("55efc4"), new("fd79a8"), new("74b9ff"), new("a3cb38")
    ];
}
