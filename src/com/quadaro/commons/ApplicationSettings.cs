using System.Configuration;

namespace com.quadaro.commons
{
    public static class ApplicationSettings
    {
        /// <summary>
        /// The appSettings value of the key, or null
        /// </summary>
        public static string getApplicationSetting(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
}
