/*
 * Runs one command from the UI. It turns the startup arguments into a target and, optionally, a
 * parsed pipeline. It builds the wizard pages and keeps a generated PowerShell command line in
 * step with the target and the chosen command. It then runs that command against the target
 * computers. InitializeFromParameters must run first, because Target, _pipeline and
 * _currentCmdletSnapin set there are read by the wizard setup, the command-line text and the
 * execution. Execution starts when the execution page is displayed, and progress and failure
 * events are queued onto that page's dispatcher before they touch ExecutionResults.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Microsoft.PowerShell;
using Microsoft.Win32;
using Dalnovik.Adx.UI.PowerShellParser;
using Dalnovik.Diagnostics;
using Parser=Dalnovik.Adx.UI.PowerShellParser.Parser;

namespace Dalnovik.Adx.UI
{
	internal class ExecutionController : INotifyPropertyChanged
	{
		/// <summary>
		/// Created on first access of Instance.
		/// </summary>
		private static ExecutionController _instance;
		private Billboard _billboard;
		private Wizard _commandExecutionWizard;
		private string _currentCmdletSnapin;
		private CommandInstance _currentCommand;
		/// <summary>
		/// Captured in DisplayExecutionPage and used to queue command feedback onto the UI thread.
		/// </summary>
		private Dispatcher _dispatcher;
		private WizardPage _executionPage;
		private ExecutionResultList _executionResults;
		/// <summary>
		/// Parsed from the startup command line; element 1 is read as the cmdlet call throughout.
		/// It is reset to null when the commands page is displayed.
		/// </summary>
		private Pipeline _pipeline;
		/// <summary>
		/// Holds the target-plus-command text only; the public getter adds the snap-in statement in
		/// front.
		/// </summary>
		private string _powerShellCommandLine;
		private PowerShellHostExecutor _powerShellHostExecutor;
		private Target _target;

		internal MainWindow MainWindow { get; set; }

		#region INotifyPropertyChanged Members

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion

		public ExecutionResultList ExecutionResults
		{
			get { return _executionResults; }
			private set
			{
				_executionResults = value;
				OnPropertyChanged("ExecutionResults");
			}
		}

	    public string PowerShellCommandLine {
			// Prefixes the Add-PSSnapIn statement and a blank line, giving e.g. "Add-PSSnapIn
			// Caltafen.Adx, X -ErrorAction:0 \n\n<target> | <command>".
			get { return GetAddPsSnapinStatement() + " \n\n" + _powerShellCommandLine; }
			set
			{
				_powerShellCommandLine = value;
				OnPropertyChanged("PowerShellCommandLine");
			}
		}

		public Target Target
		{
			get { return _target; }
			private set
			{
				_target = value;
				// Subscribes so any change on the new target rebuilds the command line.
				_target.PropertyChanged += OnCurrentTargetChanged;
				OnPropertyChanged("Target");
			}
		}

		public CommandInstance CurrentCommand
		{
			get
			{
				// With no chosen command but a startup pipeline, the command is built lazily
				// through the setter, which also records the snap-in and subscribes to changes.
				// Errors are shown in a dialog and null is returned.
				if (_currentCommand == null && _pipeline != null)
				{
					try
					{
						CurrentCommand = GetCommandInstanceFromPipeline(_pipeline[1]);
						UpdatePowerShellCommandLine();
					}
					catch (Exception exception)
					{
						WpfErrorDialog.DisplayError(exception);
					}
				}

				return _currentCommand;
			}
			set
			{
				_currentCommand = value;
				// Replaces the snap-in found at startup with the one from the command definition;
				// UpdatePowerShellCommandLine also reads Target, so Target must already be set.
				_currentCmdletSnapin = _currentCommand.CommandDefinition.SnapIn;
				UpdatePowerShellCommandLine();
				OnPropertyChanged("CurrentCommand");
				_currentCommand.PropertyChanged += OnCurrentCommandChanged;
			}
		}

		public static ExecutionController Instance
		{
			get { return _instance ?? (_instance = new ExecutionController()); }
		}

		public static IEnumerable<string> LabelChars
		{
			// Upper-cased before splitting on commas; entries are not trimmed, so a space after a
			// comma stays part of the next entry.
			get { return Properties.Resources.UnavaliableLabelChars.ToUpperInvariant().Split(','); }
		}

		public static int BaseTabIndex
		{
			get { return 20; }
		}

		public Billboard Billboard
		{
			get { return _billboard ?? (_billboard = new Billboard()); }
		}

		#region Startup arguments handling

		/// <summary>
		/// Argument 0 is either the literal MAIN or a PowerShell command line; every later argument
		/// goes to Target.CreateTarget.
		/// </summary>
		public void InitializeFromParameters(string[] arguments)
		{
			Tracer.LogEntrance(arguments);

			if ((arguments.Length == 1) && arguments[0].StartsWith("@", StringComparison.OrdinalIgnoreCase))
			{
				// For @"C:\a.txt", both the @ and the quotes are stripped; the file is read as
				// UTF-8 with one argument per line, then deleted.
				string argFile = arguments[0].Substring(1);
				argFile = argFile.Trim('"');
				Tracer.Log("argFile: '{0}'", argFile);
				arguments = File.ReadAllLines(argFile, System.Text.Encoding.UTF8);
				File.Delete(argFile);
			}

			// Needs the command slot plus at least one target entry.
			if (arguments.Length < 2)
			{
				var exception = new ArgumentException("No computer selection supplied. The application must be started with a command line containing one or more distinguished names.");
				Tracer.LogExit(exception);
				throw exception;
			}

			const string PSCommandlineBase64 = "MAIN";
			string commandLine = arguments[0];
			// MAIN means no preselected command: _pipeline stays null and the user picks a command
			// in the wizard.
			if (String.Compare(commandLine, PSCommandlineBase64, StringComparison.OrdinalIgnoreCase) != 0)
			{
				_pipeline = Parser.ParsePowerShellCommandLine(arguments[0]);
				string cmdletName = _pipeline[1].Name;
				// Looks up HKLM\Software\Dalnovik\Caltafen Adx\Commands\<cmdlet>, value SnapIn; a
				// missing key or value gives null and falls back to the loaded command
				// definitions.
				string cmdletRegistryPath = String.Format(CultureInfo.InvariantCulture, @"HKEY_LOCAL_MACHINE\{0}\{1}", @"Software\Dalnovik\Caltafen Adx\Commands", cmdletName);
				var snapInName = (string) Registry.GetValue(cmdletRegistryPath, "SnapIn", null);
				if (String.IsNullOrEmpty(snapInName))
				{
					snapInName = LookupCmdletSnapin(cmdletName);
				}

				_currentCmdletSnapin = snapInName;
			}

			// Drops argument 0: three arguments give two target arguments, copied from index 1.
			var targetArguments = new string[arguments.Length - 1];
			Array.Copy(arguments, 1, targetArguments, 0, targetArguments.Length);
			Target = Target.CreateTarget(targetArguments, _pipeline);
			CommandFeedback.Register(OnPowerShellCommandFeedbackInvoke);
			Tracer.LogExit();
		}

		private static string LookupCmdletSnapin(string cmdletName)
		{
			Tracer.LogEntrance(cmdletName);
			// Matches case-insensitively; First throws InvalidOperationException when no
			// definition matches.
			CommandDefinition commandDefinition = (from c in CommandLoader.Instance.CommandDefinitions
												   where String.Compare(c.Name, cmdletName, StringComparison.OrdinalIgnoreCase) == 0
												   select c).First();
			if (commandDefinition == null)
			{
				throw new ArgumentException("No such cmdlet: " + cmdletName);
			}

			string retVal = commandDefinition.SnapIn;
			Tracer.LogExit(retVal);
			return retVal;
		}

		#endregion

		/// <summary>
		/// Null handlers are allowed, since adding null to an event does nothing. DataContext
		/// points at this controller so the page bindings reach its properties.
		/// </summary>
		private WizardPage AddWizardPage(Wizard wizard, WizardPage page, EventHandler<PageChangingEventArgs> movingToPrevious, EventHandler<PageChangingEventArgs> movingToNext, EventHandler<PageDisplayedEventArgs> displaying)
		{
			wizard.AddPage(page);

			page.DataContext = this;
			page.MovingToNext += movingToNext;
			page.MovingToPrevious += movingToPrevious;
			page.PageDisplayed += displaying;

			return page;
		}


		public void InitializeCommandExecutionWizard(Wizard executionWizard)
		{
			Tracer.LogEntrance(executionWizard);

			// Pages are built only once; a wizard that already has pages is left untouched.
			if (executionWizard.Pages.Count == 0)
			{
				_commandExecutionWizard = executionWizard;
				// Showing the command page drops the startup pipeline, so a later run uses
				// CurrentCommand rather than the parsed cmdlet call.
				AddWizardPage(executionWizard, new PageCommands(), null, null, (o, e) => _pipeline = null );
				WizardPage parameters = AddWizardPage(executionWizard, new PageParameters(), null, VerifyParameters, null);
				WizardPage confirmation;
				_executionPage = new PageExecution();
				// Page order is commands, parameters, an optional confirm page, then execution.
				// With a single computer, Next on the parameters page goes straight to execution
				// and is labelled Execute.
				if (Target.TargetsSingleComputer)
				{
					confirmation = _executionPage;
					parameters.SetNextButtonText("_Execute");
				}
				else
				{
					confirmation = AddWizardPage(executionWizard, new PageConfirm(), null, null, null);
				}

				// Moving back from the execution page asks to stop a running execution; displaying
				// the page starts a run.
				AddWizardPage(executionWizard, _executionPage, CancelExecution, null, (o, e) => DisplayExecutionPage(e.Page));

				try
				{
					// A startup pipeline skips the command and parameters pages and jumps to
					// confirmation, which is the execution page itself for a single computer.
					if (_pipeline == null)
					{
						executionWizard.DisplayFirstPage();
					}
					else
					{
						executionWizard.DisplayPage(confirmation);
					}
				}
				catch (Exception exception)
				{
					WpfErrorDialog.DisplayError(exception);
				}
			}

			Tracer.LogExit();
		}

		private void CancelExecution(object sender, PageChangingEventArgs e)
		{
			// The user declined to stop, so navigation is cancelled and the run continues.
			if (!StopExecution())
			{
				e.Cancel = true;
			}
		}

		private void VerifyParameters(object sender, PageChangingEventArgs e)
		{
			string errorMessage;
			// Invalid parameters keep the wizard on the parameters page.
			if (!AreCurrentParametersValid(out errorMessage))
			{
				e.Cancel = true;
				System.Windows.MessageBox.Show(MainWindow, Properties.Resources.ValidationMessageCustomPropertiesFileMissing, "Caltafen GPUpdate Professional", MessageBoxButton.OK, MessageBoxImage.Exclamation);
			}
		}

		private bool AreCurrentParametersValid(out string message)
		{
			bool valid = true;
			message = null;
			// Only checked when the command supports custom properties and a path was given; an
			// empty path passes.
			if (CurrentCommand.SupportsCustomComputerProperties && !String.IsNullOrEmpty(Target.CustomPropertyFile))
			{
				if (!File.Exists(Target.CustomPropertyFile))
				{
					valid = false;
					message = Properties.Resources.ValidationMessageCustomPropertiesFileMissing;
				}
			}

			return valid;
		}


		public bool StopExecution()
		{
			Tracer.LogEntrance();
			bool stopped = true;
			// When nothing is running, this counts as stopped. A null or false dialog result means
			// the run goes on.
			if ((_powerShellHostExecutor != null) && _powerShellHostExecutor.IsRunning)
			{
				var stopExecutionDialog = new StopExecutionDialog
											{
												Owner = MainWindow,
												ShowInTaskbar = false
											};
				bool? status = stopExecutionDialog.ShowDialog(_powerShellHostExecutor);
				stopped = (status.HasValue && status.Value);
			}

			Tracer.LogExit(stopped);
			return stopped;
		}

		internal void InitializeCommandExecution(CommandDefinition commandDefinintion)
		{
			Tracer.LogEntrance(commandDefinintion);
			// A disallowed command shows its reason and the wizard stays on the commands page.
			if (commandDefinintion.IsAllowedToRun)
			{
				CurrentCommand = new CommandInstance(commandDefinintion);
				_commandExecutionWizard.GoToNextPage();
			}
			else
			{
				System.Windows.MessageBox.Show(commandDefinintion.DisallowedReason);
			}

			Tracer.LogExit();
		}

		private void UpdatePowerShellCommandLine()
		{
			// The target's output is piped into the command: "<target text> | <command text>".
			PowerShellCommandLine = String.Format(CultureInfo.InvariantCulture, "{0} | {1}", Target.GetPowerShellCommandLine(), CurrentCommand.PowerShellCommandLine);
		}

		private void OnCurrentTargetChanged(object sender, PropertyChangedEventArgs e)
		{
			UpdatePowerShellCommandLine();
		}

		private void OnCurrentCommandChanged(object sender, PropertyChangedEventArgs e)
		{
			UpdatePowerShellCommandLine();
		}

		private void DisplayExecutionPage(FrameworkElement executionPage)
		{
			Tracer.LogEntrance(executionPage);

			_dispatcher = executionPage.Dispatcher;
			// The existing list is reused and cleared so bindings keep the same instance. One
			// entry per AD computer is added before the run so feedback can update it.
			if (ExecutionResults == null)
			{
				ExecutionResults = new ExecutionResultList();
			}
			else
			{
				ExecutionResults.ClearAll();
			}

			foreach (ADComputer adComputer in Target.ADComputers)
			{
				ExecutionResults.Add(new ExecutionResult(adComputer));
			}

			// The actual start is queued on the dispatcher from another thread, so it runs only
			// after this page-displayed handler has returned.
			var startExecutionThread = new Thread(StartExecution);
			startExecutionThread.Start();

			Tracer.LogExit();
		}

		private void OnPowerShellCommandFeedbackInvoke(object sender, AdxProgressEventArgs e)
		{
			// BeginInvoke queues the update on the UI thread without blocking the thread that
			// raised the feedback.
			_dispatcher.BeginInvoke(new EventHandler<AdxProgressEventArgs>(OnPowerShellCommandFeedback), sender, e);
		}

		private void OnPowerShellCommandFeedback(object sender, AdxProgressEventArgs e)
		{
			ExecutionResults.UpdateExecution(e);
		}

		private void StartExecution()
		{
			Thread.Sleep(100);
			_executionPage.Dispatcher.BeginInvoke(DispatcherPriority.Normal, new ThreadStart(StartExecutionDispatched));
		}

		private void StartExecutionDispatched()
		{
			string powerShellCommandLine = GetPowerShellExecutionCommandLine();
			// The command line holds no target part; the computers are passed to Start instead.
			_powerShellHostExecutor = new PowerShellHostExecutor(_currentCmdletSnapin, powerShellCommandLine);
			_powerShellHostExecutor.ExecutionFailed += OnPipeLineFailureDispatcher;
			_powerShellHostExecutor.Start(Target.ADComputers);
		}

		private void OnPipeLineFailureDispatcher(object sender, EventArgs e)
		{
			// Same marshalling as feedback; on failure, every result not yet completed is marked
			// failed.
			_executionPage.Dispatcher.BeginInvoke(new EventHandler(OnPipelineFailure), sender, e);
		}

		private void OnPipelineFailure(object sender, EventArgs e)
		{
			ExecutionResults.SetNonCompletedToFailed();
		}

		private string GetPowerShellExecutionCommandLine()
		{
			// While a startup pipeline is still in use and no command was built, the parsed cmdlet
			// call text is run directly.
			if ((_currentCommand == null) && (_pipeline != null))
			{
				return _pipeline[1].ToString();
			}

			return CurrentCommand.PowerShellCommandLine;
		}

		private void OnPropertyChanged(string property)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(property));
			}
		}

		private static CommandInstance GetCommandInstanceFromPipeline(CmdletCall cmdletCall)
		{
			Tracer.LogEntrance(cmdletCall);
			// If no definition matches, First throws; the CurrentCommand getter catches it and
			// shows it in a dialog.
			var commandDefinition = (from cmd in CommandLoader.Instance.CommandDefinitions
									 where String.Compare(cmd.Name, cmdletCall.Name, StringComparison.OrdinalIgnoreCase) == 0
									 select cmd).First();
			var retVal = new CommandInstance(commandDefinition, cmdletCall);
			Tracer.LogExit(retVal);
			return retVal;
		}

		private static ExecutionPolicy GetExecutionPolicy()
		{
			var powerShellRunspace = new RunspaceInvoke();
			// Takes the first result and casts its base object to the ExecutionPolicy enum.
			PSObject retVal = (powerShellRunspace.Invoke("Get-ExecutionPolicy")).First();
			return (ExecutionPolicy) retVal.BaseObject;
		}

		private static void SetExecutionPolicy(ExecutionPolicy signed)
		{
			var powershell = new RunspaceInvoke();
			System.Collections.IList result;
			// The enum name is appended, e.g. "Set-ExecutionPolicy -ExecutionPolicy:RemoteSigned".
			// Any collected error becomes an UnauthorizedAccessException carrying the first
			// error's text.
			powershell.Invoke("Set-ExecutionPolicy -ExecutionPolicy:" + signed, null, out result);
			if (result.Count != 0)
			{
				throw new UnauthorizedAccessException(result[0].ToString());
			}
		}

		public bool ScheduleCommand()
		{
			Tracer.LogEntrance();

			ExecutionPolicy executionPolicy = GetExecutionPolicy();
			// Any policy other than RemoteSigned or Unrestricted prompts the user; answering No
			// returns false before anything is scheduled.
			if ((executionPolicy != ExecutionPolicy.RemoteSigned) & (executionPolicy != ExecutionPolicy.Unrestricted))
			{
				MessageBoxResult result = System.Windows.MessageBox.Show(MainWindow, "The current PowerShell execution policy does not allow execution of local, unsigned, scripts.\r\nDo you wan't to set it to RemoteSigned?", "Invalid Execution Policy", MessageBoxButton.YesNo, MessageBoxImage.Exclamation);
				if (result == MessageBoxResult.No)
				{
					return false;
				}

				SetExecutionPolicy(ExecutionPolicy.RemoteSigned);
			}

			string targetParameters = Target.GetPowerShellCommandLine();
			string adxParameters = CurrentCommand.PowerShellCommandLine;
			// When the command has the PassThru switch, -PassThru is appended to the scheduled
			// parameters.
			if (CurrentCommand.HasSwitch("PassThru"))
			{
				adxParameters += " -PassThru";
			}

			List<string> snapIns = GetSnapInList();
			var scheduler = new Scheduler(CurrentCommand.Name, targetParameters, adxParameters, snapIns);
			var scheduleDialog = new ScheduleDialog(scheduler)
									{
										Owner = MainWindow,
										ShowInTaskbar = false
									};
			bool retVal = false;
			// The task is created only when the dialog returns true.
			bool? status = scheduleDialog.ShowDialog();
			if ((status.HasValue) && (status.Value))
			{
				scheduler.CreateTask();
				retVal = true;
			}

			return Tracer.LogExit(retVal);
		}

		private List<string> GetSnapInList()
		{
			// The fixed Caltafen.Adx snap-in comes first, then the current cmdlet's snap-in; both
			// feed the Add-PSSnapIn statement and the scheduler.
			return new List<string>
					{
						"Caltafen.Adx",
						_currentCmdletSnapin
					};
		}

		private string GetAddPsSnapinStatement()
		{
			// -ErrorAction:0 is SilentlyContinue, so a snap-in that is already loaded does not
			// stop the script. Example: "Add-PSSnapIn Caltafen.Adx, X -ErrorAction:0".
			string addStatement = String.Format(CultureInfo.InvariantCulture, "Add-PSSnapIn {0} -ErrorAction:0", String.Join(", ", GetSnapInList().ToArray()));
			return addStatement;
		}

		public void SaveCurrentCommandToFile(string fileName)
		{
			// Writes the full text, including the Add-PSSnapIn line, so the file carries its own
			// snap-in loading.
			File.WriteAllText(fileName, PowerShellCommandLine);
		}

		public void PinCurrentCommand(string displayName)
		{
			// Captures the current command and target together under the given display name.
			var pinnedCommand = new PinnedCommand(displayName, CurrentCommand, Target);
			PinningController.Instance.SavePinnedCommand(pinnedCommand);
		}
	}
}
