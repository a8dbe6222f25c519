/*
 * Shows one stage's creature quotas as a single horizontal bar with one legend row per creature
 * kind, and turns the user's edits into DungeonEditorMutation values handed to the emit callback.
 * The constructor copies each entry's Total into a preview array. The nested Bar sends its drawing
 * and mouse input back to the owner, so DrawBar, SplitterAt and HandleBarInput all read the same
 * preview counts and segment widths. Dragging a splitter changes only the preview counts of its
 * two neighbouring kinds until release, when CommitDrag emits absolute values for both. The
 * legend-row step buttons emit one mutation each, built from the view's Total values rather than
 * the preview.
 */
using EvreLor.Gameplay;
using Godot;

namespace EvreLor.UI;

/// <summary>
/// Aşamadaki tüm yaratık kotalarının tek bar üzerinde gösterimi ve serbest
/// sürükleme ile ayarlanması. Her tür kendi vurgu renginde, logosuyla
/// bir parça olarak durur; bölme çizgilerini tutamaçla sürüklersin ve toplam
/// sabit kalır. Her bırakma iki komşu tür için birer mutasyon üretir; satırlardaki
/// ‹ › butonları kotayı %5 adımlarla değiştirir.
/// </summary>
public partial class StageAllocationControl : PanelContainer
{
    private static readonly Color Muted = new("8ea3b8");
    private static readonly Color Text = new("e8f1fb");
    private static readonly Color Locked = new("2c4256");
    private static readonly Color Splitter = new("cfe4f5");
    private const float BarHeight = 34f;
    private const float LogoSize = 22f;
    private const float MinSegmentWidth = 26f;
    private const float SplitterHitRadius = 7f;

    private readonly DungeonStageAllocationView _view;
    private readonly byte _stageIndex;
    private readonly bool _locked;
    private readonly System.Action<DungeonEditorMutation> _emit;
    /// <summary>
    /// Working counts, indexed like view.Entries. Each starts at its entry's Total, and only a drag
    /// changes them, so the bar can show a new split before anything is emitted.
    /// </summary>
    private readonly int[] _preview;
    /// <summary>
    /// One logo per entry, indexed the same way. A null logo is just not drawn.
    /// </summary>
    private readonly Texture2D?[] _logos;
    private Bar _bar = null!;
    // Sürükleme durumu — yalnızca fare basılıyken anlamlı.
    private int _dragLeftStart, _dragRightStart;
    private float _dragOriginX;
    private int _dragSplitter = -1; // -1 = sürükleme yok

    public StageAllocationControl(DungeonStageAllocationView view, byte stageIndex, bool locked, System.Action<DungeonEditorMutation> emit)
    {
        _view = view;
        _stageIndex = stageIndex;
        _locked = locked;
        _emit = emit;
        _preview = new int[view.Entries.Count];
        _logos = new Texture2D?[view.Entries.Count];
        for (var i = 0; i < view.Entries.Count; i++)
        {
            _preview[i] = view.Entries[i].Total;
            _logos[i] = VisualCatalog.TryLoadCreatureTexture(view.Entries[i].VisualId);
        }
        AddThemeStyleboxOverride("panel", EditorStyles.Surface(new Color("0e1a27"), new Color("274054")));
    }

    public override void _Ready()
    {
        var column = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        column.AddThemeConstantOverride("separation", 5);
        AddChild(column);

        var header = new HBoxContainer();
        var title = EditorStyles.Label("YARATIK DAĞILIMI", 9, Muted);
        title.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        header.AddChild(title);
        // Both percentages divide by Math.Max(1, capacity), so a zero capacity shows 0 instead of
        // dividing by zero. The text turns red when either the stage cap or the run cap is full.
        var fill = EditorStyles.Label(
            $"AŞAMA %{_view.StageTotal * 100f / System.Math.Max(1, _view.StageCapacity):0} · KOŞU %{_view.RunTotal * 100f / System.Math.Max(1, _view.RunCapacity):0}", 9,
            _view.IsStageFull || _view.IsRunFull ? new Color("ef7f72") : Muted);
        header.AddChild(fill);
        column.AddChild(header);
        column.AddChild(EditorStyles.Label("Her +%5 yoğunluk yeni yaratıkların yanında tüm sürünün canını ve hasarını da yükseltir.", 7, Muted, wrap: true));

        // When locked, the Ignore filter stops the bar from receiving mouse events. HandleBarInput
        // also checks _locked.
        _bar = new Bar(this)
        {
            CustomMinimumSize = new Vector2(0, BarHeight),
            MouseFilter = _locked ? MouseFilterEnum.Ignore : MouseFilterEnum.Stop,
            TooltipText = _locked ? "Düzen kilitli." : "Türlerin arasındaki tutamağı sürükleyerek oranı değiştir. Toplam sabit kalır.",
        };
        column.AddChild(_bar);

        if (_view.IsStageFull || _view.IsRunFull)
        {
            column.AddChild(EditorStyles.Label(_view.IsStageFull
                ? "Aşama tavanı dolu · başka bir türden azaltmadan ekleyemezsin."
                : "Koşu tavanı dolu · başka bir aşamadan azaltmadan ekleyemezsin.", 8, new Color("ef7f72"), wrap: true));
        }

        foreach (var entry in _view.Entries)
        {
            column.AddChild(BuildLegendRow(entry));
        }
    }

    private Control BuildLegendRow(DungeonStageAllocationEntryView entry)
    {
        var accent = new Color(entry.AccentHex);
        var row = new HBoxContainer { CustomMinimumSize = new Vector2(0, LogoSize) };
        row.AddThemeConstantOverride("separation", 6);
        row.AddChild(new ColorRect { Color = accent, CustomMinimumSize = new Vector2(3, 16), MouseFilter = MouseFilterEnum.Ignore });
        var info = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        info.AddThemeConstantOverride("separation", 0);
        info.AddChild(EditorStyles.Label(entry.Name, 9, Text));
        info.AddChild(EditorStyles.Label(entry.Subtitle, 7, Muted));
        row.AddChild(info);
        // All shares are percentages of the stage capacity, not of the current stage total.
        var targetShare = entry.Baseline * 100.0f / System.Math.Max(1, _view.StageCapacity);
        var currentShare = entry.Total * 100.0f / System.Math.Max(1, _view.StageCapacity);
        // A negative PreviousTotal means there is no earlier value, so the baseline share becomes
        // the reference. The label then uses the accent colour when the current share differs from
        // that reference by more than 0.1 points.
        var previousShare = entry.PreviousTotal >= 0 ? entry.PreviousTotal * 100.0f / System.Math.Max(1, _view.StageCapacity) : targetShare;
        row.AddChild(EditorStyles.Label(entry.PreviousTotal >= 0 ? $"ÖNCEKİ %{previousShare:0}  •  ŞİMDİ %{currentShare:0}" : $"TEMEL %{targetShare:0}  •  ŞİMDİ %{currentShare:0}", 8, System.Math.Abs(previousShare - currentShare) > 0.1f ? accent : Muted));
        row.AddChild(EditorStyles.Label($"{entry.PointCost}p", 8, Muted));
        // The step is 5% of capacity rounded up, with a floor of 1. For example, capacity 30 gives
        // ceil(1.5) = 2 and capacity 10 gives ceil(0.5) = 1.
        var percentStep = System.Math.Max(1, (int)System.MathF.Ceiling(_view.StageCapacity * 0.05f));
        row.AddChild(StepButton("‹", entry.CanDecrease, entry.Kind, -percentStep, entry.Total, entry.Baseline, entry.Maximum));
        row.AddChild(EditorStyles.Label($"%{currentShare:0}", 11, accent));
        row.AddChild(StepButton("›", entry.CanIncrease, entry.Kind, percentStep, entry.Total, entry.Baseline, entry.Maximum));
        return row;
    }

    private Button StepButton(string glyph, bool enabled, DungeonEditorMutationKind kind, int delta, int current, int baseline, int maximum)
    {
        var button = new Button
        {
            Text = glyph,
            Disabled = _locked || !enabled,
            CustomMinimumSize = new Vector2(20, 20),
            Flat = true,
            FocusMode = Control.FocusModeEnum.None,
        };
        button.AddThemeFontSizeOverride("font_size", 15);
        button.AddThemeColorOverride("font_color", new Color("69dce0"));
        button.AddThemeColorOverride("font_hover_color", Colors.White);
        button.AddThemeColorOverride("font_disabled_color", new Color("46586a"));
        if (!_locked && enabled)
        {
            // The target is clamped between baseline and maximum, and a maximum of zero or less
            // means no upper bound. The values are captured when the row is built. For example,
            // current 12, delta -5, baseline 10 and maximum 0 give Clamp(7, 10, int.MaxValue) =
            // 10.
            button.Pressed += () => _emit(new DungeonEditorMutation(kind, _stageIndex, AbsoluteValue: System.Math.Clamp(current + delta, baseline, maximum > 0 ? maximum : int.MaxValue)));
        }
        return button;
    }

    /// <summary>
    /// Yerleşik türler tavanı dolduruyorsa bar tam genişler; seyreltilmiş bir aşamada
    /// kalan alan boş Locked dolgusu olarak kalır. Dolu her dilim en az MinSegmentWidth
    /// genişliğinde tutulur.
    /// </summary>
    private float[] SegmentWidths(float width)
    {
        var capacity = System.Math.Max(1, _view.StageCapacity);
        var raw = new float[_preview.Length];
        var rawTotal = 0f;
        for (var i = 0; i < _preview.Length; i++)
        {
            // Kinds whose preview is zero or negative get width 0, which DrawBar skips.
            if (_preview[i] <= 0)
            {
                continue;
            }
            // For example, width 300, capacity 100 and previews [50, 2, 30] give [150, max(26, 6)
            // = 26, 90]. That totals 266, so the last 34 px stay empty.
            raw[i] = System.MathF.Max(MinSegmentWidth, width * _preview[i] / capacity);
            rawTotal += raw[i];
        }
        // Gerçekten taşıyorsak (çok sayıda küçük tür vb.) dilimleri orantılı sıkıştır.
        if (rawTotal > width && rawTotal > 0.001f)
        {
            // After scaling, the widths sum exactly to the bar width. That can push segments below
            // MinSegmentWidth.
            var scale = width / rawTotal;
            for (var i = 0; i < raw.Length; i++)
            {
                raw[i] *= scale;
            }
        }
        return raw;
    }

    private void DrawBar(Bar bar)
    {
        var width = bar.Size.X;
        if (width <= 1)
        {
            return;
        }
        // Temel kotaya kadar olan kısım soluk, üstündeki kısım tam renkte çizilir.
        var capacity = System.Math.Max(1, _view.StageCapacity);
        var widths = SegmentWidths(width);
        var x = 0f;
        bar.DrawRect(new Rect2(0, 0, width, BarHeight), new Color("0a1420"));
        for (var i = 0; i < _view.Entries.Count; i++)
        {
            var entry = _view.Entries[i];
            var segmentWidth = widths[i];
            if (segmentWidth <= 0.5f)
            {
                continue;
            }
            var accent = new Color(entry.AccentHex);
            // This is the fraction of the segment covered by the baseline. For example, baseline
            // 20, preview 30 and a 90 px segment give a 60 px faded part followed by a 30 px
            // full-colour part. When preview is at or below baseline, the whole segment is faded.
            var initialWidth = System.Math.Min(entry.Baseline, _preview[i]) / (float)System.Math.Max(1, _preview[i]);
            var initial = segmentWidth * initialWidth;
            if (initial > 0.5f)
            {
                bar.DrawRect(new Rect2(x, 0, initial, BarHeight), new Color(accent.R, accent.G, accent.B, 0.34f));
            }
            if (segmentWidth - initial > 0.5f)
            {
                bar.DrawRect(new Rect2(x + initial, 0, segmentWidth - initial, BarHeight), accent);
            }
            var logo = _logos[i];
            if (logo != null && segmentWidth >= LogoSize)
            {
                var center = x + segmentWidth * 0.5f;
                bar.DrawTextureRect(logo, new Rect2(center - LogoSize * 0.5f, (BarHeight - LogoSize) * 0.5f, LogoSize, LogoSize), false, new Color(1, 1, 1, 0.92f));
            }
            x += segmentWidth;
        }
        // Whatever width the segments leave unused is filled with the Locked colour.
        if (x < width - 0.5f)
        {
            bar.DrawRect(new Rect2(x, 0, width - x, BarHeight), Locked);
        }
        if (!_locked)
        {
            // Önceki dağılımın sınırlarını barın üst kenarında küçük işaretlerle göster.
            if (System.Linq.Enumerable.Any(_view.Entries, entry => entry.PreviousTotal >= 0))
            {
                // The markers stack each entry's PreviousTotal, counting negative values as zero.
                // Each one sits at a plain capacity proportion, without the minimum-width
                // adjustment that SegmentWidths applies.
                var previousX = 0;
                for (var i = 0; i < _view.Entries.Count - 1; i++)
                {
                    previousX += System.Math.Max(0, _view.Entries[i].PreviousTotal);
                    var markerX = width * previousX / capacity;
                    if (markerX > 0.5f && markerX < width - 0.5f)
                    {
                        bar.DrawRect(new Rect2(markerX - 1f, 0, 2f, 7f), new Color("e8bd63"));
                    }
                }
            }
            var splitterX = 0f;
            for (var i = 0; i < _view.Entries.Count - 1; i++)
            {
                splitterX += widths[i];
                // A splitter at either end of the bar is not drawn, for example after leading
                // zero-width segments.
                if (splitterX <= 0.5f || splitterX >= width - 0.5f)
                {
                    continue;
                }
                // Tutamaçlar üzerinde kalıcı, sürüklenirken daha parlak bir tutamaç.
                var onThis = _dragSplitter == i;
                bar.DrawRect(new Rect2(splitterX - 1.5f, 2, 3, BarHeight - 4f), new Color(Splitter.R, Splitter.G, Splitter.B, onThis ? 1.0f : 0.72f));
            }
        }
        // The outline is drawn last so it sits on top of every segment and handle.
        bar.DrawRect(new Rect2(0, 0, width, BarHeight), new Color("2c4a60"), false, 1f);
    }

    private void HandleBarInput(Bar bar, InputEvent @event)
    {
        if (_locked)
        {
            return;
        }
        var width = bar.Size.X;
        if (width <= 1)
        {
            return;
        }
        if (@event is InputEventMouseButton button && button.ButtonIndex == MouseButton.Left)
        {
            if (button.Pressed)
            {
                // A press that is not near a splitter returns without AcceptEvent, so the event is
                // left unhandled.
                var found = SplitterAt(bar, button.Position.X);
                if (found < 0)
                {
                    return;
                }
                _dragSplitter = found;
                _dragLeftStart = _preview[found];
                _dragRightStart = _preview[found + 1];
                _dragOriginX = button.Position.X;
                bar.AcceptEvent();
            }
            else if (_dragSplitter >= 0)
            {
                CommitDrag();
                bar.AcceptEvent();
            }
        }
        else if (@event is InputEventMouseMotion motion && _dragSplitter >= 0)
        {
            var capacity = System.Math.Max(1, _view.StageCapacity);
            // The pixel offset from the press point is converted to a count. For example, width
            // 300, capacity 100 and a 45 px move give Round(15) = 15 units toward the right-hand
            // kind.
            var moved = (int)System.MathF.Round((motion.Position.X - _dragOriginX) * capacity / width);
            ApplyDrag(moved);
            // Only the bar is redrawn during a drag. The legend rows keep showing the view's
            // values until something else rebuilds them.
            bar.QueueRedraw();
            bar.AcceptEvent();
        }
    }

    /// <summary>
    /// Tutamacın iki tarafındaki kotaları değiştirir — bir yandan eriyeni öbürüne büyütür, toplam sabit kalır.
    /// Hiçbir tür temel kotasının altına ya da Maximum değerinin üstüne çıkmaz.
    /// </summary>
    private void ApplyDrag(int moved)
    {
        var left = _view.Entries[_dragSplitter];
        var right = _view.Entries[_dragSplitter + 1];
        var leftMax = left.Maximum > 0 ? left.Maximum : int.MaxValue;
        var rightMax = right.Maximum > 0 ? right.Maximum : int.MaxValue;
        // Here, minimum keeps left at or above its baseline and right at or below its maximum,
        // while maximum keeps left at or below its maximum and right at or above its baseline. For
        // example, left 30 (baseline 20, max 50) and right 40 (baseline 10, max 0) give the range
        // [-10, 20].
        var minimum = System.Math.Max(left.Baseline - _dragLeftStart, _dragRightStart - rightMax);
        var maximum = System.Math.Min(leftMax - _dragLeftStart, _dragRightStart - right.Baseline);
        // If the start counts allow no valid range, the preview keeps its last value.
        if (maximum < minimum)
        {
            return;
        }
        moved = System.Math.Clamp(moved, minimum, maximum);
        _preview[_dragSplitter] = _dragLeftStart + moved;
        _preview[_dragSplitter + 1] = _dragRightStart - moved;
    }

    /// <summary>
    /// This uses the same SegmentWidths as DrawBar, so hit positions match the drawn handles. The
    /// first splitter within SplitterHitRadius pixels wins, and -1 means none.
    /// </summary>
    private int SplitterAt(Bar bar, float x)
    {
        var widths = SegmentWidths(bar.Size.X);
        var position = 0f;
        for (var i = 0; i < _view.Entries.Count - 1; i++)
        {
            position += widths[i];
            if (System.MathF.Abs(x - position) <= SplitterHitRadius)
            {
                return i;
            }
        }
        return -1;
    }

    private void CommitDrag()
    {
        var splitter = _dragSplitter;
        // The drag state is cleared before any early return, so every release ends the drag.
        _dragSplitter = -1;
        if (splitter < 0)
        {
            return;
        }
        var left = _view.Entries[splitter];
        var right = _view.Entries[splitter + 1];
        var leftCount = _preview[splitter];
        var rightCount = _preview[splitter + 1];
        // A drag that ends on the original counts emits nothing.
        if (leftCount == left.Total && rightCount == right.Total)
        {
            return;
        }
        // The shrinking kind is emitted first. Because the two changes cancel out, the stage total
        // after the first mutation is never above its starting value.
        if (leftCount < left.Total)
        {
            _emit(new DungeonEditorMutation(left.Kind, _stageIndex, AbsoluteValue: leftCount));
            _emit(new DungeonEditorMutation(right.Kind, _stageIndex, AbsoluteValue: rightCount));
        }
        else
        {
            _emit(new DungeonEditorMutation(right.Kind, _stageIndex, AbsoluteValue: rightCount));
            _emit(new DungeonEditorMutation(left.Kind, _stageIndex, AbsoluteValue: leftCount));
        }
    }

    /// <summary>
    /// Çizim ve girdi sahibine yönlendirilir.
    /// </summary>
    private sealed partial class Bar : Control
    {
        /// <summary>
        /// Bar keeps no state of its own. It only forwards drawing and input to its owner.
        /// </summary>
        private readonly StageAllocationControl _owner;

        public Bar(StageAllocationControl owner) => _owner = owner;

        public override void _Draw() => _owner.DrawBar(this);

        public override void _GuiInput(InputEvent @event) => _owner.HandleBarInput(this, @event);

        public override void _Notification(int what)
        {
            // Segment widths depend on Size.X, so the bar redraws on every resize.
            if (what is (int)NotificationResized)
            {
                QueueRedraw();
            }
        }
    }
}
