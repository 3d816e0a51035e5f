/*
 * Holds an ordered list of status entries, each with an ID, label, content and display time, and
 * finds entries by ID with a linear scan that stops at the first match.
 */
using System.Collections.Generic;

namespace TelraRo
{
    public class StatusObject
    {
        public int ID { get; set; }

        public string Label { get; set; }

        public string Content { get; set; }

        public int DisplayTime { get; set; }
    }

    public class StatusList
    {
        /// <summary>
        /// Returns the live list rather than a copy, so entries callers add or remove here are seen
        /// by Contains and Get.
        /// </summary>
        public List<StatusObject> StatusObjects { get { return listStatus; } }
        protected List<StatusObject> listStatus = new List<StatusObject>();

        public bool Contains(int statusID)
        {
            bool matchExists = false;
            foreach (StatusObject status in listStatus)
            {
                if (status.ID == statusID)
                {
                    matchExists = true;
                    break;
                }
            }

            return matchExists;
        }

        public void Clear()
        {
            listStatus.Clear();
        }

        public void Add(StatusObject statusItem)
        {
            // IDs are not checked, so duplicates can be added; lookups then find the earliest one
            // added.
            listStatus.Add(statusItem);
        }

        /// <summary>
        /// On no match, returns false and leaves statusObject null.
        /// </summary>
        public bool Get(int statusID, out StatusObject statusObject)
        {
            bool matchExists = false;
            statusObject = null;

            foreach (StatusObject status in listStatus)
            {
                if (status.ID == statusID)
                {
                    matchExists = true;
                    statusObject = status;
                    break;
                }
            }

            return matchExists;
        }
    }
}
