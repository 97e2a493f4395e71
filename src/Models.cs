/*
 * Plain data holders with no behaviour: a detected problem with its notification timing, and one
 * folder's displayed state and counts.
 */
using System;

namespace JalnoZo
{
    internal class Problem
    {
        public string Kind;
        public string Text;
        public TimeSpan NotifyAfter;
        public DateTime Since;
        public bool Notified;
    }

    internal class FolderView
    {
        /// <summary>
        /// These string fields start empty rather than null.
        /// </summary>
        public string Id = "";
        public bool Red;
        public string Status = "";
        public string Detail = "";
        public bool Sending;
        public bool Paused;
        public int Waiting;
        public int ToCheck;
    }
}
