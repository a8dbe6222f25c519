/*
 * Builds a collapsible help panel with static guide text and three destination cards, each holding
 * a button that raises PortalRequested with that card's TravelDestination. The panel moves nothing
 * itself and leaves the travel to subscribers. Toggle and Collapse share the _expanded flag to
 * show or hide the scroll body. SetTravelEnabled switches every button that AddDestination
 * registered and swaps the hint text, and FitHeight sizes the scroll area to the space the caller
 * reports.
 */
using TorlaRia.Shared.Protocol;
using Godot;

namespace EvreLor.UI;
public partial class TownGuidePanel : PanelContainer
{
    /// <summary>
    /// Raised only by the travel buttons, with the destination of the card that was pressed.
    /// </summary>
    public event Action<TravelDestination>? PortalRequested;
    private ScrollContainer? _body; private Button? _toggle;
    private Label? _travelHint;
    /// <summary>
    /// Starts false to match the body being created hidden, so the first Toggle opens it.
    /// </summary>
    private bool _expanded;
    public override void _Ready()
    {
        Name = "TownGuide";
        AddThemeStyleboxOverride("panel", RuneInventoryPanel.CreateSurface(new Color("09151df2"), new Color("315667"), radius: 10, borderWidth: 1, padding: 10));
        var margin = new MarginContainer(); foreach (var s in new[] { "left", "right" }) margin.AddThemeConstantOverride("margin_" + s, 9); foreach (var s in new[] { "top", "bottom" }) margin.AddThemeConstantOverride("margin_" + s, 7);
        AddChild(margin);
        var vb = new VBoxContainer(); vb.AddThemeConstantOverride("separation", 7); margin.AddChild(vb);
        _toggle = new Button { Name = "GuideToggle", Text = "OYUN REHBERİ   ▸", Flat = true, Alignment = HorizontalAlignment.Left, FocusMode = Control.FocusModeEnum.None, CustomMinimumSize = new Vector2(0, 22), TooltipText = "Kontroller, zindanlar ve hızlı ulaşım" };
        _toggle.AddThemeFontSizeOverride("font_size", 12); _toggle.AddThemeStyleboxOverride("normal", new StyleBoxEmpty()); _toggle.AddThemeColorOverride("font_color", new Color("b9e9e5")); _toggle.Pressed += Toggle; vb.AddChild(_toggle);
        // Horizontal scrolling is disabled so the autowrapped labels wrap to the panel width
        // instead of widening it.
        _body = new ScrollContainer { Visible = false, HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, CustomMinimumSize = new Vector2(0, 260) }; vb.AddChild(_body);
        var content = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill }; content.AddThemeConstantOverride("separation", 10); _body.AddChild(content);
        content.AddChild(Copy("ŞEHİRDEN ZİRVEYE", 12, "f0d394"));
        content.AddChild(Copy("Şehirde hazırlan; zindanlarda hayatta kal, yaratıkları temizle ve kazandığın taşlarla yeteneklerini geliştir. Daha zorlu seviyeleri tek başına veya arkadaşlarınla tamamla.", 11));
        content.AddChild(Copy("KONTROLLER", 10, "88ccd5"));
        content.AddChild(Copy("WASD · Hareket   /   Fare · Nişan\nSol / sağ tık · Bolt / Lazer\nQ · Kalkan   E · Nova   R · Ulti\nSpace · Atılım   I · Taş çantası   C · Karakter\nF · Portal / yerdeki arkadaşını kaldır\nHazırlık · Takım panelinde   Esc · Menü", 10));
        AddDestination(content, "01  AYARLANABİLİR ZİNDAN", "82dfb7", "Lider yaratıkları ve zorluğu ayarlar. Deneme koşusu ödül vermez; tasarım kilitlendikten sonra gerçek koşu seviye ve taş ödülü kazandırır. Üyeler ayarları inceleyip lidere koşu isteği gönderebilir.", TravelDestination.TownDungeonPortal);
        AddDestination(content, "02  TUTULMA MABEDİ", "e8bd63", "Gelişmiş taş dizilimini tamamlayıp gel. Giriş ücretsizdir; takım hazır olduğunda lider portalı kullanır. Her aşama bütün yaratıklar yenilince açılır. Yaratıkları biriktirmek seni takip eden patlamaları ve ağır yavaşlatmayı tetikler. Dallevex’u yenerek tüm taş türlerini ve Dallevex Slayer unvanını kazan. Çanta doluysa kalan taşlar yer açıldığında teslim edilir.", TravelDestination.TownTargetPortal);
        AddDestination(content, "03  PVP ZİNDANI", "cbacff", "2 veya 4 oyuncuyla 1v1 / 2v2 oyna. Portalda kırmızı ya da mavi takımı seç. Takımlar dengeli ve herkes hazır olduğunda maç başlar; en çok puanı toplayan takım kazanır.", TravelDestination.TownPvpPortal);
        // Kept in a field so SetTravelEnabled can replace this text later; this text shows until
        // the first such call.
        _travelHint = Copy("Düğmeler seni yalnızca şehirdeki portalın yanına götürür. Etkileşmek için F'ye bas.", 10, "91a9bd");
        content.AddChild(_travelHint);
    }
    public void Toggle()
    {
        // The null checks let Toggle run before _Ready, when it only flips the flag.
        _expanded = !_expanded; if (_body != null) _body.Visible = _expanded;
        if (_toggle != null) _toggle.Text = _expanded ? "OYUN REHBERİ   ▾" : "OYUN REHBERİ   ▸";
        // Shrinks the panel back to its minimum size, so after a collapse it does not keep the
        // expanded height.
        ResetSize();
    }
    public void SetTravelEnabled(bool enabled)
    {
        // Before _Ready the list and hint are empty or null, so the call changes nothing.
        foreach (var b in _travelButtons) b.Disabled = !enabled;
        if (_travelHint != null) _travelHint.Text = enabled ? "Portalın yanına ışınlan, ardından F ile etkileş. Tutulma için takım panelinden hazır ol." : "Hızlı ulaşım, şehirde hazırlık yaparken kullanılabilir.";
    }
    /// <summary>
    /// Does nothing when the panel is already collapsed, because calling Toggle then would open it.
    /// </summary>
    public void Collapse() { if (_expanded) Toggle(); }
    /// <summary>
    /// The body gets availableHeight minus 48, kept between 100 and 310: 400 gives 310, 250 gives
    /// 202, and 120 gives 100.
    /// </summary>
    public void FitHeight(float availableHeight) { if (_body != null) _body.CustomMinimumSize = new Vector2(0, Math.Clamp(availableHeight - 48, 100, 310)); }
    private void AddDestination(VBoxContainer parent, string title, string accent, string description, TravelDestination destination)
    {
        // Only the left border is drawn, in the card's accent colour, and only the right corners
        // are rounded.
        var card = new PanelContainer(); card.AddThemeStyleboxOverride("panel", new StyleBoxFlat { BgColor = new Color("142330"), BorderColor = new Color(accent), BorderWidthLeft = 2, CornerRadiusTopRight = 6, CornerRadiusBottomRight = 6, ContentMarginLeft = 10, ContentMarginRight = 10, ContentMarginTop = 10, ContentMarginBottom = 10 });
        parent.AddChild(card);
        var vb = new VBoxContainer(); vb.AddThemeConstantOverride("separation", 6); card.AddChild(vb);
        vb.AddChild(Copy(title, 10, accent)); vb.AddChild(Copy(description, 10));
        // The lambda captures this call's destination, so each button reports its own card. Adding
        // it to _travelButtons puts it under SetTravelEnabled.
        var go = new Button { Name = "Travel_" + destination, Text = "PORTALIN YANINA IŞINLAN  →", CustomMinimumSize = new Vector2(0, 28), FocusMode = Control.FocusModeEnum.None }; go.AddThemeFontSizeOverride("font_size", 10); go.AddThemeColorOverride("font_color", new Color(accent)); go.Pressed += () => PortalRequested?.Invoke(destination); _travelButtons.Add(go); vb.AddChild(go);
    }
    private static Label Copy(string text, int size, string color = "d9e4ed")
    {
        // Labels ignore the mouse so clicks and wheel input reach the buttons and scroll
        // container. WordSmart wrapping keeps long Turkish text inside the width.
        var label = new Label { Text = text, AutowrapMode = TextServer.AutowrapMode.WordSmart, MouseFilter = Control.MouseFilterEnum.Ignore }; label.AddThemeFontSizeOverride("font_size", size); label.AddThemeColorOverride("font_color", new Color(color)); label.AddThemeConstantOverride("line_spacing", 2); return label;
    }
    /// <summary>
    /// Initialised at construction so SetTravelEnabled can loop over it before _Ready has added any
    /// buttons.
    /// </summary>
    private readonly List<Button> _travelButtons = [];
}
