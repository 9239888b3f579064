namespace NaUiData {
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    public class ResourceUiText {
        private static global::System.Resources.ResourceManager resourceMan;
        private static global::System.Globalization.CultureInfo resourceCulture;
        internal ResourceUiText() {
        }
        [global::System.ComponentModel.EditorBrowsableAttribute(global::System.ComponentModel.EditorBrowsableState.Advanced)]
        public static global::System.Resources.ResourceManager ResourceManager {
            get {
                if (object.ReferenceEquals(resourceMan, null)) {
                    global::System.Resources.ResourceManager temp = new global::System.Resources.ResourceManager("NaUiData.ResourceUiText", typeof(ResourceUiText).Assembly);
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
            set {
                resourceCulture = value;
            }
        }
        public static string Account {
            get {
                return ResourceManager.GetString("Account", resourceCulture);
            }
        }
        public static string EnterEmail {
            get {
                return ResourceManager.GetString("EnterEmail", resourceCulture);
            }
        }
        public static string EnterPassword {
            get {
                return ResourceManager.GetString("EnterPassword", resourceCulture);
            }
        }
        public static string EnterUsername {
            get {
                return ResourceManager.GetString("EnterUsername", resourceCulture);
            }
        }
        public static string Expire {
            get {
                return ResourceManager.GetString("Expire", resourceCulture);
            }
        }
        public static string fontFamily {
            get {
                return ResourceManager.GetString("fontFamily", resourceCulture);
            }
        }
        public static string Login {
            get {
                return ResourceManager.GetString("Login", resourceCulture);
            }
        }
        public static string Logout {
            get {
                return ResourceManager.GetString("Logout", resourceCulture);
            }
        }
        public static string MB_BTN_CANCEL {
            get {
                return ResourceManager.GetString("MB_BTN_CANCEL", resourceCulture);
            }
        }
        public static string MB_BTN_YES {
            get {
                return ResourceManager.GetString("MB_BTN_YES", resourceCulture);
            }
        }
        public static string MB_TTL_APP_HAVE_NEW {
            get {
                return ResourceManager.GetString("MB_TTL_APP_HAVE_NEW", resourceCulture);
            }
        }
        public static string MB_TTL_AUTO_LOGIN {
            get {
                return ResourceManager.GetString("MB_TTL_AUTO_LOGIN", resourceCulture);
            }
        }
        public static string MB_TTL_DOWN_SUCCEED {
            get {
                return ResourceManager.GetString("MB_TTL_DOWN_SUCCEED", resourceCulture);
            }
        }
        public static string MB_TTL_HINT {
            get {
                return ResourceManager.GetString("MB_TTL_HINT", resourceCulture);
            }
        }
        public static string MB_TTL_LOGIN_FAILED {
            get {
                return ResourceManager.GetString("MB_TTL_LOGIN_FAILED", resourceCulture);
            }
        }
        public static string MB_TTL_SPEED_FAILED {
            get {
                return ResourceManager.GetString("MB_TTL_SPEED_FAILED", resourceCulture);
            }
        }
        public static string MB_TTL_START_FAILED {
            get {
                return ResourceManager.GetString("MB_TTL_START_FAILED", resourceCulture);
            }
        }
        public static string MB_TXT_CLOSE_AUTOLOGIN {
            get {
                return ResourceManager.GetString("MB_TXT_CLOSE_AUTOLOGIN", resourceCulture);
            }
        }
        public static string MB_TXT_DOWN_OK_RESTART {
            get {
                return ResourceManager.GetString("MB_TXT_DOWN_OK_RESTART", resourceCulture);
            }
        }
        public static string MB_TXT_DOWNLOAD_NOW {
            get {
                return ResourceManager.GetString("MB_TXT_DOWNLOAD_NOW", resourceCulture);
            }
        }
        public static string MB_TXT_ENTRY_LEGAL_EMAIL {
            get {
                return ResourceManager.GetString("MB_TXT_ENTRY_LEGAL_EMAIL", resourceCulture);
            }
        }
        public static string MB_TXT_ENTRY_LEGAL_PHONE {
            get {
                return ResourceManager.GetString("MB_TXT_ENTRY_LEGAL_PHONE", resourceCulture);
            }
        }
        public static string MB_TXT_EXE_RUNNING {
            get {
                return ResourceManager.GetString("MB_TXT_EXE_RUNNING", resourceCulture);
            }
        }
        public static string MB_TXT_HEART_EXCE {
            get {
                return ResourceManager.GetString("MB_TXT_HEART_EXCE", resourceCulture);
            }
        }
        public static string MB_TXT_INIT_ENVIIRONMENT_ERROR {
            get {
                return ResourceManager.GetString("MB_TXT_INIT_ENVIIRONMENT_ERROR", resourceCulture);
            }
        }
        public static string MB_TXT_MUTEX_INIT_FAILED {
            get {
                return ResourceManager.GetString("MB_TXT_MUTEX_INIT_FAILED", resourceCulture);
            }
        }
        public static string MB_TXT_NET_ERROR {
            get {
                return ResourceManager.GetString("MB_TXT_NET_ERROR", resourceCulture);
            }
        }
        public static string MB_TXT_NET_ERROR_MAKE_OK {
            get {
                return ResourceManager.GetString("MB_TXT_NET_ERROR_MAKE_OK", resourceCulture);
            }
        }
        public static string MB_TXT_NO_USED_INNODE {
            get {
                return ResourceManager.GetString("MB_TXT_NO_USED_INNODE", resourceCulture);
            }
        }
        public static string MB_TXT_NO_USED_OUTNODE {
            get {
                return ResourceManager.GetString("MB_TXT_NO_USED_OUTNODE", resourceCulture);
            }
        }
        public static string MB_TXT_OPEN_AUTOLOGIN_SUCCEED {
            get {
                return ResourceManager.GetString("MB_TXT_OPEN_AUTOLOGIN_SUCCEED", resourceCulture);
            }
        }
        public static string MB_TXT_REQ_WEB_FAILED {
            get {
                return ResourceManager.GetString("MB_TXT_REQ_WEB_FAILED", resourceCulture);
            }
        }
        public static string MB_TXT_REQUEST_TIMEOUT {
            get {
                return ResourceManager.GetString("MB_TXT_REQUEST_TIMEOUT", resourceCulture);
            }
        }
        public static string MB_TXT_RESTART {
            get {
                return ResourceManager.GetString("MB_TXT_RESTART", resourceCulture);
            }
        }
        public static string MB_TXT_RESTART_START {
            get {
                return ResourceManager.GetString("MB_TXT_RESTART_START", resourceCulture);
            }
        }
        public static string MB_TXT_RETURN_VALUE_ERROR {
            get {
                return ResourceManager.GetString("MB_TXT_RETURN_VALUE_ERROR", resourceCulture);
            }
        }
        public static string MB_TXT_SPEED_RULES_EMPTH {
            get {
                return ResourceManager.GetString("MB_TXT_SPEED_RULES_EMPTH", resourceCulture);
            }
        }
        public static string MB_TXT_SURE_EXIT {
            get {
                return ResourceManager.GetString("MB_TXT_SURE_EXIT", resourceCulture);
            }
        }
        public static string MB_TXT_SURE_LOGOUT {
            get {
                return ResourceManager.GetString("MB_TXT_SURE_LOGOUT", resourceCulture);
            }
        }
        public static string MB_TXT_SURE_SPEED_LOGOUT {
            get {
                return ResourceManager.GetString("MB_TXT_SURE_SPEED_LOGOUT", resourceCulture);
            }
        }
        public static string MB_TXT_TRY_RESTART_PC {
            get {
                return ResourceManager.GetString("MB_TXT_TRY_RESTART_PC", resourceCulture);
            }
        }
        public static string MB_TXT_UNKNOW_ERROR {
            get {
                return ResourceManager.GetString("MB_TXT_UNKNOW_ERROR", resourceCulture);
            }
        }
        public static string MB_TXT_USERNAME_PASSWORD_EMPTY {
            get {
                return ResourceManager.GetString("MB_TXT_USERNAME_PASSWORD_EMPTY", resourceCulture);
            }
        }
        public static string MB_TXT_USERNAME_PASSWORD_ERROR {
            get {
                return ResourceManager.GetString("MB_TXT_USERNAME_PASSWORD_ERROR", resourceCulture);
            }
        }
        public static string MB_TXT_WANT_HAVE_NEW {
            get {
                return ResourceManager.GetString("MB_TXT_WANT_HAVE_NEW", resourceCulture);
            }
        }
        public static string Recharge {
            get {
                return ResourceManager.GetString("Recharge", resourceCulture);
            }
        }
        public static string Remember {
            get {
                return ResourceManager.GetString("Remember", resourceCulture);
            }
        }
        public static string Remote {
            get {
                return ResourceManager.GetString("Remote", resourceCulture);
            }
        }
        public static string Reset {
            get {
                return ResourceManager.GetString("Reset", resourceCulture);
            }
        }
        public static string Sign {
            get {
                return ResourceManager.GetString("Sign", resourceCulture);
            }
        }
        public static string Start {
            get {
                return ResourceManager.GetString("Start", resourceCulture);
            }
        }
        public static string Starting {
            get {
                return ResourceManager.GetString("Starting", resourceCulture);
            }
        }
        public static string Stop {
            get {
                return ResourceManager.GetString("Stop", resourceCulture);
            }
        }
        public static string SwitchEmail {
            get {
                return ResourceManager.GetString("SwitchEmail", resourceCulture);
            }
        }
        public static string SwitchPhone {
            get {
                return ResourceManager.GetString("SwitchPhone", resourceCulture);
            }
        }
        public static string TB_BTN_BOOT_START {
            get {
                return ResourceManager.GetString("TB_BTN_BOOT_START", resourceCulture);
            }
        }
        public static string TB_BTN_CLOSE_SPEED_HINT {
            get {
                return ResourceManager.GetString("TB_BTN_CLOSE_SPEED_HINT", resourceCulture);
            }
        }
        public static string TB_BTN_CONTACT_US {
            get {
                return ResourceManager.GetString("TB_BTN_CONTACT_US", resourceCulture);
            }
        }
        public static string TB_BTN_LOGOUT {
            get {
                return ResourceManager.GetString("TB_BTN_LOGOUT", resourceCulture);
            }
        }
        public static string TB_BTN_OPEN_INTERFACE {
            get {
                return ResourceManager.GetString("TB_BTN_OPEN_INTERFACE", resourceCulture);
            }
        }
        public static string TB_BTN_SAK_KEFU {
            get {
                return ResourceManager.GetString("TB_BTN_SAK_KEFU", resourceCulture);
            }
        }
        public static string TB_TTL_AGENCY_SUCCEES {
            get {
                return ResourceManager.GetString("TB_TTL_AGENCY_SUCCEES", resourceCulture);
            }
        }
        public static string TB_TTL_BOOTSTART_HINT {
            get {
                return ResourceManager.GetString("TB_TTL_BOOTSTART_HINT", resourceCulture);
            }
        }
        public static string TB_TTL_LOGIN_SUCCESS {
            get {
                return ResourceManager.GetString("TB_TTL_LOGIN_SUCCESS", resourceCulture);
            }
        }
        public static string TB_TTL_SPEED_SUCCEED_HINT {
            get {
                return ResourceManager.GetString("TB_TTL_SPEED_SUCCEED_HINT", resourceCulture);
            }
        }
        public static string TB_TXT_CLOSE_BOOTSTART_FAILED {
            get {
                return ResourceManager.GetString("TB_TXT_CLOSE_BOOTSTART_FAILED", resourceCulture);
            }
        }
        public static string TB_TXT_CLOSE_BOOTSTART_SUCCEED {
            get {
                return ResourceManager.GetString("TB_TXT_CLOSE_BOOTSTART_SUCCEED", resourceCulture);
            }
        }
        public static string TB_TXT_OPEN_BOOTSTART_FAILED {
            get {
                return ResourceManager.GetString("TB_TXT_OPEN_BOOTSTART_FAILED", resourceCulture);
            }
        }
        public static string TB_TXT_OPEN_BOOTSTART_SUCCEED {
            get {
                return ResourceManager.GetString("TB_TXT_OPEN_BOOTSTART_SUCCEED", resourceCulture);
            }
        }
        public static string TB_TXT_OPEN_SUCCEED_HINT {
            get {
                return ResourceManager.GetString("TB_TXT_OPEN_SUCCEED_HINT", resourceCulture);
            }
        }
        public static string TB_TXT_PROGRESS_AGENCY_SUCCEES {
            get {
                return ResourceManager.GetString("TB_TXT_PROGRESS_AGENCY_SUCCEES", resourceCulture);
            }
        }
        public static string TB_TXT_WLECOME_BACK {
            get {
                return ResourceManager.GetString("TB_TXT_WLECOME_BACK", resourceCulture);
            }
        }
        public static string Traffic {
            get {
                return ResourceManager.GetString("Traffic", resourceCulture);
            }
        }
        public static string welcome_back {
            get {
                return ResourceManager.GetString("welcome_back", resourceCulture);
            }
        }
    }
}
