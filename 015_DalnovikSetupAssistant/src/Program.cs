/*
 * Entry point: sets up tracing at a level read from the registry and shows a splash screen while
 * product definitions and optional settings are loaded from disk. It then constructs and runs the
 * App. Product definitions are the XML files found one folder level below the products root. Each
 * file is parsed in turn, and parser messages are forwarded to MessageListener while parsing runs.
 * Startup failures are logged and reported in a message box, and a ReflectionTypeLoadException
 * also has each of its loader exceptions logged.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Dalnovik.SetupAssistant.Model;
using System.Windows;
using System.IO;
using Dalnovik.IO;
using System.Reflection;
using Dalnovik.Diagnostics;
using Dalnovik.SetupAssistant.ViewModel;

namespace Dalnovik.SetupAssistant
{
  class Program
  {
    /// <summary>
    /// WPF requires the UI thread to be a single-threaded apartment.
    /// </summary>
    [STAThread]
    static void Main()
    {
      // Falls back to the Info level when the registry value is absent.
      int debugLevel = ReadDebugLevelFromRegistry(LogLevels.Info);
      TracerExtensions.InitializeGeneralTracing((int) debugLevel);
      SetupLogger.InitializeLogging("Caltafen Setup Assistant");

      // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one.
      if (IntPtr.Size > 4)
      {
        Tracer.Log("****************************************");
        Tracer.Log("Setup assistant now runs in 64-bit mode.");
        Tracer.Log("****************************************");
      }

      try
      {
        SplashWindowHandler.SplashWindow = new SplashScreen();
        SplashWindowHandler.Show();
        var products = GetProducts();
        SetupAssistantSettings settings = GetSettings();
        SplashWindowHandler.Close();
        var app = new App(products, settings);
        // App is built by hand here rather than by a generated Main, so InitializeComponent must
        // be called explicitly before Run to load App.xaml.
        app.InitializeComponent();
        app.Run();
      }
      catch (ReflectionTypeLoadException exception)
      {
        // This specific catch precedes the general one; LoaderExceptions holds the per-type load
        // failures that the outer message does not show.
        SetupTracer.Log(exception);
        foreach (var loaderException in exception.LoaderExceptions)
          SetupTracer.Log(loaderException);
        MessageBox.Show(
          string.Format(
            "Failed to initialize setup assistant. See log file for details. Error message is: {0}",
            exception.Message), "Failed to initialize setup assistant");
      }
      catch (Exception exception)
      {
        SetupTracer.Log(exception);
        // Both the outer and the innermost exception are logged, and the message box shows the
        // innermost message.
        SetupTracer.Log(exception.GetBaseException());
        MessageBox.Show(
          string.Format(
            "Failed to initialize setup assistant. See log file for details. Error message is: {0}",
            exception.GetBaseException().Message), "Failed to initialize setup assistant");
      }

      return;
    }

    private static int ReadDebugLevelFromRegistry(LogLevels defaultIfMissing)
    {
      int debuglevel = RegistrySettings.ReadInt(Hive.LocalMachine,
                                                @"Software\Dalnovik\Caltafen Setup Assistant",
                                                "Debug",
                                                (int) defaultIfMissing,
                                                RegistryRedirectionMode.SwitchMode);
      return debuglevel;
    }

    private static SetupAssistantSettings GetSettings()
    {
      var settingsFile = Path.Combine(Model.Settings.ApplicationRootFolder, "SetupAssistantSettings.xml");
      // A missing settings file yields null, which App treats as having no product ordering.
      if (File.Exists(settingsFile))
        return SetupAssistantSettings.Parse(settingsFile);
      else
        return null;
    }

    private static void ProductParserMessageRecieved(object sender, MessageEventArgs e)
    {
      MessageListener.Instance.ReceiveMessage(e.Message);
    }

    private static IEnumerable<string> GetProductXmlFiles()
    {
      SetupTracer.LogEntrance();
      var allProductXmlFiles = new List<string>();
      var productsFolder = Model.Settings.ProductsRootFolder;
      var productFolders = Directory.GetDirectories(productsFolder);
      foreach (var folder in productFolders)
      {
        var productXmlFiles = Directory.GetFiles(folder, "*.xml", SearchOption.TopDirectoryOnly);
        foreach (var xmlFile in productXmlFiles)
        {
          SetupTracer.Log("Found product xml: " + xmlFile);
          allProductXmlFiles.Add(xmlFile);
        }
      }

      SetupTracer.LogExit(allProductXmlFiles);
      return allProductXmlFiles;
    }

    private static Collection<Product> GetProducts()
    {
      var productXmlFiles = GetProductXmlFiles();
      var products = new Collection<Product>();
      // The handler is attached only while parsing runs, so parser messages reach MessageListener
      // during this loop.
      ProductParser.MessageRecieved += ProductParserMessageRecieved;
      foreach (var productXmlFile in productXmlFiles)
      {
        var messageText = "Parsing product file " + productXmlFile;
        MessageListener.Instance.ReceiveMessage(messageText);
        
        var product = ProductParser.Parse(productXmlFile);
        // A file that Parse returns null for is skipped without adding a product.
        if (product != null)
        {
          MessageListener.Instance.ReceiveMessage("Adding product " + product.DisplayName);
          products.Add(product);
        }
      }
      ProductParser.MessageRecieved -= ProductParserMessageRecieved;

      return products;
    }
  }
}
