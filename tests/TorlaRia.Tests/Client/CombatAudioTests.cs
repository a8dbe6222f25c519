/*
 * Checks CombatAudioPolicy admission through one request helper that takes defaults from
 * CombatAudioCatalog. Tests read the admission's fields (Accepted, GainDb, Slot, Replaced) and the
 * policy's counters (Duplicates, Clustered, ActiveVoices). Each test uses a new policy, so voice
 * counts start at zero. The last tests call the static CombatAudioRouting and corridor functions
 * directly, with no policy state.
 */
using EvreLor.Audio;
using TorlaRia.Shared.Protocol;

namespace TorlaRia.Tests.Client;

/// <summary>Combat voice admission (CombatAudioPolicy) and cue routing, as CombatAudioDirector and ClientWorld use them.</summary>
public class CombatAudioTests
{
    /// <summary>
    /// The key is (1, cue, identity), so identity alone tells events of one cue apart. Family and
    /// priority come from the catalog unless priority is given, and the fixed arguments stay the
    /// same in every test.
    /// </summary>
    private static CombatAudioRequest Request(CombatAudioCue cue, ulong identity, float x = 0f, int? priority = null,
        bool normalCreature = false)
    {
        var definition = CombatAudioCatalog.Get(cue);
        return new CombatAudioRequest(new CombatAudioKey(1, cue, identity), cue, definition.Family, x, 0f,
            priority ?? definition.Priority, normalCreature, 96f, false, 0f);
    }

    [Fact]
    public void AnEventIsHeardOnce()
    {
        var policy = new CombatAudioPolicy();
        var first = policy.Admit(Request(CombatAudioCue.PlayerNova, 7), 1.0, 0f, 0f);
        Assert.True(first.Accepted);
        Assert.Equal(0f, first.GainDb);
        // Repeating key 7 at 1.1 is refused and counted as a duplicate. At 3.5 the same key is
        // heard again because its history has expired.
        Assert.False(policy.Admit(Request(CombatAudioCue.PlayerNova, 7), 1.1, 0f, 0f).Accepted);
        Assert.Equal(1, policy.Duplicates);
        Assert.True(policy.Admit(Request(CombatAudioCue.PlayerNova, 7), 3.5, 0f, 0f).Accepted); // history expired
    }

    [Theory]
    [InlineData(CombatAudioCue.CreatureRanged, 940f, true)]
    [InlineData(CombatAudioCue.CreatureRanged, 960f, false)]
    [InlineData(CombatAudioCue.HealResolve, 760f, false)]
    public void FarSoundsAreDropped(CombatAudioCue cue, float distance, bool accepted)
    {
        var admission = new CombatAudioPolicy().Admit(Request(cue, 1, distance), 1.0, 0f, 0f);
        Assert.Equal(accepted, admission.Accepted);
        if (accepted) Assert.Equal(CombatAudioPolicy.DistanceGainDb(distance), admission.GainDb);
    }

    [Fact]
    public void UiCuesBypassTheWorldVoices()
    {
        var policy = new CombatAudioPolicy();
        // At 5000, far beyond the world cutoffs, a UI cue is still accepted, gets slot -1 and
        // takes no voice.
        var admission = policy.Admit(Request(CombatAudioCue.RuneMove, 1, 5000f), 1.0, 0f, 0f);
        Assert.True(admission.Accepted);
        Assert.Equal(-1, admission.Slot);
        Assert.Equal(0, policy.ActiveVoices);
    }

    [Fact]
    public void AFullFamilyYieldsOnlyToAClearlyHigherPriority()
    {
        var policy = new CombatAudioPolicy();
        for (ulong id = 1; id <= 3; id++) // the player primary family holds three voices
            Assert.True(policy.Admit(Request(CombatAudioCue.PlayerPrimary, id), 1.0, 0f, 0f).Accepted);
        // With all three voices taken, priority 75 is refused but 80 is admitted. The 80 replaces
        // the first voice admitted (identity 1), so the count stays at 3.
        Assert.False(policy.Admit(Request(CombatAudioCue.PlayerPrimary, 4, priority: 75), 1.0, 0f, 0f).Accepted);
        var louder = policy.Admit(Request(CombatAudioCue.PlayerPrimary, 5, priority: 80), 1.0, 0f, 0f);
        Assert.True(louder.Accepted);
        Assert.Equal(new CombatAudioKey(1, CombatAudioCue.PlayerPrimary, 1), louder.Replaced);
        Assert.Equal(3, policy.ActiveVoices);
        policy.Release(new CombatAudioKey(1, CombatAudioCue.PlayerPrimary, 2));
        Assert.Equal(2, policy.ActiveVoices);
    }

    [Fact]
    public void NeighbouringCreatureSoundsClusterIntoOne()
    {
        var policy = new CombatAudioPolicy();
        // The second sound, 50 units from the first, joins its cluster and is counted. The third,
        // 300 away, is heard on its own.
        Assert.True(policy.Admit(Request(CombatAudioCue.CreatureMelee, 1, 100f, normalCreature: true), 1.0, 0f, 0f).Accepted);
        Assert.False(policy.Admit(Request(CombatAudioCue.CreatureMelee, 2, 150f, normalCreature: true), 1.0, 0f, 0f).Accepted);
        Assert.Equal(1, policy.Clustered);
        Assert.True(policy.Admit(Request(CombatAudioCue.CreatureMelee, 3, 400f, normalCreature: true), 1.0, 0f, 0f).Accepted);
    }

    [Fact]
    public void ObservationsRouteToTheirCues()
    {
        // Detonation of id 3 or 4 gives a cue, while expiry by range gives none. Ground ids and
        // hit ids are mapped the same way, and unmapped ids give null.
        Assert.Equal(CombatAudioCue.PlayerNova, CombatAudioRouting.Terminal(3, EntityExitReason.Detonated));
        Assert.Equal(CombatAudioCue.PlayerMeteor, CombatAudioRouting.Terminal(4, EntityExitReason.Detonated));
        Assert.Null(CombatAudioRouting.Terminal(3, EntityExitReason.RangeExpired));
        Assert.Equal(CombatAudioCue.BossMeteor, CombatAudioRouting.GroundResolve(1016));
        Assert.Equal(CombatAudioCue.HealResolve, CombatAudioRouting.GroundResolve(1021));
        Assert.Null(CombatAudioRouting.GroundResolve(1005));
        Assert.Equal(CombatAudioCue.CreatureRanged, CombatAudioRouting.Hit(1014, DamageKind.Normal, true, true, false));
        Assert.Equal(CombatAudioCue.CreatureMelee, CombatAudioRouting.Hit(1001, DamageKind.Normal, true, true, false));
        // Damage over time, and a false third argument, each give no hit cue.
        Assert.Null(CombatAudioRouting.Hit(1001, DamageKind.DamageOverTime, true, true, true));
        Assert.Null(CombatAudioRouting.Hit(1001, DamageKind.Normal, false, true, true));
    }

    [Fact]
    public void ACreatureDashThreatensOnlyItsCorridor()
    {
        // With the same first three and last arguments, a point at (100, 150) counts as threatened
        // and one at (400, 0) does not.
        Assert.True(CombatAudioPolicy.CorridorThreatens(0f, 0f, 166f, 0f, 100f, 150f, 180f));
        Assert.False(CombatAudioPolicy.CorridorThreatens(0f, 0f, 166f, 0f, 400f, 0f, 180f));
    }
}
