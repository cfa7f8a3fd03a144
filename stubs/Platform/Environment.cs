// Stand-in for the trading platform's folders (under the setting PlatformFolder) and its library's delegates.
using System.IO;
using QuadaRoStubs;

namespace TsShareNet
{
    public enum SpecialFolder
    {
        MyWorkspaces,
        TSWorkspaces
    }

    public static class QuadaRoEnvironment
    {
        /// <summary>
        /// The platform's folder, <platform>/<folder name>; it exists as the platform's folders do
        /// </summary>
        public static string GetFolderPath(SpecialFolder folder)
        {
            return Directory.CreateDirectory(Path.Combine(StubSettings.Folder("PlatformFolder"), folder.ToString())).FullName;
        }
    }
}

namespace QuadaRoNetworkLibrary.DelegateUtils
{
    public delegate void NoParameter();
}
