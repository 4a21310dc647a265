using System.Configuration;

namespace Kit_Studio_2017.Properties
{
    /// <summary>
    /// The program's user-scoped settings, kept per user by the framework's settings provider.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string uniformRoot
        {
            get { return (string)this["uniformRoot"]; }
            set { this["uniformRoot"] = value; }
        }
    }
}
