/*
 * User-scoped settings holding the Lorlarel listen port, default 5005. Default is one synchronized
 * shared instance, and changes persist only when saved.
 */
using System.Configuration;

namespace BridaFen.Properties
{
    public sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("5005")]
        public int PortListen
        {
            get { return (int)this["PortListen"]; }
            set { this["PortListen"] = value; }
        }
    }
}
