/*
 * Runs the subclass's run on one dedicated foreground thread, calling it again and again until
 * Stop clears the volatile doRun flag. Stop then joins, so it blocks until the current run call
 * returns. The thread is named Worker_ plus the id, or a GUID with '-' replaced by '_' when id is
 * null.
 */
using System;
using System.Threading;
using Log;
using System.Collections.Concurrent;

namespace Tools
{
    public abstract class AWorkerThread
    {
        protected abstract void run();

        private Thread thread;
        private volatile bool doRun = true;

        public AWorkerThread(object id)
        {
            this.thread = new Thread(new ThreadStart(runMethod));
            this.thread.Name = string.Format("Worker_{0}", id != null ? id as string ?? id.ToString() : Guid.NewGuid().ToString().Replace('-','_'));
            this.thread.IsBackground = false;
        }

        public string Name { get { return this.thread.Name; } }

        protected virtual void runMethod()
        {
            while (doRun)
            {
                run();
            }
        }

        public void Stop()
        {
            doRun = false;
            this.thread.Join();
        }

        public void Start()
        {
            this.thread.Start();
        }
    }
}
