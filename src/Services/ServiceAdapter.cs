/*
 * Base class that gives derived services a one-second timer: Open creates it unstarted, and Close
 * disposes it and clears the property.
 */
using System.Timers;

namespace Melnozo.Win.Core.Services
{
    public abstract class ServiceAdapter
    {
        protected Timer Timer { get; private set; }

        public virtual void Open()
        {
            Timer = new Timer();
            Timer.Interval = 1000;
        }

        public virtual void Close()
        {
            Timer.Dispose();
            Timer = null;
        }
    }
}
