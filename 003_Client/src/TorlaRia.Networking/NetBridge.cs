/*
 * Each message kind gets a send method, a receiving RPC and an event. A send method calls RpcId on
 * a peer, and Godot runs the matching Receive method on that peer's node at the same path. That
 * method raises the kind's event with the sender id from GetRemoteSenderId. Get the bridge through
 * EnsureInstalled before sending, and subscribe to the events to receive anything.
 */
using System;
using Godot;

namespace TorlaRia.Networking;

/// <summary>
/// Carries opaque byte payloads between peers over Godot's high-level
/// multiplayer RPCs, one transfer channel per message kind. Snapshots and
/// probes are Unreliable so a late frame is simply discarded instead of
/// stalling the channel; input and fast abilities are UnreliableOrdered;
/// everything else is Reliable. Each received payload is raised as an event
/// together with the sending peer id.
/// </summary>
public partial class NetBridge : Node
{
    /// <summary>
    /// Handlers get the sender peer id and the raw payload; if no handler is subscribed, the
    /// payload is dropped.
    /// </summary>
    public event Action<long, byte[]> ReliableReceived;
    public event Action<long, byte[]> InputReceived;
    public event Action<long, byte[]> SnapshotReceived;
    public event Action<long, byte[]> AbilityReceived;
    public event Action<long, byte[]> CriticalReceived;

    /// <summary>
    /// Returns the host's existing child named NetBridge or adds a new one, so repeated calls give
    /// one node. Godot routes RPCs by node path, so every peer must install the bridge under a host
    /// at the same path.
    /// </summary>
    public static NetBridge EnsureInstalled(Node host)
    {
        var existing = host.GetNodeOrNull<NetBridge>(nameof(NetBridge));
        if (existing != null) return existing;
        var bridge = new NetBridge { Name = nameof(NetBridge) };
        host.AddChild(bridge);
        return bridge;
    }

    public void SendReliable(long targetPeerId, byte[] payload) => RpcId(targetPeerId, MethodName.ReceiveReliable, payload);
    /// <summary>
    /// Input, Ability and AbilityFast always go to peer 1, which is the server in Godot's
    /// high-level multiplayer.
    /// </summary>
    public void SendInput(byte[] payload) => RpcId(1, MethodName.ReceiveInput, payload);
    public void SendSnapshot(long targetPeerId, byte[] payload) => RpcId(targetPeerId, MethodName.ReceiveSnapshot, payload);
    public void SendAbility(byte[] payload) => RpcId(1, MethodName.ReceiveAbility, payload);
    public void SendCritical(long targetPeerId, byte[] payload) => RpcId(targetPeerId, MethodName.ReceiveCritical, payload);
    public event Action<long, byte[]> BaselineReceived;
    public void SendBaseline(long targetPeerId, byte[] payload) => RpcId(targetPeerId, MethodName.ReceiveBaseline, payload);
    public event Action<long, byte[]> CombatReceived;
    public void SendCombat(long targetPeerId, byte[] payload) => RpcId(targetPeerId, MethodName.ReceiveCombat, payload);

    public event Action<long, byte[]> ProbeReceived;
    public void SendProbe(long targetPeerId, byte[] payload) => RpcId(targetPeerId, MethodName.ReceiveProbe, payload);
    public event Action<long, byte[]> AbilityFastReceived;
    public void SendAbilityFast(byte[] payload) => RpcId(1, MethodName.ReceiveAbilityFast, payload);

    /// <summary>
    /// Each kind has its own channel, and Godot keeps reliable and ordered sequencing per channel,
    /// so a backlog of one kind does not hold up another. With CallLocal false, a call aimed at the
    /// local peer does not run here.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable, TransferChannel = 0)]
    private void ReceiveReliable(byte[] payload) => ReliableReceived?.Invoke(Multiplayer.GetRemoteSenderId(), payload);

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.UnreliableOrdered, TransferChannel = 1)]
    private void ReceiveInput(byte[] payload) => InputReceived?.Invoke(Multiplayer.GetRemoteSenderId(), payload);

    /// <summary>
    /// Authority mode accepts snapshot, critical, baseline and combat calls only from the node's
    /// multiplayer authority, which is the server unless it is changed. AnyPeer receivers accept
    /// calls from any connected peer.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable, TransferChannel = 2)]
    private void ReceiveSnapshot(byte[] payload) => SnapshotReceived?.Invoke(Multiplayer.GetRemoteSenderId(), payload);

    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable, TransferChannel = 3)]
    private void ReceiveAbility(byte[] payload) => AbilityReceived?.Invoke(Multiplayer.GetRemoteSenderId(), payload);

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable, TransferChannel = 4)]
    private void ReceiveCritical(byte[] payload) => CriticalReceived?.Invoke(Multiplayer.GetRemoteSenderId(), payload);

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable, TransferChannel = 5)]
    private void ReceiveBaseline(byte[] payload) => BaselineReceived?.Invoke(Multiplayer.GetRemoteSenderId(), payload);

    [Rpc(MultiplayerApi.RpcMode.Authority, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Reliable, TransferChannel = 6)]
    private void ReceiveCombat(byte[] payload) => CombatReceived?.Invoke(Multiplayer.GetRemoteSenderId(), payload);

    /// <summary>
    /// Either side can send a probe, and a lost probe is never resent.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.Unreliable, TransferChannel = 7)]
    private void ReceiveProbe(byte[] payload) => ProbeReceived?.Invoke(Multiplayer.GetRemoteSenderId(), payload);

    /// <summary>
    /// UnreliableOrdered discards a fast-ability packet that arrives after a newer one on channel 8
    /// instead of delivering it out of order.
    /// </summary>
    [Rpc(MultiplayerApi.RpcMode.AnyPeer, CallLocal = false, TransferMode = MultiplayerPeer.TransferModeEnum.UnreliableOrdered, TransferChannel = 8)]
    private void ReceiveAbilityFast(byte[] payload) => AbilityFastReceived?.Invoke(Multiplayer.GetRemoteSenderId(), payload);
}
