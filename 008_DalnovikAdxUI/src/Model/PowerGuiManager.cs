/*
 * Opens a PowerShell script in the PowerGUI script editor when a Windows Installer product related
 * to the PowerGUI upgrade code is found, and otherwise shows a modal download dialog. Before
 * launching, it takes the snap-in names from the script's first Add-PsSnapIn command and adds
 * those not already listed under the "PowerShell Engine Wrapper" container of the user's PowerGUI
 * XML settings. It does this by copying the settings file node by node into a side file, inserting
 * new item elements, and copying that file back. The script goes into a temporary .ps1 file whose
 * quoted path is passed to the editor executable in the product's install folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Xml;
using Dalnovik.Adx.UI.View;
using Dalnovik.Setup.Msi;

namespace Dalnovik.Adx.UI.Model
{
    /// <summary>
    /// Tools for PowerGUI usage.
    /// </summary>
    internal static class PowerGuiManager
    {
        /// <summary>
        /// The <see cref="Guid"/> used by Quest for PowerGUI upgrades.
        /// </summary>
        private const string PowerGuiUpgradeCode = "FCD94F6A-60AA-4E61-A27B-6344C59938AD";

        /// <summary>
        /// The installed PowerGUI product code.
        /// </summary>
        private static Guid? _powerGuiProductCode;

        /// <summary>
        /// Gets a value indicating whether PowerGUI is installed or not.
        /// </summary>
        private static bool IsPowerGuiInstalled { get { return PowerGuiProductCode != Guid.Empty; } }

        /// <summary>
        /// Gets the installed PowerGUI product code.
        /// </summary>
        private static Guid PowerGuiProductCode
        {
            get
            {
                // The lookup runs only once; afterwards the field holds the first related product
                // or Guid.Empty, so a missing installation is remembered too and not searched for
                // again.
                if (!_powerGuiProductCode.HasValue)
                {
                    _powerGuiProductCode = Guid.Empty;
                    // The break keeps just the first product the enumeration yields and ignores
                    // any others.
                    foreach (Guid product in WindowsInstallerProduct.FindRelatedProducts(new Guid(PowerGuiUpgradeCode)))
                    {
                        _powerGuiProductCode = product;
                        break;
                    }
                }

                return _powerGuiProductCode.Value;
            }
        }

        /// <summary>
        /// Edits the script in PowerGUI or offer to install it.
        /// </summary>
        /// <param name="script">The script to display in the PowerGUI script editor.</param>
        public static void EditScriptOrInstall(string script)
        {
            // Reading IsPowerGuiInstalled triggers the cached product lookup on first use.
            if (IsPowerGuiInstalled)
            {
                EditScript(script);
            }
            else
            {
                DisplayPowerGuiDownloadDialog();
            }
        }

        /// <summary>
        /// Displays the PowerGUI download <see cref="Window"/>.
        /// </summary>
        private static void DisplayPowerGuiDownloadDialog()
        {
            var powerGuiDownloadDialog = new PowerGuiDownloadDialog();
            // Setting Owner to the main window makes the dialog modal over it; ShowDialog blocks
            // until the dialog closes.
            powerGuiDownloadDialog.Owner = Application.Current.MainWindow;
            powerGuiDownloadDialog.ShowDialog();
        }

        /// <summary>
        /// Edits the script in PowerGUI.
        /// </summary>
        /// <param name="script">The script to edit.</param>
        private static void EditScript(string script)
        {
            // Only the first match is used, case-insensitively; group 1 captures each run of
            // characters other than hyphen, comma and space, so "Add-PsSnapIn A, B" yields the
            // captures "A" and "B".
            Match match = Regex.Match(script, @"Add-PsSnapIn (?:(?:[, ]*)?([^-, ]+)*)+", RegexOptions.IgnoreCase);
            if (match.Success)
            {
                // Captures holds every repetition of group 1, not just the last, which is why it
                // is read instead of the group's Value.
                var snapins = from c in match.Groups[1].Captures.Cast<Capture>()
                              select c.Value;
                PatchSettings(snapins.ToArray());
            }

            // The editor is started whether or not the settings were patched.
            StartPowerGui(script);
        }

        private static void PatchSettings(IEnumerable<string> snapins)
        {
            // If AppData is unset or the settings file is absent, patching is skipped silently and
            // the script still opens.
            var envAppData = Environment.GetEnvironmentVariable("AppData");
            if (envAppData == null)
            {
                return;
            }

            var pgDir = Path.Combine(envAppData, @"Quest Software\PowerGUI");
            var cfgFile = Path.Combine(pgDir, "Quest.PowerGui.xml");
            if (!File.Exists(cfgFile))
            {
                return;
            }

            // The side file sits beside the settings file with "patched.xml" appended to its full
            // name, giving "Quest.PowerGui.xmlpatched.xml".
            var patchedFile = cfgFile + "patched.xml";

            using (FileStream configStream = File.OpenRead(cfgFile))
            {
                // GetCurrentSnapIns leaves the stream open, and rewinding to position 0 lets the
                // second reader start again from the beginning.
                var currentSnapins = GetCurrentSnapIns(configStream);
                configStream.Position = 0;

                // The set drops duplicates, and ExceptWith removes names already configured using
                // the default case-sensitive comparison; for example, script names A, B, A with B
                // configured leave {A}. If nothing new remains, the file is left untouched.
                var loadedSnapins = new HashSet<string>(snapins);
                loadedSnapins.ExceptWith(currentSnapins);

                if (loadedSnapins.Count == 0)
                {
                    return;
                }

                using (var reader = new XmlTextReader(configStream))
                {
                    // With no resolver, the reader does not fetch external resources while
                    // copying.
                    reader.XmlResolver = null;
                    WriteNewDocument(reader, loadedSnapins, patchedFile);
                }
            }

            // The copy runs only after both using blocks have closed the source stream, because it
            // overwrites that same file; commands.xml is then deleted and the side file removed.
            File.Copy(patchedFile, cfgFile, true);
            File.Delete(Path.Combine(pgDir, "commands.xml"));
            File.Delete(patchedFile);
        }

        private static void WriteNewDocument(XmlReader reader, IEnumerable<string> set, string patchedFilename)
        {
            var settings = new XmlWriterSettings
            {
                Encoding = Encoding.UTF8
            };

            using (XmlWriter writer = XmlWriter.Create(patchedFilename, settings))
            {
                // Each node is copied before it is inspected. Once the container start tag is
                // seen, the next node named "items" has its start tag already written, so the new
                // items become its first children; clearing the flag means only one items element
                // receives them.
                bool loaded = false;
                while (reader.Read())
                {
                    WriteCurrentNode(reader, writer);

                    if (reader.NodeType == XmlNodeType.Element
                        && (reader.LocalName == "container" && reader.GetAttribute("name") == "PowerShell Engine Wrapper"))
                    {
                        loaded = true;
                    }
                    else if (loaded && reader.LocalName == "items")
                    {
                        foreach (string item in set)
                        {
                            WriteItem(writer, item);
                        }

                        loaded = false;
                    }
                }
            }
        }

        /// <summary>
        /// This uses the same container-then-items flag logic as WriteNewDocument, collecting each
        /// item's name attribute until the closing items tag.
        /// </summary>
        private static IEnumerable<string> GetCurrentSnapIns(Stream stream)
        {
            var loadedSnapins = new List<string>();

            var readerSettings = new XmlReaderSettings { CloseInput = false };
            using (XmlReader reader = XmlReader.Create(stream, readerSettings))
            {
                bool alreadyLoaded = false;
                bool loading = false;
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element
                        && (reader.LocalName == "container" && reader.GetAttribute("name") == "PowerShell Engine Wrapper"))
                    {
                        alreadyLoaded = true;
                    }
                    else if (alreadyLoaded && reader.LocalName == "items")
                    {
                        loading = true;
                    }
                    else
                    {
                        if (loading && reader.LocalName == "item")
                        {
                            loadedSnapins.Add(reader.GetAttribute("name"));
                        }

                        if (loading && (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "items"))
                        {
                            // Reading stops once the list closes, so the rest of the document is
                            // not parsed.
                            break;
                        }
                    }
                }
            }

            return loadedSnapins;
        }

        /// <summary>
        /// Empty elements report no separate EndElement node, so they are closed right after their
        /// attributes. Explicit end tags are always written in full, which keeps the copy's element
        /// shapes matching the source.
        /// </summary>
        private static void WriteCurrentNode(XmlReader reader, XmlWriter writer)
        {
            switch (reader.NodeType)
            {
                case XmlNodeType.Element:
                    {
                        writer.WriteStartElement(reader.Prefix, reader.LocalName, reader.NamespaceURI);
                        // The second argument true copies default attributes from the reader as
                        // well.
                        writer.WriteAttributes(reader, true);
                        if (reader.IsEmptyElement)
                        {
                            writer.WriteEndElement();
                        }
                    }

                    break;

                case XmlNodeType.Text:
                    writer.WriteString(reader.Value);
                    break;

                case XmlNodeType.Whitespace:
                case XmlNodeType.SignificantWhitespace:
                    writer.WriteWhitespace(reader.Value);
                    break;

                case XmlNodeType.CDATA:
                    writer.WriteCData(reader.Value);
                    break;

                case XmlNodeType.EntityReference:
                    writer.WriteEntityRef(reader.Name);
                    break;

                case XmlNodeType.ProcessingInstruction:
                case XmlNodeType.XmlDeclaration:
                    writer.WriteProcessingInstruction(reader.Name, reader.Value);
                    break;

                case XmlNodeType.DocumentType:
                    writer.WriteDocType(reader.Name, reader.GetAttribute("PUBLIC"), reader.GetAttribute("SYSTEM"), reader.Value);
                    break;

                case XmlNodeType.Comment:
                    writer.WriteComment(reader.Value);
                    break;

                case XmlNodeType.EndElement:
                    writer.WriteFullEndElement();
                    break;
            }
        }

        private static void WriteItem(XmlWriter writer, string value)
        {
            // Each new item starts on a new line indented by eight spaces and gets a freshly
            // generated GUID as its id.
            writer.WriteWhitespace("\r\n        ");
            writer.WriteStartElement("item");
            writer.WriteAttributeString("id", Guid.NewGuid().ToString());
            writer.WriteAttributeString("name", value);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Starts PowerGUI with the given script in the editor.
        /// </summary>
        /// <param name="script">The script to edit.</param>
        private static void StartPowerGui(string script)
        {
            var installPath = GetProductInstallPath(PowerGuiProductCode);
            var path = Path.Combine(installPath, @"Quest.PowerGUI.ScriptEditor.exe");
            // GetTempFileName creates an empty file; the script is written to that name plus
            // ".ps1", and the empty original is deleted. The path is quoted so that spaces in it
            // survive as a single argument.
            var tempName = Path.GetTempFileName();
            var tempFilename = tempName + ".ps1";
            File.Delete(tempName);
            File.WriteAllText(tempFilename, script);

            Process.Start(path, string.Format(CultureInfo.InvariantCulture, "\"{0}\"", tempFilename));
        }

        /// <summary>
        /// Gets the install path of a product given its <paramref name="code"/>.
        /// </summary>
        /// <param name="code">The product <see cref="Guid"/>.</param>
        /// <returns>The <see cref="string"/> containing the product install path.</returns>
        private static string GetProductInstallPath(Guid code)
        {
            // The install path comes from the Windows Installer record for the given product code.
            var product = new WindowsInstallerProduct(code);
            return product.InstallPath;
        }
    }
}
