/*
 * Builds a full-screen game menu on a canvas layer in code and reports button presses through
 * events, leaving the actions themselves to subscribers. _Ready creates the buttons and the hidden
 * settings panel, and until it runs the null checks make Toggle, ShowMenu and HideMenu only change
 * visibility. The settings panel holds a fullscreen toggle and audio sliders bound both ways to
 * AudioSettingsService. Sliders write levels to the service and refresh when it reports a change.
 * Hiding the menu also collapses the settings panel.
 */
using EvreLor.Audio;
using Godot;

namespace EvreLor.UI;

// Ortak, bekleme/sunucu mantigi icermeyen oyun menusu.
public partial class GameMenu : CanvasLayer
{
    public event System.Action? CloseRequested;
    public event System.Action? LeaveDungeonRequested;
    public event System.Action? MainMenuRequested;
    public event System.Action? QuitRequested;

    private Button? _resume;
    private Button? _leaveDungeon;
    private VBoxContainer? _settings;

    public override void _Ready()
    {
        // Layer 40 draws the menu above canvas layers with lower numbers, and it starts hidden
        // until ShowMenu or Toggle runs.
        Layer = 40;
        Visible = false;

        // The dim rect stops mouse input so clicks behind the open menu never reach the game,
        // while the center container ignores input so only the dim and the card take clicks.
        var dim = new ColorRect
        {
            Color = new Color(0.01f, 0.02f, 0.04f, 0.72f),
            MouseFilter = Control.MouseFilterEnum.Stop
        };
        dim.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        AddChild(dim);

        CenterContainer center = new() { MouseFilter = Control.MouseFilterEnum.Ignore };
        center.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        AddChild(center);

        PanelContainer card = new()
        {
            CustomMinimumSize = new Vector2(340, 0),
            MouseFilter = Control.MouseFilterEnum.Stop
        };
        card.AddThemeStyleboxOverride("panel", MenuTheme.Surface_(new Color("111421f5"), MenuTheme.Line, 10, 1, 8));
        center.AddChild(card);

        MarginContainer margin = new();
        // Sets the same 20-pixel margin on all four sides through the margin_left, margin_right,
        // margin_top and margin_bottom theme constants.
        foreach (var side in new[] { "left", "right", "top", "bottom" })
        {
            margin.AddThemeConstantOverride("margin_" + side, 20);
        }
        card.AddChild(margin);

        VBoxContainer box = new();
        box.AddThemeConstantOverride("separation", 10);
        margin.AddChild(box);

        box.AddChild(new TextureRect
        {
            Texture = GD.Load<Texture2D>("res://Assets/Brand/JalnoNix/wordmark.png"),
            CustomMinimumSize = new Vector2(0, 70),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Control.MouseFilterEnum.Ignore
        });

        var heading = MenuTheme.Heading("OYUN MENÜSÜ", 16);
        heading.HorizontalAlignment = HorizontalAlignment.Center;
        box.AddChild(heading);

        var resume = MenuTheme.Primary("DEVAM ET");
        // Resume only raises CloseRequested and does not hide the menu itself, so a subscriber has
        // to call HideMenu.
        resume.Pressed += () => CloseRequested?.Invoke();
        box.AddChild(resume);

        // Kept in a field so ShowMenu can show this button only when inDungeon is true.
        _leaveDungeon = MenuTheme.Secondary("ZİNDANDAN AYRIL", MenuTheme.Warm);
        _leaveDungeon.Pressed += () => LeaveDungeonRequested?.Invoke();
        box.AddChild(_leaveDungeon);

        var settings = MenuTheme.Secondary("AYARLAR");
        settings.Pressed += ToggleSettings;
        box.AddChild(settings);

        _settings = new VBoxContainer { Visible = false };
        _settings.AddThemeConstantOverride("separation", 6);
        var fullscreen = MenuTheme.Ghost("TAM EKRAN AÇ / KAPAT");
        // Any mode other than Fullscreen, for example a maximized window, switches to Fullscreen,
        // and Fullscreen switches back to Windowed.
        fullscreen.Pressed += () =>
            GetWindow().Mode = GetWindow().Mode == Window.ModeEnum.Fullscreen
                ? Window.ModeEnum.Windowed
                : Window.ModeEnum.Fullscreen;
        _settings.AddChild(fullscreen);
        _settings.AddChild(BuildAudioSlider("GENEL SES", true));
        _settings.AddChild(AudioSettingsControls.GameSoundToggle());
        _settings.AddChild(BuildAudioSlider("OYUN SES SEVİYESİ", false));
        box.AddChild(_settings);

        box.AddChild(MenuTheme.Divider());
        var back = MenuTheme.Ghost("ANA MENÜYE DÖN");
        back.Pressed += () => MainMenuRequested?.Invoke();
        box.AddChild(back);

        var quit = MenuTheme.Ghost("OYUNDAN ÇIK", MenuTheme.Danger);
        quit.Pressed += () => QuitRequested?.Invoke();
        box.AddChild(quit);

        // Kept so ShowMenu can give the resume button focus.
        _resume = resume;
    }

    public void Toggle(bool inDungeon)
    {
        if (Visible)
        {
            HideMenu();
            return;
        }
        ShowMenu(inDungeon);
    }

    public void ShowMenu(bool inDungeon)
    {
        if (_leaveDungeon != null)
        {
            _leaveDungeon.Visible = inDungeon;
        }
        Visible = true;
        // GrabFocus runs deferred, after the current call finishes, so the resume button takes
        // focus once the menu is showing.
        _resume?.CallDeferred(Control.MethodName.GrabFocus);
    }

    public void HideMenu()
    {
        Visible = false;
        if (_settings != null)
        {
            _settings.Visible = false;
        }
    }

    private void ToggleSettings()
    {
        if (_settings != null)
        {
            _settings.Visible = !_settings.Visible;
        }
    }

    /// <summary>
    /// master true binds the slider to MasterPercent and false binds it to SfxPercent; with no
    /// service instance the slider starts at 80 and a change only updates the label.
    /// </summary>
    private static Control BuildAudioSlider(string caption, bool master)
    {
        var service = AudioSettingsService.Instance;
        VBoxContainer box = new();
        var label = MenuTheme.Caption(caption);
        box.AddChild(label);
        var slider = new HSlider
        {
            MinValue = 0,
            MaxValue = 100,
            Step = 1,
            Value = master ? service?.MasterPercent ?? 80 : service?.SfxPercent ?? 80
        };
        MenuTheme.StyleSlider(slider);
        slider.ValueChanged += value =>
        {
            if (master)
            {
                service?.SetMasterPercent(value);
            }
            else
            {
                service?.SetSfxPercent(value);
            }
            // The :0 format rounds to a whole number, so 65 shows as "GENEL SES  %65".
            label.Text = $"{caption}  %{value:0}";
        };
        // The initializer set Value before the handler was attached, so the label is filled here
        // once.
        label.Text = $"{caption}  %{slider.Value:0}";
        if (service != null)
        {
            System.Action onLevelsChanged = () =>
            {
                float value = master ? service.MasterPercent : service.SfxPercent;
                // SetValueNoSignal moves the slider without raising ValueChanged, so a change that
                // comes from the service isn't written back to it.
                slider.SetValueNoSignal(value);
                label.Text = $"{caption}  %{value:0}";
            };
            service.LevelsChanged += onLevelsChanged;
            // Unsubscribes when the slider leaves the tree, so the service no longer holds or
            // calls this handler afterwards.
            slider.TreeExiting += () => service.LevelsChanged -= onLevelsChanged;
        }
        box.AddChild(slider);
        return box;
    }
}
