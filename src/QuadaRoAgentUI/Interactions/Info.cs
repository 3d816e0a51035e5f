/*
 * The row record that dialogs display. ListDialog keys rows by name, shows status, dates and
 * MinBuild, and enables its workspace button from hasWorkspace. AgentUI forwards tagData and
 * targetForWorkspace on clicks.
 */
using System;
using QuadaRoAgentCommon.datacontracts.enumerations;

namespace QuadaRoAgentUI.Interactions
{
    public enum Status
    {
        active,
        expired,
        aboutToExpire,
        pending,
        processing
    }

    /// <summary>
    /// What a dialog shows in one row.
    /// </summary>
    public class Info
    {
        public string name;
        public Status status;
        public bool hasWorkspace;
        public int ID;
        public AssociationType association;
        public DateTime trialFinalization;
        public DateTime expiration;
        public object tagData;
        public object targetForWorkspace;
        public int count;
        public string MinBuild;
    }
}
