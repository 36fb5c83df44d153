using Dalnovik.Diagnostics;
using System;
using System.Security.Principal;

namespace Dalnovik.Adx
{
    /// <summary>
    /// The attribute class for the PowerShell cmdlets
    /// </summary>
    public class AdxUIAttribute : System.Attribute
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public AdxUIAttribute()
        {
            // Parameters appear on the UI unless this is explicitly set to false.
            this.Visible = true;
        }

        /// <summary>
        /// The ID of the string resource for the UI display text
        /// </summary>
        public string ResourceId { get; set; }

        /// <summary>
        /// Indicates if the parameter should be visible on the UI
        /// </summary>
        public bool Visible { get; set; }
    }
}
