/*
 * Builds a PowerShell script from a template beside the running assembly and registers a Windows
 * scheduled task that runs it. The script is regenerated at construction and whenever LogPath
 * changes, which replaces any text set directly on Script. A non-empty log path selects the
 * logging template and fills its log placeholder; otherwise the no-log template is used. In both
 * cases the snap-in list, target command and action command placeholders are filled. CreateTask
 * writes whatever text Script holds at that moment to ScriptPath.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Reflection;
using Dalnovik.Diagnostics;
using Dalnovik.Scheduling;

namespace Dalnovik.Adx.UI
{
    public class Scheduler : INotifyPropertyChanged
    {
        private const string ScheduleScriptNoLogTemplatePath = @"templates\ScheduleScriptNoLog.ps1";
        private const string ScheduleScriptTemplatePath = @"templates\ScheduleScript.ps1";

        /// <summary>
        /// Fixed inputs reused on every regeneration of the script.
        /// </summary>
        readonly string _cmdletName;
        readonly string _executionCommandLine;
        readonly List<string> _snapIns;
        readonly string _targetCommandLine;

        string _logPath;
        string _script;

        public Scheduler(string cmdletName, string targetCommandLine, string executionCommandLine, List<string> snapIns)
        {
            Tracer.LogEntrance(targetCommandLine, executionCommandLine, snapIns);
            _cmdletName = cmdletName;
            _targetCommandLine = targetCommandLine;
            _executionCommandLine = executionCommandLine;
            _snapIns = snapIns;
            // Script is filled at construction from the no-log template, since LogPath is still
            // null. A missing template file makes File.ReadAllText throw here.
            UpdateScript();
            Tracer.LogExit();
        }

        public string LogPath
        {
            get { return _logPath; }
            set
            {
                // Regenerates the script only on an actual change of value.
                if (value != _logPath)
                {
                    _logPath = value;
                    OnPropertyChanged("LogPath");
                    UpdateScript();
                }
            }
        }

        /// <summary>
        /// Must be set before CreateTask, which deletes and then writes this file.
        /// </summary>
        public string ScriptPath { get; set; }

        private static string PowerShellPath
        {
            get
            {
                Tracer.LogEntrance();
                // Reads the PowerShell install folder from the machine registry. When the value is
                // absent the result stays null and no executable name is appended.
                var path = (string)Microsoft.Win32.Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Microsoft\\PowerShell\\1\\PowerShellEngine", "ApplicationBase", null);
                if (path != null) path = Path.Combine(path, "PowerShell.exe");
                Tracer.LogExit(path);
                return path;
            }
        }

        public string Script
        {
            get { return _script; }
            set
            {
                if (value != _script)
                {
                    _script = value;
                    OnPropertyChanged("Script");
                }
            }
        }

        /// <summary>
        /// Tests only that the logging template exists; the no-log template is not checked.
        /// </summary>
        public static bool IsSchedulingSupported
        {
            get
            {
                string currentPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                return File.Exists(Path.Combine(currentPath, ScheduleScriptTemplatePath));
            }
        }

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        private void UpdateScript()
        {
            Script = GenerateScript();
        }

        private string GenerateScript()
        {
            Tracer.LogEntrance();
            // For example, snap-ins A and B become "A,B", and an empty list gives an empty string.
            string snapIN = string.Join(",", _snapIns.ToArray());

            string script;
            string currentPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (!string.IsNullOrEmpty(LogPath))
            {
                script = File.ReadAllText(Path.Combine(currentPath, ScheduleScriptTemplatePath));
                // Placeholders are replaced literally, with no quoting or escaping of the inserted
                // text.
                script = script.Replace("<logFile>", LogPath);
            }
            else
            {
                script = File.ReadAllText(Path.Combine(currentPath, ScheduleScriptNoLogTemplatePath));
            }

            script = script.Replace("<snapIn>", snapIN);
            script = script.Replace("<targetCmd>", _targetCommandLine);
            script = script.Replace("<actionCmd>", _executionCommandLine);
            Tracer.LogExit(script);
            return script;
        }

        /// <summary>
        /// Creates a scheduled task.
        /// </summary>
        public void CreateTask()
        {
            Tracer.LogEntrance();
            // Deleting and then writing leaves the file holding exactly the current Script text.
            File.Delete(ScriptPath);
            File.WriteAllText(ScriptPath, Script);
            // Program and script paths are each wrapped in double quotes so a path with spaces
            // stays one argument.
            string programPath = string.Format(CultureInfo.InvariantCulture, "\"{0}\"", PowerShellPath);
            string parameters = string.Format(CultureInfo.InvariantCulture, "\"{0}\"", ScriptPath);
            // A fresh Guid at the end gives each created task a distinct name, even for the same
            // cmdlet.
            string taskName = string.Format(CultureInfo.InvariantCulture, "{0} - {1} {2}", "Caltafen GPUpdate Professional", _cmdletName, Guid.NewGuid());

            var scheduler = new WindowsTaskScheduler();
            Task task = scheduler.CreateNewTask(taskName);
            task.Program = programPath;
            task.Parameters = parameters;
            task.PrivateData = "Caltafen GPUpdate Professional";
            // The task is saved before Edit is called on it.
            task.Save();
            task.Edit();
            Tracer.LogExit();
        }

        private void OnPropertyChanged(string property)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(property));
        }
    }
}
