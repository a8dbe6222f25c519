/*
 * The server's start-up options; ParseSettings always leaves AllowLocalDeveloperTools false.
 */
namespace TorlaRia.Server;

public sealed record ServerSettings(
    int Port,
    int MaxPlayers,
    ServerAuthMode AuthMode,
    bool AllowLocalDeveloperTools,
    string JwtSecret,
    string LeaderboardEndpoint,
    string LeaderboardSecret,
    string LocalLeaderboardEndpoint);
