using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace OldSnap.Core
{
    /// <summary>
    /// Builds a card's drop shadow as a separate layer that sits just under the
    /// card, instead of making the card's Border draw it. The shadow layer is an
    /// inset border with a black background, the given effect and a BitmapCache.
    /// </summary>
    public static class CardShadow
    {
        private static readonly Brush HalfBlack = Frozen(Color.FromArgb(0x80, 0x00, 0x00, 0x00));

        private static Brush Frozen(Color c)
        {
            var brush = new SolidColorBrush(c);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Translucent cards take a half-alpha black mask instead of Black, and
        /// the effect's opacity is doubled (capped at 1) to make up for it.
        /// The mask is inset by the given amount, with the corner radius reduced
        /// to match. The layer takes no input or focus.
        /// </summary>
        public static Border Make(DropShadowEffect fx, double radius,
                                  bool translucent = false, double inset = 2.0)
        {
            if (translucent)
            {
                // A copy takes the doubled opacity, so an effect shared by several cards, or a
                // frozen one, is left as the caller made it.
                fx = fx.Clone();
                fx.Opacity = System.Math.Min(1.0, fx.Opacity * 2.0);
            }
            var shadow = new Border
            {
                Margin = new Thickness(inset),
                CornerRadius = new CornerRadius(System.Math.Max(0, radius - inset))
            };
            shadow.Background = translucent ? HalfBlack : Brushes.Black;
            shadow.Effect = fx;
            // The blurred shadow is cached as a bitmap so it is not redrawn every time the card
            // changes.
            shadow.CacheMode = new BitmapCache();
            // The shadow lies under the card, so it must not take clicks or keyboard focus from
            // it.
            shadow.IsHitTestVisible = false;
            shadow.Focusable = false;
            return shadow;
        }

        /// <summary>
        /// Puts the shadow and the card into a plain Grid that takes the card's
        /// slot in the parent. The card's margin, alignment, opacity and render
        /// transform move to the wrapper so both layers follow them; the card is
        /// then reset and set to stretch over the whole grid.
        /// </summary>
        public static Grid Wrap(FrameworkElement card, DropShadowEffect fx,
                                double radius, bool translucent = false)
        {
            // A card already in a panel leaves it here, and the wrapper goes in at its index.
            var parent = card.Parent as Panel;
            int slot = parent?.Children.IndexOf(card) ?? -1;
            parent?.Children.RemoveAt(slot);
            var wrap = new Grid
            {
                Margin = card.Margin,
                HorizontalAlignment = card.HorizontalAlignment,
                VerticalAlignment = card.VerticalAlignment,
                Opacity = card.Opacity,
                RenderTransformOrigin = card.RenderTransformOrigin,
                RenderTransform = card.RenderTransform
            };
            // The card's own values are reset after being copied to the wrapper, so margin,
            // opacity and transform are not applied twice.
            card.Margin = new Thickness(0);
            card.Opacity = 1.0;
            // The original transform object now belongs to the wrapper, so the card gets the
            // shared identity transform.
            card.RenderTransform = System.Windows.Media.Transform.Identity;
            card.HorizontalAlignment = HorizontalAlignment.Stretch;
            card.VerticalAlignment = VerticalAlignment.Stretch;
            // The shadow goes in first so it draws beneath the card.
            wrap.Children.Add(Make(fx, radius, translucent));
            wrap.Children.Add(card);
            parent?.Children.Insert(slot, wrap);
            return wrap;
        }
    }
}
