/*
 * Runs as a Godot node that drives end-to-end reward-persistence checks against private
 * ServerNetworkService methods, then quits with exit code 0, or 1 at the first failed check.
 * _Ready points the progress, stats and journal directories at a required QA root. It seeds
 * profiles and journals on disk through DungeonProgressStore and TargetRunJournalStore, and
 * invokes server methods by reflection on a fresh service per step, so each step only sees what
 * earlier steps persisted. Failures are injected by putting directories on temporary-file paths
 * and by hand-editing JSON files located through ProfilePath.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TorlaRia.Networking;
using TorlaRia.Server.Core;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using Godot;
using Environment = System.Environment;

namespace TorlaRia.Server.Tools;

// QA harness: settles the complete 32 pure + 70 hybrid catalog through the
// production target journal, proves inventory-full duplicate limits, retry and
// v5 migration.
[ScriptPath("res://004_Content/src/TorlaRia.Server/Tools/TargetRewardPersistenceQa.cs")]
public partial class TargetRewardPersistenceQa : Node
{
    public override void _Ready()
    {
        try
        {
            // A missing variable throws straight into the catch below, so the run fails with exit
            // code 1 before anything is written.
            string root = Environment.GetEnvironmentVariable("DALLEVEX_REWARD_QA_DIR") ??
                          throw new InvalidOperationException("DALLEVEX_REWARD_QA_DIR is required.");
            Directory.CreateDirectory(root);
            // These are set before any store or service below is constructed; the later raw file
            // edits and path checks assume everything lives under root.
            Environment.SetEnvironmentVariable("DALLEVEX_PROGRESS_DIR", Path.Combine(root, "progress"));
            Environment.SetEnvironmentVariable("DALLEVEX_STATS_DIR", Path.Combine(root, "stats"));
            Environment.SetEnvironmentVariable("DALLEVEX_TARGET_RUN_LEDGER_DIR", Path.Combine(root, "journals"));

            DungeonProgressStore progress = new(null);
            TargetRunJournalStore journals = new(null);
            PlayerInventorySnapshot bag = FinalDungeonRewardSettlement.EmptyInventory();
            EvolvingProgressSnapshot personal = new(
                6, 3, false, EvolvingDungeonCatalog.DefaultStages, Array.Empty<EvolvingCheckpointSnapshot>(), bag);
            RuneStack[] all = FinalDungeonRewardSettlement.AllObtainableStones();
            Check(all.Length == 102, "full catalog contains 32 pure and 70 hybrid stones");
            Check(progress.Save("qa:winner", personal), "seed winner");
            // Every one of the RuneInventorySlotCount slots is occupied, so this account has no
            // room for any granted stone.
            PlayerInventorySnapshot fullBag = bag with
            {
                Bag = Enumerable.Repeat(new RuneStack(RuneKind.IceNova, 2, byte.MaxValue), ProtocolConstants.RuneInventorySlotCount).ToArray(),
            };
            Check(progress.Save("qa:full", personal with { OwnerInventory = fullBag }), "seed full bag");

            Guid attempt = Guid.NewGuid();
            TargetRunJournal journal = new(
                attempt, "ABC234", 7, TargetRunJournalPhase.Active, DateTimeOffset.UtcNow,
                new[]
                {
                    new TargetRunJournalParticipant("qa:winner", 1, 1, FinalRewardKind.NormalDamage, true,
                        byte.MaxValue, 1, bag, false, false, 0, RuneKind.Aegis, false, all, 0),
                    new TargetRunJournalParticipant("qa:full", 2, 2, FinalRewardKind.NormalDamage, true,
                        byte.MaxValue, 1, fullBag, false, false, 0, RuneKind.Aegis, false, all, 0),
                }, DungeonKind.Target, false, 6);
            // The first pass uses the Active phase; the check after it expects no receipt at all,
            // so only a Completed journal may pay out.
            WithService(service => Invoke(service, "ProcessCompletedTargetJournal", journal, null));
            Check(Load(progress, "qa:winner").FinalRewardReceipts is null, "active run pays nothing");

            journal = journal with { Phase = TargetRunJournalPhase.Completed };
            Check(journals.Save(journal), "persist victory");
            // A directory sitting on the journal's .json.tmp path blocks the temporary-file write,
            // which produces the failure described below; deleting it later lets the replay
            // succeed.
            string walTemporary = Path.Combine(root, "journals", attempt.ToString("N") + ".json.tmp");
            Directory.CreateDirectory(walTemporary);
            // Title is part of the account snapshot, so it may remain committed
            // while this separate rune-share plan temporarily fails.
            WithService(service => Invoke(service, "ProcessCompletedTargetJournal", journal, null));
            // Invoke would rethrow any exception from the service method and end the run here, so
            // the failed journal write must be absorbed inside ProcessCompletedTargetJournal while
            // the title stays saved.
            Check(Load(progress, "qa:winner").HasDallevexSlayerTitle, "title survives journal write failure after account commit");
            Directory.Delete(walTemporary);
            WithService(service => Invoke(service, "ProcessCompletedTargetJournal", journal, null));
            EvolvingProgressSnapshot afterReplay = Load(progress, "qa:winner");
            // The sum must be exactly 102, so a replay that granted the stones a second time would
            // fail this check.
            Check(afterReplay.HasDallevexSlayerTitle && afterReplay.OwnerInventory.Bag.Sum(value => value.Count) == 102,
                "replay delivers available slots once");
            // Single throws unless exactly one receipt exists, which also rules out a duplicate
            // receipt from the replay.
            FinalRewardReceipt receipt = afterReplay.FinalRewardReceipts!.Single();
            Check(receipt.GrantedRunes!.Count == 102 && afterReplay.Level == 3,
                "full bundle receipt and personal progression preserved");

            EvolvingProgressSnapshot fullAfterReplay = Load(progress, "qa:full");
            Check(fullAfterReplay.HasDallevexSlayerTitle &&
                  fullAfterReplay.FinalRewardReceipts![0].DeliveredRuneCount == 0,
                "full bag queues all102 without delaying title");
            // Each pass empties the bag, runs a retry on a new service and collects what landed,
            // so delivery progress must come from the saved receipt rather than from memory.
            List<RuneStack> drained = new();
            while (!fullAfterReplay.FinalRewardReceipts![0].AllRunesDelivered)
            {
                // Only OwnerInventory is replaced; the receipts in fullAfterReplay are saved back
                // unchanged, so the retry can see what is still owed.
                Check(progress.Save("qa:full", fullAfterReplay with { OwnerInventory = bag }), "free bag");
                // The cast matters: a bare null would be bound as the whole params array, while
                // (object?)null passes one null argument.
                WithService(service => Invoke(service, "RetryDurableTargetRewards", (object?)null));
                fullAfterReplay = Load(progress, "qa:full");
                drained.AddRange(fullAfterReplay.OwnerInventory.Bag.Where(value => !value.IsEmpty));
            }
            // SequenceEqual is order-sensitive, so stones must drain in catalog order with none
            // skipped or repeated.
            Check(drained.SequenceEqual(all), "all102 exact stones drain across fresh services without duplication");

            // Once the blocked account write is repaired, retry commits the victory.
            string failedId = "qa:account-failure";
            Check(progress.Save(failedId, personal), "seed blocked account");
            TargetRunJournal failedJournal = journal with
            {
                AttemptId = Guid.NewGuid(),
                Participants = new[]
                {
                    new TargetRunJournalParticipant(failedId, 9, 9, FinalRewardKind.NormalDamage, true,
                        byte.MaxValue, 1, bag, false, false, 0, RuneKind.Aegis, false, all, 0),
                },
            };
            Check(journals.Save(failedJournal), "save blocked journal");
            // The same temporary-path trick as for the journal, aimed this time at the account
            // file of this one profile.
            string profileTemporary = ProfilePath(root, failedId) + ".tmp";
            Directory.CreateDirectory(profileTemporary);
            WithService(service => Invoke(service, "ProcessCompletedTargetJournal", failedJournal, null));
            Check(!Load(progress, failedId).HasDallevexSlayerTitle, "failed account write does not apply title or reward");
            Directory.Delete(profileTemporary);
            WithService(service => Invoke(service, "RetryDurableTargetRewards", (object?)null));
            Check(Load(progress, failedId).HasDallevexSlayerTitle, "retry commits blocked victory");

            Guid legacyAttempt = Guid.NewGuid();
            EvolvingProgressSnapshot legacy = personal with
            {
                SchemaVersion = 5,
                HasDallevexSlayerTitle = true,
                PermanentRewards = new FinalRewardStacks(5, 4, 3, 2, 1, 5),
                FinalRewardReceipts = new[]
                {
                    new FinalRewardReceipt(legacyAttempt, RuneKind.IceNova, false, 1),
                },
            };
            Check(progress.Save("qa:legacy", legacy), "seed legacy");
            string legacyProfilePath = ProfilePath(root, "qa:legacy");
            // The store's output is edited by hand to add fields and a 36-slot bag from an older
            // layout, which the migration must then handle.
            JsonNode? raw = JsonNode.Parse(File.ReadAllText(legacyProfilePath))!;
            raw["OwnerInventory"]!["Bag"] = JsonSerializer.SerializeToNode(new RuneStack[36]);
            raw["OwnerInventory"]!["DallevexPortalPages"] = 17;
            raw["DallevexRunReceipts"] = new JsonArray();
            File.WriteAllText(legacyProfilePath, raw.ToJsonString());
            // This journal carries FinalRewardKind.None and null guaranteed runes, so the only
            // stone the account can hold afterwards is the one from its existing receipt.
            TargetRunJournal oldJournal = new(legacyAttempt, "OLD234", 1,
                TargetRunJournalPhase.Completed, DateTimeOffset.UtcNow,
                new[]
                {
                    new TargetRunJournalParticipant("qa:legacy", 1, 1, FinalRewardKind.None, false,
                        0, 1, bag, false, false, 0, RuneKind.IceNova, false, null, 0),
                }, DungeonKind.Target, false, 0);
            Check(journals.Save(oldJournal), "save old pending journal");
            WithService(service => Invoke(service, "RecoverTargetRunJournals"));
            EvolvingProgressSnapshot migrated = Load(progress, "qa:legacy");
            Check(migrated.SchemaVersion == 7 &&
                  migrated.HasDallevexSlayerTitle &&
                  migrated.PermanentRewards == default,
                "v5 migration preserves earned title and removes buffs");
            Check(migrated.OwnerInventory.Bag.Sum(value => value.Count) == 1 &&
                  migrated.FinalRewardReceipts![0].GrantedRunes is null,
                "legacy pending stone survives without retroactive bundle");
            // The field is looked up in the rewritten file, so it must have been dropped from disk
            // and not only ignored on load.
            Check(!File.ReadAllText(legacyProfilePath).Contains("DallevexPortalPages", StringComparison.Ordinal),
                "retired portal pages erased on migration");
            Check(progress.Save("qa:untitled-old", personal), "seed untitled old win");
            // The old journal is reused under a new attempt id for an untitled account; the check
            // expects it to grant no title.
            WithService(service => Invoke(service, "ProcessCompletedTargetJournal",
                oldJournal with { AttemptId = Guid.NewGuid(),
                    Participants = new[]
                    {
                        new TargetRunJournalParticipant("qa:untitled-old", 1, 1, FinalRewardKind.NormalDamage, true,
                            byte.MaxValue, 1, bag, false, false, 0, RuneKind.Inferno, false, null, 0),
                    }}, null));
            Check(!Load(progress, "qa:untitled-old").HasDallevexSlayerTitle,
                "old completed journal never grants retroactive title");
            TargetRunJournal unfinished = journal with
            {
                AttemptId = Guid.NewGuid(), Phase = TargetRunJournalPhase.Active,
            };
            Check(journals.Save(unfinished), "save abandoned run");
            WithService(service => Invoke(service, "RecoverTargetRunJournals"));
            // The run is kept as a record only while it is in LoadAll; the check expects recovery
            // to remove the saved Active journal from that list.
            Check(journals.LoadAll().All(value => value.AttemptId != unfinished.AttemptId),
                "unfinished free run retired without reward");
            // This reuses the snapshot loaded after recovery, so the padding is checked as
            // persisted data and not as an in-memory value.
            Check(migrated.OwnerInventory.Bag.Count == ProtocolConstants.RuneInventorySlotCount,
                "v5 inventory pads36 slots to120");
            Check(progress.Save("qa:local-v6-small", personal with { OwnerInventory = bag with
            {
                Bag = new RuneStack[36],
            }}), "seed earlier v6 small bag");
            // Calling PersonalProgressFor and then reading the file back checks that the bag
            // expansion is written back to disk, not only applied on load.
            WithService(service => Invoke(service, "PersonalProgressFor", "qa:local-v6-small"));
            Check(Load(progress, "qa:local-v6-small").OwnerInventory.Bag.Count == ProtocolConstants.RuneInventorySlotCount,
                "same-version v6 legacy bag expansion is also durable");

            VerifyCorruptDataIsolation(root, progress, journals, personal, journal);
            // The printed marker and the exit code let an outside runner tell a pass from a
            // failure.
            GD.Print("TARGET_REWARD_PERSISTENCE_QA_PASSED catalog=102 schema=7");
            GetTree().Quit(0);
        }
        catch (Exception exception)
        {
            GD.PushError("TARGET_REWARD_PERSISTENCE_QA_FAILED: " + exception);
            GetTree().Quit(1);
        }
    }

    /// <summary>
    /// Feeds malformed journals and profiles through the same server paths as the main run. Broken
    /// journal files are written next to the valid ones and stay there, so every later scan in this
    /// method has to pass over all of them.
    /// </summary>
    private static void VerifyCorruptDataIsolation(string root, DungeonProgressStore progress,
        TargetRunJournalStore journals, EvolvingProgressSnapshot personal,
        TargetRunJournal valid)
    {
        string[] damagedInports = ["null-participants", "invalid-rune", "negative-notice", "unknown-kind"];
        foreach (string damage in damagedInports)
        {
            Guid id = Guid.NewGuid();
            // valid is the Completed journal from _Ready, so each damaged copy differs from a
            // journal that would pay out only in the one field broken below.
            JsonNode raw = JsonSerializer.SerializeToNode(valid with { AttemptId = id })!;
            if (damage == "unknown-kind")
            {
                raw["Kind"] = 99;
            }
            else if (damage == "null-participants")
            {
                raw["Participants"] = null;
            }
            else if (damage == "invalid-rune")
            {
                raw["Participants"]![0]!["GuaranteedRunes"]![0]!["Kind"] = 250;
            }
            else
            {
                raw["Participants"]![0]!["RuneNoticesDelivered"] = -1;
            }
            // The N format (32 hex digits, no dashes) plus .json mirrors the naming used for the
            // temporary journal path, so LoadAll picks these files up.
            File.WriteAllText(Path.Combine(root, "journals", id.ToString("N") + ".json"), raw.ToJsonString());
            Check(journals.LoadAll().All(value => value.AttemptId != id), "isolated malformed journal " + damage);
        }

        string[] damagedProfiles = ["raw-json", "future-version", "null-bag", "bad-receipt"];
        foreach (string mode in damagedProfiles)
        {
            string id = "qa:bad-" + mode;
            Guid attempt = Guid.NewGuid();
            // A valid save comes first so an account file exists, and is then overwritten with the
            // damaged content.
            Check(progress.Save(id, personal), "seed corruption case");
            JsonNode raw = JsonSerializer.SerializeToNode(personal)!;
            if (mode == "future-version") raw["SchemaVersion"] = 99;
            if (mode == "null-bag") raw["OwnerInventory"]!["Bag"] = null;
            if (mode == "bad-receipt")
            {
                raw["FinalRewardReceipts"] = JsonSerializer.SerializeToNode(new[]
                {
                    new FinalRewardReceipt(attempt, RuneKind.Aegis, true, 0,
                        new[] { new RuneStack(RuneKind.IceNova, 1, 1) }, -1),
                });
            }
            // For raw-json the serialized node is not used; the file gets text that is not valid
            // JSON.
            string content = mode == "raw-json" ? "{not-json" : raw.ToJsonString();
            File.WriteAllText(ProfilePath(root, id), content);
            TargetRunJournal completion = valid with
            {
                AttemptId = attempt,
                Participants = new[] { valid.Participants[0] with { ExternalPlayerId = id } },
            };
            WithService(service => Invoke(service, "ProcessCompletedTargetJournal", completion, null));
            // The file must stay byte-for-byte identical, so neither a granted reward nor a
            // rewrite of the damaged data may reach disk.
            Check(File.ReadAllText(ProfilePath(root, id)) == content, "bad account preserved without grant or overwrite: " + mode);
        }

        // A scan over many corrupt files must not make unrelated data unusable.
        WithService(service => Invoke(service, "RecoverTargetRunJournals"));
        Check(Load(progress, "qa:winner").HasDallevexSlayerTitle, "malformed records do not interrupt other accounts");
    }

    private static string ProfilePath(string root, string id)
    {
        // Hashes the UTF-8 id with SHA-256, keeps the first 16 bytes and writes them as 32
        // lowercase hex characters. The raw edits in this harness only reach the store's data if
        // its files are named the same way.
        string digest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(id))[..16]).ToLowerInvariant();
        return Path.Combine(root, "progress", digest + ".json");
    }

    /// <summary>
    /// Builds a new bridge and service for every call, with auth disabled, so each step starts from
    /// disk state alone.
    /// </summary>
    private static void WithService(Action<ServerNetworkService> action)
    {
        NetBridge bridge = new();
        ServerSettings settings = new(7799, 4, ServerAuthMode.Disabled, false,
            string.Empty, string.Empty, string.Empty, string.Empty);
        ServerNetworkService service = new(bridge, settings, Environment.GetEnvironmentVariable("DALLEVEX_REWARD_QA_DIR"));
        try { action(service); }
        finally
        {
            // The leaderboard field is private, so it is reached by reflection and disposed before
            // the service and bridge are freed.
            FieldInfo field = typeof(ServerNetworkService).GetField("_leaderboard",
                BindingFlags.Instance | BindingFlags.NonPublic)!;
            ((IDisposable)field.GetValue(service)!).Dispose();
            service.Free();
            bridge.Free();
        }
    }

    /// <summary>
    /// Looks up a non-public instance method by name. An exception thrown inside it reaches the
    /// caller wrapped in TargetInvocationException and ends up in the catch of _Ready.
    /// </summary>
    private static void Invoke(ServerNetworkService service, string name, params object?[] arguments)
    {
        MethodInfo method = typeof(ServerNetworkService).GetMethod(
            name, BindingFlags.Instance | BindingFlags.NonPublic)!;
        method.Invoke(service, arguments);
    }

    private static EvolvingProgressSnapshot Load(DungeonProgressStore store, string id)
    {
        // A profile that fails to load fails the whole run with the id in the message, rather than
        // returning null.
        Check(store.TryLoad(id, out EvolvingProgressSnapshot? snapshot), "load " + id);
        return snapshot!;
    }

    private static void Check(bool condition, string description)
    {
        // The description becomes the exception message that _Ready prints after
        // TARGET_REWARD_PERSISTENCE_QA_FAILED.
        if (!condition) throw new InvalidOperationException(description);
    }
}
