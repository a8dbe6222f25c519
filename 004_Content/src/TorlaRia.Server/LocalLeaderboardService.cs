/*
 * Keeps an outbox of leaderboard scores keyed by account and source, posts them over HTTP and
 * persists the outbox to a JSON file so queued scores survive a restart. Submit merges scores into
 * a pending entry and raises its revision. FlushDue first harvests finished requests, then starts
 * a request for every due entry that has a registered credential and has none in flight, then
 * writes a snapshot in the background. Results remove the entry, block the credential, or set a
 * backoff time. Dispose harvests once more and writes the outbox synchronously.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Godot;

namespace TorlaRia.Server;

public sealed class LocalLeaderboardService : IDisposable
{
    /// <summary>
    /// Backoff delay indexed by an entry's Attempt count, with the last value repeated once the
    /// count passes the end.
    /// </summary>
    private static readonly TimeSpan[] RetrySchedule =
    [
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(60),
        TimeSpan.FromSeconds(300),
    ];

    private static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(4) };
    private readonly string _endpoint;
    private readonly string _progressPath;
    /// <summary>
    /// Credentials live only in memory, so entries loaded from disk are not sent until Register
    /// supplies a matching credential.
    /// </summary>
    private readonly Dictionary<string, LocalLeaderboardCredential> _credentials = new(StringComparer.Ordinal);
    private readonly Dictionary<string, LocalLeaderboardPendingEntry> _pending;
    private readonly Dictionary<string, InFlightSubmission> _inFlight = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys whose last response was a non-retryable error; Submit drops new scores for them until
    /// Register brings a different token.
    /// </summary>
    private readonly HashSet<string> _rejectedCredentials = new(StringComparer.Ordinal);
    private Task? _persistTask;
    private bool _dirty;
    private bool _disposed;

    public LocalLeaderboardService(string endpoint, string? progressPath = null)
    {
        _endpoint = endpoint;
        _progressPath = progressPath ?? ProjectSettings.GlobalizePath("user://local-leaderboard-outbox.json");
        _pending = LoadState(_progressPath);
    }

    public void Register(LocalLeaderboardCredential credential)
    {
        if (_disposed)
        {
            return;
        }
        // A changed token clears the block so the new token gets a chance.
        var key = Key(credential.AccountId, credential.SourceId);
        if (_credentials.TryGetValue(key, out var previous)
            && !string.Equals(previous.Token, credential.Token, StringComparison.Ordinal))
        {
            _rejectedCredentials.Remove(key);
        }

        _credentials[key] = credential;
        if (_pending.ContainsKey(key))
        {
            // Setting the time to zero makes the entry due on the next FlushDue and skips any
            // remaining backoff.
            _pending[key] = _pending[key] with { NextAttemptUnixSeconds = 0 };
        }
    }

    public void Submit(
        LocalLeaderboardCredential credential,
        IReadOnlyDictionary<string, ulong> scores)
    {
        if (_disposed || scores.Count == 0)
        {
            return;
        }
        Register(credential);
        var key = Key(credential.AccountId, credential.SourceId);
        // Register above may already have lifted the block if this call carries a new token.
        if (_rejectedCredentials.Contains(key))
        {
            return;
        }

        _pending.TryGetValue(key, out var existing);
        // Later values win per score name: pending {a:1,b:2} plus {b:5} gives {a:1,b:5}.
        var merged = existing == null
            ? new Dictionary<string, ulong>(scores, StringComparer.Ordinal)
            : new Dictionary<string, ulong>(existing.Scores, StringComparer.Ordinal);
        foreach (var (name, value) in scores)
        {
            merged[name] = value;
        }
        // The raised revision lets the harvest spot scores added while an older copy was in
        // flight; Attempt is kept so backoff keeps growing, and zero makes the entry due now.
        _pending[key] = new LocalLeaderboardPendingEntry(
            credential.AccountId,
            credential.SourceId,
            merged,
            (existing?.Revision ?? 0) + 1,
            existing?.Attempt ?? 0,
            0);
        _dirty = true;
    }

    public void FlushDue()
    {
        if (_disposed)
        {
            return;
        }
        HarvestCompletedSubmissions();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        foreach (var (key, entry) in _pending.ToArray())
        {
            // Skips keys already being sent, keys still in backoff and keys with no credential
            // yet.
            if (_inFlight.ContainsKey(key)
                || entry.NextAttemptUnixSeconds > now
                || !_credentials.TryGetValue(key, out var credential))
            {
                continue;
            }
            // The request starts here and runs on its own; its result is read by a later harvest.
            _inFlight.Add(key, new InFlightSubmission(entry, SubmitAsync(credential, entry)));
        }
        SchedulePersist();
    }

    private void HarvestCompletedSubmissions()
    {
        foreach (var key in _inFlight.Where(pair => pair.Value.Task.IsCompleted)
            .Select(pair => pair.Key)
            .ToArray())
        {
            var submission = _inFlight[key];
            _inFlight.Remove(key);
            // A faulted or cancelled task counts as Retry, and reading Exception marks any fault
            // as observed.
            var result = submission.Task.Status == TaskStatus.RanToCompletion
                ? submission.Task.Result
                : LocalSubmissionResult.Retry;
            _ = submission.Task.Exception;
            // Nothing to update if the entry is already gone.
            if (!_pending.TryGetValue(key, out var current))
            {
                continue;
            }
            if (result == LocalSubmissionResult.Accepted)
            {
                // Scores merged in while the request was in flight must stay pending.
                if (current.Revision <= submission.Pending.Revision)
                {
                    _pending.Remove(key);
                }
            }
            else if (result == LocalSubmissionResult.Rejected)
            {
                // The key is blocked even if newer scores stay pending; they wait for a new token.
                if (current.Revision <= submission.Pending.Revision)
                {
                    _pending.Remove(key);
                }
                _rejectedCredentials.Add(key);
                GD.Print("LOCAL_LEADERBOARD_SUBMISSION_REJECTED");
            }
            else
            {
                // Worked example: Attempt 0 waits 5 s and becomes 1; Attempt 3 waits 300 s and
                // becomes 4; Attempt 4 stays at 4 and keeps waiting 300 s.
                var index = Math.Min(current.Attempt, RetrySchedule.Length - 1);
                var next = Math.Min(current.Attempt + 1, RetrySchedule.Length);
                _pending[key] = current with
                {
                    Attempt = next,
                    NextAttemptUnixSeconds = DateTimeOffset.UtcNow.Add(RetrySchedule[index]).ToUnixTimeSeconds(),
                };
                GD.PushWarning($"LOCAL_LEADERBOARD_SUBMISSION_RETRY attempt={next} delay_seconds={RetrySchedule[index].TotalSeconds:0}");
            }

            _dirty = true;
        }
    }

    private async Task<LocalSubmissionResult> SubmitAsync(
        LocalLeaderboardCredential credential,
        LocalLeaderboardPendingEntry pending)
    {
        // The scores are copied into the body as it is built, so later merges into the outbox
        // don't change it.
        var body = new LocalLeaderboardPayload(
            pending.AccountId,
            pending.SourceId,
            new Dictionary<string, ulong>(pending.Scores, StringComparer.Ordinal));
        try
        {
            // TrimEnd avoids a double slash, so "api/" and "api" both become "api/leaderboard".
            using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint.TrimEnd('/') + "/leaderboard")
            {
                Content = JsonContent.Create(body),
            };
            request.Headers.Add("X-DallevexX-Local-Leaderboard", credential.Token);
            var response = await Http.SendAsync(request).ConfigureAwait(false);
            using (response)
            {
                // Any 2xx is Accepted; 5xx, 429 and 408 are Retry; every other status is Rejected.
                // Timeouts from the 4 second client limit and network errors go to the catch as
                // Retry.
                return response.IsSuccessStatusCode
                    ? LocalSubmissionResult.Accepted
                    : (int)response.StatusCode >= 500
                        || response.StatusCode is System.Net.HttpStatusCode.TooManyRequests
                            or System.Net.HttpStatusCode.RequestTimeout
                        ? LocalSubmissionResult.Retry
                        : LocalSubmissionResult.Rejected;
            }
        }
        catch (Exception)
        {
            return LocalSubmissionResult.Retry;
        }
    }

    private void SchedulePersist()
    {
        // Only one write runs at a time; if one is still running, _dirty stays set and a later
        // FlushDue writes the newer state.
        if (!_dirty || _persistTask is { IsCompleted: false })
        {
            return;
        }

        // The background write gets its own copy of the dictionary, not the live outbox.
        var snapshot = new Dictionary<string, LocalLeaderboardPendingEntry>(_pending, StringComparer.Ordinal);
        _dirty = false;
        _persistTask = Task.Run(() => SaveState(_progressPath, snapshot));
    }

    private static Dictionary<string, LocalLeaderboardPendingEntry> LoadState(string path)
    {
        try
        {
            // A missing file or JSON null gives an empty outbox, and loaded data is copied into an
            // ordinal-keyed dictionary like the other maps.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<Dictionary<string, LocalLeaderboardPendingEntry>>(
                    File.ReadAllText(path)) is { } loaded
                    ? new Dictionary<string, LocalLeaderboardPendingEntry>(loaded, StringComparer.Ordinal)
                    : new Dictionary<string, LocalLeaderboardPendingEntry>(StringComparer.Ordinal)
                : new Dictionary<string, LocalLeaderboardPendingEntry>(StringComparer.Ordinal);
        }
        catch (Exception exception) when (exception is IOException or JsonException)
        {
            // Unreadable or malformed files are dropped with a warning, not thrown.
            GD.PushWarning("LOCAL_LEADERBOARD_OUTBOX_LOAD_FAILED");
            return new Dictionary<string, LocalLeaderboardPendingEntry>(StringComparer.Ordinal);
        }
    }

    private static void SaveState(string path, Dictionary<string, LocalLeaderboardPendingEntry> state)
    {
        var temp = path + ".tmp";
        // Writing a temporary file and then replacing the target means an interrupted write leaves
        // the previous outbox in place.
        File.WriteAllText(temp, JsonSerializer.Serialize(state));
        File.Move(temp, path, true);
    }

    /// <summary>
    /// Joins the two ids with a colon.
    /// </summary>
    private static string Key(string accountId, string sourceId) => accountId + ":" + sourceId;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Requests still in flight stay in the outbox, so they are saved and sent again on the
        // next run.
        HarvestCompletedSubmissions();
        try
        {
            // Written synchronously, not through SchedulePersist, so the save is finished before
            // Dispose returns.
            SaveState(_progressPath, new Dictionary<string, LocalLeaderboardPendingEntry>(
                _pending,
                StringComparer.Ordinal));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            GD.PushWarning("LOCAL_LEADERBOARD_OUTBOX_SAVE_FAILED");
        }

        _disposed = true;
    }

    private enum LocalSubmissionResult
    {
        Accepted,
        Rejected,
        Retry,
    }

    /// <summary>
    /// Keeps the entry as it was sent, so its Revision can be compared with the outbox after the
    /// response.
    /// </summary>
    private sealed record InFlightSubmission(
        LocalLeaderboardPendingEntry Pending,
        Task<LocalSubmissionResult> Task);

    /// <summary>
    /// Lower-case parameter names become the JSON property names accountId, sourceId and scores.
    /// </summary>
    private sealed record LocalLeaderboardPayload(
        string accountId,
        string sourceId,
        Dictionary<string, ulong> scores);
}
