/*
 * Reads a product definition XML file into a Product, with its Eulas, its Components, each
 * component's child elements as StepGroups, and each group's child elements as steps. Every
 * component, group and step gets a slash-separated path built from the Ids above it. Steps are
 * created by reflection: the first step lookup scans the executing assembly once for StepBase
 * subclasses marked with StepCommandAttribute and caches their (Component, String) constructors by
 * StepType. Each created step is filled from its attributes and from its Input, Output, DependsOn,
 * Execute and CustomProperties children, then initialized. Progress text goes out through the
 * static MessageRecieved event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.XPath;
using Dalnovik.Diagnostics;
using Dalnovik.Reflection;
using Dalnovik.SetupAssistant.Model;

namespace Dalnovik.SetupAssistant.Model
{
    public static class ProductParser
    {
        /// <summary>
        /// Raised with a null sender for each component, section, step and parsed output,
        /// dependency and execute entry, and for each step class registered during the type scan.
        /// </summary>
        public static event EventHandler<MessageEventArgs> MessageRecieved;
        /// <summary>
        /// Maps each step type to the constructor of the class registered for it; it stays null
        /// until the first step lookup fills it.
        /// </summary>
        static Dictionary<StepType, ConstructorInfo> _classTypes;

        public static void InvokeMessageRecieved(string message)
        {
            // Copying the delegate to a local keeps the null check and the call on the same
            // delegate, even if a handler is removed in between.
            EventHandler<MessageEventArgs> handler = MessageRecieved;

            if (handler != null)
            {
                handler(null, new MessageEventArgs(message));
            }
        }


        /// <summary>
        /// Loads the whole file into an XPathDocument, then fills a Product from the top-level
        /// element's attributes and children.
        /// </summary>
        public static Product Parse(string fileName)
        {
            // DTD processing is prohibited and no resolver is set, so a file with a DOCTYPE makes
            // the reader throw XmlException and no external entities are fetched.
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            XPathDocument document;
            using (XmlReader reader = XmlReader.Create(fileName, settings))
            {
                document = new XPathDocument(reader);
            }
            XPathNavigator navigator = document.CreateNavigator();

            // Moves from the root onto its first child; the loop then walks that node's siblings.
            navigator.MoveToFirstChild();

            Product product = null;

            do
            {
                // In a do-while, continue jumps straight to the MoveToNext condition, so comments
                // and other non-element nodes are skipped and the loop still advances.
                if (navigator.NodeType != XPathNodeType.Element) continue;

                String productId = navigator.GetAttribute("Id", String.Empty);

                // Each element reached builds a fresh Product, so the one returned comes from the
                // last element visited; null is returned when no element is found.
                product = new Product(productId);

                String licenseRequired = navigator.GetAttribute("LicenseRequired", string.Empty);
                // A missing or empty attribute means a license is required; otherwise bool.Parse
                // decides, accepting "true" or "false" in any case and throwing FormatException on
                // anything else.
                product.RequiresLicense = string.IsNullOrEmpty(licenseRequired) || bool.Parse(licenseRequired);

                if (product.RequiresLicense)
                {
                    // The three license location attributes are read only when a license is
                    // required and stay unset otherwise.
                    product.LicenseRoot= navigator.GetAttribute("LicenseRoot", String.Empty);
                    product.LicenseFileSectionName = navigator.GetAttribute("LicenseFileSectionName", String.Empty);
                    product.LicenseStoreSectionName = navigator.GetAttribute("LicenseStoreSectionName", String.Empty);
                }
                
                product.DisplayName = navigator.GetAttribute("Name", String.Empty);
                // The placeholder, compared case-insensitively, is replaced by the product Id,
                // e.g. Name="$(ProductDisplayName)" with Id="Tool" gives DisplayName "Tool".
                if (string.Compare(product.DisplayName, "$(ProductDisplayName)", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    product.DisplayName = product.Id;
                }

                product.ExecuteOnFinishx86 = navigator.GetAttribute("ExecuteOnFinishx86", String.Empty);
                product.ExecuteOnFinishx64 = navigator.GetAttribute("ExecuteOnFinishx64", String.Empty);
                product.StartPageFile = navigator.GetAttribute("StartPageFile", String.Empty);
                product.ProductIcon = navigator.GetAttribute("ProductIcon", String.Empty);
                product.Information = navigator.GetAttribute("Information", String.Empty);

                product.ProductVersion = navigator.GetAttribute("Version", String.Empty);

                ParseEulas(navigator.Clone(), product);
                ParseComponents(navigator, product);

            } while(navigator.MoveToNext());

            return product;
        }

        static void ParseEulas(XPathNavigator navigator, Product parent)
        {
            // Only Eula elements under an Eulas child are read; each becomes one Eula, added in
            // document order, with missing attributes read as empty strings.
            XPathNodeIterator components = navigator.Select("Eulas/Eula");
            if (components.Count > 0)
            {
                if (components.MoveNext())
                {
                    do
                    {
                        Eula eula = new Eula
                        {
                            Id = components.Current.GetAttribute("Id", String.Empty),
                            DisplayName = components.Current.GetAttribute("DisplayName", String.Empty),
                            FileName = components.Current.GetAttribute("FileName", String.Empty)
                        };

                        parent.Eula.Add(eula);

                    } while (components.MoveNext());
                }
            }
        }

        static void ParseComponents(XPathNavigator navigator, Product parent)
        {
            // Only direct Component children are taken; the Count check guarantees the first
            // MoveNext lands on an element before the do-while reads Current.
            XPathNodeIterator components = navigator.Select("Component");
            if (components.Count > 0)
            {
                components.MoveNext();
                do
                {
                    // Component Ids are qualified by the product Id, e.g. product "Tool" and
                    // component "Core" give "Tool/Core"; this becomes the root of every section
                    // and step path below it.
                    Component component = new Component
                                              {
                                                  Id = parent.Id + '/' + components.Current.GetAttribute("Id", String.Empty),
                                                  DisplayName = components.Current.GetAttribute("Name", String.Empty),
                                                  Introduction = components.Current.GetAttribute("Introduction", String.Empty),
                                                  ShortIntroduction = components.Current.GetAttribute("ShortIntroduction", String.Empty),
                                                  ReadMoreFile = components.Current.GetAttribute("ReadMoreLink", String.Empty)
                                              };

                    
                    InvokeMessageRecieved("Parsing component: " + component.DisplayName);
                    // Turns each two-character sequence backslash-n written in the attribute into
                    // a real line break; GetAttribute returns an empty string for a missing
                    // attribute, so this never sees null.
                    component.Introduction = component.Introduction.Replace("\\n", System.Environment.NewLine);
                    // The short introduction falls back to the full introduction, after its line
                    // breaks have been converted.
                    component.ShortIntroduction = string.IsNullOrEmpty(component.ShortIntroduction) ? component.Introduction : component.ShortIntroduction;
                    

                    String licenseRequired = components.Current.GetAttribute("LicenseRequired", string.Empty);
                    // Unlike the product flag, this attribute has no default: an empty or missing
                    // value makes bool.Parse throw FormatException and ends the whole parse.
                    component.LicenseRequired = bool.Parse(licenseRequired);

                    parent.Components.Add(component);
                    // The component is added before its sections are parsed, and a clone is passed
                    // so the iterator's own position does not move.
                    ParseSections(components.Current.Clone(), component, component.Id);
                } while (components.MoveNext());
            }
        }

        /// <summary>
        /// Treats each child element of a component element as a StepGroup; path carries the
        /// qualified component Id down to the steps.
        /// </summary>
        static void ParseSections(XPathNavigator navigator, Component parent, String path)
        {
            if (navigator.HasChildren == false) 
            {
                return;
            }

            // The navigator starts on the component itself, so it must move onto the first element
            // child; if there is none, nothing is added.
            if (navigator.MoveToChild(XPathNodeType.Element) == false)
            {
                return;
            }

            do
            {
                String isVisible = navigator.GetAttribute("IsVisible", String.Empty);
                // IsVisible defaults to true when it is absent; any other value goes through
                // bool.Parse.
                Boolean isVisibleBool = string.IsNullOrEmpty(isVisible) || bool.Parse(isVisible);

                StepGroup group = new StepGroup
                                      {
                                          Id = navigator.GetAttribute("Id", String.Empty),
                                          DisplayName = navigator.GetAttribute("Name", String.Empty),
                                          Title = navigator.GetAttribute("Title", String.Empty),
                                          IsVisible = isVisibleBool
                                      };

                InvokeMessageRecieved("Parsing section " + group.DisplayName);
                parent.Groups.Add(group);
                // The group path extends the component path, e.g. "Tool/Core" and group "Setup"
                // give "Tool/Core/Setup"; the clone keeps this loop's navigator on the group
                // element.
                ParseSteps(navigator.Clone(), parent, group, path + '/' + group.Id);
            } while (navigator.MoveToNext(XPathNodeType.Element));
        }

        /// <summary>
        /// Turns each child element of a group into the StepBase subclass chosen by its Type
        /// attribute, fills it from the element and appends it to the group in document order.
        /// </summary>
        static void ParseSteps(XPathNavigator navigator, Component parentComponent, StepGroup parentGroup, String path)
        {
            Tracer.LogEntrance(navigator, parentComponent, parentGroup, path);

            if (navigator.HasChildren == false)
            {
                Tracer.LogExit(); 
                return;
            }

            if (navigator.MoveToChild(XPathNodeType.Element) == false)
            {
                Tracer.LogExit();
                return;
            }

            do
            {
                var typeString = navigator.GetAttribute("Type", String.Empty);
                // Enum.IsDefined with a string matches only an exact, case-sensitive member name,
                // so an empty, numeric or differently cased Type is rejected here, with the group
                // path in the message.
                if (Enum.IsDefined(typeof(StepType), typeString) == false)
                {
                    var toThrow = new XmlException(string.Format(CultureInfo.InvariantCulture, "The step type '{0}' is not a known setup assistant step. The invalid step has the following path '{1}'",
                                                                 typeString, path));

                    throw Tracer.LogExit(toThrow);
                }

                StepType elementNameString = (StepType)Enum.Parse(typeof(StepType), typeString);

                // A defined step type can still have no class: the lookup returns null when no
                // class was registered for it, or when the registered class has no matching public
                // constructor.
                ConstructorInfo constructionClass = GetStepCommandClass(elementNameString);

                if (constructionClass == null)
                {
                    var toThrow = new XmlException(string.Format(CultureInfo.InvariantCulture, "There is no class registered for the step type  '{0}'", elementNameString));
                    throw Tracer.LogExit(toThrow);
                }

                // The step's own path appends its Id to the group path, e.g.
                // "Tool/Core/Setup/Copy", and is passed with the owning component to the
                // (Component, String) constructor.
                var ctorArguments = new object[] { parentComponent, path + '/' + navigator.GetAttribute("Id", String.Empty) };
                Tracer.Log("Creating " + elementNameString);

                StepBase step = (StepBase)constructionClass.Invoke(ctorArguments);

                // Each helper gets its own clone because AddAttributes moves its navigator onto
                // attribute nodes, and this loop's navigator must stay on the step element for
                // MoveToNext. Attributes and inputs are applied before HeaderText is read for the
                // progress message.
                AddAttributes(step, navigator.Clone());
                AddInputParameters(step, navigator.Clone());

                InvokeMessageRecieved("Parsing step: " + step.HeaderText);

                AddOutputParameters(step, navigator.Clone());
                AddDependencySteps(step, navigator.Clone());
                AddExecuteSteps(step, navigator.Clone());
                AddCustomProperties(step, navigator.Clone());

                // InitializeInstance runs only after every collection has been filled, and the
                // step is added to its group only after that.
                step.InitializeInstance();

                parentGroup.Steps.Add(step);
            } while (navigator.MoveToNext(XPathNodeType.Element));
            Tracer.LogExit();
        }

        /// <summary>
        /// Returns the constructor cached for the type, or null; the cache is built on first use.
        /// </summary>
        private static ConstructorInfo GetStepCommandClass(StepType type)
        {
            Tracer.LogEntrance(type);

            GetAllStepCommandImplementingClasses();

            // Dictionary keys are unique, so at most one entry matches, and FirstOrDefault yields
            // null when none does.
            var toReturn = _classTypes
                         .Where(classType => classType.Key == type)
                         .Select(classType => classType.Value)
                         .FirstOrDefault();

            return Tracer.LogExit(toReturn);
        }

        /// <summary>
        /// Scans every type in the executing assembly once; a type is registered when it carries
        /// StepCommandAttribute and derives from StepBase.
        /// </summary>
        static void GetAllStepCommandImplementingClasses()
        {
            if (_classTypes == null)
            {
                _classTypes = new Dictionary<StepType, ConstructorInfo>();

                foreach (Type classType in Assembly.GetExecutingAssembly().GetTypes())
                {
                    StepCommandAttribute attribute = ReflectionHelper.GetAttribute(classType, typeof(StepCommandAttribute)) as StepCommandAttribute;
                    if (attribute != null && HasValidBaseType(classType))
                    {

                        Type[] constructorParameters = new Type[] { typeof(Component), typeof(String) };
                        // GetConstructor returns null when the class has no public (Component,
                        // String) constructor; that null is stored, and ParseSteps later reports
                        // it as an unregistered type.
                        ConstructorInfo constructor = classType.GetConstructor(constructorParameters);

                        try
                        {
                            var message = string.Format("Adding step {0} ({1})", attribute.TypeId, attribute.StepType);
                            InvokeMessageRecieved(message);

                           Tracer.Log(message);
                            // Dictionary.Add throws ArgumentException when two classes declare the
                            // same StepType; the failure is logged and rethrown.
                            _classTypes.Add(attribute.StepType, constructor);
                        }
                        catch (ArgumentException)
                        {
                            Tracer.Log("Failed to add step {0} ({1})", attribute.TypeId, attribute.StepType);
                            throw;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Walks the base-type chain starting at the immediate base, so StepBase itself does not
        /// count, only classes that derive from it at any depth.
        /// </summary>
        private static bool HasValidBaseType(Type classType)
        {
            Type baseType = classType.BaseType;
            while (baseType != null)
            {
                if (baseType == typeof(StepBase))
                {
                    return true;
                }

                baseType = baseType.BaseType;
            }
            return false;
        }

        static void AddOutputParameters(StepBase stepBase, XPathNavigator navigator)
        {
            XPathNodeIterator outputIterator = navigator.Select("Output");
            // The Output block is used only when exactly one Output element is present; zero or
            // several are ignored.
            if (outputIterator.Count == 1)
            {
                outputIterator.MoveNext();
                if (outputIterator.Current.HasChildren)
                {
                    XPathNodeIterator outputValues = outputIterator.Current.SelectChildren("Property", string.Empty);
                    foreach (XPathNavigator node in outputValues)
                    {
                        OutputProperty property =
                        new OutputProperty
                        {
                            Id = node.GetAttribute("Id", String.Empty),
                            StepPath = node.GetAttribute("StepPath", String.Empty),
                            PropertyName = node.GetAttribute("PropertyName", String.Empty),
                            Value = node.GetAttribute("Value", String.Empty)
                        };

                        InvokeMessageRecieved("Adding output property: " + property.PropertyName);
                        stepBase.OutputProperties.Add(property);
    
                    }
                    // OutputPropertiesAdded is called once, after all properties are added, and
                    // only when Output has child nodes.
                    stepBase.OutputPropertiesAdded();
                }
            }
        }

        static void AddInputParameters(StepBase stepBase, XPathNavigator navigator)
        {
            XPathNodeIterator inputIterator = navigator.Select("Input");
            if (inputIterator.Count == 1)
            {
                inputIterator.MoveNext();
                if (inputIterator.Current.HasChildren)
                {
                    XPathNodeIterator inputValues = inputIterator.Current.SelectChildren("Property", String.Empty);
                    foreach (XPathNavigator node in inputValues)
                    {
                        // Each Input/Property element contributes its Id and Prompt attributes;
                        // InputParametersAdded follows once they are all added.
                        stepBase.InputProperties.Add(node.GetAttribute("Id", String.Empty), node.GetAttribute("Prompt", String.Empty));
                    }

                    stepBase.InputParametersAdded();
                }
            }
        }

        static void AddDependencySteps(StepBase stepBase, XPathNavigator navigator)
        {
            XPathNodeIterator dependsIterator = navigator.Select("DependsOn");
            if (dependsIterator.Count > 0)
            {
                dependsIterator.MoveNext();
                do
                {
                    String stepPath = dependsIterator.Current.GetAttribute("Step", String.Empty);
                    String validate = dependsIterator.Current.GetAttribute("ValidateOnSuccess", String.Empty);
                    String propOnly = dependsIterator.Current.GetAttribute("PropertiesOnly", String.Empty);

                    // Both flags default to false when absent, the opposite of ExecuteBefore and
                    // IsVisible.
                    Boolean validateBool = !string.IsNullOrEmpty(validate) && bool.Parse(validate);
                    Boolean propOnlyBool = !string.IsNullOrEmpty(propOnly) && bool.Parse(propOnly);

                        DependsOn depends = new DependsOn
                        {
                            StepPath = stepPath,
                            ValidateOnSuccess = validateBool,
                            PropertiesOnly = propOnlyBool
                        };

                        InvokeMessageRecieved("Adding dependency step: " + depends.StepPath);
                        stepBase.DependsOn.Add(depends);

                } while (dependsIterator.MoveNext());
            }
        }

        static void AddExecuteSteps(StepBase stepBase, XPathNavigator navigator)
        {
            XPathNodeIterator executeIterator = navigator.Select("Execute");
            if (executeIterator.Count > 0)
            {
                executeIterator.MoveNext();
                do
                {
                    String stepPath = executeIterator.Current.GetAttribute("Step", String.Empty);
                    String executeBefore = executeIterator.Current.GetAttribute("ExecuteBefore", String.Empty);
                    // ExecuteBefore defaults to true when absent; any other value goes through
                    // bool.Parse.
                    Boolean executeBeforeBool = string.IsNullOrEmpty(executeBefore) || bool.Parse(executeBefore);

                    StepExecute execute = new StepExecute
                                              {
                                                  StepPath = stepPath, 
                                                  ExecuteBefore = executeBeforeBool
                                              };

                    InvokeMessageRecieved("Adding execute step: " + execute.StepPath);
                    stepBase.ExecuteStep.Add(execute);

                } while (executeIterator.MoveNext());
            }
        }

        static void AddCustomProperties(StepBase stepBase, XPathNavigator navigator)
        {
            XPathNodeIterator customIterator = navigator.Select("CustomProperties");
            if (customIterator.Count > 0)
            {
                customIterator.MoveNext();
                // Only the first CustomProperties element is kept, stored as its full OuterXml,
                // including its own start and end tags.
                stepBase.CustomProperties = customIterator.Current.OuterXml;
                stepBase.CustomPropertiesAdded();
            }
        }

        static void AddAttributes(StepBase stepBase, XPathNavigator navigator)
        {
            if (navigator.HasAttributes)
            {
                navigator.MoveToFirstAttribute();
                do
                {
                    // Every step attribute except Id and Type, matched case-insensitively, is
                    // copied into Properties under its attribute name.
                    if (string.Compare(navigator.Name, "Id", StringComparison.OrdinalIgnoreCase) != 0 &&
                          string.Compare(navigator.Name, "Type", StringComparison.OrdinalIgnoreCase) != 0)
                        stepBase.Properties.Add(navigator.Name, navigator.Value);
          
                } while (navigator.MoveToNextAttribute());

                // PropertiesAdded runs whenever the element has at least one attribute, even if
                // all of them were Id or Type.
                stepBase.PropertiesAdded();

            }
        }

    }
}
