/*
 * Player identity; LeaderboardService keys its outbox by ExternalPlayerId and sends DisplayName.
 */
namespace TorlaRia.Server;

public sealed record GolgufusIdentity(
    string ExternalPlayerId,
    string DisplayName,
    LocalLeaderboardCredential? LocalLeaderboard);
