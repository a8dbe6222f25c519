/*
 * Draws two portal markers procedurally and gives each a child light on ready. TownPortalView
 * draws a fixed ring with twelve ticks and a breathing glow. Over these go the optional texture
 * scaled by a pulse, three arcs turning at different speeds and in opposite directions, and five
 * orbiting motes. It redraws about 30 times a second, using the same leftover-time throttle as the
 * lantern. TownPvpPortalView instead redraws every frame. It draws a dim disk, the texture sized
 * by its own pulse, and two differently coloured arcs that stay half a turn apart.
 */
using Godot;

namespace EvreLor.Gameplay;

public partial class TownPortalView : Node2D
{
    private const float RedrawInterval = 1f / 30f;
    public const float InteractionRadius = 150f;
	
	private readonly Texture2D _texture;
	private double _age;
	private float _redrawElapsed;

	public TownPortalView(Texture2D texture) => _texture = texture;

	public override void _Ready()
	{
		AddChild(new LightweightEnvironmentLight2D(new Color("62dfe8"), 220f, 0.29f, 0.02f, 0.4f)
		{
			Name = "PortalLight"
		});
		QueueRedraw();
	}

	public override void _Process(double delta)
	{
		_age += delta;
		_redrawElapsed += (float)delta;
		if (_redrawElapsed < RedrawInterval)
		{
            return;
        }
		_redrawElapsed %= RedrawInterval;
		QueueRedraw();
	}

	public override void _Draw()
	{
		var age = (float)_age;
		// The pulse stays between 0.955 and 1.005.
		var pulse = 0.98f + Mathf.Sin(age * 1.9f) * 0.025f;
		DrawArc(Vector2.Zero, 74f, 0f, Mathf.Tau, 48, new Color(0.31f, 0.42f, 0.42f, 0.48f), 4f, true);
		for (var i = 0; i < 12; i++)
		{
			var angle = i * Mathf.Tau / 12f;
			var direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
			DrawLine(direction * 71f, direction * 77f, new Color(0.1f, 0.17f, 0.18f, 0.34f), 1f, true);
		}
		DrawCircle(Vector2.Zero, 25f + Mathf.Sin(age * 2.4f) * 2f, new Color(0.2f, 0.86f, 0.9f, 0.055f));

		if (_texture is not null)
		{
			// Scaling happens about the origin, so the texture breathes in place. The next call
			// restores unit scale so the arcs below use their own radii.
			DrawSetTransform(Vector2.Zero, 0f, Vector2.One * pulse);
			DrawTextureRect(_texture, new Rect2(-72f, -72f, 144f, 144f), false, new Color(0.6f, 0.9f, 0.91f, 0.62f));
			DrawSetTransform(Vector2.Zero, 0f, Vector2.One);
		}
		DrawArc(Vector2.Zero, 64f * pulse, age * 0.24f, age * 0.24f + Mathf.Tau * 0.34f, 26, new Color(0.38f, 0.94f, 0.95f, 0.68f), 1.35f, true);
		// Dividing by the pulse makes this arc shrink while the other two grow.
		DrawArc(Vector2.Zero, 52f / pulse, -age * 0.31f + 1.1f, -age * 0.31f + 2.55f, 22, new Color(0.24f, 0.7f, 0.83f, 0.54f), 1.1f, true);
		DrawArc(Vector2.Zero, 38f * pulse, age * 0.48f + 3.4f, age * 0.48f + 4.55f, 18, new Color(0.7f, 1f, 0.96f, 0.42f), 1f, true);

		for (var i = 0; i < 5; i++)
		{
			// The motes start a fifth of a turn apart, and each turns slightly faster than the
			// last (0.36 up to 0.432 rad/s), so their spacing slowly changes.
			var angle = age * (0.36f + i * 0.018f) + i * Mathf.Tau / 5f;
			var radius = 58f + Mathf.Sin(age * 1.5f + i) * 4f;
			// Odd-numbered motes get radius 1.65 and even ones 1.3.
			DrawCircle(new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius, 1.3f + (i & 1) * 0.35f, new Color("b9fff2"));
		}
	}
}

public partial class TownPvpPortalView : Node2D
{
	private readonly Texture2D _texture;
    private double _age;

	public TownPvpPortalView(Texture2D texture) => _texture = texture;

	public override void _Ready()
	{
		AddChild(new LightweightEnvironmentLight2D(new Color("8b7778"), 176f, 0.13f, 0.012f, 0.4f)
		{
			Name = "PvpPortalLight"
		});
		QueueRedraw();
	}

	public override void _Process(double delta)
	{
		_age += delta;
		QueueRedraw();
	}

    public override void _Draw()
    {
		var age = (float)_age;
		var pulse = 0.985f + Mathf.Sin(age * 1.35f) * 0.015f;
		DrawCircle(Vector2.Zero, 63f, new Color(0.025f, 0.035f, 0.04f, 0.16f));
		if (_texture is not null)
		{
			// The rect stays centred on the origin; at pulse 1 it is a 130-pixel square.
			DrawTextureRect(_texture, new Rect2(-65f * pulse, -65f * pulse, 130f * pulse, 130f * pulse), false, new Color(0.88f, 0.88f, 0.88f, 0.9f));
		}
		var spin = age * 0.12f;
		DrawArc(Vector2.Zero, 59f, spin, spin + Mathf.Tau * 0.34f, 24, new Color(0.74f, 0.25f, 0.24f, 0.44f), 1.35f, true);
		// The Pi offset keeps this arc exactly opposite the first one as both spin.
		DrawArc(Vector2.Zero, 59f, spin + Mathf.Pi, spin + Mathf.Pi + Mathf.Tau * 0.34f, 24, new Color(0.22f, 0.58f, 0.66f, 0.44f), 1.35f, true);
    }
}
