/*
 * Shapes that XmlSerializer maps the server's subscriptions document onto: statuses, and items
 * that each list their versions as Strategy objects. Strategy.Item points back to the owning item.
 * It is kept out of the XML and is set by ItemSingleton.Update after each read, so it is null on a
 * freshly deserialized version.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using QuadaRoAgentCommon.datacontracts.enumerations;
using TelraRo;

namespace QuadaRoAgentCommon.datacontracts.subscriptions
{
    /// <summary>
    /// The server's subscriptions document of a session: its statuses and its items.
    /// </summary>
    public class Subscriptions
    {
        public List<Status> Statuses { get; set; } = new List<Status>();

        public List<Item> Items { get; set; } = new List<Item>();
    }

    public class Status : StatusObject
    {
    }

    public class Item
    {
        public string Name { get; set; }

        public List<Strategy> Versions { get; set; } = new List<Strategy>();
    }

    public class Strategy
    {
        public string Name { get; set; }

        public int StrategyID { get; set; }

        public string DecoratedNumber { get; set; }

        public DateTime Expiration { get; set; }

        public DateTime TrialFinalization { get; set; }

        public List<string> Builds { get; set; } = new List<string>();

        public AssociationType Association { get; set; }

        public int StatusID { get; set; }

        /// <summary>
        /// Scheduler skips downloading any version whose StatusValue is Pending.
        /// </summary>
        public VersionStatus StatusValue { get; set; }

        [XmlIgnore]
        public Item Item { get; set; }
    }
}
