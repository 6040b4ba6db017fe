namespace LPVControl_DotNET.Properties
{
    /// <summary>
    /// User settings of the library, in the shape of a Visual Studio settings class.
    /// </summary>
    public sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("COM1")]
        public string COMPortName
        {
            get { return ((string)(this["COMPortName"])); }
            set { this["COMPortName"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("1000")]
        public string SerialTimeout
        {
            get { return ((string)(this["SerialTimeout"])); }
            set { this["SerialTimeout"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("LPV_NET_TempData.txt")]
        public string CurrentLogFilePath
        {
            get { return ((string)(this["CurrentLogFilePath"])); }
            set { this["CurrentLogFilePath"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("UTC")]
        public string SiteTimeZone
        {
            get { return ((string)(this["SiteTimeZone"])); }
            set { this["SiteTimeZone"] = value; }
        }
    }
}
