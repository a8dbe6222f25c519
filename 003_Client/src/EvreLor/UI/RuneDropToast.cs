/*
 * Shows short-lived cards for rune drops, plus a panel counting deliveries still waiting. Show and
 * ShowPending feed a pending queue and a count, then turn processing back on. Each frame, _Process
 * ages the cards, drops expired ones, moves queued cards into free slots and asks the child
 * Surface to redraw. Surface._Draw calls back into DrawCards, which paints from the shared card
 * list. Processing and visibility switch off once the list, the queue and the count are all empty,
 * and Clear resets everything.
 */
using System;
using System.Collections.Generic;
using TorlaRia.Shared.Gameplay;
using TorlaRia.Shared.Protocol;
using EvreLor.Gameplay;
using Godot;

namespace EvreLor.UI
{
    public partial class RuneDropToast : CanvasLayer
    {
        /// <summary>
        /// Cards on screen, at most MaxCards of them; a card's list index picks its vertical slot.
        /// </summary>
        private readonly List<Card> _cards = new(MaxCards);
        /// <summary>
        /// Cards waiting for a free slot, in arrival order and with no limit.
        /// </summary>
        private readonly Queue<Card> _pending = new();
        /// <summary>
        /// Icon cache per kind; it also stores null when every load fails, so a failed load is not
        /// retried.
        /// </summary>
        private readonly Dictionary<RuneKind, Texture2D> _icons = new();
        /// <summary>
        /// Run ids that already produced a summary card, so each run gets one until Clear.
        /// </summary>
        private readonly HashSet<uint> _summarizedFinalRuns = new();
        private Surface _surface;
        private ushort _pendingDeliveryCount;
        private const int MaxCards = 4;
        /// <summary>
        /// Total card life; the last 0.6 seconds of it are spent fading out.
        /// </summary>
        private const float CardLifeSeconds = 3.4f;
        private const float CardWidth = 268f;
        private const float CardHeight = 72f;
        private const float CardSpacing = 8f;

        public override void _Ready()
        {
            Layer = 16;
            // The overlay covers the whole viewport, so it ignores the mouse to let clicks pass
            // through.
            _surface = new Surface(this) { MouseFilter = Control.MouseFilterEnum.Ignore };
            AddChild(_surface);
        }

        public override void _Process(double delta)
        {
            if (_surface == null)
                return;

            _surface.Position = Vector2.Zero;
            // Resized every frame so the right-aligned origin in DrawCards follows the window
            // size.
            _surface.Size = GetViewport().GetVisibleRect().Size;
            // Nothing left to show; Show or ShowPending re-enables processing.
            if (_cards.Count == 0 && _pending.Count == 0 && _pendingDeliveryCount == 0)
            {
                SetProcess(false);
                _surface.Visible = false;
                return;
            }

            // Iterates backwards so RemoveAt does not skip the next card. Card is a struct, so the
            // aged copy must be written back.
            for (int i = _cards.Count - 1; i >= 0; i--)
            {
                Card card = _cards[i];
                card.Age += (float)delta;
                if (card.Age >= CardLifeSeconds)
                    _cards.RemoveAt(i);
                else
                    _cards[i] = card;
            }

            // Refills freed slots from the queue in arrival order.
            while (_cards.Count < MaxCards && _pending.TryDequeue(out Card next))
                _cards.Add(next);

            _surface.QueueRedraw();
        }

        public void Show(RuneDropNoticeMessage notice, bool summarizeFinalReward = false)
        {
            // A drop with no rune is ignored, even in summary mode.
            if (notice.Rune == RuneKind.None)
                return;

            if (summarizeFinalReward)
            {
                // HashSet.Add returns false for a repeated run id, so a second summary for the
                // same run is dropped.
                if (!_summarizedFinalRuns.Add(notice.RunId))
                    return;

                // The summary card has no role, secondary name or icons; its Summary flag makes
                // DrawCards draw a check mark instead.
                _pending.Enqueue(new Card("Tüm taşlar kazanıldı", string.Empty, new Color("64e4d8"), null, string.Empty, null, 0f, true));
                if (_surface != null)
                    _surface.Visible = true;

                SetProcess(true);
                return;
            }

            RuneDefinition definition = RuneDefinition.For(notice.Rune);
            // The secondary name and icon stay empty or null when there is no secondary rune;
            // DrawCards treats a non-empty SecondaryName as a hybrid drop.
            _pending.Enqueue(new Card(
                definition.DisplayName,
                RuneDefinition.RoleName(definition.Role),
                VisualCatalog.Ability(definition.VisualId).PrimaryColor,
                RuneIcon(notice.Rune),
                notice.SecondaryKind == RuneKind.None ? string.Empty : RuneDefinition.For(notice.SecondaryKind).DisplayName,
                notice.SecondaryKind == RuneKind.None ? null : RuneIcon(notice.SecondaryKind),
                0f,
                false));
            // _surface is null until _Ready has run.
            if (_surface != null)
                _surface.Visible = true;

            SetProcess(true);
        }

        public void Clear()
        {
            _pendingDeliveryCount = 0;
            _cards.Clear();
            _pending.Clear();
            _summarizedFinalRuns.Clear();
            if (_surface != null)
            {
                _surface.Visible = false;
                _surface.QueueRedraw();
            }
            SetProcess(false);
        }

        public void ShowPending(ushort count)
        {
            // An unchanged count returns early and does not wake processing.
            if (_pendingDeliveryCount == count)
                return;

            _pendingDeliveryCount = count;
            if (_surface != null)
                _surface.Visible = count > 0 || _cards.Count > 0 || _pending.Count > 0;
            SetProcess(true);
        }

        private Texture2D RuneIcon(RuneKind kind)
        {
            if (_icons.TryGetValue(kind, out Texture2D icon))
                return icon;

            RuneDefinition definition = RuneDefinition.For(kind);
            Texture2D texture = VisualCatalog.TryLoadTexture(definition.VisualId);
            if (texture == null)
            {
                Texture2D catalog = GD.Load<Texture2D>("res://Assets/Items/DallevexRuneV1/rune_icons_v1.png");
                if (catalog != null)
                {
                    // Picks a cell in a grid of 3 columns by 2 rows. Rune value 5, with
                    // AbilityCount above 4, gives index 4, which is column 4 % 3 = 1 and row 4 / 3
                    // = 1.
                    int index = ((byte)kind - 1) % RuneInventoryRules.AbilityCount;
                    // Each cell is the sheet size divided by 3 across and 2 down.
                    Vector2 iconSize = catalog.GetSize() / new Vector2(3f, 2f);
                    var atlas = new AtlasTexture
                    {
                        Atlas = catalog,
                        Region = new Rect2(new Vector2(index % 3, index / 3) * iconSize, iconSize),
                        FilterClip = true
                    };
                    texture = atlas;
                }
            }
            _icons[kind] = texture;
            return texture;
        }

        private void DrawCards(Surface surface)
        {
            Font font = ThemeDB.FallbackFont;
            // Anchored 24 px from the right edge and 132 px from the top.
            Vector2 origin = new(surface.Size.X - CardWidth - 24f, 132f);
            if (_pendingDeliveryCount > 0)
            {
                // The pending panel always sits below all four slots, 4 × (72 + 8) = 320 px under
                // the origin, however many cards are shown.
                Vector2 pending = origin + new Vector2(0f, MaxCards * (CardHeight + CardSpacing));
                surface.DrawRect(new Rect2(pending, new Vector2(CardWidth, 48f)), new Color("102333ee"));
                surface.DrawString(font, pending + new Vector2(12f, 19f), $"{_pendingDeliveryCount} taş teslim bekliyor", HorizontalAlignment.Left, -1f, 14, new Color("e6bf78"));
                surface.DrawString(font, pending + new Vector2(12f, 37f), "Çantada yer açınca otomatik teslim edilir.", HorizontalAlignment.Left, -1f, 11, new Color("afc8d9"));
            }
            for (int i = 0; i < _cards.Count; i++)
            {
                Card card = _cards[i];
                // Fade-in over the first 0.18 s; at Age 0.09 this gives 0.5.
                float fade = Mathf.Clamp(card.Age / 0.18f, 0f, 1f);
                // Stays 1 until Age 2.8, then falls to 0 at 3.4; at Age 3.1, (3.1 − 2.8) / 0.6 =
                // 0.5, so remaining is 0.5.
                float remaining = 1f - Mathf.Clamp((card.Age - (CardLifeSeconds - 0.6f)) / 0.6f, 0f, 1f);
                float alpha = remaining * fade;
                if (alpha <= 0.01f)
                    continue;

                // A new card starts 26 px to the right and slides into place as it fades in.
                float slide = (1f - fade) * 26f;
                // The slot comes from the list index, so later cards move up when earlier ones
                // expire.
                Vector2 rectPosition = origin + new Vector2(slide, i * (CardHeight + CardSpacing));
                var rect = new Rect2(rectPosition, new Vector2(CardWidth, CardHeight));
                // Background first, then the accent outline and the 3 px accent stripe on the left
                // edge.
                surface.DrawRect(rect, new Color(0.03f, 0.06f, 0.09f, 0.92f * alpha));
                surface.DrawRect(rect, new Color(card.Accent.R, card.Accent.G, card.Accent.B, 0.70f * alpha), false, 1.5f);
                surface.DrawRect(new Rect2(rectPosition, new Vector2(3f, CardHeight)), new Color(card.Accent.R, card.Accent.G, card.Accent.B, alpha));

                Vector2 icon = rectPosition + new Vector2(34f, 36f);
                // Summary cards get a check mark, others their icon, and an accent circle when no
                // icon loaded.
                if (card.Summary)
                {
                    surface.DrawCircle(icon, 15f, new Color(0.10f, 0.34f, 0.38f, alpha));
                    surface.DrawCircle(icon, 10f, new Color(0.40f, 0.91f, 0.85f, alpha));
                    surface.DrawString(font, icon + new Vector2(-7f, 6f), "✓", HorizontalAlignment.Center, 14f, 15, new Color(0.02f, 0.09f, 0.12f, alpha));
                }
                else if (card.Icon != null)
                    surface.DrawTextureRect(card.Icon, new Rect2(icon - new Vector2(17f, 17f), new Vector2(34f, 34f)), false, new Color(1f, 1f, 1f, alpha));
                else
                    surface.DrawCircle(icon, 13f, new Color(card.Accent.R, card.Accent.G, card.Accent.B, alpha));
                if (card.SecondaryIcon != null)
                    surface.DrawTextureRect(card.SecondaryIcon, new Rect2(icon + new Vector2(0f, 0f), new Vector2(24f, 24f)), false, new Color(1f, 1f, 1f, alpha));

                if (font != null)
                {
                    if (card.Summary)
                    {
                        surface.DrawString(font, rectPosition + new Vector2(60f, 42f), card.Name,
                            HorizontalAlignment.Left, CardWidth - 72f, 13, new Color(0.91f, 1f, 0.98f, alpha));
                    }
                    else
                    {
                        // A non-empty secondary name switches the header and replaces the role
                        // line with "+ name".
                        bool hybrid = card.SecondaryName.Length > 0;
                        surface.DrawString(font, rectPosition + new Vector2(60f, 20f), hybrid ? "HİBRİT TAŞ DÜŞTÜ" : "TAŞ DÜŞTÜ",
                            HorizontalAlignment.Left, CardWidth - 72f, 10, new Color(0.62f, 0.78f, 0.86f, alpha));
                        surface.DrawString(font, rectPosition + new Vector2(60f, 39f), card.Name, HorizontalAlignment.Left, CardWidth - 72f,
                            12, new Color(0.91f, 0.96f, 1f, alpha));
                        surface.DrawString(font, rectPosition + new Vector2(60f, 57f), hybrid ? "+ " + card.SecondaryName : card.Role,
                            HorizontalAlignment.Left, CardWidth - 72f, 10, new Color(card.Accent.R, card.Accent.G, card.Accent.B, alpha * 0.85f));
                    }
                }
            }
        }

        /// <summary>
        /// A value type, so changing Age in _Process means writing the copy back into the list.
        /// </summary>
        private record struct Card(string Name, string Role, Color Accent, Texture2D Icon, string SecondaryName, Texture2D SecondaryIcon, float Age, bool Summary);

        private sealed partial class Surface : Control
        {
            private readonly RuneDropToast _owner;

            public Surface(RuneDropToast owner)
            {
                _owner = owner;
                // Hidden until Show or ShowPending has something to display.
                Visible = false;
            }

            public override void _Draw()
            {
                // All painting uses the owner's state, so the owner must call QueueRedraw for the
                // view to change.
                _owner.DrawCards(this);
            }
        }
    }
}
