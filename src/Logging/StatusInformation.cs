using System;

namespace Logging
{
    /// <summary>
    /// A Trace argument that tells the agent's status bar what is going on.
    /// </summary>
    public class StatusInformation
    {
        public enum StatusInformationType
        {
            Ready,
            Busy,
            Error
        }

        public StatusInformationType Type { get; set; }

        public string Hint { get; set; }

        public string Content { get; set; }

        public Exception Error { get; set; }
    }
}
