namespace WebUpdate.WebUpdateLib.Properties {
    
    
    /// <summary>
    /// The texts of the library's messages and status lines (Resources.resx), read by key through ResourceManager.
    /// </summary>
    internal class Resources {
        
        private static global::System.Resources.ResourceManager resourceMan;
        
        internal Resources() {
        }
        
        internal static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    resourceMan = new global::System.Resources.ResourceManager("WebUpdate.WebUpdateLib.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
    }
}
