// Stand-in of Android.OS, Android.Runtime and Android.Util: the main looper is one queue that the
// thread running it (the launcher, or a test pumping it) works off.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Android.OS
{
    public interface IParcelable
    {
    }

    public interface IBinder
    {
    }

    public class Binder : Java.Lang.Object, IBinder
    {
    }

    public class Bundle : Java.Lang.Object
    {
    }

    public enum BuildVersionCodes
    {
        JellyBeanMr1 = 17,
        M = 23,
        P = 28
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// This is fixed at P here, unlike Android, which reports the device's API level.
            /// </summary>
            public static BuildVersionCodes SdkInt { get { return BuildVersionCodes.P; } }
        }
    }

    public class Looper : Java.Lang.Object
    {
        private static readonly Looper s_main = new Looper();
        private static readonly Stopwatch s_clock = Stopwatch.StartNew();
        private readonly object m_lock = new object();
        private readonly List<(long due, long seq, Action action)> m_queue = new List<(long, long, Action)>();
        private long m_seq;
        private bool m_quit;
        private Thread m_thread;

        public static Looper MainLooper { get { return s_main; } }

        /// <summary>The main looper on the thread that last worked its queue, else null.</summary>
        public static Looper MyLooper()
        {
            return s_main.m_thread == Thread.CurrentThread ? s_main : null;
        }

        /// <summary>Runs the main queue on this thread until Quit.</summary>
        public static void Loop()
        {
            s_main.m_quit = false;
            s_main.RunUntil(() => s_main.m_quit, -1);
        }

        public void Quit()
        {
            // Pending items stay and run first when due, unlike Android, where Quit drops them.
            Enqueue(() => m_quit = true, 0);
        }

        internal void Enqueue(Action action, long delayMillis)
        {
            lock (m_lock)
            {
                m_queue.Add((s_clock.ElapsedMilliseconds + System.Math.Max(0, delayMillis), m_seq++, action));
                Monitor.PulseAll(m_lock);
            }
        }

        internal void Clear()
        {
            lock (m_lock)
            {
                m_queue.Clear();
            }
        }

        /// <summary>Runs due items on this thread until the condition holds or the time (ms, -1 none) is up.</summary>
        internal bool RunUntil(Func<bool> condition, int timeoutMillis)
        {
            m_thread = Thread.CurrentThread;
            long end = timeoutMillis < 0 ? long.MaxValue : s_clock.ElapsedMilliseconds + timeoutMillis;
            while (true)
            {
                if (condition())
                {
                    return true;
                }
                Action next = null;
                lock (m_lock)
                {
                    long now = s_clock.ElapsedMilliseconds;
                    if (now >= end)
                    {
                        return false;
                    }
                    int best = -1;
                    for (int i = 0; i < m_queue.Count; i++)
                    {
                        if (best < 0 || m_queue[i].due < m_queue[best].due || (m_queue[i].due == m_queue[best].due && m_queue[i].seq < m_queue[best].seq))
                        {
                            best = i;
                        }
                    }
                    if (best >= 0 && m_queue[best].due <= now)
                    {
                        next = m_queue[best].action;
                        m_queue.RemoveAt(best);
                    }
                    else
                    {
                        long wait = System.Math.Min(end - now, best >= 0 ? m_queue[best].due - now : 20);
                        Monitor.Wait(m_lock, (int)System.Math.Min(20, System.Math.Max(1, wait)));
                    }
                }
                next?.Invoke();
            }
        }
    }

    public class Handler : Java.Lang.Object
    {
        private readonly Looper m_looper;

        public Handler()
        {
            // This is always the main looper here, unlike Android, which takes the calling
            // thread's looper and throws if it has none.
            m_looper = Looper.MainLooper;
        }

        public bool Post(Java.Lang.IRunnable runnable)
        {
            m_looper.Enqueue(runnable.Run, 0);
            return true;
        }

        public bool Post(Action action)
        {
            m_looper.Enqueue(action, 0);
            return true;
        }

        public bool PostDelayed(Java.Lang.IRunnable runnable, long delayMillis)
        {
            m_looper.Enqueue(runnable.Run, delayMillis);
            return true;
        }

        public bool PostDelayed(Action action, long delayMillis)
        {
            m_looper.Enqueue(action, delayMillis);
            return true;
        }
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public class GeneratedEnumAttribute : Attribute
    {
    }
}

namespace Android.Util
{
    public interface IAttributeSet
    {
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        public float Density { get; set; }
        public int WidthPixels { get; set; }
    }
}

namespace Android.Text
{
}

namespace Android.Media
{
}

namespace Android.Animation
{
}

namespace Android.Views.Animations
{
}

namespace Android.Support.V7.Widget
{
}
