extern alias stub;

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using stub::Calbevia.ACMServer.Stub;
using VideoOS.ACMServer.MipPlugin.Tests;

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

        /// <summary>
        /// Records what a client event raises, with its sender.
        /// </summary>
        public static Recorder<Tuple<object, T>> Record<T>(Action<EventHandler<T>> subscribe)
        {
            var recorder = new Recorder<Tuple<object, T>>();
            subscribe((sender, e) => recorder.Add(Tuple.Create(sender, e)));
            return recorder;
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
}
