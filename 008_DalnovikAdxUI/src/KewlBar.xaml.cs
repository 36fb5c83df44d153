/*
 * Bar control described by four dependency properties: a background brush, a border brush, and two
 * doubles, Max and Value, that both default to 0. Each CLR property reads or writes its dependency
 * property through GetValue and SetValue, so bindings and styles in XAML act on the same stored
 * values. This class neither clamps Value to Max nor draws anything itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Dalnovik.Adx.UI
{
	/// <summary>
	/// Interaction logic for KewlBar.xaml
	/// </summary>
	public partial class KewlBar : UserControl
	{
		/// <summary>
		/// Registered without metadata, so this brush and BarBorder start out null until set.
		/// </summary>
		public static readonly DependencyProperty BarBackgroundProperty =
			DependencyProperty.Register("BarBackground", typeof(Brush), typeof(KewlBar));

		public static readonly DependencyProperty BarBorderProperty =
			DependencyProperty.Register("BarBorder", typeof(Brush), typeof(KewlBar));

		public static readonly DependencyProperty MaxProperty =
			DependencyProperty.Register("Max", typeof(double), typeof(KewlBar), new UIPropertyMetadata(0.0));

		public static readonly DependencyProperty ValueProperty =
			DependencyProperty.Register("Value", typeof(double), typeof(KewlBar), new UIPropertyMetadata(0.0));

		public KewlBar()
		{
			this.InitializeComponent();
		}

		public double Value
		{
			get
			{
				return (double)base.GetValue(ValueProperty);
			}
			set
			{
				base.SetValue(ValueProperty, value);
			}
		}

		public Brush BarBorder
		{
			get
			{
				return (Brush)base.GetValue(BarBorderProperty);
			}
			set
			{
				base.SetValue(BarBorderProperty, value);
			}
		}

		public Brush BarBackground
		{
			get
			{
				return (Brush)base.GetValue(BarBackgroundProperty);
			}
			set
			{
				base.SetValue(BarBackgroundProperty, value);
			}
		}

		public double Max
		{
			get
			{
				return (double)base.GetValue(MaxProperty);
			}
			set
			{
				base.SetValue(MaxProperty, value);
			}
		}
	}
}
