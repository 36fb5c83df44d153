namespace Dalnovik.Identity
{
    using System;

    /// <summary>
    /// Encapsulation of the Dns format name.
    /// </summary>
    public class ComputerNameDns
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ComputerNameDns"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        public ComputerNameDns(string value)
        {
            // Null and empty pass the check and are stored as an empty string. Any other value
            // without a dot throws ArgumentException.
            IsValidFormat(value, true);
            this.Value = value ?? string.Empty;
        }

        /// <summary>
        /// Gets the value.
        /// </summary>
        /// <value>The value.</value>
        public string Value { get; private set; }

        /// <summary>
        /// Determines whether [is valid format] [ the specified value].
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>
        /// 	<c>true</c> if [is valid format] [the specified value]; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsValidFormat(string value)
        {
            return IsValidFormat(value, false);
        }

        private static bool IsValidFormat(string value, bool throwOnMismatch)
        {
            var returnValue = true;
            // A null or empty value counts as valid. Only a non-empty value without a dot fails,
            // so "pc01" fails and "pc01.dom" passes.
            if( !String.IsNullOrEmpty(value) && !value.Contains("." )) 
            {
                returnValue = false;
                if (throwOnMismatch)
                {
                    throw new ArgumentException("A computer dns name must contain at least one . character","value");
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Gets the Computer flat name
        /// </summary>
        /// <value>The name of the computer flat.</value>
        public string ComputerFlatName { get; private set; }

        /// <summary>
        /// Returns the value of this name.
        /// </summary>
        /// <returns>The value of this name.</returns>
        public override string ToString()
        {
            return this.Value;
        }
    }
}
