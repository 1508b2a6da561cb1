using System;

namespace ZensaTra.StateDiscovery
{
    //this does not belong to any intended Event but can also be used independently
    public class DiscoveryProgressEventArgs : EventArgs
    {
        public double Progress { get; set; }
        public string CurrentTask { get; set; }
        /// <summary>
        /// Progress and task text are given as is; no range is checked.
        /// </summary>
        internal DiscoveryProgressEventArgs(double progress, string task)
        {
            Progress = progress;
            CurrentTask = task;
        }
    }
}
