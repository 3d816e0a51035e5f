/*
 * Keeps the current session's items and statuses, replaces both wholesale with each subscriptions
 * document, and turns the difference from the previous document into added, updated and removed
 * events. Items are matched by Name. The items list serves as the lock for both lists. Readers get
 * either a copy or a single found element, and events are raised outside the lock on the caller's
 * thread.
 */
using System.Collections.Generic;
using QuadaRoAgentCommon.datacontracts.enumerations;
using QuadaRoAgentCommon.datacontracts.subscriptions;

namespace QuadaRoAgentServer.subscriptions
{
    /// <summary>
    /// The session's current items and statuses, as the last subscriptions document gave them.
    /// </summary>
    public class ItemSingleton
    {
        public delegate void ItemChanged(Item item);
        public delegate void VersionChanged(Item item, Strategy version);
        public delegate void VersionStatusChanged(Strategy version, VersionStatus status);

        public static readonly ItemSingleton Instance = new ItemSingleton();

        public event ItemChanged ItemAdded;
        public event ItemChanged ItemUpdated;
        public event ItemChanged ItemRemoved;
        public event VersionChanged VersionUpdated;
        public event VersionStatusChanged VersionStatusUpdated;

        private List<Item> items = new List<Item>();
        private List<Status> statuses = new List<Status>();
        /// <summary>
        /// Set on the first Update and never cleared, so it tells whether any document has arrived
        /// yet.
        /// </summary>
        private bool received;

        public List<Item> getCurrentItems()
        {
            lock (items)
                return new List<Item>(items);
        }

        public Item getItemByName(string name)
        {
            lock (items)
                return items.Find(item => item.Name == name);
        }

        public Status getStatusByID(int id)
        {
            lock (items)
                return statuses.Find(status => status.ID == id);
        }

        public bool SubscriptionReceived()
        {
            return received;
        }

        /// <summary>
        /// Takes a fetched document: new items are added, known ones replaced, and those that are
        /// gone dropped, each with its event.
        /// </summary>
        public void Update(Subscriptions document)
        {
            // Snapshot taken before the swap, so the comparison below is against the previous
            // document.
            List<Item> known = getCurrentItems();
            // Fills each version's back-reference, which the XML does not carry.
            foreach (Item item in document.Items)
                foreach (Strategy version in item.Versions)
                    version.Item = item;

            lock (items)
            {
                statuses = document.Statuses;
                items.Clear();
                items.AddRange(document.Items);
                received = true;
            }

            foreach (Item item in document.Items)
            {
                // With previous items A,B and new items B,C, this raises Updated for B and Added
                // for C, then the loop below raises Removed for A.
                if (known.Exists(old => old.Name == item.Name))
                    ItemUpdated?.Invoke(item);
                else
                    ItemAdded?.Invoke(item);
            }
            foreach (Item item in known)
            {
                if (!document.Items.Exists(current => current.Name == item.Name))
                    ItemRemoved?.Invoke(item);
            }
        }

        /// <summary>
        /// These two methods only raise events; nothing stored here changes.
        /// </summary>
        public void UpdateVersionStatus(Strategy version, VersionStatus status)
        {
            VersionStatusUpdated?.Invoke(version, status);
        }

        public void UpdateItem(Item item)
        {
            ItemUpdated?.Invoke(item);
        }
    }
}
