/*
 * Copies a list of files from the setup assistant's products folder into a target folder. Execute
 * parses the File entries in CustomProperties into _files once, copies each one into RootFolder
 * (TargetPath with environment variables expanded), and then sets _filesCopied. Validate first
 * reloads TargetPath from the output property and then returns the flag, which stays false until
 * Execute finishes without an exception.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Xml;
using Dalnovik.Diagnostics;
using Dalnovik.Extensions;

namespace Dalnovik.SetupAssistant.Model.Steps
{
    [StepCommand(StepType.CopyFiles)]
    public class CopyFilesCommand : StepBase
    {
        #region Fields
        private Collection<String> _files;
        private bool _filesCopied;

        #endregion Fields

        #region Constructors

        #region Constructor

        public CopyFilesCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
        }

        #endregion Constructor

        #endregion Constructors

        #region Properties

        private string TargetPath
        {
            get { return InputProperties["TargetPath"]; }
            set { InputProperties["TargetPath"] = value; }
        }

        private string RootFolder
        {
            // Expanded again on every read. For example, %ProgramData%\Tools becomes the full
            // path, while unknown variables are left as written.
            get { return Environment.ExpandEnvironmentVariables(TargetPath); }
        }

        #endregion Properties

        #region Methods

        protected internal override void Execute()
        {
            Tracer.LogEntrance();
            ParseFiles();
            CopyFiles();
            _filesCopied = true;
            Tracer.LogExit();
        }

        private void CopyFiles()
        {
            Tracer.LogEntrance(RootFolder);

            // Missing local folders are created. For a UNC target no directory is created, so the
            // folder must already exist.
            if (!RootFolder.IsUncPath() && !Directory.Exists(RootFolder))
            {
                Directory.CreateDirectory(RootFolder);
            }

            foreach (String file in _files)
            {
                Tracer.Log("Copying file: " + file);
                try
                {
                    // Only the file name is kept, so two sources with the same name in different
                    // folders land on the same target and the later one overwrites the earlier.
                    File.Copy(file, Path.Combine(RootFolder, Path.GetFileName(file)), true);
                }
                catch (Exception e)
                {
                    // The first failure ends the loop and propagates, so _filesCopied is not set.
                    Tracer.LogExit(e);
                    throw;
                }
            }

            Tracer.LogExit();
        }

        private void ParseFiles()
        {
            Tracer.LogEntrance();

            // Parsing happens once per instance; a repeated Execute copies the same list again.
            if (_files == null)
            {
                _files = new Collection<String>();

                if (!String.IsNullOrEmpty(CustomProperties))
                {
                    XmlDocument xDoc = new XmlDocument();
                    xDoc.LoadXml(CustomProperties);

                    XmlNodeList xFiles = xDoc.SelectNodes("//File");
                    foreach (XmlElement file in xFiles)
                    {
                        // Parse from the temporary folder of the setup assistant
                        var path = Path.Combine(Settings.ProductsRootFolder, file.GetAttribute("Path"));
                        _files.Add(path);
                        Tracer.Log("Found file to copy:" + path);
                    }
                }
            }

            Tracer.LogExit();
        }

        protected internal override bool Validate()
        {
            Tracer.LogEntrance();
            // Replaces the input TargetPath with the output property value, so any later Execute
            // copies to that path.
            TargetPath = GetOutputProperty("TargetPath");
            Tracer.Log("TargetPath: " + TargetPath);
            return Tracer.LogExit(_filesCopied);
        }

        #endregion Methods
    }
}
