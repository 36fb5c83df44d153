/*
 * Picks the WPF data template for a command parameter by its exact .NET type, looking each
 * template up by resource key on the application's main window.
 */
namespace Dalnovik.Adx.UI
{
	using System.Management.Automation;
	using System.Windows;
	using System.Windows.Controls;


	class CommandParameterDataTemplateSelector : DataTemplateSelector
	{
		public override DataTemplate SelectTemplate(object item, DependencyObject container)
		{
			// Items that are not a ParameterInstance get no template, so the container keeps its
			// default presentation.
			var parameter = item as ParameterInstance;
			if (parameter == null)
				return null;

			var mainWindow = Application.Current.MainWindow;
			DataTemplate template = null;
			// Types are compared exactly, so any type not listed here, such as bool or int[],
			// falls through and returns null.
			if (parameter.ParameterType == typeof(string[]))
				template = mainWindow.FindResource("StringArrayParameterTemplate") as DataTemplate;
			else if (parameter.ParameterType == typeof(string))
				template = mainWindow.FindResource("StringParameterTemplate") as DataTemplate;
			else if (parameter.ParameterType == typeof(SwitchParameter))
				template = mainWindow.FindResource("SwitchParameterTemplate") as DataTemplate;
			else if (parameter.ParameterType == typeof(int))
				template = mainWindow.FindResource("IntParameterTemplate") as DataTemplate;
			return template;
		}
	}
}
