/*
 * Entry point of the WPF application. Main starts file tracing in a folder under local application
 * data and sets the data grid license key. It opens the UI only when the command line carries a
 * selection, then passes the arguments to the ExecutionController singleton, creates App and
 * MainWindow, registers the window with the controller, prepares Billboard on this thread and runs
 * the message loop. Closing the window is vetoed whenever the controller declines to stop
 * execution.
 */
using System;
using System.IO;
using System.Text;
using System.Windows;

using Dalnovik.Diagnostics;
using Xceed.Wpf.DataGrid;

namespace Dalnovik.Adx.UI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Sets up tracing for the application. 
        /// </summary>
        private static void InitializeTracing()
        {
            // Create own directory in users application data folder.
            var dataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + @"\Dalnovik";
            // The folder must exist before the log file path inside it is handed to the tracer.
            if (!Directory.Exists(dataDirectory))
            {
                Directory.CreateDirectory(dataDirectory);
            }

            // Initialize file tracing.
            Tracer.InitializeFileTracing(ApplicationSettings.RegistryRoot, Path.Combine(dataDirectory, "CaltafenAdx.log"), false);
        }

        /// <summary>
        /// Initializes and starts Adx.
        /// </summary>
        /// <param name="args">Called on command line to get active directory objects to handle by Adx.</param>
        [STAThread]
        private static void Main(string[] args)
        {
            // Tracing starts first so that even argument logging and startup errors reach the log
            // file.
            InitializeTracing();

            Tracer.LogEntrance(args);

            //Needed for DataGrid.
            Licenser.LicenseKey = "<XCEED-DATAGRID-LICENSE-KEY>";

            // Example: two or more arguments always pass; a single argument passes only if it
            // begins with '@', so one plain argument falls through to the warning.
            if (args.Length >= 2 || (1 == args.Length && args[0].StartsWith("@", StringComparison.OrdinalIgnoreCase)))
            {
                Tracer.Log("Number of arguments in args: '{0}'", args.Length);
                var i = 0;
                foreach (var arg in args)
                {
                    Tracer.Log("Argument {0}: '{1}'", i, arg);
                    ++i;
                }

                try
                {
                    // If this throws, the error is traced and shown, but the code still goes on to
                    // build and run the main window.
                    ExecutionController.Instance.InitializeFromParameters(args);
                }
                catch (Exception e)
                {
                    Tracer.Log(string.Format("Init, {0}: '{1}'", e.GetType().Name, e.Message));
                    WpfErrorDialog.DisplayError(e);
                }

                var app = new App();
                app.InitializeComponent();

                var win = new MainWindow();
                // Hooked before Run so that every close attempt goes through MainWindow_Closing.
                win.Closing += MainWindow_Closing;

                // The controller holds the window before the message loop starts.
                ExecutionController.Instance.MainWindow = win;
                try
                {
                    // Called on the thread that will run the window and before any Billboard
                    // exists, so Billboard's shared brush is created on this thread.
                    Billboard.InitializeFromUiThread();
                    app.Run(win);
                }
                catch (Exception e)
                {
                    Tracer.Log(string.Format("app.Run, {0}: '{1}'", e.GetType().Name, e.Message));
                    WpfErrorDialog.DisplayError(e, true);
                }
            }
            else
            {
                // Without a usable selection no window is created; the user sees a warning and
                // Main goes straight to its exit trace.
                var bld = new StringBuilder();
                bld.AppendLine("No computer selection supplied. Start the application with a command line containing one or more distinguished names.");
                MessageBox.Show(bld.ToString(), "Missing computer selection", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }

            Tracer.LogExit();
        }

        private static void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // A false result from StopExecution sets Cancel and keeps the window open.
            if (!ExecutionController.Instance.StopExecution())
            {
                e.Cancel = true;
            }
        }
    }
}
