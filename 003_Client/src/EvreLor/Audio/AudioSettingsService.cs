/*
 * Keeps the master and SFX bus volumes as percentages, stores them in a Godot ConfigFile and
 * applies them to the AudioServer. On entering the tree it first runs the profile import, then
 * registers the node as Instance, loads stored values and pushes both buses. Each setter clamps
 * its input, skips values that have not changed, applies the bus, rewrites the whole file and only
 * then raises LevelsChanged, so listeners see values already saved.
 */
using System;
using System.IO;
using Godot;

namespace EvreLor.Audio;

public partial class AudioSettingsService : Node
{
    private const string Section = "audio";
    private const float DefaultLevel = 80f;
    private const float SilenceDb = -80f;

    public static AudioSettingsService? Instance { get; private set; }
    public float MasterPercent { get; private set; } = DefaultLevel;
    public float SfxPercent { get; private set; } = DefaultLevel;
    public bool SfxMuted { get; private set; }
    public event Action? LevelsChanged;
    internal string SettingsPath { get; init; } = "user://audio_settings.cfg";

    public override void _EnterTree()
    {
        // If the import throws an IO or access error, the game quits with exit code 2 and returns
        // before Instance is set or any setting is loaded.
        try
        {
            EvreLor.Networking.ClientDataLocation.EnsureImported();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            GD.PushError("JalnoNix: existing profile could not be imported; startup stopped to protect player identity.");
            GetTree().Quit(2);
            return;
        }

        Instance = this;
        LoadSettings();
        ApplyAll();
    }

    public override void _ExitTree()
    {
        // Instance is cleared only while it still points at this node, so an instance registered
        // later is left in place.
        if (ReferenceEquals(Instance, this)) Instance = null;
    }

    public void SetMasterPercent(double value) => SetLevel(true, (float)value);

    public void SetSfxPercent(double value) => SetLevel(false, (float)value);

    public void SetSfxMuted(bool muted)
    {
        if (SfxMuted == muted) return;
        SfxMuted = muted;
        ApplyBus("SFX", SfxPercent, muted);
        SaveSettings();
        LevelsChanged?.Invoke();
    }

    private void SetLevel(bool master, float value)
    {
        // NaN and infinities are dropped rather than clamped, so the level, the file and listeners
        // stay untouched.
        if (!float.IsFinite(value)) return;
        value = Mathf.Clamp(value, 0f, 100f);
        // For example, a slider sending 80 again while the level is 80 causes no save and no
        // event.
        if (master ? Mathf.IsEqualApprox(MasterPercent, value) : Mathf.IsEqualApprox(SfxPercent, value))
            return;
        if (master) MasterPercent = value; else SfxPercent = value;
        ApplyBus(master ? "Master" : "SFX",
            value, !master && SfxMuted);
        SaveSettings();
        LevelsChanged?.Invoke();
    }

    private void LoadSettings()
    {
        var config = new ConfigFile();
        // When the file is missing or fails to load, the default of 80 for each level and unmuted
        // SFX stay in effect.
        if (config.Load(SettingsPath) != Error.Ok) return;
        MasterPercent = ReadLevel(config, "master", DefaultLevel);
        SfxPercent = ReadLevel(config, "sfx", DefaultLevel);
        var muted = config.GetValue(Section, "sfx_muted", false);
        // A stored value that is not a bool counts as unmuted.
        SfxMuted = muted.VariantType == Variant.Type.Bool && muted.AsBool();
    }

    private static float ReadLevel(ConfigFile config, string key, float fallback)
    {
        var value = config.GetValue(Section, key, fallback);
        // Both ints and floats are accepted, so a stored 50 reads as 50; any other type falls back
        // to the default.
        if (value.VariantType is not (Variant.Type.Int or Variant.Type.Float)) return fallback;
        var level = value.AsDouble();
        return double.IsFinite(level) ? Mathf.Clamp((float)level, 0f, 100f) : fallback;
    }

    private void SaveSettings()
    {
        var config = new ConfigFile();
        config.SetValue(Section, "master", MasterPercent);
        config.SetValue(Section, "sfx", SfxPercent);
        config.SetValue(Section, "sfx_muted", SfxMuted);
        var result = config.Save(SettingsPath);
        if (result != Error.Ok) GD.PushWarning($"Audio settings could not be saved: {result}");
    }

    private void ApplyAll()
    {
        ApplyBus("Master", MasterPercent, false);
        ApplyBus("SFX", SfxPercent, SfxMuted);
    }

    private static void ApplyBus(string name, float percent, bool muted = false)
    {
        int index = AudioServer.GetBusIndex(name);
        // A missing bus only logs a warning, so the caller still saves and raises its event.
        if (index < 0)
        {
            GD.PushWarning("Audio bus is missing: " + name);
            return;
        }
        // For example, 50 maps to LinearToDb(0.5), about -6 dB, and 0 uses SilenceDb and also
        // mutes the bus.
        AudioServer.SetBusVolumeDb(index, percent <= 0f
            ? SilenceDb : Mathf.LinearToDb(percent / 100f));
        AudioServer.SetBusMute(index, muted || percent <= 0f);
    }
}
