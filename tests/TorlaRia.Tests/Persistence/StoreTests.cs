using System.Text.Json;
using System.Text.Json.Nodes;
using TorlaRia.Server;
using TorlaRia.Server.Core;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Tests.Persistence;

public sealed class StoreTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("torlaria-stores-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    private static readonly PlayerInventorySnapshot Bag = new(4,
        Enumerable.Range(0, 120).Select(index => index == 0 ? new RuneStack(RuneKind.Aegis, 1, 2) : default).ToArray(),
        0, new EquippedRune[6]);

    private static readonly EvolvingProgressSnapshot Profile = new(7, 3, false,
        Array.Empty<EditableStageDefinition>(), Array.Empty<EvolvingCheckpointSnapshot>(), Bag);

    private static TargetRunJournal Journal(Guid attempt) => new(attempt, "ABC234", 7, TargetRunJournalPhase.Completed,
        DateTimeOffset.UnixEpoch, new[]
        {
            new TargetRunJournalParticipant("user:a", 1, 1, FinalRewardKind.None, true, byte.MaxValue, 4, Bag,
                false, false, 0, RuneKind.Aegis, false, new[] { new RuneStack(RuneKind.Beam) }, 0),
        }, DungeonKind.Target, false, 6);

    private static string Json<T>(T value) => JsonSerializer.Serialize(value);

    [Fact]
    public void ProgressStatsAndJournalsSurviveSaveAndLoad()
    {
        var progress = new DungeonProgressStore(Path.Combine(_root, "progress"));
        Assert.True(progress.Save("user:a", Profile));
        Assert.True(progress.TryLoad("user:a", out var loaded, out var unavailable));
        Assert.False(unavailable);
        Assert.Equal(Json(Profile), Json(loaded));

        var statsStore = new PlayerStatsStore(Path.Combine(_root, "stats"));
        var stats = PlayerStatsTracker.AddCounters(PlayerStatsSnapshot.Empty(), PlayerStatsMode.Team, 5, 2);
        Assert.True(statsStore.Save("user:a", stats));
        Assert.True(statsStore.TryLoad("user:a", out var loadedStats));
        Assert.Equal(stats, loadedStats);

        var journals = new TargetRunJournalStore(Path.Combine(_root, "journals"));
        var journal = Journal(Guid.NewGuid());
        Assert.True(journals.Save(journal));
        Assert.Equal(Json(journal), Json(Assert.Single(journals.LoadAll())));
        journals.Delete(journal.AttemptId);
        Assert.Empty(journals.LoadAll());

        var runeJournals = new EvolvingRuneRewardJournalStore(progress.RuneRewardLedgerDirectory);
        var award = new EvolvingRuneRewardJournal("user:a",
            new EvolvingRuneRewardReceipt(Guid.NewGuid(), 9, new[] { RuneKind.Beam, RuneKind.Dash }, 0, 0));
        Assert.True(runeJournals.Save(award));
        Assert.Equal(Json(award), Json(Assert.Single(runeJournals.LoadAll())));
    }

    [Fact]
    public void UnreadableProfileIsUnavailableAndLeftAsItIs()
    {
        var progress = new DungeonProgressStore(_root);
        Assert.False(progress.TryLoad("user:missing", out _, out var missingUnavailable));
        Assert.False(missingUnavailable);

        Assert.True(progress.Save("user:bad", Profile));
        var path = Directory.GetFiles(_root, "*.json").Single();
        File.WriteAllText(path, "{not-json");
        Assert.False(progress.TryLoad("user:bad", out _, out var unavailable));
        Assert.True(unavailable);

        // A newer schema still loads; whether it may be rewritten is the service's decision.
        var future = JsonSerializer.SerializeToNode(Profile)!;
        future["SchemaVersion"] = 99;
        File.WriteAllText(path, future.ToJsonString());
        Assert.True(progress.TryLoad("user:bad", out var loaded));
        Assert.Equal(99, loaded.SchemaVersion);
        Assert.Equal(future.ToJsonString(), File.ReadAllText(path));
    }

    [Fact]
    public void BlockedTemporaryFileFailsTheSaveInsteadOfThrowing()
    {
        var progress = new DungeonProgressStore(_root);
        Assert.True(progress.Save("user:a", Profile));
        var path = Directory.GetFiles(_root, "*.json").Single();
        Directory.CreateDirectory(path + ".tmp");
        Assert.False(progress.Save("user:a", Profile with { Level = 4 }));
        Assert.True(progress.TryLoad("user:a", out var kept));
        Assert.Equal(3, kept.Level);
    }

    [Theory]
    [InlineData("raw-json")]
    [InlineData("null-participants")]
    [InlineData("invalid-rune")]
    [InlineData("negative-notice")]
    [InlineData("unknown-kind")]
    public void MalformedJournalIsSkippedWithoutHidingTheOthers(string damage)
    {
        var journals = new TargetRunJournalStore(_root);
        var valid = Journal(Guid.NewGuid());
        Assert.True(journals.Save(valid));
        var id = Guid.NewGuid();
        var raw = JsonSerializer.SerializeToNode(Journal(id))!;
        switch (damage)
        {
            case "null-participants": raw["Participants"] = null; break;
            case "invalid-rune": raw["Participants"]![0]!["GuaranteedRunes"]![0]!["Kind"] = 250; break;
            case "negative-notice": raw["Participants"]![0]!["RuneNoticesDelivered"] = -1; break;
            case "unknown-kind": raw["Kind"] = 99; break;
        }
        var path = Path.Combine(_root, id.ToString("N") + ".json");
        File.WriteAllText(path, damage == "raw-json" ? "{" : raw.ToJsonString());

        Assert.Equal(valid.AttemptId, Assert.Single(journals.LoadAll()).AttemptId);
        Assert.True(File.Exists(path));
    }
}
