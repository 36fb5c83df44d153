/*
 * Provides a content control that shows context help for whatever the mouse is over. Elements
 * inside it carry attached HelpText and WarningText values. On each mouse move the panel clears
 * CurrentHelpText and CurrentWarningText, then runs a point hit test whose filter copies any
 * non-empty attached text it meets into those two properties for the template to display.
 * HelpPanelActualWidth reads the rendered width of the template part named PART_HelpColumn.
 */
using System;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows;

namespace Dalnovik.Adx.UI
{
    /// <summary>
    /// Declares that the control template is expected to contain a ColumnDefinition named
    /// PART_HelpColumn, which HelpPanelActualWidth looks up by that name.
    /// </summary>
    [TemplatePart(Name="PART_HelpColumn", Type=typeof(ColumnDefinition))]
    public class KewlHelpPanel : ContentControl
    {
        #region Dependency properties
        public static readonly DependencyProperty CurrentHelpTextProperty =
            DependencyProperty.Register("CurrentHelpText", typeof(string), typeof(KewlHelpPanel), new UIPropertyMetadata(string.Empty));
        public static readonly DependencyProperty CurrentWarningTextProperty =
            DependencyProperty.Register("CurrentWarningText", typeof(string), typeof(KewlHelpPanel), new UIPropertyMetadata(string.Empty));
        public static readonly DependencyProperty HeaderBackgroundProperty =
            DependencyProperty.Register("HeaderBackground", typeof(Brush), typeof(KewlHelpPanel), new UIPropertyMetadata(null));
        public static readonly DependencyProperty HeaderBorderProperty =
            DependencyProperty.Register("HeaderBorder", typeof(Brush), typeof(KewlHelpPanel), new UIPropertyMetadata(null));
        /// <summary>
        /// GridLength(80) is an absolute width of 80 device-independent pixels, not a star or auto
        /// size.
        /// </summary>
        public static readonly DependencyProperty HelpPanelWidthProperty =
            DependencyProperty.Register("HelpPanelWidth", typeof(GridLength), typeof(KewlHelpPanel), new UIPropertyMetadata(new GridLength(80)));
        /// <summary>
        /// HelpText and WarningText are attached, so they can be set on any element in the content;
        /// their empty-string default is what FilterCallback treats as no text.
        /// </summary>
        public static readonly DependencyProperty HelpTextProperty =
            DependencyProperty.RegisterAttached("HelpText", typeof(string), typeof(KewlHelpPanel), new UIPropertyMetadata(string.Empty));
        /// <summary>
        /// The default is written as 100.0 because the property type is double; an int default
        /// would fail the type check WPF makes at registration.
        /// </summary>
        public static readonly DependencyProperty PanelMinWidthProperty =
            DependencyProperty.Register("PanelMinWidth", typeof(double), typeof(KewlHelpPanel), new UIPropertyMetadata(100.0));
        public static readonly DependencyProperty VersionTagProperty =
            DependencyProperty.Register("VersionTag", typeof(string), typeof(KewlHelpPanel), new UIPropertyMetadata(string.Empty));
        public static readonly DependencyProperty WarningTextProperty =
            DependencyProperty.RegisterAttached("WarningText", typeof(string), typeof(KewlHelpPanel), new UIPropertyMetadata(string.Empty));
        #endregion

        static KewlHelpPanel()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(KewlHelpPanel), new FrameworkPropertyMetadata(typeof(KewlHelpPanel)));
        }

        /// <summary>
        /// Looks the named part up in the applied template on every read; if it is absent or not a
        /// ColumnDefinition the result is NaN rather than zero, so a missing column can be told
        /// apart from a zero-width one.
        /// </summary>
        public double HelpPanelActualWidth
        {
            get
            {
                object columnObject 
                    = Template.FindName("PART_HelpColumn", this);
                ColumnDefinition helpColumn = columnObject as ColumnDefinition;
                if (helpColumn != null)
                    return helpColumn.ActualWidth;
                return double.NaN;
            }
        }

        public string VersionTag
        {
            get { return (string)GetValue(VersionTagProperty); }
            set { SetValue(VersionTagProperty, value); }
        }

        public GridLength HelpPanelWidth
        {
            get { return (GridLength)GetValue(HelpPanelWidthProperty); }
            set { SetValue(HelpPanelWidthProperty, value); }
        }

        public double PanelMinWidth
        {
            get { return (double)GetValue(PanelMinWidthProperty); }
            set { SetValue(PanelMinWidthProperty, value); }
        }

        public Brush HeaderBackground
        {
            get { return (Brush)GetValue(HeaderBackgroundProperty); }
            set { SetValue(HeaderBackgroundProperty, value); }
        }

        public Brush HeaderBorder
        {
            get { return (Brush)GetValue(HeaderBorderProperty); }
            set { SetValue(HeaderBorderProperty, value); }
        }

        public string CurrentHelpText
        {
            get { return (string)GetValue(CurrentHelpTextProperty); }
            set { SetValue(CurrentHelpTextProperty, value); }
        }

        public string CurrentWarningText
        {
            get { return (string)GetValue(CurrentWarningTextProperty); }
            set { SetValue(CurrentWarningTextProperty, value); }
        }

        public static string GetHelpText(DependencyObject obj)
        {
            return (string)obj.GetValue(HelpTextProperty);
        }
        public static void SetHelpText(DependencyObject obj, string value)
        {
            obj.SetValue(HelpTextProperty, value);
        }

        public static string GetWarningText(DependencyObject obj)
        {
            return (string)obj.GetValue(WarningTextProperty);
        }
        public static void SetWarningText(DependencyObject obj, string value)
        {
            obj.SetValue(WarningTextProperty, value);
        }

        protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
        {
            base.OnMouseMove(e);

            Point pt = e.GetPosition(this);
            // Both texts are cleared first so that moving onto an area with no attached text
            // leaves the panel blank instead of keeping the previous element's help.
            CurrentHelpText = string.Empty;
            CurrentWarningText = string.Empty;

            // The filter callback does the real work of reading attached text from each visual the
            // walk visits; the result callback only decides when the walk ends.
            VisualTreeHelper.HitTest(this, new HitTestFilterCallback(FilterCallback),
                new HitTestResultCallback(MyHitTestResult), new PointHitTestParameters(pt));
        }

        private static HitTestResultBehavior MyHitTestResult(HitTestResult result)
        {
            // Returning Stop ends the hit test at the first visual the point actually hits, so
            // only visuals reached before that pass through the filter.
            return HitTestResultBehavior.Stop;
        }

        private HitTestFilterBehavior FilterCallback(DependencyObject target)
        {
            // Each non-empty value overwrites the current one, and Continue lets the walk go on
            // into this visual's children, so the text that remains comes from the last visual
            // visited that has one: a Grid with HelpText A containing a TextBox with HelpText B
            // ends at B.
            string helpText = GetHelpText(target);
            if (!string.IsNullOrEmpty(helpText))
                CurrentHelpText = helpText;

            string warningText = GetWarningText(target);
            if (!string.IsNullOrEmpty(warningText))
                CurrentWarningText = warningText;

            return HitTestFilterBehavior.Continue;
        }
    }
}
