/*
 * Lets XAML attach an ICommand to a left or right mouse button release on a UIElement. Setting
 * LeftClick or RightClick from null to a command hooks the matching button-up event, and setting
 * it back to null unhooks it. The handler reads the command from the element at click time and
 * executes it with a null parameter.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace Dalnovik.SetupAssistant.View
{
	// LeftClick, RightClick ============================================================
	static public class MouseClickBehavior
	{
		#region <<--------------------------------------------(( L E F T   C L I C K ))-->> //
		static internal DependencyProperty LeftClickProperty =
			DependencyProperty.RegisterAttached(
				"LeftClick", typeof(ICommand), typeof(MouseClickBehavior),
				new FrameworkPropertyMetadata(
					(ICommand)null,
					new PropertyChangedCallback(LeftClickChanged)
				)
			);
		static public void SetLeftClick(DependencyObject target, ICommand value)
		{
			target.SetValue(LeftClickProperty, value);
		}
		static private void LeftClickChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
		{
			// Targets that are not UIElements are ignored, so the property stores the command with
			// no effect.
			UIElement element = target as UIElement;
			if (element != null)
			{
				// Replacing one command with another changes neither subscription, yet the new
				// command runs because the handler looks it up on each click.
				if (e.NewValue != null && e.OldValue == null)
				{
					element.MouseLeftButtonUp += new MouseButtonEventHandler(element_MouseLeftButtonUp);
				}
				else if (e.NewValue == null && e.OldValue != null)
				{
					// A new delegate to the same static method equals the one added, so this
					// removal works.
					element.MouseLeftButtonUp -= new MouseButtonEventHandler(element_MouseLeftButtonUp);
				}
			}
		}
		#endregion

		#region <<-------------------------------------------(( R I G H T   C L I C K ))-->> //
		static internal DependencyProperty RightClickProperty =
			DependencyProperty.RegisterAttached(
				"RightClick", typeof(ICommand), typeof(MouseClickBehavior),
				new FrameworkPropertyMetadata(
					(ICommand)null,
					new PropertyChangedCallback(RightClickChanged)
				)
			);
		static public void SetRightClick(DependencyObject target, ICommand value)
		{
			target.SetValue(RightClickProperty, value);
		}
		static private void RightClickChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
		{
			UIElement element = target as UIElement;
			if (element != null)
			{
				if (e.NewValue != null && e.OldValue == null)
				{
					element.MouseRightButtonUp += new MouseButtonEventHandler(element_MouseRightButtonUp);
				}
				else if (e.NewValue == null && e.OldValue != null)
				{
					element.MouseRightButtonUp -= new MouseButtonEventHandler(element_MouseRightButtonUp);
				}
			}
		}
		#endregion

		#region <<--------------------------(( M O U S E   C L I C K   H A N D L E R S ))-->> //
		static private void element_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
		{
			UIElement element = (UIElement)sender;
			ICommand cmd = (ICommand)element.GetValue(RightClickProperty);
			// CanExecute is not consulted and the event is not marked handled, so the command runs
			// even when it reports disabled, and the release keeps routing.
			cmd.Execute(null);
		}

		static private void element_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			UIElement element = (UIElement)sender;
			ICommand cmd = (ICommand)element.GetValue(LeftClickProperty);
			cmd.Execute(null);
		}
		#endregion
	}
}
