using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace VideoOS.ACMServer.MipPlugin.Tests
{
    /// <summary>
    /// Records what an event raises and waits (10 s at most) for a match.
    /// </summary>
    public sealed class Recorder<T>
    {
        private readonly List<T> m_items = new List<T>();

        public void Add(T item)
        {
            AddRange(new[] { item });
        }

        public void AddRange(IEnumerable<T> items)
        {
            lock (m_items)
            {
                m_items.AddRange(items ?? Enumerable.Empty<T>());
                Monitor.PulseAll(m_items);
            }
        }

        public List<T> All
        {
            get { lock (m_items) { return m_items.ToList(); } }
        }

        /// <summary>
        /// The first recorded item that matches, or default after the timeout.
        /// </summary>
        public T WaitFor(Func<T, bool> match, int milliseconds = 10000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            lock (m_items)
            {
                while (true)
                {
                    var found = m_items.Where(match).Take(1).ToList();
                    var left = deadline - DateTime.UtcNow;
                    if (found.Count > 0 || left <= TimeSpan.Zero)
                    {
                        return found.FirstOrDefault();
                    }
                    Monitor.Wait(m_items, left);
                }
            }
        }
    }
}
