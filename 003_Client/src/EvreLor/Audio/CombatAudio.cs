/*
 * Decides which combat sounds may play and how loud, and infers sound-worthy outcomes from
 * authoritative state. CombatAudioPolicy admits a request in stages: it rejects keys it saw
 * recently, then drops sounds that are too far away, rate-limited or clustered, then takes one of
 * a fixed set of voice slots, displacing a weaker one when needed. Callers pair each admitted
 * voice with Release and call Reset to clear the shared history. CombatAudioRouting turns observed
 * exits, ground effects and hits into cues, CombatBeamState follows one beam sequence through
 * begin, resolve and end, and InventoryAudioTracker matches pending rune commands against later
 * inventory snapshots.
 */
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using System;
using System.Runtime.CompilerServices;

namespace EvreLor.Audio;

/// <summary>Bounded, logical-event-keyed combat voice policy.</summary>
public sealed class CombatAudioPolicy
{
    private readonly Voice[] _voices = new Voice[WorldVoiceCount];
    /// <summary>
    /// Two separate key histories: indices 0 to 1023 serve other events and 1024 to 3071 serve
    /// normal creatures, so a creature burst cannot evict other keys.
    /// </summary>
    private readonly Tombstone[] _history = new Tombstone[1024 + 2048];
    private readonly Cohort[] _cohorts = new Cohort[16];
    /// <summary>
    /// Token bucket for normal-creature sounds: holds at most 3 and refills 5 per second; NaN marks
    /// that no creature request has been timed yet.
    /// </summary>
    private double _tokens = 3;
    private double _lastTokenTime = double.NaN;
    /// <summary>Seconds retained for covered key history.</summary>
    public const double TombstoneSeconds = 2;
    /// <summary>Logical world-scope voice budget.</summary>
    public const int WorldVoiceCount = 24;
    public int ActiveVoices { get; private set; }
    /// <summary>
    /// Running statistics; Reset leaves these totals untouched.
    /// </summary>
    public int Dropped { get; private set; }
    public int Duplicates { get; private set; }
    public int Clustered { get; private set; }
    private int _cohortCursor;

    /// <summary>Records a first-time observation, including deaths covered by later snapshots.</summary>
    public bool MarkOnce(CombatAudioKey key, double now, bool normalCreature = false)
    {
        // The scan covers the whole range even after a free slot is found, because a live
        // duplicate may sit further on. Default entries have ExpiresAt 0, so they count as free
        // whenever now is not negative.
        int firstTombstone = normalCreature ? 1024 : 0;
        int endTombstone = normalCreature ? _history.Length : 1024;
        int writable = -1;
        for (int index = firstTombstone; index < endTombstone; index++)
            if (_history[index].ExpiresAt <= now)
            {
                if (writable < 0)
                    writable = index;
            }
            else if (_history[index].Key == key)
            {
                Duplicates++;
                return false;
            }
        // Every slot in the range is still live, so the observation is refused rather than
        // overwriting an unexpired key.
        if (writable < 0)
        {
            Dropped++;
            return false;
        }
        _history[writable] = new Tombstone(key, now + TombstoneSeconds);
        return true;
    }

    /// <summary>Registers a logical world voice without creating a duplicate child.</summary>
    public CombatAudioAdmission Admit(CombatAudioRequest request, double now, float listenerX, float listenerY)
    {
        // The key is recorded before the later checks, so a request dropped further down still
        // blocks the same key for two seconds and is then counted as a duplicate.
        if (!MarkOnce(request.Key, now, request.NormalCreature)) return default;
        var definition = CombatAudioCatalog.Get(request.Cue);
        // UI cues skip distance and voice accounting and report slot -1.
        if (definition.Ui) return new CombatAudioAdmission(true, default, 0, -1);
        float dx = request.X - listenerX;
        float dy = request.Y - listenerY;
        float distance = request.LocalCentered ? 0 : MathF.Sqrt(dx * dx + dy * dy);
        // A NaN or infinite position fails the finite check and is dropped. Heal resolves carry to
        // 750 units, all other cues to 950.
        if (!float.IsFinite(distance) || distance > (request.Cue == CombatAudioCue.HealResolve ? 750 : 950)) return Drop();
        if (request.NormalCreature)
        {
            if (double.IsNaN(_lastTokenTime)) _lastTokenTime = now;
            // Refill from elapsed time, capped at 3. With an empty bucket, 0.1 s restores 0.5
            // tokens (dropped) and 0.2 s restores 1.0 (admitted); a token is spent only after a
            // slot is granted.
            _tokens = Math.Min(3, _tokens + Math.Max(0, now - _lastTokenTime) * 5);
            _lastTokenTime = now;
            if (_tokens < 1) return Drop();
            // A live cohort is an admitted creature sound of the same cue from the last 0.07 s. A
            // new one within its radius (default 96) is merged away.
            foreach (var cohort in _cohorts)
                if (cohort.ExpiresAt > now && cohort.Cue == request.Cue)
                {
                    float cx = cohort.X - request.X, cy = cohort.Y - request.Y;
                    float radius = request.CohortRadius > 0 ? request.CohortRadius : 96;
                    if (cx * cx + cy * cy <= radius * radius) { Clustered++; return Drop(); }
                }
        }
        int count = 0, empty = -1, weakest = -1, weakestPriority = int.MaxValue;
        int sameCountedWeakest = -1, sameCountedPriority = int.MaxValue;
        for (int index = 0; index < _voices.Length; index++)
        {
            var voice = _voices[index];
            if (!voice.Active) { if (empty < 0) empty = index; continue; }
            if (voice.Family == request.Family) count++;
            bool sameFamilyCap = voice.Family == request.Family;
            // A voice can be displaced only by a request at least 10 priority points above it; the
            // lowest such voice is tracked both within the family and overall.
            if (sameFamilyCap && voice.Priority < sameCountedPriority && request.Priority >= voice.Priority + 10)
                { sameCountedWeakest = index; sameCountedPriority = voice.Priority; }
            if (voice.Priority < weakestPriority && request.Priority >= voice.Priority + 10)
                { weakest = index; weakestPriority = voice.Priority; }
        }
        int familyLimit = request.Family == CombatAudioFamily.RemotePlayer ? 4 : definition.FamilyLimit;
        // At or above the family limit, only a same-family voice may be replaced, even if an empty
        // slot exists. Below it, an empty slot is preferred, then the weakest displaceable voice.
        if (count >= familyLimit && sameCountedWeakest < 0 || count < familyLimit && empty < 0 && weakest < 0) return Drop();
        int replaceIndex = count >= familyLimit ? sameCountedWeakest : empty >= 0 ? empty : weakest;
        // The displaced key is returned so the caller can stop that sound; a fresh slot yields the
        // default key and raises ActiveVoices.
        var replaced = _voices[replaceIndex].Active ? _voices[replaceIndex].Key : default;
        if (!_voices[replaceIndex].Active) ActiveVoices++;
        _voices[replaceIndex] = new Voice(true, request.Key, request.Family, request.Priority);
        if (request.NormalCreature)
        {
            _tokens--;
            // Cohorts form a ring of 16; the cursor overwrites the oldest entry.
            _cohorts[_cohortCursor] = new Cohort(request.Cue, request.X, request.Y, now + .07);
            _cohortCursor = (_cohortCursor + 1) % _cohorts.Length;
        }
        return new CombatAudioAdmission(true, replaced, DistanceGainDb(distance) + request.AdditionalGainDb, replaceIndex);
    }

    private CombatAudioAdmission Drop()
    {
        Dropped++;
        return default;
    }

    /// <summary>Releases the exact active voice for an expiring child.</summary>
    public void Release(CombatAudioKey key)
    {
        // Only the first active voice with the key is freed; an unknown key is a no-op.
        for (int index = 0; index < _voices.Length; index++)
            if (_voices[index].Active && _voices[index].Key == key)
            {
                _voices[index] = default;
                ActiveVoices--;
                return;
            }
    }

    /// <summary>Clears short-lived identity history on disconnect.</summary>
    public void Reset(uint runId = 0)
    {
        // Clears voices, key history and cohorts and refills the token bucket, so the next
        // creature request starts timing afresh.
        Array.Clear(_voices);
        Array.Clear(_history);
        Array.Clear(_cohorts);
        ActiveVoices = 0;
        _tokens = 3;
        _lastTokenTime = double.NaN;
        _cohortCursor = 0;
    }

    /// <summary>
    /// Tests whether a point lies within radius of segment a–b by clamping its projection to the
    /// segment. With a=(0,0), b=(10,0), p=(5,3), radius 4: t=0.5, nearest point (5,0), squared
    /// distance 9 ≤ 16, so true. A near-zero-length segment is treated as the point a.
    /// </summary>
    public static bool CorridorThreatens(float ax, float ay, float bx, float by, float px, float py, float radius)
    {
        float vx = bx - ax, vy = by - ay;
        float lengthSquared = vx * vx + vy * vy;
        float t = lengthSquared <= 0.0001f ? 0 : Math.Clamp(((px - ax) * vx + (py - ay) * vy) / lengthSquared, 0, 1);
        float cx = px - (ax + vx * t), cy = py - (ay + vy * t);
        return cx * cx + cy * cy <= radius * radius;
    }

    /// <summary>
    /// Full volume to 240, then linear to -6 dB at 520 and to -18 dB at 900; 380 gives -3 dB and
    /// 710 gives -12 dB.
    /// </summary>
    public static float DistanceGainDb(float distance)
    {
        if (distance <= 240) return 0;
        if (distance <= 520) return -6 * (distance - 240) / 280;
        if (distance <= 900) return -6 - 12 * (distance - 520) / 380;
        return -18;
    }

    /// <summary>
    /// Attenuation that keeps combined power constant: 4 simultaneous sounds give about -6.02 dB
    /// each.
    /// </summary>
    public static float SimultaneousGainDb(int count) => count <= 1 ? 0 : -10 * MathF.Log10(count);

    private readonly record struct Voice(bool Active, CombatAudioKey Key, CombatAudioFamily Family, int Priority);
    private readonly record struct Tombstone(CombatAudioKey Key, double ExpiresAt);
    private readonly record struct Cohort(CombatAudioCue Cue, float X, float Y, double ExpiresAt);
}

/// <summary>Classifies observations without gameplay request events.</summary>
public static class CombatAudioRouting
{
    /// <summary>
    /// Only detonations produce a cue, and only for the two listed player abilities.
    /// </summary>
    public static CombatAudioCue? Terminal(ushort abilityId, EntityExitReason reason) => reason != EntityExitReason.Detonated ? null
        : abilityId == AbilityCatalog.FireNovaId ? CombatAudioCue.PlayerNova : abilityId == AbilityCatalog.InfernoVolleyId ? CombatAudioCue.PlayerMeteor : null;

    public static CombatAudioCue? GroundResolve(ushort visualId) => visualId switch
    {
        1016 => CombatAudioCue.BossMeteor,
        1021 => CombatAudioCue.HealResolve,
        _ => null
    };

    public static CombatAudioCue? Hit(ushort abilityId, DamageKind kind, bool localTarget, bool knownCreature, bool ranked)
    {
        // Hits on other targets and damage-over-time ticks make no sound.
        if (!localTarget || abilityId == 1016 || kind is DamageKind.DamageOverTime) return null;
        if (ranked || abilityId is 1014 or 1015) return CombatAudioCue.CreatureRanged;
        // Unranked hits need both a known creature and normal damage for a melee cue.
        return knownCreature && kind == DamageKind.Normal ? CombatAudioCue.CreatureMelee : null;
    }
}

/// <summary>Counts acknowledged broadcast-beam identities independently of a late chain resolve.</summary>
public sealed class CombatBeamState
{
    public bool Active { get; private set; }
    public uint Sequence { get; private set; }
    public uint EntityId { get; private set; }

    public bool Begin(uint sequence)
    {
        // A repeated begin for the current sequence is ignored, so the loop is not restarted.
        if (Active && Sequence == sequence) return false;
        Active = true; Sequence = sequence; EntityId = 0;
        return true;
    }

    /// <returns>True only if a current continuous loop must stop.</returns>
    public bool Resolve(uint sequence, uint entityId, bool accepted)
    {
        if (!Active || sequence != Sequence) return false;
        if (accepted) EntityId = entityId;
        else return Stop();
        return false;
    }

    /// <summary>
    /// Zero never matches, so an entity id of 0 cannot end a beam.
    /// </summary>
    public bool EndEntity(uint entityId) => entityId != 0 && entityId == EntityId && Stop();

    public bool Observe(uint resolvedSequence, uint activeEntityId, bool channeling, bool alive)
    {
        if (!Active) return false;
        if (!alive) return Stop();
        // Signed difference handles sequence wraparound: with Sequence 2, a resolved value of
        // 0xFFFFFFFF gives -3 and is treated as older, so nothing changes.
        if ((int)(resolvedSequence - Sequence) < 0) return false;
        if (!channeling || activeEntityId == 0) return Stop();
        EntityId = activeEntityId;
        return false;
    }

    public bool Stop()
    {
        bool wasActive = Active;
        Active = false; EntityId = 0;
        return wasActive;
    }
}

/// <summary>Infers whether an authoritative inventory transition accepted the optimistic rune command.</summary>
public sealed class InventoryAudioTracker
{
    private readonly Pending[] _pending = new Pending[16];
    private PlayerInventorySnapshot? _current;
    private int _count;

    public void Reset()
    {
        _current = null; _count = 0;
    }

    public void Command(InventoryCommand command, double now)
    {
        // Commands are tracked only after a first snapshot and while fewer than 16 are pending.
        if (_current is null || _count == _pending.Length) return;
        // Any other command kind discards every pending command, since the inventory can no longer
        // be inferred reliably.
        if (command.Kind is not (InventoryCommandKind.Move or InventoryCommandKind.Equip or InventoryCommandKind.Unequip)) { _count = 0; return; }
        _pending[_count++] = new Pending(command, _current, now + 2);
    }

    public bool Snapshot(PlayerInventorySnapshot next, double now)
    {
        // A snapshot whose revision is unchanged confirms nothing, but expired entries are still
        // pruned.
        bool changed = _current is not null && _current.Revision != next.Revision;
        bool success = false;
        int write = 0;
        for (int index = 0; index < _count; index++)
        {
            var pending = _pending[index];
            if (pending.Expires <= now) continue;
            // Each pending command is compared with the state captured when it was issued; matched
            // entries leave the list and unmatched ones are kept in order.
            if (changed && Matches(pending.Command, pending.Before, next)) success = true;
            else _pending[write++] = pending;
        }
        _count = write;
        _current = next;
        return success;
    }

    private static bool Matches(InventoryCommand command, PlayerInventorySnapshot before, PlayerInventorySnapshot after)
    {
        if (before.Revision == after.Revision) return false;
        if (command.Kind == InventoryCommandKind.Move)
        {
            byte a = command.BagSlot, b = command.TargetSlot;
            if (a == b || a >= before.Bag.Count || b >= before.Bag.Count || a >= after.Bag.Count || b >= after.Bag.Count) return false;
            var left = before.Bag[a]; var right = before.Bag[b];
            if (left.IsEmpty) return false;
            if (!right.IsEmpty && left.Kind == right.Kind && left.Level == right.Level && left.SecondaryKind == right.SecondaryKind)
            {
                // Matching stacks merge up to 255: left 10 onto right 250 moves 5, leaving 255 in
                // the target and 5 in the source.
                int moved = Math.Min(left.Count, 255 - right.Count);
                if (moved == 0) return false;
                var merged = right with { Count = (byte)(right.Count + moved) };
                if (after.Bag[b] == merged)
                {
                    var expected = left.Count == moved ? new RuneStack() : left with { Count = (byte)(left.Count - moved) };
                    return after.Bag[a] == expected;
                }
                return false;
            }
            // Stacks that cannot merge must have swapped slots.
            return after.Bag[a] == right && after.Bag[b] == left;
        }
        if (command.AbilityId < 1 || command.AbilityId > 6) return false;
        int index = AbilityCatalog.ToIndex(command.AbilityId);
        if (index >= before.EquippedRunes.Count || index >= after.EquippedRunes.Count) return false;
        var oldEquipped = before.EquippedRunes[index]; var newEquipped = after.EquippedRunes[index];
        if (command.Kind == InventoryCommandKind.Unequip) return !oldEquipped.IsEmpty && newEquipped.IsEmpty;
        // Equip must fill an empty slot with the rune taken from the named bag slot.
        if (!oldEquipped.IsEmpty || newEquipped.IsEmpty || command.BagSlot >= before.Bag.Count || command.BagSlot >= after.Bag.Count) return false;
        var source = before.Bag[command.BagSlot];
        if (!source.IsEmpty && newEquipped == new EquippedRune(source.Kind, source.SecondaryKind, source.Level))
        {
            // The source stack must lose exactly one rune, becoming empty when it held one.
            var expected = source.Count == 1 ? new RuneStack() : source with { Count = (byte)(source.Count - 1) };
            return after.Bag[command.BagSlot] == expected;
        }
        return false;
    }

    private readonly record struct Pending(InventoryCommand Command, PlayerInventorySnapshot Before, double Expires);
}
