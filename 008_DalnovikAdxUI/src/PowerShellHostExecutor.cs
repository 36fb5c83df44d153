/*
 * Runs a snap-in command over a set of AD computers in its own runspace without blocking the
 * caller. The constructor opens the runspace, loads the snap-in and builds the pipeline; Start
 * feeds the targets and invokes it asynchronously; Stop or StopAsync end it early. When the
 * pipeline reaches a final state it disposes itself and its runspace, then raises ExecutionFailed
 * on failure and ExecutionStopped in every final state.
 */
namespace Dalnovik.Adx.UI
{
	using System;
	using System.Collections.Generic;
	using System.Linq;
	using System.Management.Automation;
	using System.Management.Automation.Runspaces;
	using Dalnovik.Diagnostics;


	public class PowerShellHostExecutor
	{
		readonly Pipeline _pipeline;


		public PowerShellHostExecutor(string cmdletSnapIn, string command)
		{
			Tracer.LogEntrance(cmdletSnapIn, command);

			Runspace runspace = RunspaceFactory.CreateRunspace();
			runspace.Open();

			PSSnapInException warning;
			runspace.RunspaceConfiguration.AddPSSnapIn(cmdletSnapIn, out warning);

			// The "$input | " prefix hands the objects written to the pipeline's input to the
			// command.
			_pipeline = runspace.CreatePipeline("$input | " + command);
			_pipeline.Output.DataReady += Output_DataReady;
			_pipeline.Error.DataReady += Error_DataReady;
			_pipeline.StateChanged += pipeline_StateChanged;

			Tracer.LogExit();
			return;
		}


		public bool IsRunning
		{
			get
			{
				return _pipeline != null && _pipeline.PipelineStateInfo.State == PipelineState.Running;
			}
		}


		public event EventHandler ExecutionFailed;

		public event EventHandler ExecutionStopped;


		public void Start(IEnumerable<ADComputer> targets)
		{
			Tracer.LogEntrance(targets);

			// Only a pipeline that has not started is run, so later calls do nothing and an
			// instance runs once.
			if (_pipeline.PipelineStateInfo.State == PipelineState.NotStarted)
			{
				var input = from t in targets select t.AsPSObject();
				// Input is closed after writing so the command sees the end of its input and can
				// complete.
				_pipeline.Input.Write(input, true);
				_pipeline.Input.Close();
				_pipeline.InvokeAsync();
			}

			Tracer.LogExit();
			return;
		}

		public void Stop()
		{
			Tracer.LogEntrance();
			_pipeline.Stop();
			Tracer.LogExit();
			return;
		}

		public void StopAsync()
		{
			Tracer.LogEntrance();
			_pipeline.StopAsync();
			Tracer.LogExit();
			return;
		}

		void pipeline_StateChanged(object sender, PipelineStateEventArgs e)
		{
			Tracer.LogEntrance(sender, e);

			PipelineState state = e.PipelineStateInfo.State;
			if (state == PipelineState.Completed || state == PipelineState.Stopped || state == PipelineState.Failed)
			{
				var p = (Pipeline)sender;
				p.Runspace.Dispose();
				p.Dispose();

				// On failure ExecutionFailed fires before ExecutionStopped.
				if (state == PipelineState.Failed)
				{
					OnExecutionFailed();
				}
				OnExecutionStopped();
			}

			Tracer.LogExit();
			return;
		}

		void OnExecutionFailed()
		{
			if (ExecutionFailed != null)
			{
				ExecutionFailed(this, EventArgs.Empty);
			}
			return;
		}

		void OnExecutionStopped()
		{
			if (ExecutionStopped != null)
			{
				ExecutionStopped(this, EventArgs.Empty);
			}
			return;
		}

		/// <summary>
		/// Available output is read and not kept, so results are not collected here.
		/// </summary>
		private void Output_DataReady(object sender, EventArgs e)
		{
			_pipeline.Output.NonBlockingRead();
		}

		private void Error_DataReady(object sender, EventArgs e)
		{
			_pipeline.Error.NonBlockingRead();
		}
	}
}
