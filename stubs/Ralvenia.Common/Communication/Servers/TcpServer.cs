// Shared TCP plumbing of the replacement servers (command, data and log servers), written for this program.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Ralvenia.Common.Core.Logging;

namespace Ralvenia.Common.Communication.Servers
{
    /// <summary>
    /// Listens on all interfaces; each client gets a reader thread (each line goes to the handler,
    /// a non-null reply is sent back as a line) and a writer thread fed by a queue, so senders
    /// never wait for the network. A client more than QueueLimit bytes behind is dropped.
    /// </summary>
    internal sealed class TcpServer
    {
        internal static readonly Encoding Utf8 = new UTF8Encoding(false);
        private const long QueueLimit = 32 << 20;
        private readonly ILogSource log;
        private readonly int port;
        private readonly Func<string, string> handler;
        private readonly List<Client> clients = new List<Client>();
        private readonly List<Thread> threads = new List<Thread>();
        private TcpListener listener;

        public TcpServer(ILogSource log, int port, Func<string, string> handler)
        {
            this.log = log;
            this.port = port;
            this.handler = handler;
        }

        /// <summary>Raised on a server thread when a client comes or goes.</summary>
        public event Action ClientsChanged;

        public int ClientCount { get { lock (clients) return clients.Count; } }

        /// <summary>Starts listening; does nothing if already listening. A bind failure is logged.</summary>
        public void Start()
        {
            try
            {
                lock (clients)
                {
                    if (listener != null)
                        return;
                    var l = new TcpListener(IPAddress.Any, port);
                    l.Start();
                    listener = l;
                    Run(() => Accept(l));
                }
                log.Log(LogLevel.Info, "Listening on TCP port " + port);
            }
            catch (Exception ex)
            {
                log.Log(ex, "Cannot listen on TCP port " + port);
            }
        }

        /// <summary>Closes the listener and every client and waits briefly for the threads to end.</summary>
        public void Stop()
        {
            Client[] gone;
            Thread[] running;
            lock (clients)
            {
                listener?.Stop();
                listener = null;
                gone = clients.ToArray();
                clients.Clear();
                running = threads.ToArray();
                threads.Clear();
            }
            foreach (var c in gone)
            {
                c.Queue.CompleteAdding();
                c.Tcp.Close();
            }
            foreach (var t in running)
            {
                if (t != Thread.CurrentThread)
                    t.Join(1000);
            }
            if (gone.Length > 0)
                Changed();
        }

        /// <summary>Queues the bytes for every connected client.</summary>
        public void Broadcast(byte[] data)
        {
            Client[] all;
            lock (clients)
                all = clients.ToArray();
            foreach (var c in all)
                Send(c, data);
        }

        private void Run(ThreadStart body)
        {
            var t = new Thread(body) { IsBackground = true };
            threads.RemoveAll(x => !x.IsAlive);
            threads.Add(t);
            t.Start();
        }

        private void Accept(TcpListener l)
        {
            while (true)
            {
                TcpClient tcp;
                try
                {
                    tcp = l.AcceptTcpClient();
                }
                catch (Exception ex)
                {
                    lock (clients)
                        if (listener != l)
                            return;
                    log.Log(ex, "Accept failed on TCP port " + port);
                    Thread.Sleep(100);
                    continue;
                }
                var client = new Client(tcp);
                lock (clients)
                {
                    if (listener != l)
                    {
                        tcp.Close();
                        return;
                    }
                    clients.Add(client);
                    Run(() => Read(client));
                    Run(() => Write(client));
                }
                Changed();
            }
        }

        private void Read(Client c)
        {
            try
            {
                // Not disposed here: the writer closes the connection once its queue is sent.
                var reader = new StreamReader(c.Tcp.GetStream(), Utf8);
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var reply = handler?.Invoke(line);
                    if (reply != null)
                        Send(c, Utf8.GetBytes(reply + "\r\n"));
                }
            }
            catch (Exception)
            {
                // Connection reset, or closed by Stop.
            }
            c.Queue.CompleteAdding();
            bool removed;
            lock (clients)
                removed = clients.Remove(c);
            if (removed)
                Changed();
        }

        private static void Write(Client c)
        {
            try
            {
                var stream = c.Tcp.GetStream();
                foreach (var data in c.Queue.GetConsumingEnumerable())
                {
                    stream.Write(data, 0, data.Length);
                    Interlocked.Add(ref c.Queued, -data.Length);
                }
            }
            catch (Exception)
            {
                // The client went away.
            }
            c.Tcp.Close();
        }

        private static void Send(Client c, byte[] data)
        {
            try
            {
                if (Interlocked.Add(ref c.Queued, data.Length) > QueueLimit || !c.Queue.TryAdd(data))
                    c.Tcp.Close();
            }
            catch (InvalidOperationException)
            {
                // The client is leaving.
            }
        }

        private void Changed()
        {
            try
            {
                ClientsChanged?.Invoke();
            }
            catch (Exception ex)
            {
                log.Log(ex);
            }
        }

        private sealed class Client
        {
            public readonly TcpClient Tcp;
            public readonly BlockingCollection<byte[]> Queue = new BlockingCollection<byte[]>();
            public long Queued;

            public Client(TcpClient tcp) { Tcp = tcp; }
        }
    }
}
