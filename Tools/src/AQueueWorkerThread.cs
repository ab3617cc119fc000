/*
 * Consumes a shared blocking collection one item per pass of the base worker loop. Each run waits
 * up to readTimeout ms for an item (-1 waits without limit) and hands it to the subclass's
 * addAndGet, which also receives null when nothing was taken or the take failed. notempty records
 * whether the latest take succeeded, and IsFinished reports its inverse.
 */
using System;
using System.Collections.Concurrent;
using Log;
using System.Reflection;

namespace Tools
{
    public abstract class AQueueWorkerThread<T> : AWorkerThread where T : class
    {
        private static Log.Log Log = new Log.Log(MethodBase.GetCurrentMethod().DeclaringType);

        public AQueueWorkerThread(BlockingCollection<T> dataItems, int readTimeout = -1, object id = null) : base(id)
        {
            this.dataItems = dataItems;
            this.readTimeout = readTimeout;
        }

        protected abstract void addAndGet(T queueElement);

        protected override void run()
        {
            try
            {
                T item;
                bool taken = this.dataItems.TryTake(out item, readTimeout);
                // notempty is raised before addAndGet and set to taken only afterwards, so
                // IsFinished turns true only once addAndGet has already handled the empty take.
                notempty |= taken;
                if(item != null) Log.Debug("Take {0} ID: {1} (Q:{2})", typeof(T).Name, item, this.dataItems.Count);
                addAndGet(item);
				notempty = taken;
            }
            catch (System.InvalidOperationException)
            {
                Log.Info("List is empty.");
                addAndGet(null);
                notempty = false;
            }
        }
        private BlockingCollection<T> dataItems;
        private int readTimeout;
        private bool notempty = true;
		
		[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
		public bool IsFinished()
		{
			return !notempty;
		}
	}
}
