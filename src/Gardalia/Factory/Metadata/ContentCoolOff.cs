/*
 * Throttles repeated change notifications per file id. RegisterChange counts changes per id within
 * a window of frequency seconds; once the count passes iterations, the id starts cooling and
 * further calls return false. A queue timer ticking each second counts down cooling entries in
 * steps of frequency seconds. When an entry runs out, ProcessCoolOff ends cooling or, if changes
 * arrived meanwhile, raises OnLogChange and cools again, while a purge timer drops idle entries.
 * Where both locks are held, synclock is taken before the _cooling queue lock.
 */
using System;
using System.Collections.Generic;
using Gardalia.Objects;
using System.Threading;
using Gardalia.Interfaces;

namespace Gardalia.Factory.Metadata
{
    class ContentCoolOff : IRunnable, ILogName
    {
        const string LOGNAME = "ContentCoolOff";

        /// <summary>
        /// Timer periods are in milliseconds; MAXHOLD is in seconds.
        /// </summary>
        const int QUEUEWAIT = 1000;
        const int PURGEWAIT = 60000;
        const int MAXHOLD = 300;

        Timer _queuetimer;
        Timer _purgetimer;

        public event LogChangeDelegate OnLogChange;
        public event Action<string> OnLogEvent;
        readonly object synclock = new object();

        /// <summary>
        /// _changes and its ChangePairs are guarded by synclock; _cooling is guarded by locking the
        /// queue itself.
        /// </summary>
        Dictionary<string, ChangePair> _changes = new Dictionary<string, ChangePair>();
        Queue<CoolOff> _cooling = new Queue<CoolOff>();

        class ChangePair
        {
            public int Count;
            public readonly string ID;
            public DateTime Start = DateTime.Now;
            public volatile bool Cooling = false;

            public ChangePair(string id)
                => ID = id;
        }

        /// <summary>
        /// One cooling period: RemainingCycles drops by one each time Expires passes, and each
        /// cycle lasts _frequency seconds, so 2 cycles at 20 hold an id for about 40 seconds.
        /// </summary>
        class CoolOff
        {
            public ChangePair Change;
            public int RemainingCycles;
            public int TotalCycles;
            public DateTime Expires;
            int _frequency;

            public CoolOff(ChangePair change, int cycles, int frequency)
            {
                _frequency = frequency;
                Change = change;
                RemainingCycles = TotalCycles = cycles;
                Expires = DateTime.Now.AddSeconds(_frequency);
            }

            public void Reset(int cycles)
            {
                RemainingCycles = TotalCycles = cycles;
                Expires = DateTime.Now.AddSeconds(_frequency);
            }
        }


        /// <summary>
        /// The constructor replaces these: iterations is the change count that triggers cooling,
        /// frequency the window and cycle length in seconds, maxcycles the cap on one period.
        /// </summary>
        readonly int iterations = 3;
        readonly int frequency = 20;
        readonly int maxcycles = 90;

        public bool Running { get; private set; }
        public event Action<bool> OnComplete;

        public string LogName
        {
            get { return LOGNAME; }
        }

        public ContentCoolOff(int Iterations, int Frequency, int MaxCycles)
        {
            this.iterations = Iterations;
            this.frequency =  Frequency;
            this.maxcycles = MaxCycles;
            _queuetimer = new Timer(ProcessQueue, null, Timeout.Infinite, Timeout.Infinite);
            _purgetimer = new Timer(PurgeDictionary, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// A new id starts at Count 0, so with iterations 3 the fifth call in one window pushes
        /// Count to 4, starts cooling and still returns true.
        /// </summary>
        public bool RegisterChange(GardaliaFileData fileData)
        {
            lock (synclock)
            {
                if (_changes.ContainsKey(fileData.Id))
                {
                    var p = _changes[fileData.Id];
                    p.Count++;

                    if (p.Cooling)
                        return false;

                    // A window older than frequency seconds restarts counting with this change as
                    // the first.
                    if ((DateTime.Now - p.Start).TotalSeconds > frequency)
                    {
                        p.Start = DateTime.Now;
                        p.Count = 1;
                    }
                    if (p.Count > iterations)
                    {
                        StartCooling(p);
                        p.Cooling = true;
                    }
                    return true;
                }
                else
                {
                    _changes.Add(fileData.Id, new ChangePair(fileData.Id));
                    return true;
                }
            }
        }

        private void LogEvent(string msg)
        {
            if (OnLogEvent != null)
                OnLogEvent(msg);
        }

        void StartCooling(ChangePair p)
        {
            StartCooling(p, 1);
        }

        void StartCooling(ChangePair p, int cycles)
        {
            System.Console.WriteLine("Starting cooling for " + p.ID);
            lock (_cooling)
            {
                // Zeroed so Count measures only changes arriving during cooling, which
                // ProcessCoolOff inspects.
                p.Count = 0;
                CoolOff cool = new CoolOff(p, cycles, frequency);
                _cooling.Enqueue(cool);
            }
        }


        /// <summary>
        /// Keys are copied once and each one rechecked under a fresh lock, so RegisterChange is not
        /// blocked for the whole pass; non-cooling ids are removed once their window began 300 or
        /// more seconds ago.
        /// </summary>
        void PurgeDictionary(object state)
        {
            // The timer is paused during the callback so runs cannot overlap, and re-armed in
            // finally.
            _purgetimer.Change(Timeout.Infinite, Timeout.Infinite);
            try
            {
                string[] keys;
                lock (synclock)
                {
                    keys = new string[_changes.Count];
                    _changes.Keys.CopyTo(keys, 0);
                }

                foreach (string key in keys)
                {
                    lock (synclock)
                    {
                        if (!_changes.ContainsKey(key))
                            continue;

                        var cp = _changes[key];

                        if (cp.Cooling)
                            continue;

                        if ((DateTime.Now - cp.Start).TotalSeconds >= MAXHOLD)
                            _changes.Remove(key);
                    }
                }
            }
            catch (Exception ex)
            {
                LogEvent(ex.ToString());
            }
            finally
            {
                _purgetimer.Change(PURGEWAIT, PURGEWAIT);
            }
        }

        /// <summary>
        /// Each enqueue sets Expires to now plus frequency, so entries sit in roughly expiry order
        /// and checking only the head is enough.
        /// </summary>
        void ProcessQueue(object state)
        {
            _queuetimer.Change(Timeout.Infinite, Timeout.Infinite);
            try
            {
                while (Running)
                {
                    CoolOff expired = null;
                    lock (_cooling)
                    {
                        if (_cooling.Count == 0) return; //Queue is empty
                        if (_cooling.Peek().Expires > DateTime.Now) return; //Not time for any item in queue

                        CoolOff cool = _cooling.Dequeue();
                        cool.RemainingCycles--;

                        if (cool.RemainingCycles == 0)
                        {
                            //No more cooling required
                            Console.WriteLine("Processing cool off for " + cool.Change.ID + " which changed " + cool.Change.Count + " times");
                            expired = cool;
                        }
                        else
                        {
                            //requeue
                            Console.WriteLine("Requeuing " + cool.Change.ID + " " + cool.RemainingCycles + " cycles remaining");
                            cool.Expires = DateTime.Now.AddSeconds(frequency);
                            _cooling.Enqueue(cool);
                        }
                    }
                    // Handled outside the queue lock so the lock order matches RegisterChange.
                    if (expired != null)
                        ProcessCoolOff(expired);
                }
            }
            catch (Exception ex)
            {
                LogEvent(ex.ToString());
            }
            finally
            {
                _queuetimer.Change(QUEUEWAIT, QUEUEWAIT);
            }
        }

        /// <summary>
        /// Even with fewer than iterations changes, OnLogChange fires before cooling ends. Example:
        /// with iterations 3, last period 1 cycle and 10 changes, 10 / 3 = 3 is cut to 2 cycles.
        /// </summary>
        void ProcessCoolOff(CoolOff cool)
        {
            int newCycles;

            lock (synclock)
            {
                if (cool.Change.Count == 0)
                {
                    cool.Change.Cooling = false;
                    return;
                }

                if (OnLogChange != null)
                    OnLogChange(cool.Change.ID); //Queue up for the current change

                Console.WriteLine(cool.Change.ID + " Changed " + cool.Change.Count + " times in " + cool.TotalCycles + " cycles");

                newCycles = (int)(cool.Change.Count / iterations);

                if (newCycles == 0)
                {
                    cool.Change.Cooling = false;
                    return;
                }
            }                

                //Grow the cooling by at most one cycle per round
                if (newCycles > cool.TotalCycles + 1)
                    newCycles = cool.TotalCycles + 1;

                if (newCycles > maxcycles)
                    newCycles = maxcycles;

                Console.WriteLine("Reseting cool off for " + cool.Change.ID + " to " + newCycles + " cycles");

                cool.Reset(newCycles); //New set of cycles
                cool.Change.Count = 0; //Reset the level of changes
                lock (_cooling)
                {
                    _cooling.Enqueue(cool); //Put it back on the queue
                }
        }

        public void Start()
        {
            Running = true;
            _queuetimer.Change(QUEUEWAIT, QUEUEWAIT);
            _purgetimer.Change(PURGEWAIT, PURGEWAIT);

        }
        public void Stop()
        {
            Running = false;
            _queuetimer.Change(Timeout.Infinite, Timeout.Infinite);
            _purgetimer.Change(Timeout.Infinite, Timeout.Infinite);
        }
    }
}
