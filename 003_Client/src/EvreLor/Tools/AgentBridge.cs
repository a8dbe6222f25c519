using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Server;
using Godot;

namespace EvreLor.Tools;

/// <summary>
/// Lets a software agent drive and observe JalnoNix through files. The agent
/// appends one JSON command per line to commands.jsonl. This node reads those
/// lines, runs them one at a time through the game host, and reports each step
/// in events.jsonl. It also saves screenshots under shots and republishes
/// state.json at a fixed rate.
/// </summary>
public partial class AgentBridge : Node
{
    public string SessionDirectory => _root;

	/// <summary>Queue polling interval, seconds.</summary>
	private const double CommandPollSeconds = 0.1;

	/// <summary>How often state.json is rewritten (4 Hz).</summary>
	private const double StatePublishSeconds = 0.25;

	/// <summary>Arrival radius for goto, in world pixels.</summary>
	private const float ArrivalRadiusPixels = 90f;

	/// <summary>How far ahead of the player the aim point is pushed when aim is given
	/// as a direction.</summary>
	private const float AimReachPixels = 420f;

	/// <summary>The game host the bridge drives and observes.</summary>
	private readonly IAgentGameHost _host;

	private readonly Queue<Instruction> _queue = new();
	private readonly string _root;
	private readonly string _commandPath;
	private readonly string _eventPath;
	private readonly string _statePath;
	private readonly string _shotDirectory;
	private readonly bool _autoQuickPlay;
	private long _commandOffset;
	private long _nextInstructionId;
	private long _linesConsumed;
	private double _pollElapsed = CommandPollSeconds;
	private double _stateElapsed;
	private int _shotIndex;

	private Instruction _active = null!;
	private double _activeRemaining;
	private Vector2 _activeTarget;

	/// <summary>Last direction an aim command named, in unit space, so a facing can
	/// be held while the player moves instead of re-resolving every frame.</summary>
	private Vector2? _aimDirection;

	private bool _autoQuickPlayFired;

	public AgentBridge(IAgentGameHost host, string directory, bool autoQuickPlay)
    {
	    _host = host;
        _autoQuickPlay = autoQuickPlay;
        _root = Path.GetFullPath(directory);
        _commandPath = Path.Combine(_root, "commands.jsonl");
        _eventPath = Path.Combine(_root, "events.jsonl");
        _statePath = Path.Combine(_root, "state.json");
        _shotDirectory = Path.Combine(_root, "shots");
    }

	public override void _Ready()
	{
		Directory.CreateDirectory(_root);
		Directory.CreateDirectory(_shotDirectory);
		File.WriteAllText(_commandPath, string.Empty);
		File.WriteAllText(_eventPath, string.Empty);
		_commandOffset = 0;

		PublishState();
		Emit("session", writer =>
		{
			writer.WriteString("directory", _root);
			writer.WriteString("commands", _commandPath);
			writer.WriteString("events", _eventPath);
			writer.WriteString("state", _statePath);
			writer.WriteString("shots", _shotDirectory);
		});
		GD.Print($"AGENT_BRIDGE_READY dir=\"{_root}\"");
	}

	public override void _Process(double delta)
	{
		if (_autoQuickPlay && !_autoQuickPlayFired)
		{
			// One initial tap, as a player would. Every flow after that is the
			// agent's to choose.
			_autoQuickPlayFired = true;
			_host.AgentQuickPlay();
			Emit("auto", writer => writer.WriteString("action", "quickplay"));
		}

		if (_aimDirection is { } run)
		{
			// The held aim point is re-derived against the player every frame, so
			// an agent that says "aim east" and then walks north keeps aiming east.
			_host.AgentSetAim(_host.AgentPlayerPosition + (run * AimReachPixels));
		}

		_pollElapsed += delta;
		if (_pollElapsed >= CommandPollSeconds)
		{
			_pollElapsed = 0;
			ReadCommands();
		}
		Advance(delta);

		_stateElapsed += delta;
		if (_stateElapsed >= StatePublishSeconds)
		{
			_stateElapsed = 0;
			PublishState();
		}
	}

	/// <summary>
	/// Reads everything the agent has appended since the last look. The cursor
	/// is a byte offset and moves to the end of the file on each read. A shorter
	/// file than the cursor means the session was recreated and the history
	/// starts again.
	/// </summary>
	private void ReadCommands()
	{
		string text;
		try
		{
			using var stream = new FileStream(_commandPath, FileMode.OpenOrCreate, System.IO.FileAccess.Read, FileShare.ReadWrite);
			if (stream.Length < _commandOffset)
			{
				_commandOffset = 0;
			}
			if (stream.Length == _commandOffset)
			{
				return;
			}
			stream.Seek(_commandOffset, SeekOrigin.Begin);
			using var reader = new StreamReader(stream, Encoding.UTF8);
			text = reader.ReadToEnd();
			_commandOffset = stream.Length;
		}
		catch (IOException)
		{
			// The agent has the file open for appending; try again next poll.
			return;
		}

		foreach (string raw in text.Split('\n'))
		{
			string line = raw.Trim();
			if (line.Length == 0)
			{
				continue;
			}
			_linesConsumed++;
			if (TryParse(line, out Instruction? instruction))
			{
				_queue.Enqueue(instruction!);
			}
		}
	}

	private bool TryParse(string line, out Instruction? instruction)
	{
		instruction = null;
		try
		{
			using JsonDocument document = JsonDocument.Parse(line);
			JsonElement root = document.RootElement;
			if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("cmd", out JsonElement verb) || verb.ValueKind != JsonValueKind.String)
			{
				Emit("error", writer =>
				{
					writer.WriteString("reason", "missing_cmd");
					writer.WriteString("line", line);
				});
				return false;
			}
			var fields = new Dictionary<string, JsonElement>(StringComparer.OrdinalIgnoreCase);
			foreach (JsonProperty property in root.EnumerateObject())
			{
				fields[property.Name] = property.Value.Clone();
			}
			instruction = new Instruction(++_nextInstructionId, verb.GetString()!.ToLowerInvariant(), fields);
			return true;
		}
		catch (JsonException error)
		{
			Emit("error", writer =>
			{
				writer.WriteString("reason", error.Message);
				writer.WriteString("line", line);
			});
			return false;
		}
	}

	private void Advance(double delta)
	{
		if (_active is not null)
		{
			if (Continue(_active, delta))
			{
				return;
			}
			Complete(_active);
			_active = null!;
		}

		// Instant instructions drain here rather than one per frame, so a burst of
		// state queries does not cost a burst of frames.
		while (_active is null && _queue.Count > 0)
		{
			Instruction instruction = _queue.Dequeue();
			Emit("start", writer =>
			{
				writer.WriteNumber("id", instruction.Id);
				writer.WriteString("cmd", instruction.Cmd);
			});
			if (!Begin(instruction))
			{
				Complete(instruction);
				continue;
			}
			_active = instruction;
		}
	}

	/// <summary>Starts an instruction. Returns true when it is still running afterwards.</summary>
	private bool Begin(Instruction instruction)
	{
		switch (instruction.Cmd)
		{
			case "quickplay":
				_host.AgentQuickPlay();
				return false;
			case "connect":
				_host.AgentConnect(instruction.Text("address", "127.0.0.1"), (int)instruction.Number("port", ServerLaunch.DefaultPort), instruction.Text("name", "Ajan"), instruction.Text("room", string.Empty));
				return false;
			case "disconnect":
				_host.AgentDisconnect();
				return false;
			case "quit":
				_host.AgentQuit();
				return false;
			case "travel":
				_host.AgentTravel(instruction.Text("to", "dungeon"));
				return false;
			case "ready":
				_host.AgentSetReady(instruction.Flag("value", true));
				return false;
			case "ui_click":
			{
				bool clicked = _host.AgentClick(instruction.Text("name", string.Empty));
				Emit("ui_click", writer => writer.WriteBoolean("clicked", clicked));
				return false;
			}
			case "action":
				_host.AgentAction(instruction.Text("name", string.Empty));
				return false;
			case "inventory":
				_host.AgentToggleInventory();
				return false;
			case "menu":
				_host.AgentShowMenuPage(instruction.Text("page", "root"));
				return false;
			case "aim":
				ApplyAim(instruction);
				return false;
			case "ability":
			{
				bool accepted = _host.AgentAbility(instruction.Text("id", "primary"), instruction.Text("phase", "tap"));
				Emit("ability", writer =>
				{
					writer.WriteNumber("id", instruction.Id);
					writer.WriteBoolean("accepted", accepted);
				});
				return false;
			}
			case "screenshot":
				Capture(instruction.Text("name", "shot"));
				return false;
			case "stop":
				_host.AgentSetMove(null);
				return false;
			case "move":
			{
				Vector2 run = ResolveDirection(instruction);
				if (run == Vector2.Zero)
				{
					_host.AgentSetMove(null);
					return false;
				}
				_host.AgentSetMove(run);
				_activeRemaining = Math.Clamp(instruction.Number("seconds", 0.5), 0.02, 60);
				return true;
			}
			case "goto":
				_activeTarget = ResolveTarget(instruction);
				_activeRemaining = Math.Clamp(instruction.Number("timeout", 20), 0.5, 120);
				return true;
			case "wait":
				_activeRemaining = Math.Clamp(instruction.Number("seconds", 1), 0.02, 120);
				return true;
			default:
				Emit("error", writer =>
				{
					writer.WriteNumber("id", instruction.Id);
					writer.WriteString("reason", "unknown_cmd");
					writer.WriteString("cmd", instruction.Cmd);
				});
				return false;
		}
	}

	/// <summary>Advances a running instruction; returns false when it has finished.</summary>
	private bool Continue(Instruction instruction, double delta)
	{
		_activeRemaining -= delta;
		if (instruction.Cmd == "goto")
		{
			Vector2 to = _activeTarget - _host.AgentPlayerPosition;
			if (to.Length() <= ArrivalRadiusPixels || _activeRemaining <= 0)
			{
				_host.AgentSetMove(null);
				return false;
			}
			_host.AgentSetMove(to.Normalized());
			return true;
		}
		if (_activeRemaining <= 0)
		{
			if (instruction.Cmd == "move")
			{
				_host.AgentSetMove(null);
			}
			return false;
		}
		return true;
	}

	private void Complete(Instruction instruction) =>
		Emit("done", writer =>
		{
			writer.WriteNumber("id", instruction.Id);
			writer.WriteString("cmd", instruction.Cmd);
		});

	/// <summary>
	/// move takes the compass on "dir" or an explicit vector on "x"/"y", so a
	/// direction and a gamepad-shaped axis are the same command.
	/// </summary>
	private Vector2 ResolveDirection(Instruction instruction)
	{
		if (instruction.Fields.ContainsKey("x") || instruction.Fields.ContainsKey("y"))
		{
			return Clamp(new Vector2((float)instruction.Number("x", 0), (float)instruction.Number("y", 0)));
		}
		return Compass(instruction.Text("dir", string.Empty));
	}

	private void ApplyAim(Instruction instruction)
	{
		Vector2 run = Compass(instruction.Text("dir", string.Empty));
		if (run != Vector2.Zero)
		{
			// Held and pushed out ahead of the player every frame, so the facing
			// survives movement.
			_aimDirection = run;
			_host.AgentSetAim(_host.AgentPlayerPosition + (run * AimReachPixels));
			return;
		}

		_aimDirection = null;
		_host.AgentSetAim(instruction.Fields.ContainsKey("x") || instruction.Fields.ContainsKey("y")
			? new Vector2((float)instruction.Number("x"), (float)instruction.Number("y"))
			: null);
	}

	private Vector2 ResolveTarget(Instruction instruction)
	{
		string target = instruction.Text("target").ToLowerInvariant();
		TownDefinition town = TownDefinition.Default;
		switch (target)
		{
			case "portal":
			case "dungeon":
				return new Vector2(town.TargetPortalPosition.X, town.TargetPortalPosition.Y);
			case "editor":
			case "plaza":
				return new Vector2(town.PortalPosition.X, town.PortalPosition.Y);
			default:
				return new Vector2((float)instruction.Number("x"), (float)instruction.Number("y"));
		}
	}

	private static Vector2 Clamp(Vector2 value) => value.LengthSquared() > 1f ? value.Normalized() : value;

	private static Vector2 Compass(string name) => name.Trim().ToLowerInvariant() switch
	{
		"up" or "north" or "n" => new Vector2(0, -1),
		"down" or "south" or "s" => new Vector2(0, 1),
		"right" or "east" or "e" => new Vector2(1, 0),
		"left" or "west" or "w" => new Vector2(-1, 0),
		"ne" => new Vector2(1, -1).Normalized(),
		"nw" => new Vector2(-1, -1).Normalized(),
		"se" => new Vector2(1, 1).Normalized(),
		"sw" => new Vector2(-1, 1).Normalized(),
		_ => Vector2.Zero,
	};

	/// <summary>
	/// Saves the viewport the player sees as a numbered PNG in the shots
	/// directory and reports it together with the current game state.
	/// </summary>
	private void Capture(string name)
	{
		Image? image = GetViewport().GetTexture()?.GetImage();
		if (image is not { } frame)
		{
			Emit("error", writer => writer.WriteString("reason", "viewport_unavailable"));
			return;
		}

		using Image viewport = frame;
		string safe = new string(name.Where(character => char.IsLetterOrDigit(character) || character == '-' || character == '_').ToArray());
		if (safe.Length == 0)
		{
			safe = "shot";
		}
		string path = Path.Combine(_shotDirectory, $"{++_shotIndex:D3}-{safe}.png");
		Error error = viewport.SavePng(path);
		Emit("shot", writer =>
		{
			writer.WriteNumber("index", _shotIndex);
			writer.WriteString("path", path);
			writer.WriteString("result", error.ToString());
			writer.WriteNumber("width", viewport.GetWidth());
			writer.WriteNumber("height", viewport.GetHeight());
			writer.WritePropertyName("state");
			_host.WriteAgentState(writer);
		});
	}

	/// <summary>
	/// Rewrites state.json by writing a temporary file and moving it over the
	/// old one, so a reader sees the previous snapshot or the complete next one
	/// and never a half-written file.
	/// </summary>
	private void PublishState()
	{
		try
		{
			using var buffer = new MemoryStream();
			using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
			{
				writer.WriteStartObject();
				writer.WriteNumber("uptimeMsec", Time.GetTicksMsec());
				writer.WriteNumber("queued", _queue.Count);
				writer.WriteNumber("consumed", _linesConsumed);
				writer.WriteString("active", _active?.Cmd ?? string.Empty);
				writer.WriteNumber("shots", _shotIndex);
				writer.WritePropertyName("game");
				_host.WriteAgentState(writer);
				writer.WriteEndObject();
			}
			string replace = _statePath + ".tmp";
			File.WriteAllBytes(replace, buffer.ToArray());
			File.Move(replace, _statePath, true);
		}
		catch (IOException error)
		{
			GD.PushWarning($"Agent state could not be published: {error.Message}");
		}
	}

	private void Emit(string kind, Action<Utf8JsonWriter> body)
	{
		try
		{
			using var buffer = new MemoryStream();
			using (var writer = new Utf8JsonWriter(buffer))
			{
				writer.WriteStartObject();
				writer.WriteNumber("t", Time.GetTicksMsec());
				writer.WriteString("ev", kind);
				body(writer);
				writer.WriteEndObject();
			}
			File.AppendAllText(_eventPath, Encoding.UTF8.GetString(buffer.ToArray()) + System.Environment.NewLine);
		}
		catch (IOException error)
		{
			GD.PushWarning($"Agent event could not be written: {error.Message}");
		}
	}

	public override void _ExitTree()
	{
		// A bridge that has gone must not keep the player walking or aiming.
		_host.AgentSetMove(null);
		_host.AgentSetAim(null);
	}

	private sealed record Instruction(long Id, string Cmd, Dictionary<string, JsonElement> Fields)
	{
		public string Text(string name, string fallback = "") =>
			Fields.TryGetValue(name, out JsonElement element) && element.ValueKind == JsonValueKind.String ? element.GetString() ?? fallback : fallback;

		public double Number(string name, double fallback = 0) =>
			Fields.TryGetValue(name, out JsonElement element) && element.ValueKind == JsonValueKind.Number && element.TryGetDouble(out double value) ? value : fallback;

		public bool Flag(string name, bool fallback = false) =>
			Fields.TryGetValue(name, out JsonElement element) && element.ValueKind is JsonValueKind.True or JsonValueKind.False ? element.GetBoolean() : fallback;
	}
}
