extern alias stub;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using stub::Calbevia.ACMServer.Stub;

namespace Calbevia.ACMServer.Client.Tests
{
    /// <summary>
    /// The stand-in ACM Server with the sample data, on 127.0.0.1 at a free port, and the clients
    /// made on it; disposing stops them all.
    /// </summary>
    internal sealed class StandIn : IDisposable
    {
        public static readonly Guid PluginId = new Guid("9d4e2a61-5c7b-4f1e-8a3d-6b2c1e0f9a77");

        private readonly List<ACMServerClient> m_clients = new List<ACMServerClient>();

        public StandIn()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Server = new StandInServer(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "AccessControl.json"));
            Server.Start();
            Uri = $"http://127.0.0.1:{port}";
        }

        public StandInServer Server { get; }

        public string Uri { get; }

        public ACMServerClient Client(bool useEventing = true)
        {
            var client = new ACMServerClient(Uri, "service", "secret", useEventing);
            m_clients.Add(client);
            return client;
        }

        /// <summary>
        /// Creates, initialises and connects a system of the sample plugin with the client.
        /// </summary>
        public Guid OpenSystem(ACMServerClient client)
        {
            var id = client.SystemCreate(PluginId, Guid.NewGuid()).Result;
            client.SystemInit(id, null).Wait();
            client.SystemConnect(id).Wait();
            return id;
        }

        public void Dispose()
        {
            foreach (var client in m_clients)
            {
                client.Dispose();
            }
            Server.Dispose();
        }
    }

    /// <summary>
    /// Records what an event raises, with its sender, and waits (10 s at most) for a match.
    /// </summary>
    internal sealed class Recorder<T>
    {
        private readonly List<Tuple<object, T>> m_items = new List<Tuple<object, T>>();

        public void Add(object sender, T e)
        {
            lock (m_items)
            {
                m_items.Add(Tuple.Create(sender, e));
                Monitor.PulseAll(m_items);
            }
        }

        public int Count
        {
            get { lock (m_items) { return m_items.Count; } }
        }

        /// <summary>
        /// The first recorded (sender, args) that matches, or null after the timeout.
        /// </summary>
        public Tuple<object, T> WaitFor(Func<T, bool> match, int milliseconds = 10000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(milliseconds);
            lock (m_items)
            {
                while (true)
                {
                    var found = m_items.FirstOrDefault(i => match(i.Item2));
                    var left = deadline - DateTime.UtcNow;
                    if (found != null || left <= TimeSpan.Zero)
                    {
                        return found;
                    }
                    Monitor.Wait(m_items, left);
                }
            }
        }
    }
}
