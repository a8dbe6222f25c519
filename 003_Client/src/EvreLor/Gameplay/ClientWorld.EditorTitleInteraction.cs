/*
 * Handles town input and the dungeon editor flow. Panel hotkeys and the interact action reach town
 * portals by distance. Server editor state and results pass through _editorFence before they touch
 * the pending mutation queue, and every state or result ends by draining that queue. A bot dungeon
 * start is kept as a pending flag that each arriving state retries.
 */
namespace EvreLor.Gameplay;

using System.Linq;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using Godot;

public partial class ClientWorld
{
	/// <summary>
	/// The character and inventory panels are exclusive: opening one closes the other. When the
	/// toggled panel ends up visible, the local player's primary intent is cancelled. Interact is
	/// marked handled only when a portal actually reacted.
	/// </summary>
	public override void _UnhandledInput(InputEvent @event)
	{
		if (@event.IsActionPressed("character_panel"))
		{
			_inventoryPanel?.Close();
			_characterStatsPanel?.Toggle();
			if (_characterStatsPanel?.Visible == true)
				_localPlayer?.CancelPrimaryIntent();
			GetViewport().SetInputAsHandled();
			return;
		}
		if (@event.IsActionPressed("inventory"))
		{
			_characterStatsPanel?.Close();
			_inventoryPanel?.Toggle();
			if (_inventoryPanel?.Visible == true)
				_localPlayer?.CancelPrimaryIntent();
			GetViewport().SetInputAsHandled();
			return;
		}
		if (!@event.IsActionPressed("interact") || !InteractWithTownPortal())
			return;
		GetViewport().SetInputAsHandled();
	}

	/// <summary>
	/// Works only in the Town phase, with a local player, the editor hidden and no external input
	/// block. Portals are tested in order PvP, target dungeon, then editor, and the first in range
	/// wins, so overlapping radii favour PvP. The editor portal also needs editor state. Returns
	/// whether anything was triggered.
	/// </summary>
	public bool InteractWithTownPortal()
	{
		if (_dungeonState.Phase != DungeonPhase.Town || _localPlayer is null || EditorVisible || _externalInputBlocked)
			return false;
		if ((_localPlayer.WorldPosition - TownDefinition.Default.PvpPortalPosition).Length <= TownDefinition.PortalInteractionRadius)
			PvpLobbyRequested?.Invoke();
		else if ((_localPlayer.WorldPosition - TownDefinition.Default.TargetPortalPosition).Length <= TownDefinition.PortalInteractionRadius)
		{
			_characterStatsPanel?.Close();
			_inventoryPanel?.Close();
			TravelRequested?.Invoke(TravelDestination.TargetDungeon);
		}
		else if ((_localPlayer.WorldPosition - TownDefinition.Default.PortalPosition).Length
			<= TownDefinition.PortalInteractionRadius && _editorState != null)
			OpenDungeonEditor();
		else
			return false;
		return true;
	}

	public void OpenDungeonEditor()
	{
		if (_editorState == null || _dungeonState.Phase != DungeonPhase.Town)
			return;
		_editorPanel?.Open(ToEditorView(_editorState));
		if (_pvpPhase == PvpPhase.Lobby)
			_editorPanel?.ShowNotice("Ayarları inceleyebilirsin. Koşu isteği göndermeden önce liderin açık PvP lobisini kapatması gerekiyor.");
		// Reapplies the gameplay input block now that the editor panel may be open.
		SetGameplayInputBlocked(_externalInputBlocked);
	}

	/// <summary>
	/// The state is stored and its revision given to the fence before draining, so queued mutations
	/// are checked against the newest revision. The bot start is retried last.
	/// </summary>
	public void ApplyDungeonEditorState(DungeonEditorStateMessage state)
	{
		_editorState = state;
		_editorFence.ObserveState(state.Revision);
		DrainPendingEditorMutations();
		if (_editorPanel?.IsOpen == true)
			_editorPanel.Apply(ToEditorView(state));
		TrySendPendingBotDungeonStart();
	}

	public void ApplyPartyControl(PartyStateMessage state, long localPeerId)
	{
		ApplyPlayerTitles(state);
		ApplyPlayerNames(state.Members.Select(member => (member.PeerId, member.DisplayName)));
		var member = state.Members.FirstOrDefault(candidate => candidate.PeerId == localPeerId);
		_editorPanel?.SetPartyControl(member.Leader, state.AllReady, state.Members.Count);
	}

	/// <summary>
	/// Results the fence does not accept are ignored. A rejection clears the queued mutations, the
	/// queued action and a pending bot start. An accepted restore, reset or start clears only the
	/// mutations and the queued action. Invalid or denied results log warnings, other failures are
	/// printed, and the queue is drained in every accepted case.
	/// </summary>
	public void ApplyDungeonEditorResult(DungeonEditorResultMessage result)
	{
		if (!_editorFence.AcceptResult(result.Sequence, result.Revision))
			return;
		if (result.Result != DungeonEditorResultCode.Accepted)
		{
			_pendingEditorMutations.Clear();
			_queuedEditorAction = null;
			_botDungeonStartPending = false;
			_editorPanel?.ShowNotice("İşlem uygulanmadı; güncel ayarlar gösteriliyor. Tekrar deneyebilirsin.");
		}
		else if (_editorPendingKind is DungeonEditorCommandKind.RestorePreviousSettings or DungeonEditorCommandKind.ResetProgression or DungeonEditorCommandKind.StartProgression)
		{
			_pendingEditorMutations.Clear();
			_queuedEditorAction = null;
		}
		if (result.Result == DungeonEditorResultCode.RunAlreadyActive)
		{
			_editorPanel?.ShowNotice("Koşu başlatılamadı. Herkes takım panelinden hazır olmalı ve açık PvP lobisi kapatılmalı.");
		}
		if (result.Result is DungeonEditorResultCode.InvalidValue or DungeonEditorResultCode.PartyControlDenied)
			GD.PushWarning($"Dungeon editor rejected: {result.Result}");
		else if (result.Result != DungeonEditorResultCode.Accepted)
			GD.Print($"Dungeon editor command was not applied: {result.Result}");
		DrainPendingEditorMutations();
	}

	/// <summary>
	/// Cancels the fence and drops all queued local editor work, including a pending bot start.
	/// </summary>
	public void CancelPendingDungeonPreparation()
	{
		_editorFence.Cancel();
		_pendingEditorMutations.Clear();
		_queuedEditorAction = null;
		_botDungeonStartPending = false;
		_editorPanel?.ShowNotice("Hazırlık iptal edildi. Ayarları düzenleyip yeniden başlatabilirsin.");
	}

	public void ShowActivityRequest(PartyActivityNoticeMessage notice)
	{
		if (notice.RequesterPlayerId == _localPeerId && EditorVisible)
			_editorPanel?.ShowNotice("İsteğin lidere iletildi. Lider ayarları inceleyip koşuyu başlatabilir; takım panelinden hazır ol.");
	}

	/// <summary>
	/// Ignored outside bot mode. The flag stays set so that ApplyDungeonEditorState retries if the
	/// send cannot happen now.
	/// </summary>
	public void RequestBotDungeonStart()
	{
		if (!_botMode) return;
		_botDungeonStartPending = true;
		TrySendPendingBotDungeonStart();
	}
}
