// Stand-in for the trading platform's EasyLanguage library: its EL version (setting ELVersion) and the import of
// .eld files into its warehouse. A stand-in .eld file holds one component a line: <WHType>|<Name>|<ProgId>.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;

namespace QuadaRoNetworkLibrary.EasyLanguage
{
    public static class Interop
    {
        public static int GetELVersion()
        {
            return int.Parse(ConfigurationManager.AppSettings["ELVersion"]);
        }
    }

    public class Import
    {
        public class IMPEXPITEM
        {
            public int WHType { get; set; }
            public string Name { get; set; }
            public string ProgId { get; set; }
        }

        public class ImportResult
        {
            public bool Success { get; set; }
            public List<IMPEXPITEM> items { get; set; }
            public string Message { get; set; }
        }

        /// <summary>
        /// Adds the components of the .eld file to the warehouse; the stand-in never asks the user, whatever interactive says
        /// </summary>
        public ImportResult ImportELIS(string path, bool interactive)
        {
            ImportResult result = new ImportResult() { Success = true, items = new List<IMPEXPITEM>() };
            foreach (string line in File.ReadAllLines(path))
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                string[] fields = line.Split('|');
                int whType;
                if (fields.Length != 3 || !int.TryParse(fields[0], out whType))
                {
                    return new ImportResult() { Success = false, items = new List<IMPEXPITEM>(), Message = "Not an EasyLanguage component: " + line };
                }
                result.items.Add(new IMPEXPITEM() { WHType = whType, Name = fields[1].Trim(), ProgId = fields[2].Trim() });
            }
            foreach (IMPEXPITEM item in result.items)
            {
                Warehouse.Add(item.WHType, item.Name, item.ProgId);
            }
            return result;
        }

        public void ImportELISDone()
        {
            // The platform refreshes its views after importing; the stand-in has none to refresh
        }
    }
}
