/*
 * Builds the game's start menu as a Godot canvas layer: one panel holds five pages (root, online
 * co-op, account, settings, busy), and exactly one is visible at a time. `_Ready` builds every
 * page once and records each page's first focus target, and `ShowPage` is the single switch that
 * toggles visibility, logo size and focus. The menu starts no game or connection itself; buttons
 * only raise events (quick play, connect, pair, sign in and so on). The owner answers through
 * `SetBusy`, `SetStatus`, `SetAccount` and `ReturnToRoot` to show progress or account changes.
 * `_Process` watches the viewport size and re-runs the margin layout when it changes.
 */
using System;
using System.Collections.Generic;
using EvreLor.Audio;
using EvreLor.Networking;
using Godot;
using TorlaRia.Shared.Protocol;
namespace EvreLor.UI;

/// <summary>
/// Two clear choices instead of a menu maze: Quick Play or Online Co-op. Each
/// leads to one focused step, and every advanced or account concern lives one
/// deliberate click further in — never in front of a first-time player.
/// </summary>
public partial class MainMenu : CanvasLayer
{
    // Decorative brand lockup only (DallevexX logo). No environment/concept/model
    // textures are ever loaded at runtime from asset folders.
    private const string BrandLogoPath = "res://Assets/Brand/DallevexX/wordmark.png";
	/// <summary>
	/// Uses the account service's host when it is a non-empty string; the property pattern also
	/// rejects null, so both null and empty fall back to the loopback address.
	/// </summary>
	private static readonly string DefaultServerAddress = TalnodorAccountService.OfficialServerHost is { Length: > 0 } host ? host : "127.0.0.1";
	private const int DefaultServerPort = 7777;

	// Page state: exactly one page is shown at any moment.
	private enum Page { Root, Coop, Account, Settings, Busy }

	/// <summary>
	/// The page currently shown; written only by `ShowPage`, and read by `IsBusy` and the Escape
	/// handling.
	/// </summary>
	private Page _page = Page.Root;

	private LineEdit _displayName;
	private LineEdit _roomCode;
	private LineEdit _address;
	private LineEdit _port;
	private LineEdit _pairingCode;
	private Control _advanced;
	private Button _advancedToggle;
	private Button _signOut;
	private Button _accountEntry;
	private Label _accountLine;
	private Label _accountDetail;
	private Label _status;
	private Label _busyTitle;
	private Label _busyDetail;
	private Control _statusRow;
	/// <summary>
	/// Each page's root control, filled by `Register` in `_Ready`; `ShowPage` walks this map to
	/// hide every page but the requested one.
	/// </summary>
	private readonly Dictionary<Page, Control> _pages = new();
	/// <summary>
	/// The control that takes keyboard focus when a page opens. The page builders fill it, and
	/// `SetAccount` replaces the account entry when the sign-in state changes.
	/// </summary>
	private readonly Dictionary<Page, Control> _pageFocus = new();
	private MarginContainer _outerMargin;
	private Control _artSpace;
	/// <summary>
	/// The viewport size at the last layout pass; `_Process` compares against it so margins are
	/// recomputed only after a resize.
	/// </summary>
	private Vector2 _layoutSize;
	private TextureRect _brandImage;
	private Label _brandCaption;
	private VBoxContainer _signInSteps;
	private Button _accountSignIn;

	/// <summary>
	/// Carries the current `DisplayName`, which is never empty because it falls back to the default
	/// name.
	/// </summary>
	public event Action<string> QuickPlayRequested;
	/// <summary>
	/// Arguments are server address, port, display name and room code, in that order. An empty room
	/// code asks for a new room, and a six-character code asks to join one.
	/// </summary>
	public event Action<string, int, string, string> ConnectRequested;
	public event Action CancelRequested;
	public event Action SignInRequested;
	public event Action<string> PairRequested;
	public event Action SignOutRequested;
	public event Action LeaderboardRequested;
	public event Action QuitRequested;

	/// <summary>
	/// True between `SetBusy` and the next page change, which comes from `ReturnToRoot`,
	/// `ShowNamedPage` or the user leaving the page.
	/// </summary>
	public bool IsBusy => _page == Page.Busy;

	/// <summary>
	/// A missing or whitespace-only field yields the default name; any other text is trimmed, so "
	/// Ada " becomes "Ada".
	/// </summary>
	public string DisplayName =>
		string.IsNullOrWhiteSpace(_displayName?.Text) ? "Oyuncu" : _displayName.Text.Trim();

	/// <summary>
	/// Builds the whole tree once: the backdrop, then a scroll container, margins and a row holding
	/// the narrow menu column beside an art spacer. It then builds the brand, all pages and the
	/// shared status label, and ends on the root page.
	/// </summary>
	public override void _Ready()
	{
		// A high layer index keeps the menu drawn above canvas layers with lower indices.
		Layer = 30;
		AddChild(MenuTheme.Backdrop());

		// FollowFocus scrolls the focused control into view on short windows, and disabling
		// horizontal scrolling keeps the narrow column from sliding sideways.
		var scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled, FollowFocus = true };
		scroll.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		AddChild(scroll);

		// Portrait cellphone-window shell: product brand/logo first, then the
		// widget menu, compact status, and action buttons within the content flow.

		var outer = new MarginContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
		// Kept so `UpdateLayout` can later replace these starting margins with width-dependent
		// ones.
		_outerMargin = outer;
		outer.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
		foreach (var side in new[] { "left", "right" })
        {
            outer.AddThemeConstantOverride("margin_" + side, 24);
        }

        outer.AddThemeConstantOverride("margin_top", 24);
        outer.AddThemeConstantOverride("margin_bottom", 24);
        scroll.AddChild(outer);

        var row = new HBoxContainer();
        outer.AddChild(row);

        // Narrow cellphone-window shell: brand + menu + actions, never overlapping.
        var window = new VBoxContainer
        {
            CustomMinimumSize = new Vector2(408, 0),
            SizeFlagsVertical = Control.SizeFlags.ShrinkCenter,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
        };

        window.AddThemeConstantOverride("separation", 12);
        row.AddChild(window);

        // Art-first backdrop space. Purposely no environment/concept/model
        // textures are loaded here; only the DallevexX logo appears as brand.
        _artSpace = new Control { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsStretchRatio = 1.65f };
        row.AddChild(_artSpace);
		// Brand first, then the page panel, then the status label, so the status line sits below
		// whichever page is visible.
		window.AddChild(BuildBrand());

        var panel = new PanelContainer();
        panel.AddThemeStyleboxOverride(
            "panel",
            MenuTheme.Surface_(new Color("111421ef"), MenuTheme.Line, 10, 1, 8));
        window.AddChild(panel);

        var inner = new MarginContainer();
        foreach (var side in new[] { "left", "right" })
        {
            inner.AddThemeConstantOverride("margin_" + side, 22);
        }

        inner.AddThemeConstantOverride("margin_top", 22);
        inner.AddThemeConstantOverride("margin_bottom", 20);
        panel.AddChild(inner);
		var stack = new VBoxContainer();
		inner.AddChild(stack);

		// Pages share one slot; exactly one is visible at a time.
		Register(Page.Root, BuildRootPage(), stack);
		Register(Page.Coop, BuildCoopPage(), stack);
		Register(Page.Account, BuildAccountPage(), stack);
		Register(Page.Settings, BuildSettingsPage(), stack);
		Register(Page.Busy, BuildBusyPage(), stack);

		// The status line is shared by every page so messages never shift layout.
		_status = MenuTheme.Hint("Oynamaya hazır.", MenuTheme.TextSecondary);
		// `_statusRow` and `_status` are the same label; `ShowPage` hides it on the busy page,
		// where `_busyDetail` shows the same text instead.
		_statusRow = _status;
		window.AddChild(_status);
		// Layout runs before `ShowPage` so the first frame already has the right margins and art
		// spacer visibility.
		UpdateLayout();
		ShowPage(Page.Root);
	}

	public override void _Process(double delta)
	{
		// The hidden menu skips the size check entirely; the next visible frame catches up on any
		// resize that happened meanwhile.
		if (!Visible) return;
		var size = GetViewport().GetVisibleRect().Size;
		if (_layoutSize == size) return;
		UpdateLayout();
	}

	/// <summary>
	/// Centres the 408-pixel menu column on narrow windows and left-aligns it with a proportional
	/// margin on wide ones. Returns early if called before `_Ready` has created the margin and
	/// spacer.
	/// </summary>
	private void UpdateLayout()
	{
		if (_outerMargin == null || _artSpace == null) return;
		_layoutSize = GetViewport().GetVisibleRect().Size;
		var width = _layoutSize.X;
		// Examples: at width 800, compact applies and side = max(20, (800 − 408) / 2) = 196 on
		// both sides. At 420, (12) / 2 = 6 is raised to the 20 minimum. At 1200, side = 90 on the
		// left and a fixed 48 on the right.
		var compact = width < 950;
		var side = compact
			? Math.Max(20, (int)(width - 408) / 2)
			: (int)(width * 0.075f);
		_outerMargin.AddThemeConstantOverride("margin_left", side);
		_outerMargin.AddThemeConstantOverride("margin_right", compact ? side : 48);
		// The art spacer is shown only on wide windows, where it takes the space right of the
		// column; on compact widths it would push the column off-centre.
		_artSpace.Visible = !compact;
	}

	/// <summary>
	/// Escape on any sub-page returns to root, and on the busy page it raises `CancelRequested`
	/// without changing page. On the root page the event is left unhandled so other nodes can
	/// react.
	/// </summary>
	public override void _UnhandledInput(InputEvent @event)
	{
		if (!Visible || !@event.IsActionPressed("ui_cancel")) return;
		if (_page == Page.Root) return;

		if (_page == Page.Busy) CancelRequested?.Invoke();
		else ShowPage(Page.Root);
		GetViewport().SetInputAsHandled();
	}

	/// <summary>
	/// Writes to both labels so progress text stays visible even while the busy page hides the
	/// shared status row.
	/// </summary>
	public void SetStatus(string value)
	{
		if (_status != null) _status.Text = value;
		if (_busyDetail != null) _busyDetail.Text = value;
	}

	/// <summary>
	/// Sets the busy texts and then switches page; `SetStatus` also copies the detail into the
	/// status line, so it is still there after the busy page closes.
	/// </summary>
	public void SetBusy(string title, string detail)
	{
		if (_busyTitle != null) _busyTitle.Text = title;
		if (_busyDetail != null) _busyDetail.Text = detail;
		SetStatus(detail);
		ShowPage(Page.Busy);
	}

	public void ReturnToRoot() => ShowPage(Page.Root);

	/// <summary>
	/// Opens a named main-menu page from pause/in-game shortcuts. Unknown names
	/// fall back to the root page.
	/// </summary>
	public void ShowNamedPage(string page)
	{
		// Matching ignores case and surrounding spaces, so " Party " opens the co-op page; any
		// unmatched name opens root.
		var normalized = page.Trim().ToLowerInvariant();

		Page target = normalized switch
		{
			"coop" or "party" => Page.Coop,
			"account" or "login" => Page.Account,
			"settings" => Page.Settings,
			"busy" => Page.Busy,

			_ => Page.Root
		};

		ShowPage(target);
	}

	/// <summary>
	/// Refreshes every account-dependent control; each write is null-guarded so calling this before
	/// `_Ready` does nothing.
	/// </summary>
	public void SetAccount(TalnodorAccount account)
	{
		var signedIn = account.IsSignedIn;
		var line = signedIn
			? $"TorlaRia hesabı · {account.DisplayName}"
			: "Misafir oyuncu · Hesap olmadan da oynayabilirsin.";
		if (_accountLine != null)
		{
			_accountLine.Text = line;
			_accountLine.AddThemeColorOverride("font_color", signedIn ? MenuTheme.Warm : MenuTheme.TextMuted);
		}

		if (_accountDetail != null)
		{
			_accountDetail.Text = signedIn
				? $"{account.DisplayName} olarak giriş yaptın. Çevrimiçi skorların liderlik tablosuna kaydedilir."
				  + "\n\nTek başına oyunda ilerleme bu bilgisayarda saklanır. Yerel skorlar çevrimiçi liderlik tablosuna işlenmez."
				: "Çevrimiçi oynamak için Dallevex hesabını bağla. Hızlı Oyun için hesap gerekmez."
				  + "\n\nTek başına oyunda ilerleme bu bilgisayarda saklanır. Yerel skorlar çevrimiçi liderlik tablosuna işlenmez.";
		}

		if (_accountEntry != null) _accountEntry.Text = signedIn ? "HESAP" : "GİRİŞ YAP";
		if (_signOut != null) _signOut.Visible = signedIn;
		if (_signInSteps != null) _signInSteps.Visible = !signedIn;
		// When signed in, the sign-in steps are hidden, so the account page focuses the sign-out
		// button instead of an invisible control.
		if (_signOut != null && _accountSignIn != null)
			_pageFocus[Page.Account] = signedIn ? _signOut : _accountSignIn;

		// A signed-in account overwrites the name field; signing out leaves whatever name is
		// already there.
		if (_displayName != null && signedIn) _displayName.Text = account.DisplayName;
	}

	// --- pages ------------------------------------------------------------------

	private void Register(Page page, Control content, Control host)
	{
		// Pages start hidden and all share the same stack, so nothing is visible until `ShowPage`
		// picks one.
		content.Visible = false;
		content.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		host.AddChild(content);
		_pages[page] = content;
	}

	/// <summary>
	/// Shows one page and hides the shared status line while the busy page is up.
	/// </summary>
	private void ShowPage(Page page)
	{
		_page = page;
		// Every registered page is set, so any page left visible from before is hidden again.
		foreach (var kv in _pages) kv.Value.Visible = kv.Key == page;

		if (_statusRow != null) _statusRow.Visible = page != Page.Busy;
		// Keeps the logo readable on every page without hiding it.
		if (_brandImage != null)
			_brandImage.CustomMinimumSize = new Vector2(
				408, (page == Page.Root || page == Page.Busy) ? 120 : 88);
		if (_brandCaption != null) _brandCaption.Visible = page == Page.Root || page == Page.Busy;

		if (_pageFocus.TryGetValue(page, out var first))
		{
			// Focus is deferred so it is taken after this frame's visibility changes have settled,
			// when the page just shown can accept it.
			first.CallDeferred(Control.MethodName.GrabFocus);
		}
	}

	/// <summary>
	/// Decorative DallevexX brand lockup only — no concept/source/pixel-test assets
	/// and no backdrop/environment/model textures at runtime. Never gates Play.
	/// </summary>
    private Control BuildBrand()
    {
        var brand = new VBoxContainer();
        brand.AddThemeConstantOverride("separation", 0);

        // The height set here is the root-page size; `ShowPage` shrinks it to 88 on other pages
        // and restores it to 120 on root and busy.
        _brandImage = new TextureRect
        {
            Texture = GD.Load<Texture2D>(BrandLogoPath),
            CustomMinimumSize = new Vector2(408, 120),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            TooltipText = "Dallevex X",
        };

        brand.AddChild(_brandImage);

        var caption = MenuTheme.Caption("ZİNDANA GİR. BİRLİKTE GÜÇLEN.");
        _brandCaption = caption;
        caption.HorizontalAlignment = HorizontalAlignment.Center;
        brand.AddChild(caption);

        return brand;
    }

	/// <summary>The front page: who you are, then two clear bets, then the rest.</summary>
	private Control BuildRootPage()
	{
		var root = new VBoxContainer();
		root.AddThemeConstantOverride("separation", 14);

		var nameBlock = new VBoxContainer();
		nameBlock.AddThemeConstantOverride("separation", 5);
		nameBlock.AddChild(MenuTheme.Caption("OYUNCU ADI"));
		// The field's length limit comes from the shared protocol constant, so the menu cannot
		// produce a name longer than that limit.
		_displayName = MenuTheme.Field("Oyuncu", ProtocolConstants.MaxDisplayNameLength, "Oyuncu");
		nameBlock.AddChild(_displayName);
		root.AddChild(nameBlock);
		var quickPlay = MenuTheme.Primary("TEK BAŞINA OYNA");
		quickPlay.Pressed += () => QuickPlayRequested?.Invoke(DisplayName);

		root.AddChild(MenuTheme.Choice(
			quickPlay,
			"Hemen başla. İlerlemen bu bilgisayarda saklanır."));

		var play = MenuTheme.Secondary("ÇEVRİMİÇİ OYNA", MenuTheme.Warm);
		play.Pressed += () => ShowPage(Page.Coop);
		root.AddChild(MenuTheme.Choice(
			play,
			"Arkadaşlarınla oyna. Oda kur veya bir odaya katıl."));

		root.AddChild(MenuTheme.Divider());

		var actions = new HBoxContainer();
		actions.AddThemeConstantOverride("separation", 6);
		_accountEntry = MenuTheme.Ghost("GİRİŞ YAP");
		_accountEntry.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		_accountEntry.Pressed += () => ShowPage(Page.Account);
		actions.AddChild(_accountEntry);

		var leaderboard = MenuTheme.Ghost("LİDERLİK");
		leaderboard.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		leaderboard.TooltipText = "TorlaRia liderlik tablosunu tarayıcıda açar.";
		leaderboard.Pressed += () => LeaderboardRequested?.Invoke();
		actions.AddChild(leaderboard);

		var settings = MenuTheme.Ghost("AYARLAR");
		settings.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		settings.Pressed += () => ShowPage(Page.Settings);
		actions.AddChild(settings);

		var quit = MenuTheme.Ghost("ÇIKIŞ", MenuTheme.Danger);
		quit.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		quit.Pressed += () => QuitRequested?.Invoke();
		actions.AddChild(quit);
		root.AddChild(actions);

		_accountLine = MenuTheme.Hint("Misafir oyuncu · Hesap olmadan da oynayabilirsin.");
		_accountLine.HorizontalAlignment = HorizontalAlignment.Center;
		root.AddChild(_accountLine);
		// Root opens with keyboard focus on the single-player button.
		_pageFocus[Page.Root] = quickPlay;
		return root;
	}

    /// <summary>
    /// Online play asks for connection data only: create a fresh room or enter a
    /// friend's code.
	/// </summary>
	private Control BuildCoopPage()
	{
		var page = new VBoxContainer();
		page.AddThemeConstantOverride("separation", 10);

		var heading = MenuTheme.Heading("ÇEVRİMİÇİ OYNA", 20);
		heading.HorizontalAlignment = HorizontalAlignment.Center;
		page.AddChild(heading);
		page.AddChild(MenuTheme.Hint(
			"İnternet bağlantısı gerekir. Hesapla giriş yaparsan skorların liderlik tablosuna kaydedilir."));

		var create = MenuTheme.Primary("ODA KUR");
		// An empty room code is the "create a new room" request.
		create.Pressed += () => RequestConnect(string.Empty);
		page.AddChild(MenuTheme.Choice(
			create,
			"Yeni oda aç. Takım panelindeki kodu arkadaşlarınla paylaş."));

		page.AddChild(MenuTheme.Divider());

		var joinHeading = MenuTheme.Caption("ODA KODUYLA KATIL");
		page.AddChild(joinHeading);
		var joinRow = new HBoxContainer();
		joinRow.AddThemeConstantOverride("separation", 8);
		_roomCode = MenuTheme.Field("ABC123", ProtocolConstants.PartyRoomCodeLength, "");
		_roomCode.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		_roomCode.Alignment = HorizontalAlignment.Center;
		_roomCode.AddThemeFontSizeOverride("font_size", 18);
		// Upper-cases typed text in place. The caret column is saved and restored because
		// replacing Text would otherwise move the cursor while typing.
		_roomCode.TextChanged += text =>
		{
			var upper = text.ToUpperInvariant();
			if (upper == text) return;
			var caret = _roomCode.CaretColumn;
			_roomCode.Text = upper;
			_roomCode.CaretColumn = caret;
		};

		joinRow.AddChild(_roomCode);
		var join = MenuTheme.Secondary("KATIL");
		join.CustomMinimumSize = new Vector2(130, 42);
		// Passes the raw field text; `RequestConnect` trims and upper-cases it.
		join.Pressed += () => RequestConnect(_roomCode?.Text ?? string.Empty);
		joinRow.AddChild(join);
		page.AddChild(joinRow);
		page.AddChild(MenuTheme.Hint("Arkadaşının paylaştığı 6 haneli oda kodunu gir."));

		// A code is only worth submitting once it is complete.
		join.Disabled = true;
		// The button is enabled only when the trimmed code length equals the protocol room-code
		// length. For example, with six characters required, "abc12" stays disabled and "abc123"
		// enables it.
		_roomCode.TextChanged += text => join.Disabled = text.Trim().Length != ProtocolConstants.PartyRoomCodeLength;
		// Pressing Enter in the field follows the same length rule as the button.
		_roomCode.TextSubmitted += _ => { if (!join.Disabled) RequestConnect(_roomCode.Text); };

		_advancedToggle = MenuTheme.Ghost("GELİŞMİŞ SUNUCU AYARLARI");
		_advancedToggle.Pressed += ToggleAdvanced;
		page.AddChild(_advancedToggle);

		// Starts hidden; `ToggleAdvanced` flips it and relabels the toggle button.
		_advanced = new VBoxContainer { Visible = false };
		_advanced.AddThemeConstantOverride("separation", 6);
		_advanced.AddChild(MenuTheme.Hint("Hazır sunucu adresini yalnızca özel bir sunucuya bağlanacaksan değiştir."));
		_advanced.AddChild(MenuTheme.Caption("SUNUCU ADRESİ VE PORT"));
		var addressRow = new HBoxContainer();
		addressRow.AddThemeConstantOverride("separation", 8);
		_address = MenuTheme.Field(DefaultServerAddress, 64, DefaultServerAddress);
		_address.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		addressRow.AddChild(_address);
		// The port field is limited to five characters; `RequestConnect` parses it and clamps the
		// value.
		_port = MenuTheme.Field($"{DefaultServerPort}", 5, $"{DefaultServerPort}");
		_port.CustomMinimumSize = new Vector2(84, 42);
		_port.Alignment = HorizontalAlignment.Center;
		addressRow.AddChild(_port);
		_advanced.AddChild(addressRow);
		page.AddChild(_advanced);

		var back = MenuTheme.Ghost("‹  GERİ");
		back.Pressed += () => ShowPage(Page.Root);
		page.AddChild(back);
		_pageFocus[Page.Coop] = create;
		return page;
	}

	private Control BuildAccountPage()
	{
		var page = new VBoxContainer();
		page.AddThemeConstantOverride("separation", 12);

		var heading = MenuTheme.Heading("DALLEVEX HESABI", 20);
		heading.HorizontalAlignment = HorizontalAlignment.Center;
		page.AddChild(heading);

		_accountDetail = MenuTheme.Hint(
			"Hesap isteğe bağlıdır. Çevrimiçi skorlarını liderlik tablosuna kaydetmek için hesabını bağla. "
			+ "Tek başına oyunda ilerleme bu bilgisayarda saklanır; yerel skorlar yalnızca admin/mod hesapları için liderliğe işlenir.",
			MenuTheme.TextSecondary);
		page.AddChild(_accountDetail);

		// The two-step pairing flow, spelled out instead of hiding in one box.
		_signInSteps = new VBoxContainer();
		_signInSteps.AddThemeConstantOverride("separation", 12);
		page.AddChild(_signInSteps);
		var signIn = MenuTheme.Primary("1 · TORLARIA'DA GİRİŞ YAP");
		_accountSignIn = signIn;
		signIn.Pressed += () => SignInRequested?.Invoke();
		_signInSteps.AddChild(signIn);
		_signInSteps.AddChild(MenuTheme.Hint("Tarayıcıda hesabını aç, ardından verilen kodla buraya dön."));
		_signInSteps.AddChild(MenuTheme.Caption("2 · SAYFADAKİ SEKİZ HANELİ KODU GİR"));
		var pairRow = new HBoxContainer();
		pairRow.AddThemeConstantOverride("separation", 8);
		_pairingCode = MenuTheme.Field("--------", 8, "");
		_pairingCode.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		_pairingCode.Alignment = HorizontalAlignment.Center;
		_pairingCode.AddThemeFontSizeOverride("font_size", 18);
		pairRow.AddChild(_pairingCode);
		var pair = MenuTheme.Secondary("EŞLEŞTİR");
		pair.CustomMinimumSize = new Vector2(130, 42);
		pair.Pressed += () => PairRequested?.Invoke(_pairingCode?.Text ?? string.Empty);
		pairRow.AddChild(pair);
		_signInSteps.AddChild(pairRow);

		// A pairing code is only worth submitting once it is complete.
		pair.Disabled = true;
		// The pair button enables only at exactly eight characters after trimming.
		_pairingCode.TextChanged += text => pair.Disabled = text.Trim().Length != 8;
		_pairingCode.TextSubmitted += _ => { if (!pair.Disabled) PairRequested?.Invoke(_pairingCode.Text.Trim()); };

		page.AddChild(MenuTheme.Divider());

		_signOut = MenuTheme.Ghost("HESAPTAN ÇIK", MenuTheme.Danger);
		_signOut.Visible = false;
		_signOut.Pressed += () => SignOutRequested?.Invoke();
		page.AddChild(_signOut);

		var back = MenuTheme.Ghost("‹  GERİ");
		back.Pressed += () => ShowPage(Page.Root);
		page.AddChild(back);
		// Initial focus target for the account page; `SetAccount` swaps it to sign-out after a
		// sign-in.
		_pageFocus[Page.Account] = signIn;
		return page;
	}

	private Control BuildSettingsPage()
	{
		var page = new VBoxContainer();
		page.AddThemeConstantOverride("separation", 12);

		var heading = MenuTheme.Heading("AYARLAR", 20);
		heading.HorizontalAlignment = HorizontalAlignment.Center;
		page.AddChild(heading);

		var fullscreen = MenuTheme.Secondary("TAM EKRAN AÇ / KAPAT");
		fullscreen.Pressed += () => Presentation.ClientWindowPresentation.ToggleFullscreen(GetWindow());
		page.AddChild(MenuTheme.Choice(
			fullscreen,
			"F11 tuşu oyun içinde de aynı işi yapar."));

		page.AddChild(MenuTheme.Divider());

		page.AddChild(BuildAudioSlider("GENEL SES", master: true));
		page.AddChild(AudioSettingsControls.GameSoundToggle());
		page.AddChild(BuildAudioSlider("OYUN SES SEVİYESİ", master: false));
		page.AddChild(MenuTheme.Divider());

		page.AddChild(MenuTheme.Caption("KONTROLLER"));
		page.AddChild(MenuTheme.Hint(
			"WASD hareket  ·  Fare bakış  ·  Sol tık bolt  ·  Sağ tık lazer\n"
			+ "Q kalkan  ·  E nova  ·  R alev topları  ·  SPACE atılım\n"
			+ "F etkileşim / arkadaşını kaldır  ·  G parti pingi\n"
			+ "I envanter  ·  C karakter\n"
			+ "F3 ağ debug  ·  F11 tam ekran  ·  ESC oyun menüsü",
			MenuTheme.TextSecondary));

		var back = MenuTheme.Ghost("‹  GERİ");
		back.Pressed += () => ShowPage(Page.Root);
		page.AddChild(back);
		_pageFocus[Page.Settings] = fullscreen;
		return page;
	}

	private static Control BuildAudioSlider(string caption, bool master)
	{
		// The audio service may be absent. Every use of it is null-guarded, and in that case the
		// slider falls back to 80 and changes go nowhere.
		var service = AudioSettingsService.Instance;
		var box = new VBoxContainer();
		box.AddThemeConstantOverride("separation", 4);

		var label = MenuTheme.Caption(caption);
		box.AddChild(label);

		var slider = new HSlider
		{
			MinValue = 0,
			MaxValue = 100,
			Step = 1,
			Value = master
				? service?.MasterPercent ?? 80
				: service?.SfxPercent ?? 80,
			TooltipText = $"{caption} ses seviyesi",
		};

		MenuTheme.StyleSlider(slider);

		// User drags push the new percentage to the service and refresh the caption, for example
		// "%73".
		slider.ValueChanged += value =>
		{
			if (master)
				service?.SetMasterPercent(value);
			else
				service?.SetSfxPercent(value);

			label.Text = $"{caption}  %{value:0}";
		};

		label.Text = $"{caption}  %{slider.Value:0}";
		if (service != null)
		{
			// The service also reports level changes made elsewhere. The handler is removed when
			// the slider leaves the tree, so the service stops calling into a detached slider.
			service.LevelsChanged += SyncFromService;
			slider.TreeExiting += () => service.LevelsChanged -= SyncFromService;
		}
		box.AddChild(slider);

		// Reflect any level change made elsewhere.
		void SyncFromService()
		{
			var fraction = master ? service.MasterPercent : service.SfxPercent;
			// Setting the value without a signal keeps a change coming from the service from
			// firing `ValueChanged` and writing the same level back.
			slider.SetValueNoSignal(fraction);
			label.Text = $"{caption}  %{fraction:0}";
		}

		return box;
	}

	private Control BuildBusyPage()
	{
		var page = new VBoxContainer();
		page.AddThemeConstantOverride("separation", 14);

		// An animated activity indicator gives the busy page motion while the owner reports
		// progress.
		page.AddChild(new MenuActivity { CustomMinimumSize = new Vector2(0, 46) });
		_busyTitle = MenuTheme.Heading("BAĞLANILIYOR", 20);
		_busyTitle.HorizontalAlignment = HorizontalAlignment.Center;
		page.AddChild(_busyTitle);

		_busyDetail = MenuTheme.Hint("", MenuTheme.TextSecondary);
		_busyDetail.HorizontalAlignment = HorizontalAlignment.Center;
		page.AddChild(_busyDetail);

		var cancel = MenuTheme.Secondary("İPTAL", MenuTheme.Danger);
		cancel.Pressed += () => CancelRequested?.Invoke();
		page.AddChild(cancel);
		// Focusing cancel lets Enter or a gamepad confirm abort the pending operation.
		_pageFocus[Page.Busy] = cancel;
		return page;
	}

	private void ToggleAdvanced()
	{
		// Returns early if the co-op page has not been built yet.
		if (_advanced == null || _advancedToggle == null) return;
		_advanced.Visible = !_advanced.Visible;
		_advancedToggle.Text = _advanced.Visible ? "GELİŞMİŞ SUNUCU AYARLARINI GİZLE" : "GELİŞMİŞ SUNUCU AYARLARI";
	}

	private void RequestConnect(string roomCode)
	{
		// A blank address field falls back to the default server address; other text is trimmed.
		var address = string.IsNullOrWhiteSpace(_address?.Text) ? DefaultServerAddress : _address.Text.Trim();
		// Non-numeric or empty text falls back to 7777, and parsed values are clamped to
		// 1024–65535. For example, "80" becomes 1024, "70000" becomes 65535 and "abc" becomes
		// 7777.
		var port = int.TryParse(_port?.Text, out var p) ? Math.Clamp(p, 1024, 65535) : DefaultServerPort;
		// A null room code becomes empty (a new room); any other code is trimmed and upper-cased,
		// so " abc123" is sent as "ABC123".
		ConnectRequested?.Invoke(address, port, DisplayName, (roomCode ?? string.Empty).Trim().ToUpperInvariant());
	}
}
