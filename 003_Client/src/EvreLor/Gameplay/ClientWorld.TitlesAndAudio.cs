/*
 * Handles the client-side presentation of rune effects, player titles and combat audio. Title
 * flags from party state go to a per-peer table and to any existing actor view, and an unlock
 * notice shows a toast only for the current run. Combat impacts and projectile launches are queued
 * into fixed-size buffers as messages arrive. AdvanceCombatAudio later plays each one once the
 * render clock reaches its server tick. A short-lived ring of remembered audio sources lets a
 * sound still find its source after that entity's baseline is gone. UpdateRemoteCombatAudio keeps
 * at most two remote beam sounds, picked by distance from the local player.
 */
using System;
using System.Linq;
using TorlaRia.Shared.Protocol;
using EvreLor.Audio;
using EvreLor.Networking;
using EvreLor.UI;
using Godot;

namespace EvreLor.Gameplay;

public partial class ClientWorld : Node2D
{
    private void ClearRuneEffects()
    {
        // Iterates over a snapshot, so the loop does not depend on _activeRuneEffects staying
        // unchanged while each effect finishes.
        foreach (var reaction in _activeRuneEffects.ToArray()) FinishRuneEffect(reaction);
        _seenRuneEffects.Clear();
        _runeEffectHistory.Clear();
        PresentedRuneReactionCount = 0;
    }

    private void BuildTitlePresentation()
    {
        _titleUnlockToast = new TitleUnlockToast { Name = "TitleUnlocked" };
        AddChild(_titleUnlockToast);
    }

    public void ApplyDallevexTitleUnlocked(DallevexTitleUnlockedNoticeMessage notice)
    {
        // Notices for any other run id are ignored.
        if (notice.RunId == _runId) _titleUnlockToast?.ShowTitle("Dallevex Slayer");
    }

    private void ApplyPlayerTitles(PartyStateMessage state)
    {
        foreach (var member in state.Members)
        {
            // The flag is stored for every member, even one whose actor view does not exist yet.
            _playerDallevexTitles[member.PeerId] = member.HasDallevexSlayerTitle;
            if (_actorViews.TryGetValue(member.PeerId, out var view)) view.SetDallevexSlayerTitle(member.HasDallevexSlayerTitle);
        }
    }

    private void ResetTitlePresentation()
    {
        _playerDallevexTitles.Clear();
        _titleUnlockToast?.Clear();
        _presentationGeometryHash = string.Empty;
    }

    private void QueueCombatAudio(CombatEventMessage message)
    {
        // Only hits on the local player's entity are queued, and shield-mitigated hits and ability
        // 1016 are skipped.
        if (message.TargetEntityId != PlayerEntityId(_localPeerId) || message.Flags.HasFlag(CombatEventFlags.ShieldMitigated) || message.AbilityId == 1016) return;
        // When the buffer is full, the impact is silently dropped.
        if (_audioImpactCount < _audioImpacts.Length) _audioImpacts[_audioImpactCount++] = message;
    }

    private void QueueProjectileAudio(EntityBaseline baseline, uint receivedTick)
    {
        // Skips launches where the received tick is newer than the spawn tick by more than 15
        // ticks; the gap uses unsigned tick arithmetic.
        if (SequenceMath.IsNewer(receivedTick, baseline.SpawnTick) && receivedTick - baseline.SpawnTick > 15u) return;
        if (_audioLaunchCount < _audioLaunches.Length) _audioLaunches[_audioLaunchCount++] = baseline;
    }

    private void AdvanceCombatAudio()
    {
        // Walks backward and swap-removes played entries with the last live one, so a moved entry
        // has already been checked; queue order is not kept.
        for (int i = _audioImpactCount - 1; i >= 0; i--)
        {
            var impact = _audioImpacts[i];
            if (!_renderClock.RenderReached(impact.ServerTick)) continue;
            PresentCombatAudio(impact);
            _audioImpacts[i] = _audioImpacts[--_audioImpactCount];
        }
        for (int i = _audioLaunchCount - 1; i >= 0; i--)
        {
            var launch = _audioLaunches[i];
            if (!_renderClock.RenderReached(launch.SpawnTick)) continue;
            PresentCreatureProjectileLaunch(launch, launch.SpawnTick);
            _audioLaunches[i] = _audioLaunches[--_audioLaunchCount];
        }
    }

    private AudioSourceInfo AudioSource(uint id)
    {
        // Id 0 means no source and yields a default value whose Id is 0.
        if (id == 0u) return default;
        if (_baselines.TryGetValue(id, out var baseline))
        {
            bool hasView = _creatures.TryGetValue(id, out var view);
            bool special = hasView && (view.IsElite || view.IsBoss);
            // A live baseline wins, and its Expires of double.MaxValue keeps it from ever counting
            // as stale.
            return new AudioSourceInfo(id, baseline.Kind, baseline.OwnerEntityId, special, hasView && view.HasAudioRank, double.MaxValue);
        }
        double now = Time.GetTicksMsec() / 1000d;
        // Without a baseline, only a remembered copy that is still unexpired is returned.
        for (int i = 0; i < _audioSources.Length; i++) if (_audioSources[i].Id == id && _audioSources[i].Expires > now) return _audioSources[i];
        return default;
    }

    private void RememberAudioSource(uint id)
    {
        var source = AudioSource(id);
        if (source.Id == 0u) return;
        // The snapshot lives for two seconds, and the cursor wraps so the slot written longest ago
        // is overwritten next.
        _audioSources[_audioSourceCursor] = source with { Expires = Time.GetTicksMsec() / 1000d + 2d };
        _audioSourceCursor = (_audioSourceCursor + 1) % _audioSources.Length;
    }

    private void ResetAudioPresentation()
    {
        _audioImpactCount = _audioLaunchCount = _audioSourceCursor = 0;
        Array.Clear(_audioSources);
    }

    private void UpdateRemoteCombatAudio()
    {
        if (_localPlayer == null || _combatAudio == null) return;
        Vector2 listener = ToGodot(_localPlayer.PresentationWorldPosition);
        uint closestId = 0u, secondId = 0u;
        float closest = float.MaxValue, second = float.MaxValue;
        Vector2 closestPos = Vector2.Zero, secondPos = Vector2.Zero;
        foreach (var pair in _abilityEntities)
        {
            var view = pair.Value;
            if (view.Kind != EntityKind.Beam || !view.AudioBeamActive || view.OwnerEntityId == PlayerEntityId(_localPeerId)) continue;
            float distance = view.Position.DistanceTo(listener);
            if (distance > 950f) continue;
            // A beam that is already playing counts as closer, which favours keeping it. For
            // example, a playing beam at 600 counts as 510 and beats a silent one at 550.
            if (_combatAudio.IsRemoteBeamPlaying(pair.Key)) distance *= 0.85f;
            if (distance < closest) { secondId = closestId; second = closest; secondPos = closestPos; closestId = pair.Key; closest = distance; closestPos = view.Position; }
            else if (distance < second) { secondId = pair.Key; second = distance; secondPos = view.Position; }
        }
        // Called even when neither id was found, in which case both ids are 0.
        _combatAudio.KeepRemoteBeams(closestId, secondId);
        if (closestId != 0u) { _combatAudio.StartRemoteBeam(closestId, closestPos, listener); _combatAudio.UpdateRemoteBeam(closestId, closestPos); }
        if (secondId != 0u) { _combatAudio.StartRemoteBeam(secondId, secondPos, listener); _combatAudio.UpdateRemoteBeam(secondId, secondPos); }
    }
}
