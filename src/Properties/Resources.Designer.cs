namespace client_tordenex.Properties {
    using System;
    
    
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        internal Resources() {
        }
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("client_tordenex.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
        
        internal static System.Drawing.Bitmap preview_help {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("preview_help")));
            }
        }
        
        internal static System.Drawing.Bitmap preview_print {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("preview_print")));
            }
        }
        
        internal static System.Drawing.Bitmap preview_zoom {
            get {
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("preview_zoom")));
            }
        }
    }
}
