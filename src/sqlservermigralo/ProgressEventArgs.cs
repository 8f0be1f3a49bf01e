using System;

namespace sqlservermigralo
{
    /// <summary>
    /// One progress step of DirectoryCopy or DatabaseAttach, handed to each OnUpdateStatus
    /// handler: what is being worked on and the integer percent reached.
    /// </summary>
    public class ProgressEventArgs : EventArgs
    {
        public string Status { get; private set; }
        public int Percentage { get; private set; }

        public ProgressEventArgs(string status, int percentage)
        {
            Status = status;
            Percentage = percentage;
        }
    }
}
