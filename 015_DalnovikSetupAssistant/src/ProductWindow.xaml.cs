/*
 * Closes the product window when the bound ProductVM reports that installation finished, first
 * launching an optional program chosen by process architecture. The window hooks
 * InstallationFinished whenever its DataContext becomes a ProductVM and unhooks from the current
 * one when unloaded.
 */
using System.Windows;
using Dalnovik.Diagnostics;
using Dalnovik.SetupAssistant.Model;
using Dalnovik.SetupAssistant.ViewModel;
using System.IO;
using System.Diagnostics;


namespace Dalnovik.SetupAssistant
{
    /// <summary>
    /// Interaction logic for ProductWindow.xaml
    /// </summary>
    public partial class ProductWindow : Window
    {
        public ProductWindow()
        {
            this.InitializeComponent();
            this.DataContextChanged += this.DataContextChangedHandler;
            this.Unloaded += this.OnUnloaded;
        }

        private void OnUnloaded(object sender, RoutedEventArgs routedEventArgs)
        {
            ProductVM vm = this.DataContext as ProductVM;
            if( vm != null)
            {
                vm.InstallationFinished -= this.InstallationFinishedHandler;
            }
        }

        private void DataContextChangedHandler(object sender, DependencyPropertyChangedEventArgs e)
        {
            ProductVM vm = e.NewValue as ProductVM;
            if( vm != null)
            {
                vm.InstallationFinished += this.InstallationFinishedHandler;
            }
        }

        private void InstallationFinishedHandler(object sender, System.EventArgs e)
        {
            SetupTracer.LogEntrance();

            ProductVM vm = this.DataContext as ProductVM;
            // Only the x86 entry decides whether anything runs. In a non-x86 process the x64 entry
            // is used instead, and if its expanded path names no existing file, an error is traced
            // and nothing is launched.
            if (!string.IsNullOrEmpty(vm.Item.ExecuteOnFinishx86))
            {
                // Environment variables in the entry, such as %ProgramFiles%, are expanded before
                // the file check.
                string executeFile = IsX86Architecture ?
                    System.Environment.ExpandEnvironmentVariables(vm.Item.ExecuteOnFinishx86) :
                    System.Environment.ExpandEnvironmentVariables(vm.Item.ExecuteOnFinishx64);
                if (File.Exists(executeFile))
                {
                    Process.Start(executeFile);
                }
                else
                {
                    SetupTracer.Log("[ERROR] executing file '" + executeFile + "'");
                }
            }
            // Runs whether or not a program was launched.
            this.Close();

            SetupTracer.LogExit();

        }


        /// <summary>
        /// Tells you whether the current process is running under the 32 bit architecture.
        /// </summary>
        static bool IsX86Architecture
        {
            // Any value other than X86 selects the x64 entry.
            get
            {
                return CurrentProcessInformation.ProcessArchitecture == ProcessArchitecture.X86;
            }
        }
    }
}
