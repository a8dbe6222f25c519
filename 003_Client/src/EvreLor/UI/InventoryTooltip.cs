/*
 * Builds Godot tooltip panels for runes, rune stacks, abilities and stat explanations, keeping no
 * state between calls. Each public builder assembles a title, a meta line, an optional values
 * line, a description and an optional scope note, then hands them to the private Create, which
 * lays them out as labels in a fixed-width panel. Rune text comes from RuneLoadoutStats.ForSocket
 * for generic bonuses and RuneDescriptions.For for the unique effect, both fed an EquippedRune
 * built from kind and level. Ability text is hard-coded per known ability id, with catalog mana
 * and cooldown as the fallback.
 */
using System.Collections.Generic;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using Godot;

namespace EvreLor.UI;

/// <summary>
/// Modern readable panels for runes and abilities, built from one shared
/// template: name, assigned key, values and a plain description.
/// </summary>
internal static class InventoryTooltip
{
    /// <summary>
    /// Wraps the definition in an EquippedRune at the given level, so the stat and description
    /// lookups see the same input they would for a socketed rune.
    /// </summary>
    public static Control CreateRune(RuneDefinition rune, byte level, Color accent)
    {
        var equipped = new EquippedRune(rune.Kind, Level: level);
        var stats = RuneLoadoutStats.ForSocket(equipped);
        var description = RuneDescriptions.For(equipped);
        return Create(
            rune.DisplayName,
            $"{AbilityLabel(rune.AbilityId)} · {RuneDefinition.RoleName(rune.Role)} · SEVİYE {level}",
            "GENEL PASİF · " + StatBonusText(stats),
            "ÖZEL YETENEK ETKİSİ · " + description,
            ScopeText(rune.AbilityId),
            accent);
    }

    public static Control CreateRuneStack(RuneStack stack, Color accent)
    {
        // Picks one of three layouts: a hybrid, a non-hybrid at level 2 or higher, or the plain
        // single-rune layout.
        var first = RuneDefinition.For(stack.Kind);
        if (stack.IsHybrid)
        {
            // The hybrid title joins both display names, but the ability label and scope note come
            // only from the first kind's AbilityId.
            var second = RuneDefinition.For(stack.SecondaryKind);
            return Create(
                first.DisplayName + " + " + second.DisplayName,
                AbilityLabel(first.AbilityId) + " · HİBRİT · iki etki, her biri %80 güçte",
                "GENEL PASİF · " + StatBonusText(RuneLoadoutStats.ForSocket(new EquippedRune(
                    stack.Kind,
                    stack.SecondaryKind,
                    stack.Level))),
                "ÖZEL YETENEK ETKİLERİ · " + RuneDescriptions.For(
                    new EquippedRune(stack.Kind, stack.SecondaryKind, stack.Level)),
                ScopeText(first.AbilityId),
                accent);
        }
        // The meta wording here is fixed text, while the stats and description still use the
        // actual stack.Level.
        if (stack.Level >= 2)
        {
            return Create(
                first.DisplayName,
                AbilityLabel(first.AbilityId) + " · "
                    + RuneDefinition.RoleName(first.Role) + " · SEVİYE 2 · %35 güçlendirilmiş",
                "GENEL PASİF · " + StatBonusText(RuneLoadoutStats.ForSocket(new EquippedRune(
                    stack.Kind,
                    Level: stack.Level))),
                "ÖZEL YETENEK ETKİSİ · " + RuneDescriptions.For(new EquippedRune(
                    stack.Kind,
                    Level: stack.Level)),
                ScopeText(first.AbilityId),
                accent);
        }
        // Stacks below level 2 reuse CreateRune, whose meta line prints the real level.
        return CreateRune(first, stack.Level, accent);
    }

    // Generic rune bonuses are shown explicitly so players can distinguish
    // them from the rune's unique ability effect.
    internal static string StatBonusText(MagicDamageStats bonus)
    {
        // Six fields can each add one part, and fields equal to zero are skipped. For example,
        // NormalDamagePercent 10 and ComboDamagePercent 5 give "Hasar +%10 · Combo +%5". If every
        // field is zero the result is an empty string, so callers' "GENEL PASİF · " prefix stands
        // alone.
        var parts = new List<string>(6);
        if (bonus.NormalDamagePercent != 0) parts.Add($"Hasar +%{bonus.NormalDamagePercent}");
        if (bonus.DamageOverTimePercent != 0) parts.Add($"Zamanlı hasar +%{bonus.DamageOverTimePercent}");
        if (bonus.CriticalDamagePercent != 0) parts.Add($"Kritik hasar +%{bonus.CriticalDamagePercent}");
        if (bonus.CriticalHitChancePercent != 0) parts.Add($"Kritik ihtimali +%{bonus.CriticalHitChancePercent}");
        if (bonus.TemporaryEffectDamagePercent != 0) parts.Add($"Geçici etki +%{bonus.TemporaryEffectDamagePercent}");
        if (bonus.ComboDamagePercent != 0) parts.Add($"Combo +%{bonus.ComboDamagePercent}");
        return string.Join(" · ", parts);
    }
    public static Control CreateAbility(ushort abilityId, string name, string key)
    {
        // The TryGet result is not checked; definition is read only by DefaultTooltip's fallback
        // arm, for ids outside the six hard-coded cases.
        AbilityCatalog.TryGet(abilityId, out var definition);
        var text = DefaultTooltip(abilityId, definition);
        // The empty scope string drops the scope label, and the accent comes from RuneAccent
        // rather than from the caller.
        return Create(name, key, text.Values, text.Description, string.Empty, RuneAccent(abilityId));
    }
    /// <summary>
    /// The empty values string gives the shorter 112 px panel with no values label, and the scope
    /// slot carries a fixed note about totals over all equipped stones.
    /// </summary>
    public static Control CreateExplanation(
        string title, string meta, string description, Color accent) =>
        Create(
            title,
            meta,
            string.Empty,
            description,
            "Üzerine geldiğin değer, kuşanılmış bütün taşların güncel toplamıdır.",
            accent);

    private static Control Create(
        string titleText, string metaText, string valuesText, string descriptionText,
        string scopeText, Color accent)
    {
        // The panel is 360 px wide, and its height is 142 when a values line will be added and 112
        // otherwise, matching the check further down. MouseFilter Ignore keeps the panel from
        // taking mouse events meant for the control beneath it.
        var panel = new PanelContainer
        {
            CustomMinimumSize = new Vector2(360, string.IsNullOrEmpty(valuesText) ? 112 : 142),
            Size = new Vector2(360, string.IsNullOrEmpty(valuesText) ? 112 : 142),
            SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
            SizeFlagsHorizontal = Control.SizeFlags.ShrinkBegin,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        // Uses the shared surface style with a near-opaque dark fill and a border that is the
        // accent darkened by 0.18.
        panel.AddThemeStyleboxOverride("panel", RuneInventoryPanel.CreateSurface(
            new Color("0b1726fa"), accent.Darkened(0.18f), 8));

        // The 12 px side margins leave 336 px inside the 360 px panel, the same width the wrapping
        // labels below require as their minimum.
        var margin = new MarginContainer { SizeFlagsVertical = Control.SizeFlags.ShrinkBegin };
        margin.AddThemeConstantOverride("margin_left", 12);
        margin.AddThemeConstantOverride("margin_right", 12);
        margin.AddThemeConstantOverride("margin_top", 9);
        margin.AddThemeConstantOverride("margin_bottom", 9);
        panel.AddChild(margin);

        var contents = new VBoxContainer { SizeFlagsVertical = Control.SizeFlags.ShrinkBegin };
        contents.AddThemeConstantOverride("separation", 2);
        margin.AddChild(contents);

        var title = new Label
        {
            Text = titleText,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        title.AddThemeFontSizeOverride("font_size", 14);
        title.AddThemeColorOverride("font_color", accent.Lightened(0.22f));
        contents.AddChild(title);

        var meta = new Label
        {
            Text = metaText,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        meta.AddThemeFontSizeOverride("font_size", 9);
        meta.AddThemeColorOverride("font_color", new Color("8fa8bf"));
        contents.AddChild(meta);

        // The values label is added only for non-empty text, which keeps the layout consistent
        // with the height chosen above.
        if (!string.IsNullOrEmpty(valuesText))
        {
            var values = new Label
            {
                Text = valuesText,
                MouseFilter = Control.MouseFilterEnum.Ignore
            };
            values.AddThemeFontSizeOverride("font_size", 9);
            values.AddThemeColorOverride("font_color", accent.Lightened(0.08f));
            contents.AddChild(values);
        }

        // Word-smart autowrap plus a 336 px minimum width lets long descriptions wrap within the
        // margins instead of widening the panel.
        var description = new Label
        {
            Text = descriptionText,
            AutowrapMode = TextServer.AutowrapMode.WordSmart,
            CustomMinimumSize = new Vector2(336, 32),
            SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        description.AddThemeFontSizeOverride("font_size", 10);
        description.AddThemeColorOverride("font_color", new Color("d7e6f2"));
        contents.AddChild(description);

        // The scope label is skipped for empty text, which is always the case for CreateAbility.
        if (!string.IsNullOrEmpty(scopeText))
        {
            var scope = new Label
            {
                Text = scopeText,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                CustomMinimumSize = new Vector2(336, 26),
                SizeFlagsVertical = Control.SizeFlags.ShrinkBegin,
                MouseFilter = Control.MouseFilterEnum.Ignore
            };
            scope.AddThemeFontSizeOverride("font_size", 9);
            scope.AddThemeColorOverride("font_color", new Color("78d9c8"));
            contents.AddChild(scope);
        }

        return panel;
    }

    /// <summary>
    /// The scope note separates the unique effect, tied to the one labelled ability, from the
    /// generic passives that apply to all eligible abilities while the stone is equipped.
    /// </summary>
    private static string ScopeText(ushort abilityId) =>
        "KAPSAM · Özel etki yalnızca " + AbilityLabel(abilityId) +
        " üzerinde çalışır. Genel pasif bonuslar taş kuşanılıyken uygun bütün yeteneklerine uygulanır.";

    /// <summary>
    /// Maps the six known ability ids to a name and input key; any other id gets the generic
    /// "YETENEK".
    /// </summary>
    private static string AbilityLabel(ushort abilityId) => abilityId switch
    {
        AbilityCatalog.PrimaryId => "TEMEL ATIŞ · SOL TIK",
        AbilityCatalog.ArcaneBeamId => "ARKAN LAZER · SAĞ TIK",
        AbilityCatalog.ShieldId => "ALEV KALKANI · Q",
        AbilityCatalog.FireNovaId => "NOVA · E",
        AbilityCatalog.InfernoVolleyId => "ALEV YAĞMURU · R",
        AbilityCatalog.FlameDashId => "ALEV ATILIMI · SPACE",
        _ => "YETENEK"
    };

    /// <summary>
    /// The six known abilities use literal value strings that are not read from the definition, so
    /// catalog changes do not reach them. For other ids, cooldown ticks are divided by 60 and shown
    /// as seconds with at most one decimal: 270 ticks gives 4.5. The decimal separator follows the
    /// current culture.
    /// </summary>
    private static AbilityTooltipText DefaultTooltip(ushort abilityId, SharedAbilityDefinition definition) =>
        abilityId switch
        {
            AbilityCatalog.PrimaryId => new(
                "Mana: Yok  •  Bekleme süresi: 0,3 sn  •  Menzil: 1100 px  •  Hasar: 22",
                "İlk rakibe çarpan, 22 hasarlı hızlı bir büyü atışı yapar."),
            AbilityCatalog.ArcaneBeamId => new(
                "Mana: 8/sn  •  Menzil: 440 px  •  Hasar: 2 / 0,1 sn",
                "Hedeflerin içinden geçen bir lazeri tuttuğun yön boyunca kanallarsın."),
            AbilityCatalog.ShieldId => new(
                "Mana: 10  •  Bekleme süresi: 8 sn  •  Aktif süre: 5 sn",
                "Gelen hasarı %35 azaltan kişisel bir koruma alanı açar."),
            AbilityCatalog.FireNovaId => new(
                "Mana: 16  •  Bekleme süresi: 4,5 sn  •  Menzil: 700 px  •  Alan: 160 px  •  Hasar: 20",
                "Seçtiğin noktada patlar; ilk hasardan sonra hedeflere zamanlı hasar uygular."),
            AbilityCatalog.InfernoVolleyId => new(
                "Mana: 36  •  Bekleme süresi: 25 sn  •  Aktif süre: 6 sn  •  Atış: 10  •  Hasar: 42",
                "Yakındaki yaratıklara otomatik alev topları yağdırır."),
            AbilityCatalog.FlameDashId => new(
                "Mana: 10  •  Bekleme süresi: 3,5 sn  •  Atılım: 300 px",
                "Aim yönünde hızla ilerler; hasar vermez ve engellerden geçmez."),
            _ => new(
                $"Mana: {definition.ManaCost}  •  Bekleme süresi: {definition.CooldownTicks / 60f:0.#} sn",
                "Bu yeteneğin etkisi yakında eklenecek.")
        };

    /// <summary>
    /// Covers the same six ids as AbilityLabel. Unknown ids fall back to the grey also used for
    /// meta text.
    /// </summary>
    internal static Color RuneAccent(ushort abilityId) => abilityId switch
    {
        AbilityCatalog.PrimaryId => new Color("65e6ff"),
        AbilityCatalog.ArcaneBeamId => new Color("b976ff"),
        AbilityCatalog.ShieldId => new Color("80bcff"),
        AbilityCatalog.FireNovaId => new Color("ff9b58"),
        AbilityCatalog.InfernoVolleyId => new Color("ff6b43"),
        AbilityCatalog.FlameDashId => new Color("f6ce70"),
        _ => new Color("8fa8bf")
    };

    /// <summary>
    /// Pairs the values line with the description returned by DefaultTooltip.
    /// </summary>
    private readonly record struct AbilityTooltipText(string Values, string Description);
}
