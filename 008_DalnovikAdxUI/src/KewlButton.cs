/*
 * Declares a WPF Button subclass whose only additions are styling hooks: brush, image and size
 * dependency properties that a control template can bind to for its neutral, highlighted, active,
 * pressed and disabled looks. The static constructor points the default style lookup at this type.
 * Each CLR property is a thin wrapper over GetValue and SetValue, so values set from XAML, styles,
 * bindings or code all land in the same dependency property store.
 */
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows;

namespace Dalnovik.Adx.UI
{
    public class KewlButton : Button
    {
        /// <summary>
        /// Each brush property defaults to Brushes.White through its metadata, so a template that
        /// binds to one still gets a solid brush when nothing else sets it.
        /// </summary>
        public static readonly DependencyProperty ActiveBackgroundProperty =
            DependencyProperty.Register("ActiveBackground", typeof(Brush), typeof(KewlButton), new PropertyMetadata(Brushes.White));
        public static readonly DependencyProperty ActiveBorderProperty =
            DependencyProperty.Register("ActiveBorder", typeof(Brush), typeof(KewlButton), new PropertyMetadata(Brushes.White));
        public static readonly DependencyProperty DisabledBackgroundProperty =
            DependencyProperty.Register("DisabledBackground", typeof(Brush), typeof(KewlButton), new PropertyMetadata(Brushes.White));
        public static readonly DependencyProperty DisabledForegroundProperty =
            DependencyProperty.Register("DisabledForeground", typeof(Brush), typeof(KewlButton), new PropertyMetadata(Brushes.White));
        public static readonly DependencyProperty HighlightedBorderProperty =
            DependencyProperty.Register("HighlightedBorder", typeof(Brush), typeof(KewlButton), new PropertyMetadata(Brushes.White));
        public static readonly DependencyProperty HighlightedLightBorderProperty =
            DependencyProperty.Register("HighlightedLightBorder", typeof(Brush), typeof(KewlButton), new PropertyMetadata(Brushes.White));
        /// <summary>
        /// ImageBrush and ImageSource register without metadata, so their default is null rather
        /// than white, and a template bound to them gets null until a value is set.
        /// </summary>
        public static readonly DependencyProperty ImageBrushProperty =
            DependencyProperty.Register("ImageBrush", typeof(Brush), typeof(KewlButton));
        public static readonly DependencyProperty ImageSourceProperty =
            DependencyProperty.Register("ImageSource", typeof(ImageSource), typeof(KewlButton));
        /// <summary>
        /// The default must stay an int literal to match typeof(int): WPF checks the default
        /// against the property type at registration, so a value such as 32.0 would throw while the
        /// type initializer runs.
        /// </summary>
        public static readonly DependencyProperty ImageStartSizeProperty =
            DependencyProperty.Register("ImageStartSize", typeof(int), typeof(KewlButton), new PropertyMetadata(32));
        public static readonly DependencyProperty NeutralBackgroundProperty =
            DependencyProperty.Register("NeutralBackground", typeof(Brush), typeof(KewlButton), new PropertyMetadata(Brushes.White));
        public static readonly DependencyProperty NeutralBorderProperty =
            DependencyProperty.Register("NeutralBorder", typeof(Brush), typeof(KewlButton), new PropertyMetadata(Brushes.White));
        public static readonly DependencyProperty PressedBackgroundProperty =
            DependencyProperty.Register("PressedBackground", typeof(Brush), typeof(KewlButton), new PropertyMetadata(Brushes.White));

        static KewlButton()
        {
            // Overriding the default style key makes WPF look up the implicit style keyed by
            // typeof(KewlButton) instead of the one for Button; without it the inherited Button
            // template would be used and would ignore these properties.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(KewlButton), new FrameworkPropertyMetadata(typeof(KewlButton)));
        }

        public int ImageStartSize
        {
            // Uses a direct cast rather than as, since the registration fixes the stored value to
            // a non-null int with a default of 32.
            get { return (int)GetValue(ImageStartSizeProperty); }
            set { SetValue(ImageStartSizeProperty, value); }
        }

        public Brush ImageBrush
        {
            // The as cast yields null instead of throwing when nothing is set, which is the
            // default state for ImageBrush.
            get { return GetValue(ImageBrushProperty) as Brush; }
            set { SetValue(ImageBrushProperty, value); }
        }

        public ImageSource ImageSource
        {
            get { return GetValue(ImageSourceProperty) as ImageSource; }
            set { SetValue(ImageSourceProperty, value); }
        }

        /// <summary>
        /// The remaining brush properties follow one pattern: reads use GetValue with an as cast,
        /// and writes use SetValue, which stores a local value that takes precedence over any style
        /// setter for the same property.
        /// </summary>
        public Brush NeutralBorder
        {
            get { return GetValue(NeutralBorderProperty) as Brush; }
            set { SetValue(NeutralBorderProperty, value); }
        }

        public Brush NeutralBackground
        {
            get { return GetValue(NeutralBackgroundProperty) as Brush; }
            set { SetValue(NeutralBackgroundProperty, value); }
        }

        public Brush HighlightedBorder
        {
            get { return GetValue(HighlightedBorderProperty) as Brush; }
            set { SetValue(HighlightedBorderProperty, value); }
        }

        public Brush HighlightedLightBorder
        {
            get { return GetValue(HighlightedLightBorderProperty) as Brush; }
            set { SetValue(HighlightedLightBorderProperty, value); }
        }

        public Brush ActiveBorder
        {
            get { return GetValue(ActiveBorderProperty) as Brush; }
            set { SetValue(ActiveBorderProperty, value); }
        }

        public Brush ActiveBackground
        {
            get { return GetValue(ActiveBackgroundProperty) as Brush; }
            set { SetValue(ActiveBackgroundProperty, value); }
        }

        public Brush PressedBackground
        {
            get { return GetValue(PressedBackgroundProperty) as Brush; }
            set { SetValue(PressedBackgroundProperty, value); }
        }

        public Brush DisabledBackground
        {
            get { return GetValue(DisabledBackgroundProperty) as Brush; }
            set { SetValue(DisabledBackgroundProperty, value); }
        }

        public Brush DisabledForeground
        {
            get { return GetValue(DisabledForegroundProperty) as Brush; }
            set { SetValue(DisabledForegroundProperty, value); }
        }
    }
}
