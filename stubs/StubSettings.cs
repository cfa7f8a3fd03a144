// Stand-in helper: the folders of the stand-ins (the store's and the platform's), from the agent's appSettings.
using System;
using System.Configuration;
using System.IO;

namespace QuadaRoStubs
{
    internal static class StubSettings
    {
        /// <summary>
        /// The folder that the setting names, relative to the agent's folder
        /// </summary>
        internal static string Folder(string key)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ConfigurationManager.AppSettings[key]);
        }
    }
}
