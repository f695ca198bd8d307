// Stand-in for msclr::lock from the C++ support library (msclr/lock.h): holds the Monitor lock
// of one object from construction until Dispose.
using System;
using System.Threading;

namespace msclr
{
    internal sealed class @lock : IDisposable
    {   private readonly object mObject;

        internal @lock(object o)
        {   mObject = o;
            Monitor.Enter(mObject);
        }

        public void Dispose()
        {   Monitor.Exit(mObject);
        }
    }
}
