/*
 * Drives a real ClientWorld through scripted session and dungeon editor scenarios, reads its
 * private state by reflection, and writes every check to a JSON file. _Ready resolves the output
 * path, registers input actions, adds the world, and subscribes to emitted editor commands. It
 * then runs the verifications in sequence, and the first failed Check stops the rest. The
 * verifications share _world and _commands, and ResetEditor clears these between editor scenarios.
 * On success the process exits 0. On any exception the inner cause is written and the exit code is
 * 1.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using EvreLor.Gameplay;
using EvreLor.Main;
using EvreLor.UI;
using Godot;
namespace EvreLor.Tools;
public partial class ClientSessionStateQa:Node {
  /// <summary>
  /// Check adds the snapshot before it throws, so the failing check is also recorded here.
  /// </summary>
  private readonly System.Collections.Generic.List<object> _observations=[];
  /// <summary>
  /// Holds every command the world produced since the last ResetEditor, so indices 0 and 1 refer to
  /// the current scenario only.
  /// </summary>
  private readonly System.Collections.Generic.List<DungeonEditorCommandMessage> _commands=[];
  /// <summary>
  /// _output stays empty until the path is resolved, which lets the catch block skip writing when
  /// setup failed earlier.
  /// </summary>
  private ClientWorld? _world; private string _output="";
  public override async void _Ready(){
    try{
      var explicitOutput=OS.GetCmdlineUserArgs().FirstOrDefault(value=>value.StartsWith("--qa-output=",System.StringComparison.Ordinal));
      // The slice strips the prefix, so "--qa-output=out/r.json" becomes "out/r.json", made
      // absolute against the working directory.
      _output=System.IO.Path.GetFullPath(explicitOutput is null?ProjectSettings.GlobalizePath("user://client-session-state-qa.json"):explicitOutput["--qa-output=".Length..]);
      System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_output)!);
      // The method is private and static, so it is called by reflection. If it is missing, the !
      // throws into the catch below.
      typeof(ClientMain).GetMethod("EnsureInputActions",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Static)!.Invoke(null,null);
      // The await lets one process frame pass after the world joins the tree, before any session
      // or editor call is made.
      _world=new ClientWorld(false){Name="ProductionClientWorld"}; AddChild(_world); await ToSignal(GetTree(),SceneTree.SignalName.ProcessFrame);
      // Subscribing only now means commands raised during world setup are not recorded.
      _world.DungeonEditorCommandProduced+=command=>_commands.Add(command);
      VerifyInitialTownAndReconnect(); VerifyQueuedStart(true); VerifyQueuedStart(false); VerifyRejectionClearsBothQueues(); VerifyPreparationCancellationAllowsAnotherStart();
      // QueueFree is deferred, so the awaited frame lets teardown run before the result is
      // reported as passed.
      _world.StopSession(); _world.QueueFree(); await ToSignal(GetTree(),SceneTree.SignalName.ProcessFrame);
      WriteResult(true,null); GD.Print($"CLIENT_SESSION_STATE_QA_PASSED observations={_observations.Count} output={_output}"); GetTree().Quit(0);
    }catch(System.Exception exception){var root=exception is System.Reflection.TargetInvocationException target?target.InnerException??target:exception; if(!string.IsNullOrEmpty(_output))WriteResult(false,root.ToString()); GD.PushError($"CLIENT_SESSION_STATE_QA_FAILED {root}"); GetTree().Quit(1);}
  }
  private void VerifyInitialTownAndReconnect(){
    // Two full start-stop cycles show that a second session begins in the same non-editable
    // Waiting state as the first.
    for(var session=0;session<2;session++){
      _world!.StartSession(1,100);
      _world.ApplyInventory(Inventory());
      Check(!InventoryInTown,$"session-{session}: inventory initially reflects Waiting");
      _world.ApplyDungeonState(new(0,DungeonPhase.Town,0,0,0,0,DungeonKind.Evolving,DungeonAttemptKind.PreparationTest,DungeonStageSlot.Base,1,DungeonCompletionReason.None,0,0,0));
      Check(InventoryInTown,$"session-{session}: first Town run-zero makes inventory editable");
      _world.ApplyDungeonState(new(0,DungeonPhase.Active,3,3,0,0,DungeonKind.Evolving,DungeonAttemptKind.PreparationTest,DungeonStageSlot.Base,1,DungeonCompletionReason.None,0,0,0));
      Check(!InventoryInTown,$"session-{session}: Active locks inventory");
      _world.StopSession();
    }
    // The loop ended with an Active session that was then stopped, so this checks that editing
    // returns with a fresh Town state.
    _world!.StartSession(1,100); _world.ApplyInventory(Inventory()); _world.ApplyDungeonState(new(0,DungeonPhase.Town,0,0,0,0,DungeonKind.Evolving,DungeonAttemptKind.PreparationTest,DungeonStageSlot.Base,1,DungeonCompletionReason.None,0,0,0)); Check(InventoryInTown,"new session restores Town editing after active disconnect");
  }
  private void VerifyQueuedStart(bool stateBeforeResult){
    // Distinct base revisions, 10 or 20, keep the two orderings from reusing each other's
    // revisions.
    var revision=stateBeforeResult?10u:20u;
    ResetEditor(revision);
    // The edit goes out at once as a SetValue command, while both start clicks collapse into a
    // single queued action.
    RaiseMutation(new(DungeonEditorMutationKind.FastCreature,1,1,31)); RaiseStart(); RaiseStart();
    Check(_commands.Count==1&&_commands[0].Kind==DungeonEditorCommandKind.SetValue&&_commands[0].ExpectedRevision==revision&&_commands[0].Value.Value==31&&QueuedAction,"pending edit retains one start request, including repeated UI clicks");
    // A result whose sequence is off by 100 must not match the in-flight edit, so the fence stays
    // pending.
    var first=_commands[0]; _world!.ApplyDungeonEditorResult(Result(first.Sequence+100,revision+1)); Check(_commands.Count==1&&Fence.IsPending,"unrelated result cannot release editor queue");
    // The queued start is released only once both the matching result and the canonical state at
    // revision+1 have arrived, in either order.
    if(stateBeforeResult){_world.ApplyDungeonEditorState(EditorState(revision+1,31)); Check(_commands.Count==1&&Fence.IsPending,"canonical state alone does not release queued start"); _world.ApplyDungeonEditorResult(Result(first.Sequence,revision+1));}
    else{_world.ApplyDungeonEditorResult(Result(first.Sequence,revision+1)); Check(_commands.Count==1&&Fence.IsPending,"matching result alone does not release queued start");_world.ApplyDungeonEditorState(EditorState(revision+1,31));}
    // With base revision 10, the edit expects 10 and the StartTest expects 11.
    Check(_commands.Count==2&&_commands[1].Kind==DungeonEditorCommandKind.StartTest&&_commands[1].ExpectedRevision==revision+1&&!QueuedAction,"exactly one StartTest uses the acknowledged canonical revision");
    // Replaying the same result and state after release must not queue a second StartTest.
    _world.ApplyDungeonEditorResult(Result(first.Sequence,revision+1)); _world.ApplyDungeonEditorState(EditorState(revision+1,31)); Check(_commands.Count==2,"duplicate old result/state cannot duplicate the start request");
  }
  private void VerifyRejectionClearsBothQueues(){
    ResetEditor(30);
    // Only the first mutation is sent, and the second waits, which is why MutationCount is 1.
    RaiseMutation(new(DungeonEditorMutationKind.FastCreature,1,1,31)); RaiseMutation(new(DungeonEditorMutationKind.HeavyCreature,1,1,9)); RaiseStart();
    Check(MutationCount==1&&QueuedAction,"rejection fixture has a queued edit and final action");
    _world!.ApplyDungeonEditorResult(Result(_commands[0].Sequence,31,DungeonEditorResultCode.InvalidValue));
    Check(MutationCount==0&&!QueuedAction,"rejected edit clears queued edits and final action");
    // The canonical state carries fast count 30, the pre-edit value, at revision 31.
    _world.ApplyDungeonEditorState(EditorState(31,30));
    Check(_commands.Count==1&&!Fence.IsPending,"canonical rejection state releases fence without stale replay");
    RaiseStart();
    Check(_commands.Count==2&&_commands[1].Kind==DungeonEditorCommandKind.StartTest&&_commands[1].ExpectedRevision==31,"user may start again after canonical rejection state");
  }
  private void VerifyPreparationCancellationAllowsAnotherStart(){
    ResetEditor(40);
    RaiseMutation(new(DungeonEditorMutationKind.FastCreature,1,1,31)); RaiseMutation(new(DungeonEditorMutationKind.HeavyCreature,1,1,9)); RaiseStart();
    // The in-flight edit's sequence is kept so that a late reply to it can be sent after the
    // cancel.
    var cancelled=_commands[0].Sequence; _world!.CancelPendingDungeonPreparation();
    Check(!Fence.IsPending&&MutationCount==0&&!QueuedAction,"preparation cancellation removes pending work and final action");
    RaiseStart();
    // The cancelled edit never applied, so the fresh start still expects revision 40 and uses a
    // new sequence.
    Check(_commands.Count==2&&_commands[1].Kind==DungeonEditorCommandKind.StartTest&&_commands[1].ExpectedRevision==40&&_commands[1].Sequence!=cancelled,"cancelled preparation permits a fresh start command");
    _world.ApplyDungeonEditorResult(Result(cancelled,41)); _world.ApplyDungeonEditorState(EditorState(41,30));
    // The fence still waits on the fresh StartTest, so the stale sequence and state do not release
    // it.
    Check(_commands.Count==2&&Fence.IsPending,"late cancelled result cannot complete the fresh request or replay old edits");
    _world.ApplyDungeonEditorResult(Result(_commands[1].Sequence,41)); Check(!Fence.IsPending&&_commands.Count==2,"fresh request completes only with its own result");
  }
  /// <summary>
  /// The cancel comes first, so leftover fences or queues from an earlier scenario cannot consume
  /// the new canonical state.
  /// </summary>
  private void ResetEditor(uint revision){_world!.CancelPendingDungeonPreparation();_commands.Clear();_world.ApplyDungeonEditorState(EditorState(revision));_world.OpenDungeonEditor();Check(_world.EditorVisible,"real dungeon editor Control is open");}
  /// <summary>
  /// Invokes the panel's event delegate field directly, as a UI click would.
  /// </summary>
  private void RaiseStart()=>((System.Action)Field(EditorPanel,"TestRequested"))();
  private void RaiseMutation(DungeonEditorMutation mutation)=>((System.Action<DungeonEditorMutation>)Field(EditorPanel,"MutationRequested"))(mutation);
  private object EditorPanel=>Field(_world!,"_editorPanel");
  private EditorCommandFence Fence=>(EditorCommandFence)Field(_world!,"_editorFence");
  private bool QueuedAction=>Field(_world!,"_queuedEditorAction")is not null;
  private int MutationCount=>((System.Collections.ICollection)Field(_world!,"_pendingEditorMutations")).Count;
  private bool InventoryInTown=>(bool)Field(Field(_world!,"_inventoryPanel"),"_inTown");
  /// <summary>
  /// Reads a non-public instance field from the object's runtime type. If the name is not found,
  /// the ! throws.
  /// </summary>
  private static object Field(object instance,string name)=>instance.GetType().GetField(name,System.Reflection.BindingFlags.Instance|System.Reflection.BindingFlags.NonPublic)!.GetValue(instance)!;
  /// <summary>
  /// Each observation snapshots the world state alongside the outcome, with the commands copied
  /// into an array at that moment.
  /// </summary>
  private void Check(bool condition,string description){_observations.Add(new{description,passed=condition,inventoryInTown=InventoryInTown,phase=_world!.DungeonState.Phase,pending=Fence.IsPending,mutationCount=MutationCount,queuedAction=QueuedAction,commands=_commands.ToArray()});if(!condition)throw new System.InvalidOperationException(description);}    
  /// <summary>
  /// The enum converter writes enums such as phase and command kind as names, not numbers.
  /// </summary>
  private void WriteResult(bool passed,string? failure)=>System.IO.File.WriteAllText(_output,JsonSerializer.Serialize(new{passed,failure,observations=_observations},new JsonSerializerOptions{WriteIndented=true,Converters={new JsonStringEnumConverter()}}));
  /// <summary>
  /// Holds only one Primary rune in slot 0, and every other slot and equipped rune keeps its
  /// default.
  /// </summary>
  private static InventoryStateMessage Inventory(){var stacks=new RuneStack[ProtocolConstants.RuneInventorySlotCount];stacks[0]=new RuneStack(RuneKind.Primary,1,1,default);return new InventoryStateMessage(0,new PlayerInventorySnapshot(1,stacks,0,new EquippedRune[AbilityCatalog.AbilityCount]),0);}
  /// <summary>
  /// The total count is fastCount+8, so the default of 30 gives 38, and 31 gives 39.
  /// </summary>
  private static DungeonEditorStateMessage EditorState(uint revision,int fastCount=30)=>new(revision,1,0,DungeonBlueprintStatus.Draft,0,0,(ushort)(fastCount+8),new[]{new DungeonEditorValue(DungeonStageSlot.StageOne,0,DungeonCreatureKind.FastHunter,DungeonEditorProperty.CreatureCount,fastCount),new DungeonEditorValue(DungeonStageSlot.StageOne,0,DungeonCreatureKind.HeavyBrute,DungeonEditorProperty.CreatureCount,8)},System.Array.Empty<DungeonRuneEligibility>(),0,0,0,0,new ushort[3],null,0,0);
  /// <summary>
  /// Results default to Accepted, and rejection tests pass a code explicitly.
  /// </summary>
  private static DungeonEditorResultMessage Result(uint sequence,uint revision,DungeonEditorResultCode result=DungeonEditorResultCode.Accepted)=>new(sequence,revision,result,0,0,default);
}
