// Stands in for the cmdlet and parameter attributes of Windows PowerShell's System.Management.Automation:
// the engine (Engine/CommandMetadata.cs) reads them to name commands and to bind, transform and validate
// parameters.
using System;
using System.Collections;
using System.Globalization;

namespace System.Management.Automation
{
    /// <summary>
    /// Marks a class as a cmdlet named "Verb-Noun".
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CmdletAttribute : Attribute
    {
        public CmdletAttribute(string verbName, string nounName)
        {
            VerbName = verbName;
            NounName = nounName;
        }

        public string VerbName { get; private set; }

        public string NounName { get; private set; }

        /// <summary>
        /// The parameter set used when the bound parameters leave more than one possible.
        /// </summary>
        public string DefaultParameterSetName { get; set; }

        /// <summary>
        /// Adds the -WhatIf parameter, which makes ShouldProcess report instead of allowing.
        /// </summary>
        public bool SupportsShouldProcess { get; set; }
    }

    /// <summary>
    /// Makes a public property a parameter; one attribute for each parameter set it belongs to.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public sealed class ParameterAttribute : Attribute
    {
        /// <summary>
        /// The set name of a parameter that belongs to every set.
        /// </summary>
        internal const string AllParameterSets = "__AllParameterSets";

        public ParameterAttribute()
        {
            Position = int.MinValue;
            ParameterSetName = AllParameterSets;
        }

        public bool Mandatory { get; set; }

        /// <summary>
        /// Unset (int.MinValue) means the parameter can only be named.
        /// </summary>
        public int Position { get; set; }

        public string ParameterSetName { get; set; }

        public bool ValueFromPipeline { get; set; }

        public bool ValueFromPipelineByPropertyName { get; set; }
    }

    /// <summary>
    /// Other names for a parameter, accepted on the command line and as pipeline property names.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class AliasAttribute : Attribute
    {
        public AliasAttribute(params string[] aliasNames)
        {
            AliasNames = aliasNames;
        }

        internal string[] AliasNames { get; private set; }
    }

    /// <summary>
    /// What the engine passes to argument transformations.
    /// </summary>
    public sealed class EngineIntrinsics
    {
        internal EngineIntrinsics()
        {
        }
    }

    /// <summary>
    /// Turns an argument into another value before it is converted to the parameter type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public abstract class ArgumentTransformationAttribute : Attribute
    {
        public abstract object Transform(EngineIntrinsics engineIntrinsics, object inputData);
    }

    /// <summary>
    /// Checks a bound value; throws ValidationException with the reason when it is not valid.
    /// </summary>
    internal interface IArgumentValidator
    {
        void Validate(object value);
    }

    /// <summary>
    /// Rejects values outside [minRange, maxRange]; each element of a collection is checked.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ValidateRangeAttribute : Attribute, IArgumentValidator
    {
        private readonly object _minRange;
        private readonly object _maxRange;

        public ValidateRangeAttribute(object minRange, object maxRange)
        {
            _minRange = minRange;
            _maxRange = maxRange;
        }

        void IArgumentValidator.Validate(object value)
        {
            IEnumerable items = value as IEnumerable;
            if (items == null || value is string)
            {
                items = new[] { value };
            }

            foreach (object item in items)
            {
                var comparable = item as IComparable;
                if (comparable == null)
                {
                    throw new ValidationException("The argument cannot be compared with the allowed range.");
                }

                // The bounds are converted to the value's type, so an int range checks a long too.
                object min = Convert.ChangeType(_minRange, item.GetType(), CultureInfo.InvariantCulture);
                object max = Convert.ChangeType(_maxRange, item.GetType(), CultureInfo.InvariantCulture);
                if (comparable.CompareTo(min) < 0)
                {
                    throw new ValidationException(string.Format(CultureInfo.InvariantCulture, "The {0} argument is less than the minimum allowed range of {1}.", item, _minRange));
                }

                if (comparable.CompareTo(max) > 0)
                {
                    throw new ValidationException(string.Format(CultureInfo.InvariantCulture, "The {0} argument is greater than the maximum allowed range of {1}.", item, _maxRange));
                }
            }
        }
    }

    /// <summary>
    /// Rejects null, empty strings and empty collections, and collections holding such values.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed class ValidateNotNullOrEmptyAttribute : Attribute, IArgumentValidator
    {
        void IArgumentValidator.Validate(object value)
        {
            if (value == null || (value is string && ((string)value).Length == 0))
            {
                throw new ValidationException("The argument is null or empty.");
            }

            var items = value as IEnumerable;
            if (items != null && !(value is string))
            {
                bool any = false;
                foreach (object item in items)
                {
                    ((IArgumentValidator)this).Validate(item);
                    any = true;
                }

                if (!any)
                {
                    throw new ValidationException("The argument is an empty collection.");
                }
            }
        }
    }

    /// <summary>
    /// Raised by a validation attribute; the binder turns it into a binding error.
    /// </summary>
    internal sealed class ValidationException : Exception
    {
        public ValidationException(string message) : base(message)
        {
        }
    }
}
