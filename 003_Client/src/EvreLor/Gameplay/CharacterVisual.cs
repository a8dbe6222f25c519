/*
 * Builds and animates a 2D character rig cut from one texture atlas, and shows state that gameplay
 * code pushes into it. _Ready loads the atlas, builds a hierarchy of arm, leg, body and eye
 * sprites, creates looping idle and walk animations in code, and runs them through an
 * AnimationTree state machine. Each frame _Process eases any correction offset back to zero, runs
 * a random blink cycle, picks idle, side-walk or depth-walk from the velocity last given to
 * SetMotion, and squashes the content root while moving upward. The animation track paths rely on
 * the node names set in BuildRig and the arm and leg helpers. If the atlas fails to load, nothing
 * is built and the per-frame rig updates return early on their null nodes.
 */
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using TorlaRia.Shared.Simulation;
using EvreLor.Presentation;
using Godot;
using Godot.Collections;

namespace EvreLor.Gameplay;

public partial class TopDownCharacterVisual : Node2D
{
    /// <summary>
    /// Same point as the eye centre used in UpdateEyeDirection, so the eyes sit on the body
    /// sprite's pivot.
    /// </summary>
    private static readonly Vector2 BodyCenter = new(0f, -24f);
    /// <summary>
    /// Joint offsets are in unscaled atlas pixels; the builders multiply them by the parent part's
    /// scale so each joint lands on the end of the scaled sprite.
    /// </summary>
    private static readonly Vector2 ArmElbowOffset = new(-44f, 80f);
    private static readonly Vector2 ArmWristOffset = new(-20f, 82f);
    private static readonly Vector2 LegKneeOffset = new(0f, 109f);
    private static readonly Vector2 LegAnkleOffset = new(-1f, 104f);

    private const string AtlasPath = "res://Assets/Characters/DallevexV2/dallevex_minimal_rig_alpha_v3.png";

    private readonly RandomNumberGenerator _random = new();
    private Texture2D? _atlas;

    private Node2D? _contentRoot;
    private Node2D? _rigRoot;
    private Sprite2D? _body;
    private Sprite2D? _eyeWhite;
    private Sprite2D? _iris;
    private Sprite2D? _lid;
    private Node2D? _leftShoulder;
    private Node2D? _rightShoulder;
    private Node2D? _leftElbow;
    private Node2D? _rightElbow;
    private Node2D? _leftHip;
    private Node2D? _rightHip;
    private Node2D? _leftKnee;
    private Node2D? _rightKnee;
    private Node2D? _leftFoot;
    private Node2D? _rightFoot;
    private AnimationPlayer? _animationPlayer;
    private AnimationTree? _animationTree;
    private AnimationNodeStateMachinePlayback? _playback;
    /// <summary>
    /// Defaults to straight down in screen space (positive Y), so before any SetMotion call the
    /// iris is pushed to the bottom of the eye.
    /// </summary>
    private NetVector2 _aim = new(0f, 1f);
    private NetVector2 _velocity;
    private float _speed;
    /// <summary>
    /// Smoothed 0..1 weight for how much the character is moving up the screen; it drives the
    /// squash in UpdateDirectionalProjection.
    /// </summary>
    private float _upwardProjectionBlend;
    private bool _walking;
    private bool _depthWalking;
    /// <summary>
    /// Blink times are seconds from engine ticks; _nextBlinkAt is when the next blink may start,
    /// and the two flags chain an optional quick second blink.
    /// </summary>
    private double _nextBlinkAt;
    private double _blinkStartedAt;
    private double _blinkDuration;
    private bool _blinkActive;
    private bool _queueSecondBlink;
    private bool _nextBlinkIsFollowup;
    private Node2D? _manaStone;
    private Color _stoneEdge = new("1d3440");
    private Color _stoneFacet;
    private Color _stoneCore = new("f2fffb");
    private ushort _equippedRuneMask;
    /// <summary>
    /// Set to 1 by NotifyPrimaryCast and drained to 0 in _Process; it briefly enlarges the content
    /// root.
    /// </summary>
    private float _castPulse;
    private bool _dashing;
    private bool _downed;

    public TopDownCharacterVisual(Color playerColor)
    {
        // The player colour fills the mana stone's outer diamond until SetManaStonePalette
        // replaces it.
        _stoneFacet = playerColor;
    }

    public bool IsLocalActor { get; set; }

    public override void _Ready()
    {
        _random.Randomize();
        _atlas = GD.Load<Texture2D>(AtlasPath);
        if (_atlas is null)
        {
            GD.PushError($"Character atlas could not be loaded: {AtlasPath}");
            return;
        }

        // BuildRig must run first: BuildAnimationTree returns early without the rig root, and
        // ApplyFrontFacing sets the limb chain positions and draw order.
        BuildRig();
        BuildAnimationTree();
        ScheduleBlink();
        ApplyFrontFacing();
        UpdateEyeDirection();
        // A blink amount of 0 hides the lid and sets the eyes to full height before the first
        // frame.
        ApplyBlinkAmount(0f);
    }

    public override void _Process(double delta)
    {
        // Frame-rate independent easing toward zero: at 60 fps delta is about 0.0167, so about 18%
        // of the remaining offset is removed each frame.
        Position = Position.Lerp(Vector2.Zero, 1f - MathF.Exp(-12f * (float)delta));
        UpdateBlink();
        UpdateAnimationState();
        UpdateDirectionalProjection((float)delta);
        // Linear decay at 6 per second, so a full pulse of 1 is gone in about 0.17 seconds.
        _castPulse = MathF.Max(0f, _castPulse - (float)delta * 6f);
    }

    public void SetMotion(NetVector2 velocity, NetVector2 aim, Facing4 facing, float presentationDistance)
    {
        _velocity = velocity;
        // Only the speed and velocity are kept; the animation state and projection are recomputed
        // from them on the next frame.
        _speed = velocity.Length;
        _aim = aim;
        UpdateEyeDirection();
    }

    public void SetCorrectionOffset(Vector2 offset, bool hardCorrection)
    {
        // A hard correction snaps straight to zero; a soft one sets the offset and leaves _Process
        // to ease it back.
        Position = hardCorrection ? Vector2.Zero : offset;
    }

    public void SetManaStonePalette(Color edge, Color facet, Color core)
    {
        (_stoneEdge, _stoneFacet, _stoneCore) = (edge, facet, core);
        // The stone is drawn only in its Draw handler, so colour changes need a redraw request.
        _manaStone?.QueueRedraw();
    }

    /// <summary>Lights one pip of the chest mana stone per ability that carries a rune.</summary>
    public void SetEquippedRuneMask(ushort mask)
    {
        // Bit n of the mask stands for ability index n, as tested in DrawManaStone.
        _equippedRuneMask = mask;
        _manaStone?.QueueRedraw();
    }

    public void SetDashPresentation(bool active)
    {
        _dashing = active;
        ApplyTint();
    }

    /// <summary>A downed body is dimmed; after a full death the shatter effect replaces it.</summary>
    public void SetDeathPresentation(bool downed, bool fullDeath)
    {
        // A full death hides the whole node, including the shadow and mana stone, since they are
        // children of it.
        Visible = !fullDeath;
        _downed = downed;
        ApplyTint();
    }

    /// <summary>
    /// The downed tint wins over the dash fade; when neither applies the tint is reset to opaque
    /// white.
    /// </summary>
    private void ApplyTint() => Modulate = _downed
        ? new Color(0.55f, 0.6f, 0.66f, 0.85f)
        : new Color(1f, 1f, 1f, _dashing ? 0.72f : 1f);

    public void NotifyPrimaryCast() => _castPulse = 1f;

    private void DrawManaStone()
    {
        if (_manaStone is null) return;
        var outer = new[] { new Vector2(0f, -7f), new Vector2(5f, 0f), new Vector2(0f, 7f), new Vector2(-5f, 0f) };
        var inner = new[] { new Vector2(0f, -3.5f), new Vector2(2.5f, 0f), new Vector2(0f, 3.5f), new Vector2(-2.5f, 0f) };
        _manaStone.DrawColoredPolygon(outer, _stoneFacet);
        // The first point is appended so the outline closes back on itself.
        _manaStone.DrawPolyline([.. outer, outer[0]], _stoneEdge, 1.2f, true);
        _manaStone.DrawColoredPolygon(inner, _stoneCore);
        for (int ability = 0; ability < AbilityCatalog.AbilityCount; ability++)
        {
            // A pip lights in the core colour when its bit is set, otherwise it uses the edge
            // colour at 60% alpha.
            bool equipped = (_equippedRuneMask & (1 << ability)) != 0;
            // Pips sit on a ring of radius 10, starting straight up (angle -PI/2, as Y grows
            // downward) and stepping 60 degrees per ability index.
            var pip = Vector2.FromAngle(-MathF.PI / 2f + ability * MathF.Tau / 6f) * 10f;
            _manaStone.DrawCircle(pip, 1.4f, equipped ? _stoneCore : new Color(_stoneEdge, 0.6f));
        }
    }

    private void BuildRig()
    {
        // The shadow is a direct child, so the content root's squash and cast pulse do not resize
        // it.
        AddChild(new GroundShadow2D
        {
            Name = "GroundShadow",
            Position = ClientPresentationConfig.GroundShadowOffset,
            Scale = Vector2.One
        });

        // This scale lasts only until the first UpdateDirectionalProjection, which rewrites it
        // every frame from the same runtime scale.
        _contentRoot = new Node2D
        {
            Name = "ContentRoot",
            Scale = Vector2.One * ClientPresentationConfig.CharacterRuntimeScale,
            TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps
        };
        AddChild(_contentRoot);
        _rigRoot = new Node2D { Name = "RigRoot" };
        _contentRoot.AddChild(_rigRoot);

        (_leftHip, _leftKnee, _leftFoot) = CreateLeg("Left");
        (_rightHip, _rightKnee, _rightFoot) = CreateLeg("Right");

        (_leftShoulder, _leftElbow) = CreateArm("Left");
        (_rightShoulder, _rightElbow) = CreateArm("Right");

        // Draw order comes from ZIndex rather than child order: hips 2 and 3, body 10, eye layers
        // 11 to 13, shoulders 14 and 15 (set in ApplyFrontFacing), so legs go behind the body and
        // arms in front.
        _body = CreatePart("Body", CharacterPartRegions.BodyFront);
        _body.Position = BodyCenter;
        _body.ZIndex = 10;
        _rigRoot.AddChild(_body);

        _eyeWhite = CreatePart("EyeWhite", CharacterPartRegions.EyeWhite);
        _eyeWhite.ZIndex = 11;
        _rigRoot.AddChild(_eyeWhite);

        _iris = CreatePart("Iris", CharacterPartRegions.Iris);
        _iris.ZIndex = 12;
        _rigRoot.AddChild(_iris);

        _lid = CreatePart("Lid", CharacterPartRegions.LidFront);
        _lid.ZIndex = 13;
        _rigRoot.AddChild(_lid);

        // Added to this node, not the content root, so the stone keeps its size while the rig is
        // scaled, squashed or pulsed.
        _manaStone = new Node2D { Name = "ManaStone", Position = new Vector2(0f, 2f), ZIndex = 20 };
        // Rendering happens in DrawManaStone each time the node redraws.
        _manaStone.Draw += DrawManaStone;
        AddChild(_manaStone);
    }

    private (Node2D shoulder, Node2D elbow) CreateArm(string side)
    {
        var shoulder = new Node2D { Name = side + "Shoulder" };
        shoulder.AddChild(CreatePart("UpperArm", CharacterPartRegions.UpperArm));
        _rigRoot?.AddChild(shoulder);

        // The elbow is a sibling of the upper-arm sprite, not its child, so the sprite's scale
        // does not reach it and the offset is scaled by hand.
        var elbow = new Node2D { Name = side + "Elbow", Position = ArmElbowOffset * CharacterPartRegions.UpperArm.Scale };
        elbow.AddChild(CreatePart("Forearm", CharacterPartRegions.Forearm));
        shoulder.AddChild(elbow);

        var wrist = new Node2D { Name = side + "Wrist", Position = ArmWristOffset * CharacterPartRegions.Forearm.Scale };
        wrist.AddChild(CreatePart("Hand", CharacterPartRegions.Hand));
        elbow.AddChild(wrist);
        // The wrist node is not kept; only the shoulder and elbow are stored for ApplyFrontFacing
        // and the animation paths.
        return (shoulder, elbow);
    }

    private (Node2D hip, Node2D knee, Node2D foot) CreateLeg(string side)
    {
        var hip = new Node2D { Name = side + "Hip" };
        hip.AddChild(CreatePart("UpperLeg", CharacterPartRegions.UpperLeg));
        _rigRoot?.AddChild(hip);

        var knee = new Node2D { Name = side + "Knee", Position = LegKneeOffset * CharacterPartRegions.UpperLeg.Scale };
        knee.AddChild(CreatePart("LowerLeg", CharacterPartRegions.LowerLeg));
        hip.AddChild(knee);

        var foot = new Node2D { Name = side + "Foot", Position = LegAnkleOffset * CharacterPartRegions.LowerLeg.Scale };
        foot.AddChild(CreatePart("Shoe", CharacterPartRegions.Shoe));
        knee.AddChild(foot);
        return (hip, knee, foot);
    }

    private Sprite2D CreatePart(string nodeName, CharacterPart part)
    {
        var sprite = new Sprite2D { Name = nodeName };
        SetPart(sprite, part);
        return sprite;
    }

    private void SetPart(Sprite2D sprite, CharacterPart part)
    {
        sprite.Texture = new AtlasTexture
        {
            Atlas = _atlas,
            Region = part.Region,
            FilterClip = true
        };
        sprite.Centered = true;
        // Moves the pivot pixel onto the node origin so rotations turn around it. With a 40x80
        // region and pivot (20,10): offset (0,30), the top-left sits at (-20,-10), and the pivot
        // lands on (0,0).
        sprite.Offset = part.Region.Size * 0.5f - part.Pivot;
        sprite.Scale = Vector2.One * part.Scale;
    }

    private void BuildAnimationTree()
    {
        if (_rigRoot is null)
        {
            return;
        }

        // RootNode ".." resolves to this node, so track paths such as
        // "ContentRoot/RigRoot/LeftHip:rotation" start here.
        _animationPlayer = new AnimationPlayer { Name = "AnimationPlayer", RootNode = ".." };
        AddChild(_animationPlayer);

        var library = new AnimationLibrary();
        library.AddAnimation("Idle", CreateIdleAnimation());
        library.AddAnimation("WalkSide", CreateWalkSideAnimation());
        library.AddAnimation("WalkDepth", CreateWalkDepthAnimation());
        // The empty library name lets the state machine nodes refer to the animations by their
        // bare names.
        _animationPlayer.AddAnimationLibrary(string.Empty, library);

        var stateMachine = new AnimationNodeStateMachine();
        stateMachine.AddNode("Idle", new AnimationNodeAnimation { Animation = "Idle" }, new Vector2(0f, 0f));
        stateMachine.AddNode("WalkSide", new AnimationNodeAnimation { Animation = "WalkSide" }, new Vector2(180f, -70f));
        stateMachine.AddNode("WalkDepth", new AnimationNodeAnimation { Animation = "WalkDepth" }, new Vector2(180f, 70f));
        // Every pair of states is linked: 0.12 s to start walking, 0.14 s to stop, 0.10 s to
        // switch between walk styles, so Travel always finds a direct path.
        AddStateTransition(stateMachine, "Idle", "WalkSide", 0.12f);
        AddStateTransition(stateMachine, "Idle", "WalkDepth", 0.12f);
        AddStateTransition(stateMachine, "WalkSide", "Idle", 0.14f);
        AddStateTransition(stateMachine, "WalkDepth", "Idle", 0.14f);
        AddStateTransition(stateMachine, "WalkSide", "WalkDepth", 0.10f);
        AddStateTransition(stateMachine, "WalkDepth", "WalkSide", 0.10f);

        _animationTree = new AnimationTree
        {
            Name = "AnimationTree",
            AnimPlayer = new NodePath("../AnimationPlayer"),
            TreeRoot = stateMachine
        };
        AddChild(_animationTree);
        _animationTree.Active = true;
        // The playback object is read only after the tree is active and added to the scene.
        _playback = (AnimationNodeStateMachinePlayback)_animationTree.Get("parameters/playback");
        _playback.Start("Idle");
    }

    private static Animation CreateIdleAnimation()
    {
        var animation = NewLoop(1.9f);
        // Idle is a slow 1.9 s loop: a 0.8-unit rise at the midpoint (negative Y is up) with a
        // tiny squash and opposed shoulder sway.
        AddTrack(animation, "ContentRoot/RigRoot:position:y", (0.0, 0f), (0.95, -0.8f), (1.9, 0f));
        AddTrack(animation, "ContentRoot/RigRoot:scale", (0.0, new Vector2(1f, 1f)), (0.95, new Vector2(1.004f, 0.996f)), (1.9, new Vector2(1f, 1f)));
        AddTrack(animation, "ContentRoot/RigRoot/LeftShoulder:rotation", (0.0, -0.012f), (0.95, 0.012f), (1.9, -0.012f));
        AddTrack(animation, "ContentRoot/RigRoot/RightShoulder:rotation", (0.0, 0.012f), (0.95, -0.012f), (1.9, 0.012f));
        // Constant keys pin the shoulder heights at -39, so blending in from WalkDepth, which
        // moves them, brings them back level.
        AddTrack(animation, "ContentRoot/RigRoot/LeftShoulder:position:y", (0.0, -39f), (1.9, -39f));
        AddTrack(animation, "ContentRoot/RigRoot/RightShoulder:position:y", (0.0, -39f), (1.9, -39f));
        AddTrack(animation, "ContentRoot/RigRoot/LeftShoulder/LeftElbow:rotation", (0.0, 0.025f), (1.9, 0.025f));
        AddTrack(animation, "ContentRoot/RigRoot/RightShoulder/RightElbow:rotation", (0.0, -0.025f), (1.9, -0.025f));
        // Gives idle keys for every leg property the walk animations drive, so returning to idle
        // blends the legs back to a neutral pose.
        AddNeutralLegTracks(animation, 1.9f);
        return animation;
    }

    private static Animation CreateWalkSideAnimation()
    {
        var animation = NewLoop(0.56f);
        // Two bobs per 0.56 s cycle, at 0.14 and 0.42, one for each step.
        AddTrack(animation, "ContentRoot/RigRoot:position:y", (0.0, 0f), (0.14, -1.4f), (0.28, 0f), (0.42, -1.4f), (0.56, 0f));
        AddTrack(animation, "ContentRoot/RigRoot:scale", (0.0, new Vector2(1.007f, 0.993f)), (0.14, new Vector2(0.996f, 1.004f)), (0.28, new Vector2(1.007f, 0.993f)), (0.42, new Vector2(0.996f, 1.004f)), (0.56, new Vector2(1.007f, 0.993f)));
        // The shoulders swing in opposite directions, 0.17 rad each way, reversing at the half
        // cycle.
        AddTrack(animation, "ContentRoot/RigRoot/LeftShoulder:rotation", (0.0, -0.17f), (0.28, 0.17f), (0.56, -0.17f));
        AddTrack(animation, "ContentRoot/RigRoot/RightShoulder:rotation", (0.0, 0.17f), (0.28, -0.17f), (0.56, 0.17f));
        AddTrack(animation, "ContentRoot/RigRoot/LeftShoulder:position:y", (0.0, -39f), ((double)0.56f, -39f));
        AddTrack(animation, "ContentRoot/RigRoot/RightShoulder:position:y", (0.0, -39f), ((double)0.56f, -39f));
        AddTrack(animation, "ContentRoot/RigRoot/LeftShoulder/LeftElbow:rotation", (0.0, 0.08f), (0.28, -0.045f), (0.56, 0.08f));
        AddTrack(animation, "ContentRoot/RigRoot/RightShoulder/RightElbow:rotation", (0.0, 0.045f), (0.28, -0.08f), (0.56, 0.045f));
        // The hips swing opposite to the shoulder on the same side, so each arm moves against the
        // leg beneath it.
        AddTrack(animation, "ContentRoot/RigRoot/LeftHip:rotation", (0.0, 0.15f), (0.28, -0.15f), (0.56, 0.15f));
        AddTrack(animation, "ContentRoot/RigRoot/RightHip:rotation", (0.0, -0.15f), (0.28, 0.15f), (0.56, -0.15f));
        AddTrack(animation, "ContentRoot/RigRoot/LeftHip:position:y", (0.0, 15f), ((double)0.56f, 15f));
        AddTrack(animation, "ContentRoot/RigRoot/RightHip:position:y", (0.0, 15f), ((double)0.56f, 15f));
        // The knee bends peak at 0.14 for the left and 0.42 for the right, half a cycle apart,
        // matching the two bobs.
        AddTrack(animation, "ContentRoot/RigRoot/LeftHip/LeftKnee:rotation", (0.0, 0.02f), (0.14, 0.13f), (0.28, 0.04f), (0.56, 0.02f));
        AddTrack(animation, "ContentRoot/RigRoot/RightHip/RightKnee:rotation", (0.0, 0.04f), (0.28, 0.02f), (0.42, 0.13f), (0.56, 0.04f));
        AddTrack(animation, "ContentRoot/RigRoot/LeftHip/LeftKnee/LeftFoot:rotation", (0.0, -0.07f), (0.28, 0.06f), (0.56, -0.07f));
        AddTrack(animation, "ContentRoot/RigRoot/RightHip/RightKnee/RightFoot:rotation", (0.0, 0.06f), (0.28, -0.07f), (0.56, 0.06f));
        return animation;
    }

    private static Animation CreateWalkDepthAnimation()
    {
        // Same timing as WalkSide but with smaller swings; the stride is shown instead by raising
        // and lowering each shoulder and hip in turn.
        var animation = NewLoop(0.56f);
        AddTrack(animation, "ContentRoot/RigRoot:position:y", (0.0, 0f), (0.14, -0.9f), (0.28, 0f), (0.42, -0.9f), (0.56, 0f));
        AddTrack(animation, "ContentRoot/RigRoot:scale", (0.0, new Vector2(1.003f, 0.997f)), (0.14, new Vector2(0.998f, 1.002f)), (0.28, new Vector2(1.003f, 0.997f)), (0.42, new Vector2(0.998f, 1.002f)), (0.56, new Vector2(1.003f, 0.997f)));
        AddTrack(animation, "ContentRoot/RigRoot/LeftShoulder:rotation", (0.0, -0.075f), (0.28, 0.075f), (0.56, -0.075f));
        AddTrack(animation, "ContentRoot/RigRoot/RightShoulder:rotation", (0.0, 0.075f), (0.28, -0.075f), (0.56, 0.075f));
        // Left and right shoulder heights move in opposite phase between -41 and -37 around the
        // idle -39.
        AddTrack(animation, "ContentRoot/RigRoot/LeftShoulder:position:y", (0.0, -41f), (0.14, -39f), (0.28, -37f), (0.42, -39f), (0.56, -41f));
        AddTrack(animation, "ContentRoot/RigRoot/RightShoulder:position:y", (0.0, -37f), (0.14, -39f), (0.28, -41f), (0.42, -39f), (0.56, -37f));
        AddTrack(animation, "ContentRoot/RigRoot/LeftShoulder/LeftElbow:rotation", (0.0, 0.055f), (0.28, -0.025f), (0.56, 0.055f));
        AddTrack(animation, "ContentRoot/RigRoot/RightShoulder/RightElbow:rotation", (0.0, 0.025f), (0.28, -0.055f), (0.56, 0.025f));
        AddTrack(animation, "ContentRoot/RigRoot/LeftHip:rotation", (0.0, 0.065f), (0.28, -0.065f), (0.56, 0.065f));
        AddTrack(animation, "ContentRoot/RigRoot/RightHip:rotation", (0.0, -0.065f), (0.28, 0.065f), (0.56, -0.065f));
        // The hip heights move the same way between 10 and 20 around the neutral 15.
        AddTrack(animation, "ContentRoot/RigRoot/LeftHip:position:y", (0.0, 10f), (0.14, 15f), (0.28, 20f), (0.42, 15f), (0.56, 10f));
        AddTrack(animation, "ContentRoot/RigRoot/RightHip:position:y", (0.0, 20f), (0.14, 15f), (0.28, 10f), (0.42, 15f), (0.56, 20f));
        AddTrack(animation, "ContentRoot/RigRoot/LeftHip/LeftKnee:rotation", (0.0, 0.025f), (0.14, 0.09f), (0.28, 0.035f), (0.56, 0.025f));
        AddTrack(animation, "ContentRoot/RigRoot/RightHip/RightKnee:rotation", (0.0, 0.035f), (0.28, 0.025f), (0.42, 0.09f), (0.56, 0.035f));
        AddTrack(animation, "ContentRoot/RigRoot/LeftHip/LeftKnee/LeftFoot:rotation", (0.0, -0.03f), (0.28, 0.03f), (0.56, -0.03f));
        AddTrack(animation, "ContentRoot/RigRoot/RightHip/RightKnee/RightFoot:rotation", (0.0, 0.03f), (0.28, -0.03f), (0.56, 0.03f));
        return animation;
    }

    private static void AddStateTransition(AnimationNodeStateMachine stateMachine, string from, string to, float crossFade)
    {
        stateMachine.AddTransition(from, to, new AnimationNodeStateMachineTransition
        {
            XfadeTime = crossFade
        });
    }

    private static void AddNeutralLegTracks(Animation animation, float length)
    {
        AddTrack(animation, "ContentRoot/RigRoot/LeftHip:rotation", (0.0, 0f), (length, 0f));
        AddTrack(animation, "ContentRoot/RigRoot/RightHip:rotation", (0.0, 0f), (length, 0f));
        AddTrack(animation, "ContentRoot/RigRoot/LeftHip:position:y", (0.0, 15f), (length, 15f));
        AddTrack(animation, "ContentRoot/RigRoot/RightHip:position:y", (0.0, 15f), (length, 15f));
        AddTrack(animation, "ContentRoot/RigRoot/LeftHip/LeftKnee:rotation", (0.0, 0.025f), (length, 0.025f));
        AddTrack(animation, "ContentRoot/RigRoot/RightHip/RightKnee:rotation", (0.0, 0.025f), (length, 0.025f));
        AddTrack(animation, "ContentRoot/RigRoot/LeftHip/LeftKnee/LeftFoot:rotation", (0.0, 0f), (length, 0f));
        AddTrack(animation, "ContentRoot/RigRoot/RightHip/RightKnee/RightFoot:rotation", (0.0, 0f), (length, 0f));
    }

    private static Animation NewLoop(float length)
    {
        return new Animation
        {
            Length = length,
            LoopMode = Animation.LoopModeEnum.Linear
        };
    }

    /// <summary>
    /// Every track is a cubic value track; T must match the animated property's type, float for
    /// rotation or position:y and Vector2 for scale.
    /// </summary>
    private static void AddTrack<T>(Animation animation, NodePath path, params (double time, T value)[] keys)
    {
        int track = animation.AddTrack(Animation.TrackType.Value);
        animation.TrackSetPath(track, path);
        animation.TrackSetInterpolationType(track, Animation.InterpolationType.Cubic);
        foreach (var key in keys)
        {
            animation.TrackInsertKey(track, key.time, Variant.From(key.value));
        }
    }

    private void UpdateAnimationState()
    {
        // Speeds of 8 units or less count as standing still.
        bool shouldWalk = _speed > 8f;
        bool previousDepthWalking = _depthWalking;
        UpdateDepthWalkingProfile();

        // Travel is called only when walking starts or stops, or when the walk style flips while
        // walking, so the running state is not restarted every frame.
        if (_playback is not null && shouldWalk != _walking)
        {
            _walking = shouldWalk;
            _playback.Travel(shouldWalk ? CurrentWalkState() : "Idle");
        }
        else if (_playback is not null && shouldWalk && previousDepthWalking != _depthWalking)
        {
            _playback.Travel(CurrentWalkState());
        }

        if (_animationPlayer is not null)
        {
            // The animation speed follows movement speed, clamped: at half of MaxSpeed 0.5 becomes
            // 0.62, at MaxSpeed it is 1, and it never goes above 1.2.
            _animationPlayer.SpeedScale = shouldWalk
                ? Math.Clamp(_speed / MovementConfig.Default.MaxSpeed, 0.62f, 1.2f)
                : 1f;
        }
    }

    /// <summary>
    /// A hysteresis switch: it turns on only when vertical speed is more than 1.15 times horizontal
    /// speed, and off only when the reverse holds. With velocity (100, 110) neither test passes, so
    /// the current style stays.
    /// </summary>
    private void UpdateDepthWalkingProfile()
    {
        float horizontalMotion = MathF.Abs(_velocity.X);
        float verticalMotion = MathF.Abs(_velocity.Y);
        if (_depthWalking)
        {
            if (horizontalMotion > verticalMotion * 1.15f)
            {
                _depthWalking = false;
            }

            return;
        }

        if (verticalMotion > horizontalMotion * 1.15f)
        {
            _depthWalking = true;
        }
    }

    private void UpdateDirectionalProjection(float delta)
    {
        if (_contentRoot is null)
        {
            return;
        }

        float horizontalSpeed = MathF.Abs(_velocity.X);
        // Only upward motion counts, which is negative Y; moving down gives 0 here.
        float verticalSpeed = MathF.Max(-_velocity.Y, 0f);
        float targetSpeedBlend = Math.Clamp(verticalSpeed / MovementConfig.Default.MaxSpeed, 0f, 1f);
        // 1 for straight up, falling to 0 once horizontal speed reaches twice vertical speed. For
        // velocity (50, -100): 1 - 0.5 * 0.5 = 0.75.
        float targetDirectionBlend = verticalSpeed > 0.001f
            ? Math.Clamp(1f - (horizontalSpeed / verticalSpeed) * 0.5f, 0f, 1f)
            : 0f;
        float targetBlend = targetSpeedBlend * targetDirectionBlend;
        // The same exponential easing as in _Process, at rate 10 per second.
        float blend = 1f - MathF.Exp(-10f * delta);

        _upwardProjectionBlend = Mathf.Lerp(_upwardProjectionBlend, targetBlend, blend);
        // At full blend the height shrinks by 5% and the width by 1%; the cast pulse then enlarges
        // both by up to 5%.
        _contentRoot.Scale = new Vector2(
            ClientPresentationConfig.CharacterRuntimeScale * (1f - 0.01f * _upwardProjectionBlend),
            ClientPresentationConfig.CharacterRuntimeScale * (1f - 0.05f * _upwardProjectionBlend)) * (1f + 0.05f * _castPulse);
        // Lowers the rig by up to 1.6 units as the blend rises.
        _contentRoot.Position = new Vector2(0f, 1.6f * _upwardProjectionBlend);
    }

    private string CurrentWalkState()
    {
        return _depthWalking ? "WalkDepth" : "WalkSide";
    }

    /// <summary>
    /// Resets the eye and body parts to their front regions and places the limb chains. The right
    /// shoulder and left hip get an X scale of -1, so one sprite serves both sides mirrored.
    /// </summary>
    private void ApplyFrontFacing()
    {
        if (_body is null || _eyeWhite is null || _iris is null || _lid is null ||
            _leftShoulder is null || _rightShoulder is null || _leftHip is null || _rightHip is null)
        {
            return;
        }

        SetPart(_body, CharacterPartRegions.BodyFront);
        _body.Position = BodyCenter;
        _body.FlipH = false;
        SetPart(_eyeWhite, CharacterPartRegions.EyeWhite);
        SetPart(_iris, CharacterPartRegions.Iris);
        SetPart(_lid, CharacterPartRegions.LidFront);
        _eyeWhite.Scale = Vector2.One * CharacterPartRegions.EyeWhite.Scale;
        _iris.Scale = Vector2.One * CharacterPartRegions.Iris.Scale;
        _lid.Scale = Vector2.One * CharacterPartRegions.LidFront.Scale;
        _eyeWhite.FlipH = false;
        _iris.FlipH = false;
        _lid.FlipH = false;
        // Shoulders at y -39 match the idle and walk keys. Hips at y 15 match the neutral leg
        // tracks, so the animations start from this pose.
        ConfigureChain(_leftShoulder, new Vector2(-51f, -39f), 1f, 14);
        ConfigureChain(_rightShoulder, new Vector2(51f, -39f), -1f, 15);
        ConfigureChain(_leftHip, new Vector2(-18f, 15f), -1f, 2);
        ConfigureChain(_rightHip, new Vector2(18f, 15f), 1f, 3);
    }

    private static void ConfigureChain(Node2D root, Vector2 position, float horizontalScale, int zIndex)
    {
        root.Position = position;
        root.Scale = new Vector2(horizontalScale, 1f);
        root.ZIndex = zIndex;
    }

    private void UpdateEyeDirection()
    {
        if (_eyeWhite is null || _iris is null || _lid is null)
        {
            return;
        }

        var aim = new Vector2(_aim.X, _aim.Y);
        // Aim is normalized only when it is longer than 1, so a shorter aim vector moves the iris
        // less.
        if (aim.LengthSquared() > 1f)
        {
            aim = aim.Normalized();
        }

        var center = new Vector2(0f, -24f);
        _eyeWhite.Position = center;
        // The iris moves up to 7.2 units sideways and 4.6 vertically from the eye centre, for
        // example aim (1, 0) places it 7.2 units to the right.
        _iris.Position = center + new Vector2(
            Math.Clamp(aim.X, -1f, 1f) * 7.2f,
            Math.Clamp(aim.Y, -1f, 1f) * 4.6f);
        _lid.Position = center + new Vector2(0f, -0.5f);
    }

    private void UpdateBlink()
    {
        if (_eyeWhite is null || _iris is null || _lid is null)
        {
            return;
        }

        // Uses engine uptime rather than frame delta, so blink timing does not depend on _Process
        // delta.
        double now = Time.GetTicksMsec() / 1000.0;
        if (!_blinkActive)
        {
            if (now < _nextBlinkAt)
            {
                return;
            }

            StartBlink(now);
        }

        // Progress runs 0..1 over the random blink duration.
        float progress = (float)((now - _blinkStartedAt) / _blinkDuration);
        if (progress >= 1f)
        {
            _blinkActive = false;
            ApplyBlinkAmount(0f);
            if (_queueSecondBlink)
            {
                _queueSecondBlink = false;
                _nextBlinkIsFollowup = true;
                // A queued second blink starts 0.10 to 0.16 seconds later instead of the usual 2.8
                // to 5.8 second wait.
                _nextBlinkAt = now + _random.RandfRange(0.10f, 0.16f);
            }
            else
            {
                ScheduleBlink();
            }
            return;
        }

        // The sine rises 0 to 1 to 0 over the blink, and smoothstep sharpens it. At progress 0.25
        // the sine is about 0.707, which becomes about 0.79.
        float curve = MathF.Sin(MathF.PI * Math.Clamp(progress, 0f, 1f));
        curve = curve * curve * (3f - 2f * curve);
        ApplyBlinkAmount(curve);
    }

    private void StartBlink(double now)
    {
        bool followup = _nextBlinkIsFollowup;
        _nextBlinkIsFollowup = false;
        // A blink has a 16% chance to queue a second one, and a follow-up never queues another, so
        // there are at most two blinks in a row.
        _queueSecondBlink = !followup && _random.Randf() < 0.16f;
        _blinkDuration = _random.RandfRange(0.13f, 0.18f);
        _blinkStartedAt = now;
        _blinkActive = true;
    }

    private void ApplyBlinkAmount(float amount)
    {
        if (_eyeWhite is null || _iris is null || _lid is null)
        {
            return;
        }

        float baseScale = CharacterPartRegions.EyeWhite.Scale;
        // At full close the eye white and iris shrink to 12% of their height.
        float y = baseScale * (1f - amount * 0.88f);
        _eyeWhite.Scale = new Vector2(baseScale, y);
        _iris.Scale = new Vector2(CharacterPartRegions.Iris.Scale, CharacterPartRegions.Iris.Scale * (1f - amount * 0.88f));
        // The lid is hidden below 0.035. Above that its height is at least 6% and its alpha
        // reaches 1 at an amount of about 0.74.
        _lid.Visible = amount > 0.035f;
        _lid.Scale = new Vector2(CharacterPartRegions.LidFront.Scale, CharacterPartRegions.LidFront.Scale * Math.Clamp(amount * 1.1f, 0.06f, 1f));
        _lid.Modulate = new Color(1f, 1f, 1f, Math.Clamp(amount * 1.35f, 0f, 1f));
    }

    private void ScheduleBlink()
    {
        // The next blink is 2.8 to 5.8 seconds after the current engine time.
        _nextBlinkAt = (Time.GetTicksMsec() / 1000.0) + _random.RandfRange(2.8f, 5.8f);
    }
}
