/*
 * Strongly typed access to the string resources named NaTools.Resource.regKey in this assembly.
 * Each static property looks up the entry under its own name through a ResourceManager that is
 * created on first use. The lookup uses Culture when it is set and the current UI culture when it
 * is null. Property names such as AutoLogin, Username and Major must match the resource entry
 * names exactly, so an entry and its property have to be renamed together.
 */
namespace NaTools.Resource {
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    public class regKey {
        
        /// <summary>
        /// Created on the first read of ResourceManager and reused by every later lookup.
        /// </summary>
        private static global::System.Resources.ResourceManager resourceMan;
        
        /// <summary>
        /// Null until Culture is set; a null value makes lookups fall back to the thread's current
        /// UI culture.
        /// </summary>
        private static global::System.Globalization.CultureInfo resourceCulture;
        
        /// <summary>
        /// The internal constructor keeps outside code from creating instances; every member is
        /// static.
        /// </summary>
        [global::System.Diagnostics.CodeAnalysis.SuppressMessageAttribute("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        internal regKey() {
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                // ReferenceEquals tests for first use without going through any overloaded
                // equality.
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("NaTools.Resource.regKey", typeof(regKey).Assembly);
                    resourceMan = temp;
                }
                return resourceMan;
            }
        }
        
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            // Setting Culture changes the language of every later lookup made through this class.
            set {
                resourceCulture = value;
            }
        }
        
        /// <summary>
        /// Each getter does a fresh lookup by its own entry name. GetString returns null when no
        /// culture in the fallback chain has the entry.
        /// </summary>
        public static string AutoLogin {
            get {
                return ResourceManager.GetString("AutoLogin", resourceCulture);
            }
        }
        
        public static string BootStart {
            get {
                return ResourceManager.GetString("BootStart", resourceCulture);
            }
        }
        
        public static string CountryCode {
            get {
                return ResourceManager.GetString("CountryCode", resourceCulture);
            }
        }
        
        public static string LoginWay {
            get {
                return ResourceManager.GetString("LoginWay", resourceCulture);
            }
        }
        
        public static string Major {
            get {
                return ResourceManager.GetString("Major", resourceCulture);
            }
        }
        
        public static string Minor {
            get {
                return ResourceManager.GetString("Minor", resourceCulture);
            }
        }
        
        public static string Password {
            get {
                return ResourceManager.GetString("Password", resourceCulture);
            }
        }
        
        public static string RememberPasssword {
            get {
                return ResourceManager.GetString("RememberPasssword", resourceCulture);
            }
        }
        
        public static string UserInfo {
            get {
                return ResourceManager.GetString("UserInfo", resourceCulture);
            }
        }
        
        public static string Username {
            get {
                return ResourceManager.GetString("Username", resourceCulture);
            }
        }
        
        public static string Usertype {
            get {
                return ResourceManager.GetString("Usertype", resourceCulture);
            }
        }
    }
}
