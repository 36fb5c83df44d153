/*
 * Decides at startup between an interactive WPF wizard and an unattended install driven by an
 * answer file, based on the command-line arguments. Program passes the products and settings in
 * through the constructor. The GUI path sorts the products by the settings' order list, wraps them
 * as view models and binds them to the main window. The automated path installs from the answer
 * file and ends the process with an exit code. Exceptions raised on the dispatcher are logged,
 * shown in a dialog and marked handled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dalnovik.Diagnostics;
using Dalnovik.SetupAssistant.Model;
using Dalnovik.SetupAssistant.View;
using Dalnovik.SetupAssistant.ViewModel;
using System.Windows.Threading;
using System.Windows;
using System.Collections.ObjectModel;
using System.IO;

namespace Dalnovik.SetupAssistant
{
  public partial class App
  {
    /// <summary>
    /// Parsed products from Program; the parameterless constructor leaves this and the settings
    /// field null.
    /// </summary>
    private readonly Collection<Product> _products;
    private readonly SetupAssistantSettings _settings;

    public App(Collection<Product> products, SetupAssistantSettings settings)
    {
      _products = products;
      _settings = settings;
    }

    public App()
    {
    }

    protected override void OnStartup(StartupEventArgs e)
    {
      base.OnStartup(e);

      ViewServices.Initialize();

      SetupTracer.Log("Current Directory: {0}", Environment.CurrentDirectory);
      // Element 0 is the program path, so a length of 1 means the user passed no arguments.
      var args = Environment.GetCommandLineArgs();

      for (int i = 0; i < args.Length; i++)
      {
        var a = args[i];
        SetupTracer.Log("arg{0}: {1}", i, a);
      }
      
      if (args.Length == 1)
      {
        RunGuiAssistant(this._products, this._settings);
      }
      else
      {
        // /loglevel switches alone still mean GUI mode; the first other argument is taken as an
        // answer file path.
        var answerFile = args.Skip(1).FirstOrDefault(arg => !arg.StartsWith("/loglevel:", StringComparison.InvariantCultureIgnoreCase));
        // For example, "/loglevel:3" alone yields null and opens the GUI, while "/loglevel:3
        // answers.xml" yields "answers.xml".
        if (answerFile == null)
          RunGuiAssistant(this._products, this._settings);
        else
        {
          RunAutomatedAssistant(answerFile, this._products);
        }
      }
    }

    private static void RunAutomatedAssistant(string answerFile, Collection<Product> products)
    {
      // A relative answer file is resolved against the current directory that was logged above.
      if (!Path.IsPathRooted(answerFile))
        answerFile = Path.Combine(System.Environment.CurrentDirectory, answerFile);
      
      var automationManager = new AutomationIOManager(answerFile);
      // Steps that ask for user input now read their values from the answer file instead of
      // showing dialogs.
      VMServices.UserIOManager = automationManager;

      try
      {
        AutomationIOManager.InstallProducts(answerFile, products);
        // The process exits here with 0 on success or 1 on any exception, so no window is ever
        // shown in automated mode.
        Environment.Exit(0);
      }
      catch (System.Exception ex)
      {
        SetupTracer.Log(ex);
        Environment.Exit(1);
      }
    }

    void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
      SetupTracer.LogEntrance(sender, e);

      Tracer.Log("Exception '{0}' ({1})", e.Exception.Message, e.Exception.GetType().Name);
      Tracer.Log(e.Exception);
      ErrorDialog.DisplayError(e.Exception);
      // Marking the exception handled keeps the application running after the error dialog closes.
      e.Handled = true;
      SetupTracer.LogExit();
    }

    private static void RunGuiAssistant(
      IEnumerable<Product> products,
      SetupAssistantSettings settings)
    {
      VMServices.UserIOManager = new GuiIOManager();
      // Without settings or an order list every product falls back to Order 0.
      var order = (settings == null || settings.ProductOrder == null) ? 
        new List<ProductOrder>() : 
        settings.ProductOrder;

      // select products from available
      IEnumerable<Product> availableProducts = products;

      // Left outer join on product Id and order Name: a product with no entry gets Order 0, and a
      // name listed twice yields that product twice.
      var P = from p in availableProducts
              join o in order on p.Id equals o.Name into j
              from x in j.DefaultIfEmpty()
              select
                new
                  {
                    Product = p,
                    Order = x == null ? 0 : x.Order
                  };


      // orderby is stable, so ties keep the products' original order; for example, an unlisted
      // product (0) comes before one listed with Order 2. The query is deferred, so ProductVMs are
      // created when the window enumerates it.
      var orderedProducts = from p in P
                   orderby p.Order
                   select new ProductVM(p.Product);

      var mainWindow = new MainWindow {DataContext = orderedProducts};
      VMServices.UIDispatcher = mainWindow.Dispatcher;
      mainWindow.Show();
    }
  }
}
