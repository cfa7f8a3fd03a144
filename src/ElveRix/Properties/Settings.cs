/*
 * Application settings holder with a synchronized shared Default instance. Its one setting,
 * connectionErrorMessage, is application-scoped and read-only, and falls back to the built-in
 * message when the config file does not override it.
 */
using System.Configuration;

namespace ElveRix.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [ApplicationScopedSetting]
        [DefaultSettingValue("There is a problem connecting to QuadaRo TradingApp Store. Please check that you are online and that your firewall settings allow access to QuadaRo TradingApp Store.")]
        public string connectionErrorMessage
        {
            get { return (string)this["connectionErrorMessage"]; }
        }
    }
}
