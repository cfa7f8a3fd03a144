// Stand-in for the trading platform's synchronization of the store's components with its warehouse.
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using QuadaRoNetworkLibrary.EasyLanguage;

namespace QuadaRoNetworkLibrary
{
    public class Services
    {
        /// <summary>
        /// Removes from the warehouse the components that are not in the active list (all of them when expireAll) and
        /// answers in missingXml the active ones that the warehouse lacks, in the active list's XML ("" when none)
        /// </summary>
        public void SynchronizeStrategyNetworkItemsELIS(string activeXml, ref string missingXml, string listName, string typeField, string nameField, bool expireAll)
        {
            XDocument active = XDocument.Parse(activeXml);
            List<XElement> components = active.Root.Elements().ToList();
            HashSet<string> kept = new HashSet<string>(expireAll ? Enumerable.Empty<string>() : components.Select(c => Key(c, typeField, nameField)));
            HashSet<string> stored = Warehouse.Keep(kept);
            components.Where(c => stored.Contains(Key(c, typeField, nameField))).Remove();
            missingXml = active.Root.HasElements ? active.ToString() : string.Empty;
        }

        private static string Key(XElement component, string typeField, string nameField)
        {
            return Warehouse.Key((string)component.Element(nameField), (int)component.Element(typeField));
        }
    }
}
