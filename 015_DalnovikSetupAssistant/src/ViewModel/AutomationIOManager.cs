/*
 * Implements IUserIOManager for unattended runs. Instead of prompting, it fills step inputs from
 * an answer XML file and sends errors and messages to the log, while file and folder prompts throw
 * NotSupportedException. Static helpers pick the components named in the answer file, then
 * validate and execute their steps in order. SaveAnswerFile writes a file in the same
 * Product/Component/Step layout that GetUserInput and FilterAutomatedProducts read, with input
 * values as child elements of each Step.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Dalnovik.SetupAssistant.Model;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Globalization;

namespace Dalnovik.SetupAssistant.ViewModel
{
  class AutomationIOManager : IUserIOManager
  {
    public AutomationIOManager(string answerFile)
    {
      // Loaded once and queried by GetUserInput; FilterAutomatedProducts loads the same file again
      // on its own.
      _doc = XDocument.Load(answerFile);
    }

    private readonly XDocument _doc;

    #region IUserIOManager Members

    public bool IsVisible
    {
        get { return false; }
    }

    public string AskForFileName(string filterExpression)
    {
      throw new NotSupportedException("Asking for a file name is not supported in automated mode.");
    }

    public string AskForFolder(string description, bool showNewFolderButton)
    {
      throw new NotSupportedException("Asking for a folder is not supported in automated mode.");
    }

    /// <summary>
    /// No directory picker exists in automated mode, so no object is selected.
    /// </summary>
    public ADObject SelectADComputerObject()
    {
      return null;
    }

    public ADObject SelectADUserObject()
    {
      return null;
    }

    public void DisplayError(System.Exception exception, string title)
    {
      SetupTracer.Log("{0}: {1}", title, exception.ToString());
    }

    public void DisplayError(string message, string title)
    {
      SetupTracer.Log("{0}: {1}", title, message);
    }

    public bool GetUserInput(StepBase stepBase)
    {
      var stepPath = stepBase.StepPath;
      // The XPath searches the whole document and XPathSelectElement takes the first match, so
      // when two components share a step path the first one wins. For example, StepPath
      // "Db/Server" gives //Step[@Id="Db/Server"].
      var selector = string.Format(CultureInfo.InvariantCulture, "//Step[@Id=\"{0}\"]", stepPath);
      var stepElement = _doc.Root.XPathSelectElement(selector);

      if (stepElement == null)
      {
        this.DisplayError("Missing answer file data for step " + stepPath, null);
        // Exit code 1 ends the process, so a step without answers stops the whole install.
        Environment.Exit(1);
      }

      // Descendants returns elements at every depth, keyed by local name; for example,
      // <Port>1433</Port> sets InputProperties["Port"] to "1433", and a repeated name overwrites
      // the earlier value.
      var inputElements = stepElement.Descendants();
      foreach (var inputElement in inputElements)
      {
        stepBase.InputProperties[inputElement.Name.LocalName] = inputElement.Value;
      }
      
      return true;
    }

    public void DisplayMessage(string text, string caption)
    {
      SetupTracer.Log("{0}: {1}", caption, text);
    }
    #endregion

    public static IEnumerable<Component> FilterAutomatedProducts(
      string answerFile, 
      IEnumerable<Dalnovik.SetupAssistant.Model.Product> products)
    {
      SetupTracer.LogEntrance();
      var aXmlDoc = XDocument.Load(answerFile);

      // A Product element without an Id attribute makes this throw NullReferenceException when the
      // query is enumerated.
      var productIds = from prod in aXmlDoc.Root.Elements("Product")
                       select prod.Attribute("Id").Value;

      SetupTracer.Log("productIds count: {0}", productIds.Count());
      foreach (var id in productIds)
      {
        SetupTracer.Log("Product: {0}", id);
      }

      // Ids are matched with ordinal string equality, and the result follows the order of the
      // products collection, not of the answer file.
      var productsToInstall = products.Where(p => productIds.Contains(p.Id));
      SetupTracer.Log("productsToInstall count: {0}", productsToInstall.Count());
      foreach (var product in productsToInstall)
      {
        SetupTracer.Log("Products to install: {0}", product);
      }
      
      // Component ids from all Product elements are pooled, so an id listed under one product also
      // selects a component with that id in any other selected product.
      var categoryIds = from p in aXmlDoc.Root.XPathSelectElements("Product/Component")
                        select p.Attribute("Id").Value;

      var categories = new List<Dalnovik.SetupAssistant.Model.Component>();

      foreach (var product in productsToInstall)
      {
        // Within a product, components keep the order of product.Components.
        categories.AddRange(product.Components.Where(c => categoryIds.Contains(c.Id)));
      }

      SetupTracer.LogExit();
      return categories;
    }

    private static void InstallProducts(IEnumerable<Component> categories)
    {
      SetupTracer.LogEntrance();
      foreach (var category in categories)
      {
        foreach (var stepGroup in category.Groups)
        {
          foreach (var step in stepGroup.Steps)
          {
            SetupTracer.Log("Validating step {0} of type: {1}",step.StepPath, step.GetType());
            step.ValidateStep();
            SetupTracer.Log("StepState: {0}", step.StepState);
            // Every step is validated, but steps marked not needed or hidden are skipped rather
            // than executed.
            if (step.StepState != Dalnovik.SetupAssistant.ModelEnums.StepState.StepNotNeeded &&
                step.StepVisible)
            {
              SetupTracer.Log("Executing step {0}", step.StepPath);
              step.ExecuteCommand();
            }
          }
        }
      }
      SetupTracer.LogExit();
    }

    public static void InstallProducts(string answerFile, Collection<Product> products)
    {
      // The result is a List, so enumerating it twice below does not reload the answer file.
      var aComponent = FilterAutomatedProducts(answerFile, products);

      foreach (var category in aComponent)
      {
        SetupTracer.Log("About to install {0}", category.Id);
      }

      AutomationIOManager.InstallProducts(aComponent);
    }

    public static void SaveAnswerFile(Product product)
    {
      // Steps with no input properties are left out, while a component without such steps still
      // produces an empty Component element. Each property key becomes an element name, so keys
      // must be valid XML names.
      var doc = new XDocument(new XElement("Products",
                                           new XElement("Product", new XAttribute("Id", product.Id),
                                                        from view in product.Components.Cast<Component>()
                                                        select new XElement("Component", new XAttribute("Id", view.Id),
                                                                            from input in
                                                                              from stepGroup in view.Groups
                                                                              from step in stepGroup.Steps
                                                                              select new {stepGroup, step}
                                                                            where input.step.InputProperties.Count > 0
                                                                            select
                                                                              new XElement("Step",
                                                                                           new XAttribute("Id",
                                                                                                          input.step.
                                                                                                            StepPath),
                                                                                           from v in
                                                                                             input.step.InputProperties
                                                                                           select
                                                                                             new XElement(v.Key,
                                                                                                          v.Value))))));
      // Writes SetupAnswers.xml next to the entry assembly, replacing any existing file of that
      // name.
      var folder = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
      var answerFile = Path.Combine(folder, "SetupAnswers.xml");
      doc.Save(answerFile);
    }
  }
}
