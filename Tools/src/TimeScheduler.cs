/*
 * Calls a work element's run method from a System.Threading.Timer. FIXED_RATE fires after _delay
 * and then every _interval ms. FIXED_DELAY disarms the timer while run executes and re-arms it
 * once for _interval ms after run returns. AT_SPECIFIC_TIME fires at _scheduledTime, then moves it
 * forward and re-arms. Settings can come from AppConfig under a prefix (Mode, Delay, Interval as
 * XML durations, ScheduledTime). The static freeKeys map works as a token per usingKey: a tick
 * runs only if it can remove the key and puts it back afterwards, so overlapping ticks are skipped
 * and schedulers sharing a key never run together. TimeSchedulerElement owns one scheduler and
 * adds starting, stopping, a one-shot RunAt and waiting for a run to end.
 */
using System;
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml;
using Log;

namespace Tools {

    public class TimeSchedulerElement : ITimeSchedulerElement, IDisposable {
        private static Log.Log Log = new Log.Log(MethodBase.GetCurrentMethod().DeclaringType);

		private TimeScheduler timer;
        private int _number;
		/// <summary>
		/// Leaves timer null, so doStart and doStop only warn until RunAt creates a schedule.
		/// </summary>
		public TimeSchedulerElement(){
		}
		public TimeSchedulerElement(string name) {
			// The prefix is the name plus '_'; for example, "Backup" reads Backup_Mode,
			// Backup_Delay, Backup_Interval and Backup_ScheduledTime.
			this.timer = new TimeScheduler(this, string.Format("{0}_", name ?? this.GetType().Name));
		}

        /// <summary>
        /// Passing null makes the prefix the runtime type name plus '_'.
        /// </summary>
        public TimeSchedulerElement(int number) : this(null)
        {
            this._number = number;
        }

        public virtual void RunAt(DateTime? time)
        {
            if(!time.HasValue) {
                return;
            }
            if(timer != null) {
                timer.Dispose();
            }
            // The old timer is disposed first, so only one schedule stays active. An interval of
            // -1 makes this a single run, because after the run nextRun returns before re-arming.
            timer = new TimeScheduler(this, (DateTime)time, -1L, 1L);
            timer.start();
        }

        public virtual bool IsRunning()
        {
            return timer.IsRunning();
        }

		/// <summary>
		/// Default work is a 25-second sleep between two debug lines; subclasses override it.
		/// </summary>
		public virtual void run() {
			Log.Debug("{0}  start & wait",_number);
            System.Threading.Thread.Sleep(25*1000);
            Log.Debug("{0} done",_number);
		}

        public virtual void doStart()
        {
			if(timer == null) {
				Log.Warn("Could not start schedule for element {0}, no schedule configured", GetType().Name);
				return;
			}
            timer.start();
        }

        public virtual void doStop()
        {
			if(timer == null) {
				Log.Warn("Could not stop schedule for element {0}, no schedule configured", GetType().Name);
				return;
			}
            timer.stop();
        }

        public virtual void Dispose() 
		{
			if(timer == null) {
                return;
            }
            timer.Dispose();
            timer = null;
		}

        public virtual bool WaitForExit(int timeout = -1) 
		{
            doStop();
			// Stops further ticks first, then waits; true means a run was still in progress when
			// the timeout ran out, and false also covers having no timer.
			return timer != null && timer.WaitForExit(timeout);
		}
    }

    public class TimeScheduler : IDisposable
    {
        private static Log.Log Log = new Log.Log(MethodBase.GetCurrentMethod().DeclaringType);

        private System.Threading.Timer _timer;
        /// <summary>
        /// Each scheduler starts with its own GUID key, so runs are shared with another scheduler
        /// only after setUseReference.
        /// </summary>
        private String usingKey = Guid.NewGuid().ToString();
        private TimeSchedulerMode _mode;
        private long _interval;
        private long _delay;
        DateTime _scheduledTime;
        /// <summary>
        /// A key is present while no run holds it; TryRemove takes the token and TryAdd gives it
        /// back.
        /// </summary>
        static ConcurrentDictionary<string, int> freeKeys = new ConcurrentDictionary<string, int>();
        private ITimeSchedulerElement _workElement;
        private bool wasSetToStart = false;
        private bool isRunning = false;

        public TimeScheduler(ITimeSchedulerElement workElement, long interval, long delay = 1L, TimeSchedulerMode mode = TimeSchedulerMode.FIXED_RATE)
        {
            this._workElement = workElement;
            this._interval = interval;
            this._delay = delay;
            this._mode = mode;
            TimeScheduler.freeKeys.TryAdd(usingKey, 1);
        }

        public TimeScheduler(ITimeSchedulerElement workElement, DateTime scheduledTime, long interval, long delay = 1L) : this(workElement, interval, delay, TimeSchedulerMode.AT_SPECIFIC_TIME)
        {
            this._scheduledTime = scheduledTime;
        }

        public TimeScheduler(ITimeSchedulerElement workElement, string configPrefix = null) : this(workElement, 0L, 1L, TimeSchedulerMode.FIXED_RATE) 
        {
            // On a missing or unknown Mode, TryParse sets _mode to the enum's default value and
            // does not keep FIXED_RATE from the chained constructor.
            Enum.TryParse(AppConfig.getStringValue(configPrefix + "Mode"), out this._mode);

            // Values are XML durations; for example, "PT5M" gives 300000 ms, and text that is not
            // a valid duration throws a FormatException.
            TimeSpan delay = XmlConvert.ToTimeSpan(AppConfig.getStringValue(configPrefix + "Delay"));
            this._delay = (long)delay.TotalMilliseconds;

            TimeSpan interval = XmlConvert.ToTimeSpan(AppConfig.getStringValue(configPrefix + "Interval"));
            this._interval = (long)interval.TotalMilliseconds;

            if(this._mode.Equals(TimeSchedulerMode.AT_SPECIFIC_TIME)) {
                this._scheduledTime = DateTime.Parse(AppConfig.getStringValue(configPrefix + "ScheduledTime"));
            }
            TimeScheduler.freeKeys.TryAdd(usingKey, 1);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void start()
        {
            Log.Debug("Timer start");
            this.wasSetToStart = true;
            bool init = false;
            if (this._timer == null)
            {
                // A timer made without a due time does not fire until change arms it below.
                this._timer = new System.Threading.Timer(elapsed);
                init = true;
            }
            if(this._mode.Equals(TimeSchedulerMode.AT_SPECIFIC_TIME)) {
                // init is true only on the first start, so a past scheduled time is moved forward
                // in whole days rather than by the interval.
                this.nextRun(init);
            } else {
                this.change(_delay, _interval);
            }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void setUseReference(string key)
        {
            if(this.wasSetToStart) {
                // The key is fixed once started, since elapsed gives back whatever key is current
                // and changing it would strand the old token.
                throw new InvalidOperationException("You are not allowed to change this value after the Timer was started once.");
            }
            this.usingKey = key;
            TimeScheduler.freeKeys.TryAdd(usingKey, 1);
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool IsRunning()
        {
            return this.isRunning;
        }

        public bool WaitForExit(int timeout = -1) 
        {
            // A timeout of -1 waits without limit; the result is true if a run is still in
            // progress when waiting ends.
            DateTime end = DateTime.Now.AddMilliseconds(timeout);
            while(IsRunning() && (timeout < 0 || DateTime.Now < end)) {
                System.Threading.Thread.Sleep(10);
            }
            return IsRunning();
        }

        private void elapsed(Object state)
        {
            int test;
            // TryRemove is atomic, so among ticks and schedulers sharing the key only one
            // proceeds; the key goes back only after the run and rescheduling.
            if(TimeScheduler.freeKeys.TryRemove(this.usingKey, out test)) {
                Log.Debug("Timer elapsed");
                if(this._mode.Equals(TimeSchedulerMode.FIXED_DELAY)) {
                    // Disarming before the run keeps the timer silent while run executes.
                    this.stop();
                }
                try {
                    this.isRunning = true;
                    this._workElement.run();
                } catch(Exception ex) {
                    Log.Error("TimerElapsed Error",ex);
                } finally  {
                    this.isRunning = false;
                }
                if(this._mode.Equals(TimeSchedulerMode.FIXED_DELAY)) {
                    // A period of 0 fires once, so the next run starts _interval ms after this one
                    // ended; for example, with 60000 ms and a 10-second run, starts are 70 s
                    // apart.
                    this.change(_interval, 0);
                }
                if(this._mode.Equals(TimeSchedulerMode.AT_SPECIFIC_TIME)) {
                    this.nextRun();
            }
            TimeScheduler.freeKeys.TryAdd(usingKey,1);
            } else {
                Log.Debug("inUse => skipped");
            }
        }

        private void nextRun(bool init = false)
        {
            // After a run (not init) the time moves on at least once: the timer may fire a few ms
            // early, and the same time would be run again.
            for(bool ran = !init; ran || DateTime.Now > this._scheduledTime; ran = false) {
                if(init) {
                    this._scheduledTime = this._scheduledTime.AddDays(1);
                } else {
                    this._scheduledTime = this._scheduledTime.AddMilliseconds(this._interval);
                }
                if(this._interval < 0) {
                    return;
                }
            }
            Log.Info("Task Scheduled at: {0}",this._scheduledTime);
            TimeSpan remaining = this._scheduledTime.Subtract(DateTime.Now);
            string remainingFormated = string.Format("{0} day(s) {1} hour(s) {2} minute(s) {3} seconds(s)",remaining.Days,remaining.Hours,remaining.Minutes,remaining.Seconds);
            Log.Info("Task Scheduled in: {0}",remainingFormated);
            // Clamped to 0 so a time that passed during logging fires at once, since Timer.Change
            // rejects negative values other than -1; a period of -1 means each run is armed by its
            // own nextRun call.
            long due =  System.Convert.ToInt64(remaining.TotalMilliseconds);
            this.change(Math.Max(due,0), -1);
        }
        public void change(long due, long interval)
        {
            Log.Debug("Due: {0}, Int: {1}", due, interval);
            _timer.Change(due, interval);
        }

        public void stop()
        {
            Log.Debug("Timer stop");
            if(_timer != null) {
                // -1 for both values disables the timer without disposing it, so start can arm it
                // again.
                this.change(-1,-1);
            }
        }

        public void Dispose() {
            if(this._timer != null) {
                this._timer.Dispose();
                // Nulling the field makes a later start create a fresh timer; a callback already
                // running is not waited for.
                this._timer = null;
            }
        }
    }
}
