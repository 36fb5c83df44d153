/*
 * An attribute, repeatable on classes and assemblies, that carries a COM component category GUID
 * normalized to braced form.
 */
using System;

namespace Dalnovik.Installer
{
    [AttributeUsage(AttributeTargets.Class|AttributeTargets.Assembly, AllowMultiple = true)]
    public class ComComponentCategoryAttribute : Attribute
    {
        #region Constructors

        public ComComponentCategoryAttribute(string guid)
        {
            System.Guid newGuid = new Guid(guid);

            // Format "B" yields the braced form, such as {00000000-0000-0000-0000-000000000000}.
            // An unparsable string makes the Guid constructor throw first.
            this.Guid = newGuid.ToString("B");
        }

        #endregion

        #region Public Properties

        public string Guid
        {
            get;
            private set;
        }

        #endregion
    }
}
