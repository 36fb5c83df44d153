using Dalnovik.Diagnostics;

namespace Dalnovik.Identity
{
    /// <summary>
    /// Translates directory object names between formats (secur32 TranslateName).
    /// </summary>
    public static class NameTranslater
    {
        /// <summary>
        /// Translates a name from one format to another.
        /// </summary>
        /// <param name="name">The name to translate.</param>
        /// <param name="fromFormat">The format of <paramref name="name"/>.</param>
        /// <param name="toFormat">The format wanted.</param>
        /// <returns>The translated name.</returns>
        /// <exception cref="System.ComponentModel.Win32Exception">The name could not be translated; NativeErrorCode tells why (1317: no such account).</exception>
        public static string Translate(string name, ExtendedNameFormat fromFormat, ExtendedNameFormat toFormat)
        {
            // Both enums carry the native EXTENDED_NAME_FORMAT numbers.
            return User.Translate(name, (Diagnostics.ExtendedNameFormat)fromFormat, (Diagnostics.ExtendedNameFormat)toFormat);
        }
    }
}
