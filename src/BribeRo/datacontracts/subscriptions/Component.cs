using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace BribeRo.datacontracts.subscriptions
{
    /// <summary>
    /// An EasyLanguage component of a version, as the platform's warehouse knows it
    /// </summary>
    [DataContract]
    public class Component
    {
        [DataMember]
        public string name;

        [DataMember]
        public int whType;

        [DataMember]
        public string ProgId;

        [XmlIgnore]
        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        [XmlIgnore]
        public int Type
        {
            get { return whType; }
            set { whType = value; }
        }
    }
}
