using TorlaRia.Shared.Protocol;

namespace TorlaRia.Server.Core;

/// <summary>
/// What one Tick asks the host to do. ReturnTown keeps coming on every tick after the result period
/// until the session leaves Result.
/// </summary>
public enum PvpTickResult : byte
{
    None = 0,
    Started = 1,
    Completed = 2,
    ReturnTown = 3,
}

public sealed partial class PvpMatchSession
{
    // A team with no connected member forfeits once the grace period has run out;
    // a reconnect before that clears the tracking.
    private bool TrackForfeit(uint nowTick, PvpTeam team)
    {
        var empty = !_members.Values.Any(member => member.Team == team && member.Connected);
        // The ref locals point at the red or blue fields, so one body serves both teams.
        ref var tracked = ref team == PvpTeam.Red ? ref _redEmptyTracked : ref _blueEmptyTracked;
        ref var since = ref team == PvpTeam.Red ? ref _redEmptySinceTick : ref _blueEmptySinceTick;
        if (!empty)
        {
            tracked = false;
            return false;
        }

        // Tracking left over from an earlier match starts again at this match.
        if (!tracked || !Reached(since, StartAtTick))
        {
            tracked = true;
            since = nowTick;
        }

        // Forfeits ForfeitGraceTicks after the team was first seen empty. The wrap-safe Reached
        // handles a sum that overflows.
        return Reached(nowTick, since + ForfeitGraceTicks);
    }
}
