/*
 * Reads Control\TaskSequences.xml under an MDT root into MdtTaskSequenceInfo records and loads
 * each task sequence's ts.xml. It runs a fixed list of MdtUpdateBase patchers over the loaded XML
 * and writes the file back only when a patcher reports a change or a save is forced. The metadata
 * is read once, in the constructor, and reused by every later call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Dalnovik.Diagnostics;

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// Immutable record of one task sequence entry. FolderName holds the entry's ID, which names
    /// its folder under Control.
    /// </summary>
    public class MdtTaskSequenceInfo
    {
        public MdtTaskSequenceInfo(Guid id, string folderName, string name, string templateXml)
        {
            MdtGuid = id;
            FolderName = folderName;
            Name = name;
            TemplateXml = templateXml;
        }

        public Guid MdtGuid { get; private set; }
        public string FolderName { get; private set; }
        public string Name { get; private set; }
        public string TemplateXml { get; private set; }

        /// <summary>
        /// For example, Name "Deploy" with FolderName "DEP001" gives "Deploy (DEP001)". This form
        /// is used in log and error messages.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0} ({1})", Name, FolderName);
        }
    }

    public class MdtTaskSequencesUpdater
    {
        /// <summary>
        /// UTF-8 without a byte order mark, so saved ts.xml files do not gain a BOM.
        /// </summary>
        private static readonly Encoding TaskSequenceFileEncoding = new UTF8Encoding(false);

        private readonly string _mdtRoot;
        private readonly MdtTaskSequenceInfo[] _mdtTaskSequencesInfo;
        private readonly MdtUpdateBase[] _updaters;

        #region Constructors

        /// <summary>
        /// Default patchers, applied in this order to every task sequence.
        /// </summary>
        public MdtTaskSequencesUpdater(string mdtRoot)
            : this(mdtRoot, new MdtUpdateBase[]
            {
                new MdtUpdateIncludeAllDrivers(),
                new MdtUpdateWindowsUpdate(),
                new MdtEnableLockScreenFeature(),
                new MdtEditCaptureUserStateStep()
            })
        {

        }

        public MdtTaskSequencesUpdater(string mdtRoot, MdtUpdateBase[] updaters)
        {
            _mdtRoot = mdtRoot;
            // ToArray runs the lazy query here. Errors from an entry, such as a bad guid, surface
            // from the constructor.
            _mdtTaskSequencesInfo = LoadTaskSequenceMetadata().ToArray();
            _updaters = updaters;
        }

        #endregion

        private string ControlPath
        {
            get
            {
                return Path.Combine(_mdtRoot, "Control");
            }
        }

        private string TaskSequencesDefinitionFileName
        {
            get
            {
                return Path.Combine(ControlPath, "TaskSequences.xml");
            }
        }

        /// <summary>
        /// Gets all task sequences found in Control\TaskSequences.xml
        /// </summary>
        public IEnumerable<MdtTaskSequenceInfo> MdtTaskSequencesInfo
        {
            get { return _mdtTaskSequencesInfo; }
        }

        /// <summary>
        /// Gets task sequences which use CaltafenClient.xml template found in Control\TaskSequences.xml
        /// </summary>
        public IEnumerable<MdtTaskSequenceInfo> CaltafenDeploymentMdtTaskSequencesInfo
        {
            // Keeps only entries whose template is CaltafenClient.xml, compared ordinally and
            // ignoring case.
            get { return _mdtTaskSequencesInfo.Where(task => task.TemplateXml.Equals("CaltafenClient.xml", StringComparison.OrdinalIgnoreCase)); }
        }

        public string GetTaskSequenceFileName(MdtTaskSequenceInfo mdtTaskSequenceInfo)
        {
            // For example, root D:\MDT and FolderName DEP001 give D:\MDT\Control\DEP001\ts.xml.
            string filePath = Path.Combine(ControlPath, Path.Combine(mdtTaskSequenceInfo.FolderName, "ts.xml"));
            return filePath;
        }

        public XElement LoadTaskSequence(MdtTaskSequenceInfo mdtTaskSequenceInfo)
        {
            string fileName = GetTaskSequenceFileName(mdtTaskSequenceInfo);

            Tracer.Log("Loading '{0}'.", fileName);

            XElement root = XElement.Load(fileName);
            return root;
        }

        private void SaveTaskSequence(MdtTaskSequenceInfo mdtTaskSequenceInfo, XElement root)
        {
            string fileName = GetTaskSequenceFileName(mdtTaskSequenceInfo);

            Tracer.Log("Saving '{0}'.", fileName);

            // Two-space indentation, with attributes kept on the element's own line.
            var xmlWriterSettings = new XmlWriterSettings()
            {
                Encoding = TaskSequenceFileEncoding,
                Indent = true,
                IndentChars = "  ",
                ConformanceLevel = ConformanceLevel.Document,
                NewLineOnAttributes = false
            };
            // Disposing the writer flushes it, so the file is complete once the using block ends.
            using (var xmlWriter = XmlWriter.Create(fileName, xmlWriterSettings))
            {
                root.Save(xmlWriter);
            }
        }

        private static MdtTaskSequenceInfo CreateTaskSequenceInfoFromNode(XElement node)
        {
            // The guid attribute maps to MdtGuid, ID to FolderName, Name to Name, and
            // TaskSequenceTemplate to TemplateXml. A missing element casts to null, and a missing
            // guid makes the Guid constructor throw.
            return new MdtTaskSequenceInfo(new Guid((string)node.Attribute("guid")),
                                           (string)node.Element("ID"),
                                           (string)node.Element("Name"),
                                           (string)node.Element("TaskSequenceTemplate"));
        }



        private IEnumerable<MdtTaskSequenceInfo> LoadTaskSequenceMetadata()
        {
            // An empty result is returned when the definition file is absent, so the updater then
            // sees no task sequences.
            IEnumerable<MdtTaskSequenceInfo> result = new MdtTaskSequenceInfo[0];

            if (!File.Exists(TaskSequencesDefinitionFileName))
                return result;

            try
            {
                XElement mdtTaskSequences = XElement.Load(TaskSequencesDefinitionFileName);
                // Only a missing file or folder is caught. Malformed XML from Load propagates, and
                // the per-node conversion runs later, when the caller enumerates.
                result = mdtTaskSequences.Descendants("ts").Select(node => CreateTaskSequenceInfoFromNode(node));
                return result;
            }
            catch (FileNotFoundException)
            {
                return result;
            }
            catch (DirectoryNotFoundException)
            {
                return result;
            }
        }

        /// <summary>
        /// Updates the task sequence.
        /// </summary>
        /// <param name="taskSequence">The task sequence definition.</param>
        /// <returns>
        ///   <c>true</c> if the task sequence definition was updated and you need to save it; otherwise, <c>false</c>.
        /// </returns>
        public bool UpdateTaskSequence(XContainer taskSequence)
        {
            bool needsSave = false;
            // Every patcher runs, even after an earlier one reports a change. For example, results
            // false, true, false give true.
            foreach (var updater in _updaters)
            {
                bool result = updater.Update(taskSequence);
                needsSave = needsSave ? true : result;
            }

            return needsSave;
        }

        /// <summary>
        /// Determines whether the task sequence needs to be updated and saved.
        /// </summary>
        /// <param name="taskSequenceInfo">The task sequence info.</param>
        /// <returns>
        ///   <c>true</c> if the task needs update; otherwise, <c>false</c>.
        /// </returns>
        public bool GetNeedsUpdate(MdtTaskSequenceInfo taskSequenceInfo)
        {
            // The changes are made to an in-memory copy that is then discarded. This only answers
            // whether Update would save.
            XElement taskSequence = LoadTaskSequence(taskSequenceInfo);
            bool needsSave = UpdateTaskSequence(taskSequence);
            return needsSave;
        }

        public bool Update(MdtTaskSequenceInfo taskSequenceInfo, bool forceSaveEvenIfNotChanged = false)
        {
            XElement taskSequence = LoadTaskSequence(taskSequenceInfo);
            bool needsSave = UpdateTaskSequence(taskSequence);

            // A forced save rewrites the file unchanged. The return value still reports only
            // whether a patcher changed anything.
            if (needsSave || forceSaveEvenIfNotChanged)
            {
                Tracer.Log("Saving task sequence '{0}' after update", taskSequenceInfo);
                SaveTaskSequence(taskSequenceInfo, taskSequence);
            }
            else
            {

                Tracer.Log("Task sequence '{0}' was not modified, so no need to save", taskSequenceInfo);
            }
            return needsSave;
        }
    }
}
