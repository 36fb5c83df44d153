namespace Dalnovik.SetupAssistant {
    /// <summary>
    ///   A strongly-typed resource class, for looking up localized strings, etc.
    /// </summary>
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        internal Resources() {
        }
        
        /// <summary>
        ///   Returns the cached ResourceManager instance used by this class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("Dalnovik.SetupAssistant.Resources", typeof(Resources).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        /// <summary>
        ///   Overrides the current thread's CurrentUICulture property for all
        ///   resource lookups using this strongly typed resource class.
        /// </summary>
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static System.Drawing.Bitmap Success {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Success", resourceCulture)));
            }
        }
        
        internal static System.Drawing.Bitmap RequiresAttention {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("RequiresAttention", resourceCulture)));
            }
        }
        
        internal static System.Drawing.Bitmap Help {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Help", resourceCulture)));
            }
        }
        
        internal static System.Drawing.Bitmap Working {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Working", resourceCulture)));
            }
        }
        
        internal static System.Drawing.Bitmap Working2 {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Working2", resourceCulture)));
            }
        }
        
        internal static System.Drawing.Bitmap Warning {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Warning", resourceCulture)));
            }
        }
        
        internal static System.Drawing.Bitmap Error {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("Error", resourceCulture)));
            }
        }
        
        internal static string VerifyingToolTip {
            get {
                return ResourceManager.GetString("VerifyingToolTip", resourceCulture);
            }
        }
        
        internal static string SuccessToolTip {
            get {
                return ResourceManager.GetString("SuccessToolTip", resourceCulture);
            }
        }
        
        internal static string RequiresAttentionToolTip {
            get {
                return ResourceManager.GetString("RequiresAttentionToolTip", resourceCulture);
            }
        }
        
        internal static string RequiresAttentionOptionalToolTip {
            get {
                return ResourceManager.GetString("RequiresAttentionOptionalToolTip", resourceCulture);
            }
        }
        
        internal static string WorkingToolTip {
            get {
                return ResourceManager.GetString("WorkingToolTip", resourceCulture);
            }
        }
        
        internal static string WarningToolTip {
            get {
                return ResourceManager.GetString("WarningToolTip", resourceCulture);
            }
        }
        
        internal static string ErrorToolTip {
            get {
                return ResourceManager.GetString("ErrorToolTip", resourceCulture);
            }
        }
    }
}
