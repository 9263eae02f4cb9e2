using System;

namespace Events
{
    /// <summary>
    /// Class with properties matching Priority elements in
    /// the Priority Manager Configuration DB along with
    /// path of process whose events that Priority is supposed
    /// to match.
    /// </summary>
    public class AppPriorityInfo : PriorityInfo
    {
        /// <summary>
        /// Index of the adapter whose events should match priority
        /// referenced by this object, or null (the default) if index
        /// is unspecified.
        /// </summary>
        public Nullable<Int32> AdapterId { get; set; }

        /// <summary>
        /// Full path of the process whose events should match priority
        /// referenced by this object, or null if no process is specified.
        /// </summary>
        public String ExecutablePath { get; set; }

        /// <summary>
        /// Runs only the PriorityInfo constructor, so AdapterId and ExecutablePath stay null until
        /// set, meaning no adapter and no process is specified.
        /// </summary>
        public AppPriorityInfo() : base()
        {
        }
    }
}
