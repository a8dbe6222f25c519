/*
 * Builds the client side of a networked dungeon session on a Godot world node. It turns
 * dungeon-editor state messages into editor views, and it recomputes each category's share of the
 * difficulty points from the raw values. It also applies inventory updates and starts and stops a
 * session. StartSession always runs StopSession first, so a new session begins from cleared
 * tracking collections, a reset render clock and a waiting dungeon state. World snapshots and
 * entity baselines are checked against the current run id; while a run transition is pending, they
 * are matched against that pending run instead.
 */
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using EvreLor.Audio;
using EvreLor.Presentation;
using EvreLor.UI;
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvreLor.Gameplay;

public partial class ClientWorld : Node2D
{
    /// <summary>
    /// Builds three stage views from one editor message. The local functions declared inside the
    /// loop capture the current slot, its stage population and its modifier bits, so each stage
    /// reads only its own entries in state.Values.
    /// </summary>
    internal static DungeonEditorViewState ToEditorView(DungeonEditorStateMessage state)
    {
        // On level one with no previous values, stage one's inherited numbers come from the fixed
        // defaults in inherited below rather than from EffectivePreviousValues.
        bool usesLevelOneFallback = state.DungeonLevel == 1 && state.EffectivePreviousValues.Count == 0;
        var stages = new List<DungeonEditorStageView>();
        for (byte slotValue = 1; slotValue <= 3; slotValue++)
        {
            var slot = (DungeonStageSlot)slotValue;
            // The stage's modifier bits are stored as a plain integer under the StageModifiers
            // property, and the flag helper tests them.
            var flags = (DungeonStageModifier)effective(slot, DungeonEditorProperty.StageModifiers, DungeonCreatureKind.None);
            string label = slotValue switch
            {
                1 => "00:00–01:29",
                2 => "01:30–02:59",
                _ => "03:00–04:29"
            };
            // Sums the creature counts of every kind in this stage. Each entry compares this total
            // against StageCreatureCapacity, while totalPopulation is compared against
            // RunCreatureCapacity.
            int stagePopulation = state.Values.Where(value => value.Stage == slot && value.Property == DungeonEditorProperty.CreatureCount).Sum(value => value.Value);
            int totalPopulation = state.TotalCreatures;
            // The last two numbers of each entry are its per-kind maximum and its point weight.
            // The weights 1, 3, 2, 3 and 3 match the per-creature costs that BuildSpendBreakdown
            // charges for these kinds.
            var allocation = new DungeonStageAllocationView(new DungeonStageAllocationEntryView[]
            {
                entry(DungeonEditorMutationKind.FastCreature, "Hızlı avcı", "Çevik · geçici kalkan", "5adbc6", DungeonCreatureKind.FastHunter, 120, 1),
                entry(DungeonEditorMutationKind.HeavyCreature, "Ağır yaratık", "Dayanıklı · ip ile çeker", "efaa69", DungeonCreatureKind.HeavyBrute, 120, 3),
                entry(DungeonEditorMutationKind.RangedCreature, "Menzilli", "Uzaktan · asit havuzu", "bb86ee", DungeonCreatureKind.RangedSpitter, 100, 2),
                entry(DungeonEditorMutationKind.MageCreature, "Büyücü", "Alan yavaşlatma", "72c9ff", DungeonCreatureKind.ArcaneMage, 100, 3),
                entry(DungeonEditorMutationKind.ShamanCreature, "Şaman", "İyileştirme · güçlendirme", "78d6a0", DungeonCreatureKind.SupportShaman, 100, 3)
            }, stagePopulation, StageCreatureCapacity, totalPopulation, RunCreatureCapacity);
            // Only slot one gets the starting-conditions text; the other slots get the text about
            // inheriting earlier stages.
            stages.Add(new DungeonEditorStageView(
                slotValue,
                label,
                slotValue == 1 ? "Başlangıç koşulları · özel saldırılar etkin" : "Önceki aşamaların koşullarını devralır",
                new DungeonEditorModifierView[]
                {
                    modifier(DungeonEditorMutationKind.Speed, "Hareket hızı", effective(slot, DungeonEditorProperty.SpeedPercent, DungeonCreatureKind.None), 40, 10, 2, 2, "Tüm yaratıklar daha hızlı hareket eder; kovalama ve kaçış penceresi daralır."),
                    modifier(DungeonEditorMutationKind.AttackFrequency, "Saldırı temposu", effective(slot, DungeonEditorProperty.AttackFrequencyPercent, DungeonCreatureKind.None), 40, 10, 2, 2, "Yaratıkların saldırı beklemesini azaltır. %20'de Agresif Saldırı da açılır."),
                    modifier(DungeonEditorMutationKind.Vitality, "Can ve savunma", effective(slot, DungeonEditorProperty.MaxHealthPercent, DungeonCreatureKind.None), 60, 15, 2, 2, "Tüm yaratıkların canını artırır. %30'da Dayanıklılık Zırhı da eklenir."),
                    modifier(DungeonEditorMutationKind.Damage, "Vuruş gücü", effective(slot, DungeonEditorProperty.DamagePercent, DungeonCreatureKind.None), 45, 15, 3, 2, "Yaratıkların her vuruşunu güçlendirir. %30'da Hasar Çılgınlığı da eklenir."),
                    modifier(DungeonEditorMutationKind.HazardFrequency, "Final zemin tehlikesi", effective(slot, DungeonEditorProperty.HazardFrequencyPercent, DungeonCreatureKind.None), 45, 15, 2, 0, "Sadece otomatik finalde: işaretli zemin tehlikelerinin çıkma aralığını kısaltır."),
                    modifier(DungeonEditorMutationKind.HazardDamage, "Final zemin tehlikesi hasarı", effective(slot, DungeonEditorProperty.HazardDamagePercent, DungeonCreatureKind.None), 45, 15, 2, 0, "Sadece otomatik finalde: patlama ve zemin tehlikelerinin verdiği hasarı artırır."),
                    modifier(DungeonEditorMutationKind.Elite, "Elit payı", effective(slot, DungeonEditorProperty.ElitePercent, DungeonCreatureKind.None), 40, 5, 2, 0, "Bu aşamadaki yaratıkların bu oranı elit olur; elitler daha güçlü ve daha dayanıklıdır."),
                    modifier(DungeonEditorMutationKind.SideSkill, "Özel yetenek kullanımı", effective(slot, DungeonEditorProperty.SpecialSkillPercent, DungeonCreatureKind.None), 100, 20, 2, 0, "Yaratıkların imza yeteneğini kullanma oranını ve kullanım temposunu artırır."),
                    modifier(DungeonEditorMutationKind.HealDropReduction, "İyileştirme küresi azalması", effective(slot, DungeonEditorProperty.HealDropReductionPercent, DungeonCreatureKind.None), 100, 20, 2, 0, "Bu aşamada iyileştirme küresi düşme ihtimalini azaltır; hata payını doğrudan düşürür."),
                    flag(DungeonEditorMutationKind.Haste, "Hız baskısı", DungeonStageModifier.Haste),
                    flag(DungeonEditorMutationKind.Fortify, "Dayanıklılık zırhı", DungeonStageModifier.Fortify),
                    flag(DungeonEditorMutationKind.Frenzy, "Hasar çılgınlığı", DungeonStageModifier.Frenzy),
                    flag(DungeonEditorMutationKind.Aggression, "Agresif saldırı", DungeonStageModifier.AggressiveAttacks)
                }, allocation, false));

            // Returns the Value of the first entry that matches the stage, property and creature
            // kind. Stage-wide values use DungeonCreatureKind.None.
            int effective(DungeonStageSlot fieldSlot, DungeonEditorProperty property, DungeonCreatureKind kind) =>
                state.Values.FirstOrDefault(value => value.Stage == fieldSlot && value.Property == property && value.CreatureKind == kind).Value;
            // Gives the value the stage started from. With the level-one fallback, stage one uses
            // fixed numbers: 120 fast hunters, 40 spitters, 30 of each of the three heavier kinds,
            // 260 for any other kind, 5 for elite percent and 0 for everything else. Every other
            // case reads EffectivePreviousValues.
            int inherited(DungeonStageSlot fieldSlot, DungeonEditorProperty property, DungeonCreatureKind kind)
            {
                if (usesLevelOneFallback && fieldSlot == DungeonStageSlot.StageOne)
                {
                    return property switch
                    {
                        DungeonEditorProperty.CreatureCount => kind switch
                        {
                            DungeonCreatureKind.FastHunter => 120,
                            DungeonCreatureKind.RangedSpitter => 40,
                            DungeonCreatureKind.HeavyBrute or DungeonCreatureKind.ArcaneMage or DungeonCreatureKind.SupportShaman => 30,
                            _ => 260
                        },
                        DungeonEditorProperty.ElitePercent => 5,
                        _ => 0
                    };
                }
                return state.EffectivePreviousValues.FirstOrDefault(value => value.Stage == fieldSlot && value.Property == property && value.CreatureKind == kind).Value;
            }
            // The first boolean allows a raise only while the count is below this kind's maximum
            // and neither the stage nor the run has reached its capacity. The second is true once
            // the count is above the editor baseline.
            DungeonStageAllocationEntryView entry(DungeonEditorMutationKind kind, string label, string detail, string color, DungeonCreatureKind creatureKind, int maximum, int weight)
            {
                int value = effective(slot, DungeonEditorProperty.CreatureCount, creatureKind);
                return new DungeonStageAllocationEntryView(kind, label, detail, color, value, EditorBaseline(slot, creatureKind), inherited(slot, DungeonEditorProperty.CreatureCount, creatureKind), maximum, weight, value < maximum && stagePopulation < StageCreatureCapacity && totalPopulation < RunCreatureCapacity, value > EditorBaseline(slot, creatureKind), (ushort)creatureKind);
            }
            // Converts percentages into whole upgrade steps by integer division. For example,
            // Speed at 20 with a step of 10 and a maximum of 40 gives 2 steps taken, 2 left and 4
            // in total. A value of 25 would also give 2 taken and 1 left, because the remainder is
            // dropped.
            DungeonEditorModifierView modifier(DungeonEditorMutationKind kind, string label, int value, int maximum, int upgradeStep, int points, int bonusPoints, string detail) =>
                new(kind, label, $"+%{value}", $"{points} puan / %{upgradeStep}", false, value / upgradeStep, (maximum - value) / upgradeStep, maximum / upgradeStep, inherited(slot, MutationProperty(kind), DungeonCreatureKind.None) / upgradeStep, bonusPoints, detail);
            // Toggle views always have one step in total: 1 taken and 0 left when the bit is set,
            // and the reverse when it is not. Aggressive attacks are listed at 3 points and the
            // other toggles at 2, which matches BuildSpendBreakdown.
            DungeonEditorModifierView flag(DungeonEditorMutationKind kind, string label, DungeonStageModifier flag)
            {
                bool value = (flags & flag) != 0;
                return new(kind, label, value ? "Aktif" : "Kapalı", $"{(flag == DungeonStageModifier.AggressiveAttacks ? 3 : 2)} puan", true, value ? 1 : 0, value ? 0 : 1, 1, 0, 0, flag switch
                {
                    DungeonStageModifier.Haste => "Çok sayıda ve tehlikeli yaratığın yan yana bulunmasını engeller.",
                    DungeonStageModifier.Fortify => "Yaratıkların aldığı her vuruş belirlenen miktarda azalır.",
                    DungeonStageModifier.Frenzy => "Agresifleşen yaratıkların vuruşlarındaki hasar daha da artar.",
                    _ => "Menzilli yaratıklar ve şaman istemeyen hedeflere yetenek atamaz."
                });
            }
            // Maps a slider mutation to the property that holds its inherited value. Any kind not
            // listed falls through to HealDropReductionPercent.
            DungeonEditorProperty MutationProperty(DungeonEditorMutationKind kind) => kind switch
            {
                DungeonEditorMutationKind.Speed => DungeonEditorProperty.SpeedPercent,
                DungeonEditorMutationKind.AttackFrequency => DungeonEditorProperty.AttackFrequencyPercent,
                DungeonEditorMutationKind.Vitality => DungeonEditorProperty.MaxHealthPercent,
                DungeonEditorMutationKind.Damage => DungeonEditorProperty.DamagePercent,
                DungeonEditorMutationKind.HazardFrequency => DungeonEditorProperty.HazardFrequencyPercent,
                DungeonEditorMutationKind.HazardDamage => DungeonEditorProperty.HazardDamagePercent,
                DungeonEditorMutationKind.Elite => DungeonEditorProperty.ElitePercent,
                DungeonEditorMutationKind.SideSkill => DungeonEditorProperty.SpecialSkillPercent,
                _ => DungeonEditorProperty.HealDropReductionPercent
            };
        }
        // A single DungeonRuneConditions built from the whole state converts every
        // rune-eligibility entry.
        var conditions = state.RuneEligibility.Select(new DungeonRuneConditions(state).ToDungeonRuneCondition).ToArray();
        // Produces one checkpoint for each level from 1 up to HighestCheckpoint, so a value of 0
        // gives an empty list.
        var checkpoints = Enumerable.Range(1, state.HighestCheckpoint)
            .Select(level => new DungeonCheckpointView((byte)level, "Kaydedilmiş zindan düzeni · ödül sınırıyla tekrar oynanabilir", false, true))
            .ToArray();
        // The server sends percentages in tenths, so 125 is shown as 12.5. Committing depends only
        // on the spent points reaching the required points. Starting is offered exactly when the
        // blueprint is locked, the same test as IsLocked.
        return new DungeonEditorViewState
        {
            Level = state.DungeonLevel,
            RequiredDifficultyPercent = state.RequiredDifficultyPercentTenths / 10f,
            SpentDifficultyPercent = state.SpentDifficultyPercentTenths / 10f,
            SpendBreakdown = BuildSpendBreakdown(state),
            CreatureTotal = state.TotalCreatures,
            CreatureCapacity = RunCreatureCapacity,
            PopulationHealthBonusPercent = state.PopulationHealthBonusPercentTenths / 10f,
            PopulationDamageBonusPercent = state.PopulationDamageBonusPercentTenths / 10f,
            IsLocked = state.Status == DungeonBlueprintStatus.Locked,
            CanCommit = state.SpentDifficultyPoints >= state.RequiredDifficultyPoints,
            CanStart = state.Status == DungeonBlueprintStatus.Locked,
            CanRestorePreviousSettings = state.Status == DungeonBlueprintStatus.Draft && (state.EffectivePreviousValues.Count > 0 || usesLevelOneFallback),
            MatchesPreviousSettings = usesLevelOneFallback
                ? state.SpentDifficultyPoints == 0 && state.TotalCreatures == DefaultCreaturePool
                : state.EffectivePreviousValues.Count > 0 && state.Values.SequenceEqual(state.EffectivePreviousValues),
            StatusText = state.Status == DungeonBlueprintStatus.Locked ? "KİLİTLİ · KOŞUYA HAZIR" : "HAZIRLIK · MİNİMUM ZORLUK ŞARTINI KARŞILA",
            Stages = stages,
            RuneConditions = conditions,
            Checkpoints = checkpoints,
            EffectiveDropSlots = state.EffectiveDropSlotChances
        };
    }

    /// <summary>
    /// Recomputes the difficulty spend per category from the raw values. Its step sizes and point
    /// costs are the same as the ones the editor rows display. Properties that are not listed in
    /// the switch add nothing.
    /// </summary>
    private static IReadOnlyList<DungeonDifficultySegmentView> BuildSpendBreakdown(DungeonEditorStateMessage state)
    {
        int creatures = 0, stats = 0, pressure = 0, elites = 0, skills = 0, healing = 0, modifierPressure = 0;
        foreach (DungeonEditorValue value in state.Values)
        {
            switch (value.Property)
            {
                case DungeonEditorProperty.CreatureCount:
                    // Only creatures above the editor baseline cost points. A fast hunter costs 1,
                    // a spitter 2 and any other kind 3, so raising a brute by 4 adds 12.
                    int raised = Math.Max(0, value.Value - EditorBaseline(value.Stage, value.CreatureKind));
                    creatures += raised * (value.CreatureKind == DungeonCreatureKind.FastHunter ? 1 : value.CreatureKind == DungeonCreatureKind.RangedSpitter ? 2 : 3);
                    break;
                case DungeonEditorProperty.SpeedPercent:
                    // Costs are paid for completed steps only. Speed at 25 gives 25 / 10 = 2
                    // steps, which is 4 points, and damage at 45 gives 3 steps at 3 points each,
                    // which is 9.
                    stats += value.Value / 10 * 2;
                    break;
                case DungeonEditorProperty.AttackFrequencyPercent:
                    stats += value.Value / 10 * 2;
                    break;
                case DungeonEditorProperty.MaxHealthPercent:
                    stats += value.Value / 15 * 2;
                    break;
                case DungeonEditorProperty.DamagePercent:
                    stats += value.Value / 15 * 3;
                    break;
                case DungeonEditorProperty.HazardFrequencyPercent:
                    pressure += value.Value / 15 * 2;
                    break;
                case DungeonEditorProperty.HazardDamagePercent:
                    pressure += value.Value / 15 * 2;
                    break;
                case DungeonEditorProperty.ElitePercent:
                    // The free elite share is subtracted first. In stages one to three, 15% gives
                    // (15 − 5) / 5 × 2 = 4 points.
                    elites += Math.Max(0, value.Value - EditorEliteBaseline(value.Stage)) / 5 * 2;
                    break;
                case DungeonEditorProperty.SpecialSkillPercent:
                    skills += value.Value / 20 * 2;
                    break;
                case DungeonEditorProperty.HealDropReductionPercent:
                    healing += value.Value / 20 * 2;
                    break;
                case DungeonEditorProperty.StageModifiers:
                    // Each set toggle bit adds its fixed cost, so having all four toggles on adds
                    // 9.
                    var modifiers = (DungeonStageModifier)value.Value;
                    if (modifiers.HasFlag(DungeonStageModifier.Haste)) modifierPressure += 2;
                    if (modifiers.HasFlag(DungeonStageModifier.Fortify)) modifierPressure += 2;
                    if (modifiers.HasFlag(DungeonStageModifier.Frenzy)) modifierPressure += 2;
                    if (modifiers.HasFlag(DungeonStageModifier.AggressiveAttacks)) modifierPressure += 3;
                    break;
            }
        }
        // Returns the segments in a fixed order. Each one pairs a label with its point total and a
        // hex colour.
        return new DungeonDifficultySegmentView[]
        {
            new("Yaratık", creatures, "5adbc6"),
            new("Statlar", stats, "72c9ff"),
            new("Tehlike", pressure, "efaa69"),
            new("Elit", elites, "d58aed"),
            new("Yan skill", skills, "e8bd63"),
            new("İyileşme", healing, "ef7f72"),
            new("Baskı", modifierPressure, "82dfb7")
        };
    }

    /// <summary>
    /// Stages one to three get 5% elites for free; any other slot, such as Base, gets none.
    /// </summary>
    private static int EditorEliteBaseline(DungeonStageSlot stage) => stage is DungeonStageSlot.StageOne or DungeonStageSlot.StageTwo or DungeonStageSlot.StageThree ? 5 : 0;

    /// <summary>
    /// The inventory audio tracker decides from the new inventory whether a rune-move sound should
    /// play. The inventory revision is passed with the cue, and the time is given in seconds.
    /// </summary>
    public void ApplyInventory(InventoryStateMessage state)
    {
        if (_inventoryAudio.Snapshot(state.Inventory, Time.GetTicksMsec() / 1000.0))
            PlayAudio(CombatAudioCue.RuneMove, state.Inventory.Revision, Vector2.Zero, Time.GetTicksMsec() / 1000.0, false, false, false);
        _localEquippedRuneMask = state.Inventory.EquippedRuneMask;
        // Keeps a new array built from the message's runes, so the local list does not share the
        // message's collection.
        _localEquippedRunes = state.Inventory.EquippedRunes.ToArray();
        // The panel is told whether the dungeon is currently in the town phase.
        _inventoryPanel?.Apply(state, _dungeonState.Phase == DungeonPhase.Town);
        _characterStatsPanel?.Apply(state.Inventory);
        if (_actorViews.TryGetValue(_localPeerId, out var localActor)) localActor.SetEquippedRuneMask(state.Inventory.EquippedRuneMask);
    }

    public void SetDeveloperMode(bool enabled) => _inventoryPanel?.SetDeveloperMode(enabled);
    public void RequestDeveloperRunes(ushort abilityId) => _inventoryPanel?.RequestDeveloperRunes(abilityId);

    /// <summary>
    /// Tears down any earlier session first. It then resets the render clock to the server's
    /// starting tick and creates the local player at town spawn slot zero.
    /// </summary>
    public void StartSession(long localPeerId, uint initialServerTick)
    {
        StopSession();
        _renderClock.Reset(initialServerTick);
        _localPeerId = localPeerId;
        _localPlayer = new LocalPlayerController(localPeerId, _botMode)
        {
            Name = $"Player_{localPeerId}",
            Position = ToGodot(TownDefinition.Default.SpawnPosition(0))
        };
        // The input and ability handlers are attached before the node enters the scene tree.
        // StopSession detaches them again, so the controller can be released.
        _localPlayer.InputProduced += ForwardInput;
        _localPlayer.AbilityProduced += ForwardAbility;
        _localPlayer.AbilityPredicted += ShowPredictedAbility;
        _localPlayer.AgentMoveOverride = _agentMove;
        _localPlayer.AgentAimTarget = _agentAim;
        _players.Add(localPeerId, _localPlayer);
        // Registering the player in _players does not depend on _simulationRoot existing; only the
        // scene-tree insertion does.
        _simulationRoot?.AddChild(_localPlayer, true);
        AddActorView(localPeerId, ColorFor(localPeerId));
        SynchronizePresentation();
        _camera?.SnapToTarget();
    }

    /// <summary>
    /// Clears the whole session, including players, actor views, creatures, projectiles,
    /// predictions, audio, the editor, the run and the dungeon state. It is also called on an empty
    /// world at the start of StartSession, which is why the handler removal is guarded by a null
    /// check.
    /// </summary>
    public void StopSession()
    {
        ResetTitlePresentation();
        if (_localPlayer is not null)
        {
            _localPlayer.InputProduced -= ForwardInput;
            _localPlayer.AbilityProduced -= ForwardAbility;
            _localPlayer.AbilityPredicted -= ShowPredictedAbility;
        }
        // QueueFree releases each node at the end of the frame, so the dictionaries are emptied
        // only after every node has been queued.
        foreach (var node in _players.Values) node.QueueFree();
        foreach (var actor in _actorViews.Values) actor.QueueFree();
        ReleaseAllCreatures();
        ReleaseAllProjectiles();
        ClearAbilityEffects();
        ClearActiveCombatEffects();
        // Walks a copy of the death effects so that the loop keeps working if
        // OnDeathEffectFinished changes the collection.
        foreach (var effect in _activeDeathEffects.ToArray()) OnDeathEffectFinished(effect);
        // One prediction node can appear in both dictionaries, and Distinct makes sure it is
        // queued for freeing only once.
        foreach (var prediction in _predictedEffects.Values.Concat(_predictedEffectEntities.Values).Distinct()) prediction.QueueFree();
        ResetEntityPresentationTracking();
        _players.Clear();
        _actorViews.Clear();
        _playerDisplayNames.Clear();
        _creatures.Clear();
        _projectiles.Clear();
        _pendingCreatureViews.Clear();
        _pendingCreatureViewIds.Clear();
        _baselines.Clear();
        _unknownSnapshots.Clear();
        _unknownSnapshotCount = 0;
        _suppressedEntityIds.Clear();
        _suppressionExpiryMsec.Clear();
        _pendingEntityExits.Clear();
        _audioExitBaselines.Clear();
        ResetAudioPresentation();
        _exitTombstones.Clear();
        _localProjectileRouteTombstones.Clear();
        _predictedAbilities.Clear();
        _predictedProjectiles.Clear();
        _predictedEffects.Clear();
        _predictedEffectEntities.Clear();
        _activePredictedEffects.Clear();
        _presentedDeathEvents.Clear();
        _fragmentedEntityIds.Clear();
        _playerLethalEvents.Clear();
        _bloodDecals?.Clear();
        _editorState = null;
        // Cancels any editor request still waiting, so a late reply cannot be matched to the
        // cleared editor state.
        _editorFence.Cancel();
        _queuedEditorAction = null;
        _pendingEditorMutations.Clear();
        _botDungeonStartPending = false;
        _localPlayer = null;
        _localPeerId = 0;
        _localEquippedRuneMask = 0;
        _inventoryAudio.Reset();
        // Zeroes the rune slots but keeps the array's length.
        Array.Clear(_localEquippedRunes!);
        _runId = 0;
        _combatAudio?.Reset(0);
        _hasWorldSnapshot = false;
        _estimatedOneWayTicks = 0;
        _renderClock.Reset(0);
        // Puts back a neutral waiting state for run 0 and shows it on the HUD before the region is
        // switched.
        _dungeonState = new DungeonStateMessage(0, DungeonPhase.Waiting, 210, 0, 210, 0, DungeonKind.Evolving, DungeonAttemptKind.PreparationTest, DungeonStageSlot.Base, 1, DungeonCompletionReason.None, 0, 0, 0);
        _pendingRunState = null;
        _pendingRunBaselines.Clear();
        _hud?.UpdateDungeon(_dungeonState);
        _presentationPhase = null;
        SwitchRegion(DungeonPhase.Completed);
        _camera?.ResetToArenaCenter();
    }

    /// <summary>
    /// Only logs peers that are not yet known. The remote controller is created by ApplySnapshot
    /// when a snapshot first includes the peer.
    /// </summary>
    public void NotifyPlayerJoined(long peerId)
    {
        if (peerId == _localPeerId || _players.ContainsKey(peerId)) return;
        GD.Print($"REMOTE_PENDING peer={peerId}");
    }

    /// <summary>
    /// Nothing happens for an unknown peer. Otherwise the controller and its actor view are both
    /// freed.
    /// </summary>
    public void RemovePlayer(long peerId)
    {
        if (!_players.Remove(peerId, out var node)) return;
        node.QueueFree();
        if (_actorViews.Remove(peerId, out var actor)) actor.QueueFree();
    }

    /// <summary>
    /// While a run transition is pending, snapshots from any other run are dropped. The first
    /// snapshot from the pending run applies the transition and then goes through the normal
    /// checks.
    /// </summary>
    public void ApplySnapshot(WorldSnapshot snapshot, double estimatedRttMsec, double jitterMsec, ulong receivedAtMsec)
    {
        if (_pendingRunState is { } pendingRun)
        {
            if (snapshot.RunId != pendingRun.RunId) return;
            ApplyRunTransition(pendingRun);
        }
        if (snapshot.RunId != _runId) return;
        // Once a snapshot has been accepted, ticks that are not newer than the last accepted tick
        // are ignored. Timing and the render clock are updated only from accepted snapshots.
        if (_hasWorldSnapshot && !SequenceMath.IsNewer(snapshot.ServerTick, _lastWorldSnapshotTick)) return;
        UpdateNetworkTiming(estimatedRttMsec, jitterMsec);
        _hasWorldSnapshot = true;
        _lastWorldSnapshotTick = snapshot.ServerTick;
        _renderClock.Observe(snapshot.ServerTick, receivedAtMsec);

        _snapshotPeerIds.Clear();
        foreach (var ps in snapshot.Players)
        {
            _snapshotPeerIds.Add(ps.PeerId);
            // The local player uses its own snapshot handling and the beam audio tracker. It is
            // never given a remote controller.
            if (ps.PeerId == _localPeerId)
            {
                _localPlayer?.ApplySnapshot(snapshot.ServerTick, ps);
                _combatAudio?.ObserveLocalBeam(ps.ResolvedAbilitySequence, ps.ActiveBeamEntityId, (ps.StatusFlags & PlayerStatusFlags.ChannelingBeam) != 0, ps.IsAlive);
                continue;
            }
            // A remote peer seen for the first time gets a controller that shares the render
            // clock, and it is placed at the snapshot's position.
            if (!_players.TryGetValue(ps.PeerId, out var node))
            {
                var remote = new RemotePlayerController(ps.PeerId, _renderClock) { Name = $"Player_{ps.PeerId}", Position = ToGodot(ps.Position) };
                _players.Add(ps.PeerId, remote);
                _simulationRoot?.AddChild(remote, true);
                AddActorView(ps.PeerId, ColorFor(ps.PeerId));
                node = remote;
            }
            if (node is RemotePlayerController controller) controller.PushSnapshot(snapshot.ServerTick, ps);
        }
        // Peers missing from this snapshot are gathered into a separate list first. Removing them
        // while looping over _players.Keys would change the dictionary in the middle of the loop
        // and throw.
        _peerIdScratch.Clear();
        foreach (var peerId in _players.Keys)
                if (peerId != _localPeerId && !_snapshotPeerIds.Contains(peerId)) _peerIdScratch.Add(peerId);
        foreach (var peerId in _peerIdScratch) RemovePlayer(peerId);
    }

    /// <summary>
    /// Batches for the pending run are kept to be applied after the transition. Batches for any
    /// other run are dropped.
    /// </summary>
    public void ApplyEntityBaseline(EntityBaselineBatch batch)
    {
        if (batch.RunId != _runId)
        {
            if (_pendingRunState is { } pendingRun && batch.RunId == pendingRun.RunId) _pendingRunBaselines.Add(batch);
            return;
        }
        ApplyCurrentRunEntityBaseline(batch);
    }
}
