/*
 * A Godot node that points the progress, stats and run-ledger directories at subfolders of a
 * required QA root. It then either writes encoded editor-state fixture files or retries one
 * account's durable rewards and reloads that account. The retry builds a throwaway
 * ServerNetworkService and reaches its non-public retry method and leaderboard field by
 * reflection, so renaming either member breaks this tool only at run time. Failed checks and
 * reflection lookups throw, and the single catch turns any exception into an error print and exit
 * code 1.
 */
using System.Reflection;
using TorlaRia.Networking;
using TorlaRia.Server.Core;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using Godot;
using FileAccess = Godot.FileAccess;
using Environment = System.Environment;

namespace TorlaRia.Server.Tools;

/// <summary>Development-only durable reward fixture and reward retry entry point.</summary>
public partial class EvolvingRewardPersistenceQa : Node
{
    // Without arguments writes the editor reward fixtures; with --retry-owner=<id> retries that account's
    // durable rune rewards through a fresh service and checks the account still loads.
    public override void _Ready()
    {
        try
        {
            string root = Environment.GetEnvironmentVariable("DALLEVEX_REWARD_QA_DIR") ??
                          throw new InvalidOperationException("DALLEVEX_REWARD_QA_DIR is required.");
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("DALLEVEX_PROGRESS_DIR", Path.Combine(root, "progress"));
            Environment.SetEnvironmentVariable("DALLEVEX_STATS_DIR", Path.Combine(root, "stats"));
            Environment.SetEnvironmentVariable("DALLEVEX_TARGET_RUN_LEDGER_DIR", Path.Combine(root, "journals"));
            // Takes the first matching user argument and slices off the prefix. A bare
            // "--retry-owner=" yields an empty owner, which still takes the retry branch.
            string? owner = OS.GetCmdlineUserArgs()
                .FirstOrDefault(argument => argument.StartsWith("--retry-owner=", StringComparison.Ordinal))?
                ["--retry-owner=".Length..];
            if (owner is null)
            {
                WriteEditorFixtures(root);
                GD.Print("EVOLVING_REWARD_FIXTURES_WRITTEN root=" + root);
            }
            else
            {
                Retry(owner);
                // A new store is used for the check after the retry. Load throws if the account
                // does not load, so PASSED is printed only on success, and a null receipts list
                // prints 0.
                var settled = Load(new DungeonProgressStore(null), owner);
                GD.Print($"EVOLVING_REWARD_RETRY_PASSED owner={owner} receipts={settled.EvolvingRuneRewardReceipts?.Count ?? 0}");
            }
            GetTree().Quit(0);
        }
        catch (Exception exception)
        {
            GD.PushError("EVOLVING_REWARD_PERSISTENCE_QA_FAILED: " + exception);
            GetTree().Quit(1);
        }
    }

    private static void Retry(string owner)
    {
        var bridge = new NetBridge();
        var service = new ServerNetworkService(bridge, new ServerSettings(7799, 4, ServerAuthMode.Disabled, false, "", "", "", ""),
            Environment.GetEnvironmentVariable("DALLEVEX_REWARD_QA_DIR"));
        try
        {
            // The null-forgiving operator turns a missing method into a NullReferenceException.
            // Exceptions thrown inside the method arrive wrapped in a TargetInvocationException.
            typeof(ServerNetworkService).GetMethod("RetryDurableEvolvingRewards",
                    BindingFlags.Instance | BindingFlags.NonPublic)!
                .Invoke(service, [owner]);
        }
        finally
        {
            // This cleanup runs even when the retry throws, and the exception then reaches the
            // catch in _Ready.
            var leaderboardField = typeof(ServerNetworkService).GetField("_leaderboard",
                BindingFlags.Instance | BindingFlags.NonPublic)!;
            ((IDisposable)leaderboardField.GetValue(service)!).Dispose();
            service.Free();
            bridge.Free();
        }
    }

    private static void WriteEditorFixtures(string root)
    {
        // Every default stage gets the same fixed step values through a with-copy; other stage
        // members keep their defaults.
        var stages = EvolvingDungeonCatalog.DefaultStages
            .Select(stage => stage with
            {
                HazardDamageSteps = 3,
                HazardFrequencySteps = 3,
                SpeedSteps = 4,
                HealthSteps = 4,
                DamageSteps = 3,
                AttackFrequencySteps = 4,
                ElitePercent = 20,
                SpecialSkillSteps = 3,
                HealDropReductionSteps = 2
            })
            .ToArray();
        // Writes two fixtures, drops4.bin and drops5.bin, one for each byte passed as the
        // snapshot's second argument.
        foreach (byte index in new byte[] { 4, 5 })
        {
            var simulation = new DungeonSimulation(null, null, DungeonRunPhase.Town);
            Check(simulation.ImportProgress(new EvolvingProgressSnapshot(7, index, false, stages,
                    [], null, default, Guid.Empty, null, false)), "valid editor fixture");
            // A fixture whose spent difficulty points fall below the required points is rejected
            // instead of written.
            Check(simulation.GetEditorState().SpentDifficultyPoints >=
                  simulation.GetEditorState().RequiredDifficultyPoints,
                "editor reward fixture satisfies playable level difficulty");
            File.WriteAllBytes(Path.Combine(root, $"drops{index}.bin"),
                PacketCodec.EncodeDungeonEditorState(simulation.GetEditorState()));
        }

        // Baseline file from a simulation with no imported progress.
        var empty = new DungeonSimulation(null, null, DungeonRunPhase.Town);
        File.WriteAllBytes(Path.Combine(root, "dropsempty.bin"),
            PacketCodec.EncodeDungeonEditorState(empty.GetEditorState()));
    }

    private static EvolvingProgressSnapshot Load(DungeonProgressStore store, string id)
    {
        // snapshot! relies on TryLoad setting it whenever it returns true.
        Check(store.TryLoad(id, out var snapshot), "load account");
        return snapshot!;
    }

    private static void Check(bool condition, string reason)
    {
        if (!condition) throw new InvalidOperationException(reason);
    }
}
