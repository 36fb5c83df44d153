namespace Dalnovik.Diagnostics
{
    /// <summary>
    /// Defines the requested log level 
    /// </summary>
    /// <remarks>
    /// We do not use numeric log levels because different parts of the system might use different scales.
    /// </remarks>
    public enum LogLevels
    {
        /// <summary>
        /// Ordered from least to most detail, so code can compare levels with greater-than.
        /// </summary>
        Off = 0,
        Normal = 1,
        Info = Normal,
        Verbose = 2,
        ExtraVerbose = 3,
    }

    /// <summary>
    /// Non-generic form for callers that know the type of the value only at run time.
    /// </summary>
    public interface ITypeLogger
    {
        /// <summary>
        /// Returns a string with the properties and field values of the given object.
        /// </summary>
        /// <param name="value">The object to be converted to string</param>
        /// <param name="logLevel">The log level.</param>
        /// <returns>A multiline string with the properties and fields of the object. </returns>
        string ToString(object value, int logLevel);
    }

    /// <summary>
    /// Contravariant in T, so a logger for a base type can stand in wherever a logger for a derived
    /// type is asked for.
    /// </summary>
    public interface ITypeLogger<in T>
    {
        /// <summary>
        /// Returns a string with the properties and field values of the given object.
        /// </summary>
        /// <param name="value">The object to be converted to string</param>
        /// <param name="logLevel">The log level.</param>
        /// <returns>A multiline string with the properties and fields of the object. </returns>
        string ToString(T value, int logLevel);
    }
}
