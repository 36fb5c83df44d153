/*
 * Asks the user for a local folder and shares it on this computer under the configured name, with
 * read permission for Everyone. It then stores the share's UNC path in the "Share" input property
 * and copies the files listed in the step's custom XML into that folder. Execute drives this flow;
 * CopyFiles calls ParseFiles, which fills _files once from CustomProperties and resolves each path
 * against Settings.ProductsRootFolder. Validate only returns _shareCreated, which is set after
 * both sharing and copying succeed, so it is false on a fresh instance.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Xml;
using Dalnovik.Diagnostics;
using Dalnovik.Extensions;
using Dalnovik.Identity;
using Dalnovik.Net;
using Dalnovik.SetupAssistant.ViewModel;
using Dalnovik.SetupAssistant.Model.Steps;

namespace Dalnovik.SetupAssistant.Model
{
    [StepCommand(StepType.CreateShare)]
    internal class CreateShareCommand : StepBase
    {
        #region Fields
        /// <summary>
        /// Filled on first use by ParseFiles; null means the custom XML has not been parsed yet.
        /// </summary>
        private Collection<CopyFileInformation> _files;
        /// <summary>
        /// Set only after the share is created and every file has been copied; Validate returns
        /// this flag.
        /// </summary>
        private bool _shareCreated;

        #endregion Fields

        #region Constructors

        #region Constructor

        public CreateShareCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
        }

        #endregion Constructor

        #endregion Constructors

        #region Properties

        private string ShareName
        {
            get { return InputProperties["Name"]; }
        }

        private string ShareDescription
        {
            // A null description becomes an empty string before it is passed to CreateShare.
            get { return InputProperties["ShareDescription"] ?? string.Empty;}
        }

        public string Share
        {
            get { return InputProperties["Share"]; }
            set { InputProperties["Share"] = value; }
        }

        #endregion Properties

        #region Methods

        protected internal override void Execute()
        {
            // Ask for folder
            var folder = VMServices.AskForFolder("Select a local path to create the share for.", true);
            // Only a folder on the local computer can be shared, so a UNC selection is rejected
            // and the step ends without a share.
            if(StringExtension.IsUncPath(folder))
            {
                VMServices.DisplayError("You have to select a folder on the local computer. You cannot select a share", "Invalid path");
                return;
            }

            // An empty selection creates nothing, so _shareCreated stays false and Validate fails.
            if(string.IsNullOrEmpty(folder) == false)
            {
                try
                {
                    Dalnovik.Net.Share.CreateShare(LocalComputerInformation.FlatName, folder, ShareName, ShareDescription, false, new List<SharePermissionEntry> {new SharePermissionEntry(string.Empty, "Everyone", Dalnovik.Net.Share.SharePermissions.Read, true)});
                    // With flat name SRV01 and share name Setup, this stores \\SRV01\Setup.
                    InputProperties["Share"] = String.Format(CultureInfo.InvariantCulture, @"\\{0}\{1}", LocalComputerInformation.FlatName, ShareName);

                    // Copy the prerequisites to the new share
                    CopyFiles(folder);

                    _shareCreated = true;
                }
                catch (Win32Exception e)
                {
                    // Error code 2118 is reported as an existing share, and any other code is
                    // shown as a number. Only Win32Exception is handled here, so exceptions thrown
                    // while copying files propagate out of Execute.
                    string message = (e.ErrorCode == 2118) ? String.Format(CultureInfo.InvariantCulture, "Error creating network share '{0}'. The share already exists.", ShareName) : String.Format(CultureInfo.InvariantCulture, "An error occurred when creating share. Error code is '{0}'", e.ErrorCode) ;
                    VMServices.DisplayError(message, "Failed to Create Share");
                }
            }
        }
        protected internal override bool Validate()
        {
            return _shareCreated;
        }

        private void CopyFiles(string targetFolder)
        {
            Tracer.LogEntrance(targetFolder);
            ParseFiles();

            foreach (CopyFileInformation file in _files)
            {
                Tracer.Log("Copying file: " + file);
                try
                {
                    var toFile = Path.Combine(targetFolder, Path.GetFileName(file.FilePath));
                    // A file is copied when overwriting is allowed or when the target does not
                    // exist yet. For example, with OverwriteExisting false and an existing target,
                    // the file is skipped.
                    if((file.OverwriteExisting == false && File.Exists(toFile) == false)
                       || file.OverwriteExisting)
                    {
                        // Passing true is harmless because the condition above already skipped
                        // existing targets when overwriting is off.
                        File.Copy(file.FilePath, toFile, true);
                    }
                }
                catch (Exception e)
                {
                    // The first failing copy stops the loop; files after it are not copied and
                    // _shareCreated is never set.
                    Tracer.LogExit(e);
                    throw;
                }
            }

            Tracer.LogExit();
        }

        private void ParseFiles()
        {
            Tracer.LogEntrance();

            // Parsing happens only once per instance, so later calls reuse the same list.
            if (_files == null)
            {
                _files = new Collection<CopyFileInformation>();

                if (!String.IsNullOrEmpty(CustomProperties))
                {
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.LoadXml(CustomProperties);
                    // "//File" matches File elements at any depth in the custom XML.
                    XmlNodeList xFiles = xDoc.SelectNodes("//File");
                    foreach (XmlElement file in xFiles)
                    {
                        // Parse from the temporary folder of the Setup Assistant not the output folder
                        var path = Path.Combine(Settings.ProductsRootFolder, file.GetAttribute("Path"));
                        // OverwriteExisting defaults to true when the attribute is absent.
                        // Boolean.Parse accepts only true or false in any letter case and throws
                        // otherwise.
                        var overwriteExisting = true;
                        if(file.HasAttribute("OverwriteExisting"))
                        {
                            overwriteExisting = Boolean.Parse(file.GetAttribute("OverwriteExisting"));
                        }
                        _files.Add(new CopyFileInformation(path, overwriteExisting));
                        Tracer.Log("Found file to copy:" + path);
                    }
                }
            }

            Tracer.LogExit();
        }

        #endregion Methods
    }
}
