// Part of the stand-in for Windows PowerShell's engine (System.Management.Automation): runs one cmdlet of a
// pipeline. It binds the command-line arguments and each pipeline input to the cmdlet's parameters, picks the
// parameter set, calls the life cycle methods and carries what the cmdlet writes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace System.Management.Automation
{
    /// <summary>
    /// A named argument (-Name, -Name:value) or a positional one, as the script gives it.
    /// </summary>
    internal sealed class CommandArgument
    {
        public string ParameterName { get; set; }

        public bool HasValue { get; set; }

        public object Value { get; set; }
    }

    /// <summary>
    /// The engine's side of one cmdlet in a pipeline.
    /// </summary>
    internal sealed class CommandProcessor
    {
        private readonly CommandMetadata _metadata;
        private readonly Cmdlet _cmdlet;
        private readonly Streams _streams;
        private readonly HashSet<ParameterMetadata> _boundByArguments = new HashSet<ParameterMetadata>();
        private readonly HashSet<ParameterMetadata> _boundByInput = new HashSet<ParameterMetadata>();
        private readonly Dictionary<ParameterMetadata, object> _defaults = new Dictionary<ParameterMetadata, object>();
        private List<string> _argumentSets;
        private ActionPreference _errorAction = ActionPreference.Continue;
        private bool _whatIf;

        public CommandProcessor(PipelineContext context, Type cmdletType, Streams streams)
        {
            Context = context;
            _metadata = CommandMetadata.Get(cmdletType);
            _streams = streams;
            _cmdlet = (Cmdlet)Activator.CreateInstance(cmdletType);
            _cmdlet.Runtime = this;

            // Parameters that pipeline input sets get these values back before the next input.
            foreach (ParameterMetadata parameter in _metadata.Parameters.Where(p => p.Property != null && p.Property.CanRead && TakesInput(p)))
            {
                _defaults[parameter] = parameter.Property.GetValue(_cmdlet, null);
            }
        }

        public PipelineContext Context { get; private set; }

        public string Name
        {
            get { return _metadata.Name; }
        }

        public bool Verbose { get; private set; }

        public bool Debug { get; private set; }

        /// <summary>
        /// Where written objects go: the next command, or the statement's output.
        /// </summary>
        public Action<object> Downstream { get; set; }

        /// <summary>
        /// Binds the script's arguments: named ones first, then positional ones by Position. Unless
        /// pipeline input follows, the mandatory parameters of the set must all be bound. Errors are
        /// terminating.
        /// </summary>
        public void BindArguments(IList<CommandArgument> arguments, bool expectsInput)
        {
            try
            {
                BindArgumentList(arguments, expectsInput);
            }
            catch (RuntimeException e)
            {
                e.ErrorRecord.SetCommand(Name, _metadata.Type);
                Context.Fail(e);
                throw;
            }
        }

        public void Begin()
        {
            Call(_cmdlet.DoBeginProcessing);
        }

        /// <summary>
        /// ProcessRecord for a command that gets no pipeline input.
        /// </summary>
        public void ProcessWithoutInput()
        {
            Call(_cmdlet.DoProcessRecord);
        }

        /// <summary>
        /// Binds one pipeline input, by value and then by property name, and calls ProcessRecord.
        /// When the input fits no parameter set, an error is written and the input skipped.
        /// </summary>
        public void Process(object input)
        {
            Context.ThrowIfStopping();
            foreach (ParameterMetadata parameter in _boundByInput)
            {
                object value;
                if (_defaults.TryGetValue(parameter, out value))
                {
                    SetValue(parameter, value);
                }
            }

            _boundByInput.Clear();
            var sets = new List<string>(_argumentSets);
            try
            {
                foreach (ParameterMetadata parameter in InputParameters(sets, a => a.ValueFromPipeline))
                {
                    if (TryBindInput(parameter, input, sets, false))
                    {
                        break;
                    }
                }

                foreach (ParameterMetadata parameter in InputParameters(sets, a => a.ValueFromPipelineByPropertyName))
                {
                    foreach (string name in new[] { parameter.Name }.Concat(parameter.Aliases))
                    {
                        object value;
                        if (!_boundByInput.Contains(parameter) && input != null && PSObject.TryGetPropertyValue(input, name, out value))
                        {
                            TryBindInput(parameter, value, sets, true);
                        }
                    }
                }

                if (_boundByInput.Count == 0)
                {
                    throw BindingError("The input object cannot be bound to any parameters for the command either because the command does not take pipeline input or the input and its properties do not match any of the parameters that take pipeline input.", "InputObjectNotBound");
                }

                List<string> possible = sets.Where(s => MissingMandatory(s, false).Count == 0).ToList();
                if (possible.Count == 0)
                {
                    throw BindingError("The input object cannot be bound because it did not contain the information required to bind all mandatory parameters: " + string.Join(" ", MissingMandatory(sets[0], false).ToArray()) + ".", "InputObjectMissingMandatory");
                }

                string chosen = ChooseSet(possible);
                if (chosen == null)
                {
                    throw BindingError("Parameter set cannot be resolved using the specified named parameters.", "AmbiguousParameterSet");
                }

                SetParameterSetName(chosen);
            }
            catch (RuntimeException e)
            {
                if (e is PipelineStoppedException)
                {
                    throw;
                }

                WriteError(new ErrorRecord(e.ErrorRecord.Exception, e.ErrorRecord.FullyQualifiedErrorId, ErrorCategory.InvalidArgument, input));
                return;
            }

            Call(_cmdlet.DoProcessRecord);
        }

        public void End()
        {
            Call(_cmdlet.DoEndProcessing);
        }

        /// <summary>
        /// Called from the thread that stops the pipeline.
        /// </summary>
        public void Stop()
        {
            try
            {
                _cmdlet.DoStopProcessing();
            }
            catch (Exception)
            {
                // A failing StopProcessing must not keep the other commands from stopping.
            }
        }

        public void WriteObject(object sendToPipeline, bool enumerateCollection)
        {
            CheckWrite();
            object value = sendToPipeline is PSObject && enumerateCollection ? ((PSObject)sendToPipeline).BaseObject : sendToPipeline;
            var collection = value as IEnumerable;
            if (enumerateCollection && collection != null && !(value is string))
            {
                foreach (object item in collection)
                {
                    Downstream(item);
                }
            }
            else
            {
                Downstream(sendToPipeline);
            }
        }

        /// <summary>
        /// -ErrorAction SilentlyContinue drops the record and Stop makes it terminating.
        /// </summary>
        public void WriteError(ErrorRecord errorRecord)
        {
            if (errorRecord == null)
            {
                throw new ArgumentNullException("errorRecord");
            }

            CheckWrite();
            errorRecord.SetCommand(Name, _metadata.Type);
            if (_errorAction == ActionPreference.Stop)
            {
                var stop = new ErrorRecord(new InvalidOperationException("The running command stopped because the common parameter ErrorAction is set to Stop: " + errorRecord.Exception.Message, errorRecord.Exception), "ActionPreferenceStop", errorRecord.Category, errorRecord.TargetObject);
                stop.SetCommand(Name, _metadata.Type);
                throw new RuntimeException(stop);
            }

            if (_errorAction == ActionPreference.Continue)
            {
                _streams.Error(errorRecord);
            }
        }

        /// <summary>
        /// A message for the host, written only when show is true.
        /// </summary>
        public void WriteHost(string prefix, string text, bool show)
        {
            CheckWrite();
            if (show)
            {
                _streams.Host(prefix + text);
            }
        }

        public bool ShouldProcess(string target, string action)
        {
            CheckWrite();
            if (_whatIf)
            {
                _streams.Host("What if: Performing the operation \"" + action + "\" on target \"" + target + "\".");
                return false;
            }

            return true;
        }

        /// <summary>
        /// A cmdlet may write only from the pipeline's thread, and not once the pipeline stops.
        /// </summary>
        public void CheckWrite()
        {
            if (Thread.CurrentThread != Context.Thread)
            {
                throw new InvalidOperationException("A cmdlet can write only from the thread that runs its BeginProcessing, ProcessRecord and EndProcessing.");
            }

            Context.ThrowIfStopping();
        }

        /// <summary>
        /// Named arguments first (a -Name without ':' takes the next value unless it is a switch),
        /// then positional ones in Position order, narrowing the possible parameter sets.
        /// </summary>
        private void BindArgumentList(IList<CommandArgument> arguments, bool expectsInput)
        {
            var sets = new List<string>(_metadata.SetNames);
            var positional = new List<object>();
            for (int i = 0; i < arguments.Count; i++)
            {
                CommandArgument argument = arguments[i];
                if (argument.ParameterName == null)
                {
                    positional.Add(argument.Value);
                    continue;
                }

                ParameterMetadata parameter = FindParameter(argument.ParameterName);
                object value = argument.Value;
                if (!argument.HasValue)
                {
                    if (parameter.IsSwitch)
                    {
                        value = true;
                    }
                    else if (i + 1 < arguments.Count && arguments[i + 1].ParameterName == null)
                    {
                        value = arguments[++i].Value;
                    }
                    else
                    {
                        throw BindingError("Missing an argument for parameter '" + parameter.Name + "'. Specify a parameter of type '" + parameter.Type.FullName + "' and try again.", "MissingArgument");
                    }
                }

                if (_boundByArguments.Contains(parameter))
                {
                    throw BindingError("Cannot bind parameter because parameter '" + parameter.Name + "' is specified more than once.", "ParameterAlreadyBound");
                }

                BindArgument(parameter, value, sets);
            }

            foreach (object value in positional)
            {
                ParameterMetadata parameter = _metadata.Parameters
                    .Where(p => !_boundByArguments.Contains(p) && Position(p, sets) != int.MinValue)
                    .OrderBy(p => Position(p, sets))
                    .FirstOrDefault();
                if (parameter == null)
                {
                    throw BindingError("A positional parameter cannot be found that accepts argument '" + Converter.ToText(value) + "'.", "PositionalParameterNotFound");
                }

                BindArgument(parameter, value, sets);
            }

            // A set stays possible if its mandatory parameters are bound, or may still come as input.
            List<string> possible = sets.Where(s => MissingMandatory(s, expectsInput).Count == 0).ToList();
            if (possible.Count == 0)
            {
                string set = sets.Contains(_metadata.DefaultSet) ? _metadata.DefaultSet : sets[0];
                throw BindingError("Cannot process command because of one or more missing mandatory parameters: " + string.Join(" ", MissingMandatory(set, expectsInput).ToArray()) + ".", "MissingMandatoryParameter");
            }

            _argumentSets = possible;
            string chosen = ChooseSet(possible);
            if (chosen == null && !expectsInput)
            {
                throw BindingError("Parameter set cannot be resolved using the specified named parameters.", "AmbiguousParameterSet");
            }

            SetParameterSetName(chosen ?? possible[0]);
        }

        private static bool TakesInput(ParameterMetadata parameter)
        {
            return parameter.Sets.Values.Any(a => a.ValueFromPipeline || a.ValueFromPipelineByPropertyName);
        }

        private static int Position(ParameterMetadata parameter, List<string> sets)
        {
            return sets.Select(s => parameter.In(s)).Where(a => a != null && a.Position != int.MinValue)
                .Select(a => a.Position).DefaultIfEmpty(int.MinValue).Min();
        }

        /// <summary>
        /// The default set when it is possible, else the only possible set, else null.
        /// </summary>
        private string ChooseSet(List<string> possible)
        {
            if (possible.Contains(_metadata.DefaultSet))
            {
                return _metadata.DefaultSet;
            }

            return possible.Count == 1 ? possible[0] : null;
        }

        private void SetParameterSetName(string set)
        {
            var psCmdlet = _cmdlet as PSCmdlet;
            if (psCmdlet != null)
            {
                psCmdlet.ParameterSetName = set;
            }
        }

        /// <summary>
        /// The mandatory parameters of a set that are not bound; with expectsInput, those that input
        /// can still bind are left out.
        /// </summary>
        private List<string> MissingMandatory(string set, bool expectsInput)
        {
            return _metadata.Parameters
                .Where(p => !_boundByArguments.Contains(p) && !_boundByInput.Contains(p))
                .Where(p =>
                {
                    ParameterAttribute attribute = p.In(set);
                    return attribute != null && attribute.Mandatory && !(expectsInput && (attribute.ValueFromPipeline || attribute.ValueFromPipelineByPropertyName));
                })
                .Select(p => p.Name).ToList();
        }

        private IEnumerable<ParameterMetadata> InputParameters(List<string> sets, Func<ParameterAttribute, bool> takes)
        {
            return _metadata.Parameters
                .Where(p => !_boundByArguments.Contains(p))
                .Where(p => sets.Any(s => p.In(s) != null && takes(p.In(s))))
                .ToList();
        }

        /// <summary>
        /// Binds a pipeline value unless it leaves no set possible. A value that does not convert is
        /// skipped when binding by value, and an error when bound by property name.
        /// </summary>
        private bool TryBindInput(ParameterMetadata parameter, object value, List<string> sets, bool byPropertyName)
        {
            List<string> narrowed = sets.Where(s => parameter.In(s) != null).ToList();
            if (narrowed.Count == 0)
            {
                return false;
            }

            object prepared;
            try
            {
                prepared = Prepare(parameter, value);
            }
            catch (RuntimeException)
            {
                if (byPropertyName)
                {
                    throw;
                }

                return false;
            }

            SetValue(parameter, prepared);
            _boundByInput.Add(parameter);
            sets.RemoveAll(s => !narrowed.Contains(s));
            return true;
        }

        private void BindArgument(ParameterMetadata parameter, object value, List<string> sets)
        {
            List<string> narrowed = sets.Where(s => parameter.In(s) != null).ToList();
            if (narrowed.Count == 0)
            {
                throw BindingError("Parameter set cannot be resolved using the specified named parameters.", "AmbiguousParameterSet");
            }

            SetValue(parameter, Prepare(parameter, value));
            _boundByArguments.Add(parameter);
            sets.RemoveAll(s => !narrowed.Contains(s));
        }

        /// <summary>
        /// Transforms, converts to the parameter type and validates a value.
        /// </summary>
        private object Prepare(ParameterMetadata parameter, object value)
        {
            foreach (ArgumentTransformationAttribute transformation in parameter.Transformations)
            {
                try
                {
                    value = transformation.Transform(Context.EngineIntrinsics, value);
                }
                catch (Exception e)
                {
                    throw BindingError("Cannot process argument transformation on parameter '" + parameter.Name + "'. " + e.Message, "ParameterArgumentTransformationError");
                }
            }

            try
            {
                value = Converter.ConvertTo(value, parameter.Type);
            }
            catch (InvalidCastException e)
            {
                throw BindingError("Cannot bind parameter '" + parameter.Name + "'. " + e.Message, "CannotConvertArgument");
            }

            foreach (IArgumentValidator validator in parameter.Validators)
            {
                try
                {
                    validator.Validate(value);
                }
                catch (ValidationException e)
                {
                    throw BindingError("Cannot validate argument on parameter '" + parameter.Name + "'. " + e.Message, "ParameterArgumentValidationError");
                }
            }

            return value;
        }

        private void SetValue(ParameterMetadata parameter, object value)
        {
            if (parameter.Property != null)
            {
                try
                {
                    parameter.Property.SetValue(_cmdlet, value, null);
                }
                catch (System.Reflection.TargetInvocationException e)
                {
                    throw BindingError("Cannot bind parameter '" + parameter.Name + "'. " + e.InnerException.Message, "ParameterBindingFailed");
                }
            }
            else if (parameter.Name == "ErrorAction")
            {
                _errorAction = (ActionPreference)value;
            }
            else if (parameter.Name == "WhatIf")
            {
                _whatIf = (SwitchParameter)value;
            }
            else if (parameter.Name == "Verbose")
            {
                Verbose = (SwitchParameter)value;
            }
            else
            {
                Debug = (SwitchParameter)value;
            }
        }

        /// <summary>
        /// The parameter a -Name names: exactly, else as the only one whose name or alias starts so.
        /// </summary>
        private ParameterMetadata FindParameter(string name)
        {
            ParameterMetadata exact = _metadata.Parameters.FirstOrDefault(p => p.IsNamed(name));
            if (exact != null)
            {
                return exact;
            }

            List<ParameterMetadata> matches = _metadata.Parameters.Where(p => p.StartsWith(name)).ToList();
            if (matches.Count == 1)
            {
                return matches[0];
            }

            if (matches.Count == 0)
            {
                throw BindingError("A parameter cannot be found that matches parameter name '" + name + "'.", "NamedParameterNotFound");
            }

            throw BindingError("Parameter cannot be processed because the parameter name '" + name + "' is ambiguous. Possible matches include: " + string.Join(" ", matches.Select(p => "-" + p.Name).ToArray()) + ".", "AmbiguousParameter");
        }

        private RuntimeException BindingError(string message, string errorId)
        {
            return new RuntimeException(new ErrorRecord(new ArgumentException(message), errorId, ErrorCategory.InvalidArgument, null));
        }

        /// <summary>
        /// Runs a life cycle method. Any exception other than a terminating error becomes one, and
        /// every terminating error is recorded on the pipeline before it goes on up.
        /// </summary>
        private void Call(Action method)
        {
            Context.ThrowIfStopping();
            Context.AddRunning(this);
            try
            {
                method();
            }
            catch (RuntimeException e)
            {
                Context.Fail(e);
                throw;
            }
            catch (Exception e)
            {
                var record = new ErrorRecord(e, e.GetType().Name, ErrorCategory.NotSpecified, null);
                record.SetCommand(Name, _metadata.Type);
                var error = new RuntimeException(record);
                Context.Fail(error);
                throw error;
            }
            finally
            {
                Context.RemoveRunning(this);
            }
        }
    }
}
