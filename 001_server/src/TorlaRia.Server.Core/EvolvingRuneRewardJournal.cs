/*
 * Ties a player's external id to one receipt: the runes granted for an attempt and run, with
 * delivered and notified counts.
 */
using TorlaRia.Shared.Gameplay;
using System;
using System.Collections.Generic;
namespace TorlaRia.Server.Core;
public sealed record EvolvingRuneRewardReceipt(
    Guid AttemptId, uint RunId, IReadOnlyList<RuneKind> Runes, int DeliveredCount, int NotifiedCount);
public sealed record EvolvingRuneRewardJournal(string ExternalPlayerId, EvolvingRuneRewardReceipt Receipt);
