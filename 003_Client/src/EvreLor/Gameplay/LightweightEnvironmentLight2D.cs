/*
 * A Godot 2D point light that fades in from zero energy and then optionally flickers around a base
 * energy. All instances share one lazily built 64x64 radial gradient texture. Each frame first
 * advances the fade, then either holds the base energy or mixes two sine waves; ResetFade restarts
 * the fade-in.
 */
using System;
using Godot;

namespace EvreLor.Gameplay;

public partial class LightweightEnvironmentLight2D : PointLight2D
{
    private static GradientTexture2D? _sharedRadialTexture;

    private readonly float _baseEnergy;
    private readonly float _flickerAmount;
    private readonly float _phase;
    private float _elapsed;
    private float _fade;

    public LightweightEnvironmentLight2D(
        Color color,
        float radius,
        float energy,
        float flickerAmount,
        float phase)
    {
        Color = color;
        Texture = SharedRadialTexture();
        // The texture is 64 pixels wide, so its 32-pixel half-width maps to the requested radius;
        // radius 96 gives scale 3.
        TextureScale = radius / 32f;
        Energy = 0f;
        ShadowEnabled = false;
        RangeZMin = -1024;
        RangeZMax = 1024;
        _baseEnergy = energy;
        _flickerAmount = flickerAmount;
        _phase = phase;
        ProcessMode = ProcessModeEnum.Pausable;
    }

    public override void _Process(double delta)
    {
        if (_fade < 1.0f)
        {
            // At 2.4 per second the fade completes after about 0.42 s, and flicker starts on the
            // next frame.
            _fade = MathF.Min(1f, _fade + (float)delta * 2.4f);
            Energy = _baseEnergy * SmoothStep(_fade);
            return;
        }

        if (_flickerAmount <= 0f)
        {
            Energy = _baseEnergy;
            return;
        }

        _elapsed += (float)delta;
        var a = MathF.Sin(_elapsed * 3.1f + _phase);
        var b = MathF.Sin(_elapsed * 7.7f + _phase * 1.83f);
        // The weights sum to 1, so with flickerAmount 0.2 energy stays between 0.8 and 1.2 times
        // the base.
        Energy = _baseEnergy * (1f + (a * 0.65f + b * 0.35f) * _flickerAmount);
    }

    public void ResetFade()
    {
        _fade = 0f;
        Energy = 0f;
    }

    private static float SmoothStep(float value)
    {
        // Maps 0 to 0 and 1 to 1 with zero slope at both ends; 0.5 stays 0.5.
        return value * value * (3f - 2f * value);
    }

    private static GradientTexture2D SharedRadialTexture()
    {
        // Built on the first constructor call and reused by every later light.
        if (_sharedRadialTexture != null)
            return _sharedRadialTexture;

        var gradient = new Gradient();
        gradient.Offsets =
        [
            0f,
            0.24f,
            0.62f,
            1f
        ];
        gradient.Colors =
        [
            new Color(1f, 1f, 1f, 0.82f),
            new Color(1f, 1f, 1f, 0.52f),
            new Color(1f, 1f, 1f, 0.13f),
            new Color(1f, 1f, 1f, 0f)
        ];

        _sharedRadialTexture = new GradientTexture2D
        {
            Gradient = gradient,
            Width = 64,
            Height = 64,
            Fill = GradientTexture2D.FillEnum.Radial,
            FillFrom = new Vector2(0.5f, 0.5f),
            FillTo = new Vector2(1f, 0.5f)
        };
        return _sharedRadialTexture;
    }
}
