/*
 * Builds a check button that mutes or unmutes game sound effects through the shared
 * AudioSettingsService. It stays in sync with the service's LevelsChanged event until the button
 * leaves the scene tree.
 */
using EvreLor.Audio;
using Godot;

namespace EvreLor.UI;

public static class AudioSettingsControls
{
    public static CheckButton GameSoundToggle()
    {
        var service = AudioSettingsService.Instance;
        var toggle = new CheckButton
        {
            Disabled = service is null,
            Name = "GameSoundToggle",
            CustomMinimumSize = new Vector2(0, 32),
            TooltipText = "Yetenek, yaratık ve taş seslerini açar/kapatır. Seçtiğin ses seviyesi korunur.",
        };
        // Setting the state without a signal avoids re-entering the Toggled handler and muting
        // again. With no service the button shows the off state.
        void Sync()
        {
            bool enabled = service is not null && !service.SfxMuted;
            toggle.SetPressedNoSignal(enabled);
            toggle.Text = enabled ? "OYUN SESLERİ AÇIK" : "OYUN SESLERİ KAPALI";
        }
        // Pressed means sound on, so the value is inverted to a muted flag.
        toggle.Toggled += enabled => service?.SetSfxMuted(!enabled);
        Sync();
        if (service is not null)
        {
            service.LevelsChanged += Sync;
            // Unsubscribing on exit stops the service from calling Sync on a freed button.
            toggle.TreeExiting += () => service.LevelsChanged -= Sync;
        }
        return toggle;
    }
}
