/*
 * Keeps pending scores per player in memory, mirrored to a JSON outbox file, and posts them to the
 * configured endpoint with a signed request. Submit only merges scores. The owner's repeated
 * FlushDue calls first harvest finished requests, then start one request per due player, then save
 * a snapshot in the background. Accepted and rejected entries are dropped unless newer scores were
 * merged meanwhile; failures are retried with growing delays. The dictionaries are touched only
 * inside the public methods, while background tasks get either a copy or a single entry.
 */
using System.Text;
using System.Text.Json;
using Godot;
using TorlaRia.Server.Core;

namespace TorlaRia.Server;

// Remote (Aldeto) leaderboard client: a durable outbox keyed by external player id,
// each submission signed with X-Aldeto-Timestamp / X-Aldeto-Sig. An empty endpoint only queues.
public sealed class LeaderboardService : IDisposable
{
    /// <summary>
    /// Delays indexed by the attempt count. From the fourth failure on, every retry waits 300 s.
    /// </summary>
    private static readonly TimeSpan[] RetrySchedule =
    [
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(60),
        TimeSpan.FromSeconds(300),
    ];

    /// <summary>
    /// One client is shared by all instances. A send that exceeds 4 s throws and is treated as a
    /// retry.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(4) };
    /// <summary>
    /// Stays empty unless the endpoint passes normalization; an empty endpoint makes FlushDue send
    /// nothing.
    /// </summary>
    private readonly string _endpoint = string.Empty;
    private readonly byte[] _secret;
    private readonly string _outboxPath;
    private readonly Dictionary<string, LeaderboardPendingEntry> _pending;
    /// <summary>
    /// At most one request per player is in flight; FlushDue skips players listed here.
    /// </summary>
    private readonly Dictionary<string, InFlightSubmission> _inFlight = new(StringComparer.Ordinal);
    /// <summary>
    /// At most one background save runs at a time.
    /// </summary>
    private Task? _persistTask;
    /// <summary>
    /// Set whenever _pending changes and is cleared when a snapshot is handed to a save.
    /// </summary>
    private bool _dirty;
    private bool _disposed;

    public LeaderboardService(string endpoint, string secret, string? outboxPath = null)
    {
        if (LeaderboardEndpointPolicy.TryNormalize(endpoint, out var normalized))
        {
            _endpoint = normalized;
        }
        else if (!string.IsNullOrWhiteSpace(endpoint))
        {
            GD.PushWarning("LEADERBOARD_ENDPOINT_REJECTED reason=https_or_loopback_required");
        }
        // The UTF-8 bytes of the secret are the key for every signature.
        _secret = Encoding.UTF8.GetBytes(secret);
        _outboxPath = outboxPath ?? ProjectSettings.GlobalizePath("user://leaderboard-outbox.json");
        _pending = LoadState(_outboxPath);
    }

    /// <summary>
    /// Does nothing after Dispose or for an empty score set. It neither sends nor saves; the next
    /// FlushDue does both.
    /// </summary>
    public void Submit(GolgufusIdentity identity, IReadOnlyDictionary<string, ulong> scores)
    {
        if (_disposed || scores.Count == 0)
        {
            return;
        }
        _pending.TryGetValue(identity.ExternalPlayerId, out var existing);
        _pending[identity.ExternalPlayerId] = LeaderboardOutbox.Merge(existing, identity.DisplayName, scores);
        _dirty = true;
    }

    // True only once the outbox holding these scores is on disk.
    public bool SubmitDurably(GolgufusIdentity identity, IReadOnlyDictionary<string, ulong> scores)
    {
        if (_disposed || scores.Count == 0)
        {
            return false;
        }
        Submit(identity, scores);
        // Waits out any background save first, so an older snapshot cannot land after this one or
        // share the temp file with it.
        WaitForPersist();
        try
        {
            SaveState(_outboxPath, new Dictionary<string, LeaderboardPendingEntry>(_pending, StringComparer.Ordinal));
            _dirty = false;
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public void FlushPlayer(GolgufusIdentity identity)
    {
        if (_pending.TryGetValue(identity.ExternalPlayerId, out var entry))
        {
            // A zero time makes the entry due at once without touching Attempt. A request already
            // in flight is still skipped.
            _pending[identity.ExternalPlayerId] = entry with { NextAttemptUnixSeconds = 0 };
        }
        FlushDue();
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
            // Skips when there is no endpoint, when a request for this player is already running,
            // or when the backoff time is still ahead.
            if (_endpoint.Length == 0 || _inFlight.ContainsKey(key) || entry.NextAttemptUnixSeconds > now)
            {
                continue;
            }
            _inFlight.Add(key, new InFlightSubmission(entry, SubmitAsync(key, entry)));
        }
        // Saves whatever the harvest changed, in the background.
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
            // Faulted or cancelled tasks count as Retry, like any failed send.
            var result = submission.Task.Status == TaskStatus.RanToCompletion
                ? submission.Task.Result
                : SubmissionResult.Retry;
            // Entries removed while their request ran are ignored.
            if (!_pending.TryGetValue(key, out var current))
            {
                continue;
            }
            if (result != SubmissionResult.Retry)
            {
                // Scores merged in while the request was in flight stay pending.
                if (!LeaderboardOutbox.Supersedes(current, submission.Pending))
                {
                    _pending.Remove(key);
                }
                // Rejected entries are dropped like accepted ones and only leave a warning.
                if (result == SubmissionResult.Rejected)
                {
                    GD.PushWarning("LEADERBOARD_SUBMISSION_REJECTED");
                }
            }
            else
            {
                // Attempt 0 waits 5 s, 1 waits 15 s, 2 waits 60 s, and 3 waits 300 s. Attempt is
                // capped at 4, so index min(4, 3) keeps using 300 s. The retried entry is the
                // current one, including any scores merged during the request.
                var index = Math.Min(current.Attempt, RetrySchedule.Length - 1);
                _pending[key] = current with
                {
                    Attempt = Math.Min(current.Attempt + 1, RetrySchedule.Length),
                    NextAttemptUnixSeconds = DateTimeOffset.UtcNow.Add(RetrySchedule[index]).ToUnixTimeSeconds(),
                };
            }
            _dirty = true;
        }
    }

    private async Task<SubmissionResult> SubmitAsync(string externalPlayerId, LeaderboardPendingEntry pending)
    {
        // The "user:" prefix is stripped, so "user:abc" is sent as "abc".
        var body = JsonSerializer.Serialize(new LeaderboardPayload(
            externalPlayerId.StartsWith("user:", StringComparison.Ordinal) ? externalPlayerId[5..] : externalPlayerId,
            pending.DisplayName,
            pending.Scores));
        // The signature covers this exact timestamp and body string. Changing either after signing
        // breaks the match.
        var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _endpoint)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json"),
            };
            request.Headers.Add(LeaderboardSignature.TimestampHeader, timestamp);
            request.Headers.Add(LeaderboardSignature.SignatureHeader, LeaderboardSignature.Compute(_secret, timestamp, body));
            using var response = await Http.SendAsync(request).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                return SubmissionResult.Accepted;
            }
            // 2xx is accepted; 4xx other than 408 and 429 is rejected; everything else is retried.
            // For example, 400 is dropped, while 429 and 503 are retried.
            return (int)response.StatusCode is >= 400 and < 500 and not (408 or 429) ? SubmissionResult.Rejected : SubmissionResult.Retry;
        }
        catch (Exception)
        {
            return SubmissionResult.Retry;
        }
    }

    private void SchedulePersist()
    {
        // When a save is still running, _dirty stays set and a later FlushDue saves the newer
        // state.
        if (!_dirty || _persistTask is { IsCompleted: false })
        {
            return;
        }
        // The copy lets the background write run while _pending keeps changing.
        var snapshot = new Dictionary<string, LeaderboardPendingEntry>(_pending, StringComparer.Ordinal);
        _dirty = false;
        _persistTask = Task.Run(() => SaveState(_outboxPath, snapshot));
    }

    private void WaitForPersist()
    {
        try
        {
            _persistTask?.Wait();
        }
        catch (AggregateException)
        {
            // A failed background save surfaces here and marks the state dirty again.
            _dirty = true;
        }
    }

    // The older outbox kept only a kill count per player.
    private static Dictionary<string, LeaderboardPendingEntry> LoadState(string path)
    {
        var state = new Dictionary<string, LeaderboardPendingEntry>(StringComparer.Ordinal);
        try
        {
            if (!File.Exists(path))
            {
                return state;
            }
            var stored = JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(path));
            foreach (var (key, value) in stored ?? new())
            {
                // Entries with a Scores property load directly; the others are rebuilt from the
                // four older fields.
                state[key] = value.TryGetProperty("Scores", out _)
                    ? value.Deserialize<LeaderboardPendingEntry>()!
                    : LeaderboardOutbox.FromLegacyKills(
                        value.GetProperty("DisplayName").GetString() ?? string.Empty,
                        value.GetProperty("Kills").GetUInt64(),
                        value.GetProperty("Attempt").GetInt32(),
                        value.GetProperty("NextAttemptUnixSeconds").GetInt64());
            }
        }
        catch (Exception exception) when (exception is IOException or JsonException or KeyNotFoundException or InvalidOperationException)
        {
            GD.PushWarning("LEADERBOARD_OUTBOX_LOAD_FAILED");
            // Any read or parse error starts with an empty outbox instead of partial data.
            state.Clear();
        }
        return state;
    }

    /// <summary>
    /// No error handling here, so each caller decides what a failed write means.
    /// </summary>
    private static void SaveState(string path, Dictionary<string, LeaderboardPendingEntry> state)
    {
        var temp = path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(state));
        File.Move(temp, path, true);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Requests still running are not awaited. Their entries stay in _pending and are saved for
        // the next run.
        HarvestCompletedSubmissions();
        WaitForPersist();
        try
        {
            SaveState(_outboxPath, new Dictionary<string, LeaderboardPendingEntry>(_pending, StringComparer.Ordinal));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            GD.PushWarning("LEADERBOARD_OUTBOX_SAVE_FAILED");
        }
        _disposed = true;
    }

    private enum SubmissionResult
    {
        Accepted,
        Rejected,
        Retry,
    }

    /// <summary>
    /// Keeps the entry exactly as sent, so the harvest can tell whether scores were merged since.
    /// </summary>
    private sealed record InFlightSubmission(
        LeaderboardPendingEntry Pending,
        Task<SubmissionResult> Task);

    /// <summary>
    /// The lower-case parameter names become the JSON field names as written.
    /// </summary>
    private sealed record LeaderboardPayload(
        string userId,
        string displayName,
        Dictionary<string, ulong> scores);
}
