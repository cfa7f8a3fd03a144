// Stand-in for the platform library's CAB extraction: hands the .cab files to Debian's gcab.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace QuadaRoNetworkLibrary.IO
{
    public static class NetworkDirectory
    {
        public static void ProcessCabFiles(FileInfo[] files, string directory)
        {
            foreach (FileInfo file in files.Where(f => f.Extension.Equals(".cab", StringComparison.OrdinalIgnoreCase)))
            {
                ProcessStartInfo startInfo = new ProcessStartInfo("gcab", string.Format("-x -C \"{0}\" \"{1}\"", directory, file.FullName)) { UseShellExecute = false };
                using (Process gcab = Process.Start(startInfo))
                {
                    gcab.WaitForExit();
                    if (gcab.ExitCode != 0)
                    {
                        throw new IOException("gcab could not extract " + file.FullName);
                    }
                }
            }
        }
    }
}
