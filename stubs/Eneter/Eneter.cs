// Stand-in for Eneter.Messaging.Framework: typed request/response messages over real TCP
// sockets, each message XML-serialised in a frame with a four-byte length. ConnectionOpened is
// raised once connected, ConnectionClosed when the peer goes; Reconnecter reconnects and raises
// ReconnectingFailed when it gives up. Events come on the receiving thread.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;
using Eneter.Messaging.MessagingSystems.MessagingSystemBase;

namespace Eneter.Messaging.MessagingSystems.MessagingSystemBase
{
    public class DuplexChannelEventArgs : EventArgs
    {
        public DuplexChannelEventArgs(string channelId, string responseReceiverId)
        {
            ChannelId = channelId;
            ResponseReceiverId = responseReceiverId;
        }

        public string ChannelId { get; }
        public string ResponseReceiverId { get; }
    }

    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(string responseReceiverId, byte[] message)
        {
            ResponseReceiverId = responseReceiverId;
            Message = message;
        }

        public string ResponseReceiverId { get; }
        public byte[] Message { get; }
    }

    public interface IDuplexOutputChannel
    {
        string ChannelId { get; }
        bool IsConnected { get; }
        event EventHandler<DuplexChannelEventArgs> ConnectionOpened;
        event EventHandler<DuplexChannelEventArgs> ConnectionClosed;
        event EventHandler<MessageEventArgs> ResponseMessageReceived;
        void OpenConnection();
        void CloseConnection();
        void SendMessage(byte[] message);
    }

    public interface IDuplexInputChannel
    {
        string ChannelId { get; }
        event EventHandler<MessageEventArgs> MessageReceived;
        void StartListening();
        void StopListening();
        void SendResponseMessage(string responseReceiverId, byte[] message);
    }

    /// <summary>Frames: a four-byte big-endian length, then the message.</summary>
    static class Rahmen
    {
        public static void Schreibe(Stream s, byte[] daten)
        {
            var laenge = BitConverter.GetBytes(IPAddress.HostToNetworkOrder(daten.Length));
            lock (s)
            {
                s.Write(laenge, 0, 4);
                s.Write(daten, 0, daten.Length);
                s.Flush();
            }
        }

        /// <summary>Null when the peer has closed the connection.</summary>
        public static byte[] Lies(Stream s)
        {
            byte[] kopf = LiesGenau(s, 4);
            return kopf == null ? null : LiesGenau(s, IPAddress.NetworkToHostOrder(BitConverter.ToInt32(kopf, 0)));
        }

        static byte[] LiesGenau(Stream s, int anzahl)
        {
            var puffer = new byte[anzahl];
            int gelesen = 0;
            while (gelesen < anzahl)
            {
                int n = s.Read(puffer, gelesen, anzahl - gelesen);
                if (n == 0)
                    return null;
                gelesen += n;
            }
            return puffer;
        }
    }
}

namespace Eneter.Messaging.MessagingSystems.TcpMessagingSystem
{
    public class TcpMessagingSystemFactory
    {
        public IDuplexOutputChannel CreateDuplexOutputChannel(string channelId) => new TcpOutputChannel(channelId);

        public IDuplexInputChannel CreateDuplexInputChannel(string channelId) => new TcpInputChannel(channelId);
    }

    static class Adresse
    {
        /// <summary>"tcp://host:port/" as host and port.</summary>
        public static (string, int) Lies(string channelId)
        {
            var uri = new Uri(channelId);
            return (uri.Host, uri.Port);
        }
    }

    class TcpOutputChannel : IDuplexOutputChannel
    {
        TcpClient _client;
        NetworkStream _stream;
        int _verbindung;

        public TcpOutputChannel(string channelId) { ChannelId = channelId; }

        public string ChannelId { get; }
        public bool IsConnected => _client != null;
        public event EventHandler<DuplexChannelEventArgs> ConnectionOpened;
        public event EventHandler<DuplexChannelEventArgs> ConnectionClosed;
        public event EventHandler<MessageEventArgs> ResponseMessageReceived;

        public void OpenConnection()
        {
            var (host, port) = Adresse.Lies(ChannelId);
            var client = new TcpClient();
            if (!client.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(5)))
            {
                client.Dispose();
                throw new TimeoutException("connecting to " + ChannelId + " timed out");
            }
            _client = client;
            _stream = client.GetStream();
            int verbindung = Interlocked.Increment(ref _verbindung);
            NetworkStream stream = _stream;
            new Thread(() => Empfange(stream, verbindung)) { IsBackground = true, Name = "Eneter-Empfang" }.Start();
        }

        void Empfange(NetworkStream stream, int verbindung)
        {
            ConnectionOpened?.Invoke(this, new DuplexChannelEventArgs(ChannelId, null));
            try
            {
                byte[] nachricht;
                while ((nachricht = Rahmen.Lies(stream)) != null)
                    ResponseMessageReceived?.Invoke(this, new MessageEventArgs(null, nachricht));
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            // Closed by the peer, not by CloseConnection.
            if (verbindung == _verbindung && _client != null)
            {
                _client = null;
                ConnectionClosed?.Invoke(this, new DuplexChannelEventArgs(ChannelId, null));
            }
        }

        public void CloseConnection()
        {
            Interlocked.Increment(ref _verbindung);
            TcpClient client = _client;
            _client = null;
            client?.Dispose();
        }

        public void SendMessage(byte[] message)
        {
            if (_client == null)
                throw new InvalidOperationException("the connection is not open");
            Rahmen.Schreibe(_stream, message);
        }
    }

    class TcpInputChannel : IDuplexInputChannel
    {
        readonly ConcurrentDictionary<string, NetworkStream> _empfaenger = new ConcurrentDictionary<string, NetworkStream>();
        TcpListener _listener;

        public TcpInputChannel(string channelId) { ChannelId = channelId; }

        public string ChannelId { get; }
        public event EventHandler<MessageEventArgs> MessageReceived;

        /// <summary>The port it listens on (the one asked for, or the one given for port 0).</summary>
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void StartListening()
        {
            var (host, port) = Adresse.Lies(ChannelId);
            _listener = new TcpListener(IPAddress.Parse(host), port);
            _listener.Start();
            new Thread(Annehmen) { IsBackground = true, Name = "Eneter-Annahme" }.Start();
        }

        void Annehmen()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    string id = Guid.NewGuid().ToString();
                    _empfaenger[id] = client.GetStream();
                    new Thread(() => Empfange(id, client)) { IsBackground = true, Name = "Eneter-Empfang" }.Start();
                }
            }
            catch (SocketException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        void Empfange(string id, TcpClient client)
        {
            try
            {
                byte[] nachricht;
                while ((nachricht = Rahmen.Lies(client.GetStream())) != null)
                    MessageReceived?.Invoke(this, new MessageEventArgs(id, nachricht));
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            _empfaenger.TryRemove(id, out _);
            client.Dispose();
        }

        public void StopListening()
        {
            _listener?.Stop();
            foreach (NetworkStream s in _empfaenger.Values)
                s.Dispose();
            _empfaenger.Clear();
        }

        public void SendResponseMessage(string responseReceiverId, byte[] message)
        {
            if (!_empfaenger.TryGetValue(responseReceiverId, out NetworkStream s))
                throw new InvalidOperationException("response receiver " + responseReceiverId + " is not connected");
            Rahmen.Schreibe(s, message);
        }
    }
}

namespace Eneter.Messaging.EndPoints.TypedMessages
{
    public class TypedResponseReceivedEventArgs<TResponse> : EventArgs
    {
        public TypedResponseReceivedEventArgs(TResponse responseMessage) { ResponseMessage = responseMessage; }

        public TResponse ResponseMessage { get; }
    }

    public class TypedRequestReceivedEventArgs<TRequest> : EventArgs
    {
        public TypedRequestReceivedEventArgs(string responseReceiverId, TRequest requestMessage)
        {
            ResponseReceiverId = responseReceiverId;
            RequestMessage = requestMessage;
        }

        public string ResponseReceiverId { get; }
        public TRequest RequestMessage { get; }
    }

    public interface IDuplexTypedMessageSender<TResponse, TRequest>
    {
        event EventHandler<TypedResponseReceivedEventArgs<TResponse>> ResponseReceived;
        event EventHandler<DuplexChannelEventArgs> ConnectionOpened;
        event EventHandler<DuplexChannelEventArgs> ConnectionClosed;
        bool IsDuplexOutputChannelAttached { get; }
        void AttachDuplexOutputChannel(IDuplexOutputChannel duplexOutputChannel);
        void DetachDuplexOutputChannel();
        void SendRequestMessage(TRequest message);
    }

    public interface IDuplexTypedMessageReceiver<TResponse, TRequest>
    {
        event EventHandler<TypedRequestReceivedEventArgs<TRequest>> MessageReceived;
        void AttachDuplexInputChannel(IDuplexInputChannel duplexInputChannel);
        void DetachDuplexInputChannel();
        void SendResponseMessage(string responseReceiverId, TResponse responseMessage);
    }

    public interface IDuplexTypedMessagesFactory
    {
        IDuplexTypedMessageSender<TResponse, TRequest> CreateDuplexTypedMessageSender<TResponse, TRequest>();
        IDuplexTypedMessageReceiver<TResponse, TRequest> CreateDuplexTypedMessageReceiver<TResponse, TRequest>();
    }

    public class DuplexTypedMessagesFactory : IDuplexTypedMessagesFactory
    {
        public IDuplexTypedMessageSender<TResponse, TRequest> CreateDuplexTypedMessageSender<TResponse, TRequest>() => new Sender<TResponse, TRequest>();

        public IDuplexTypedMessageReceiver<TResponse, TRequest> CreateDuplexTypedMessageReceiver<TResponse, TRequest>() => new Receiver<TResponse, TRequest>();
    }

    static class Xml<T>
    {
        static readonly XmlSerializer _serializer = new XmlSerializer(typeof(T));

        public static byte[] Schreibe(T wert)
        {
            var ms = new MemoryStream();
            _serializer.Serialize(ms, wert);
            return ms.ToArray();
        }

        public static T Lies(byte[] daten) => (T)_serializer.Deserialize(new MemoryStream(daten));
    }

    class Sender<TResponse, TRequest> : IDuplexTypedMessageSender<TResponse, TRequest>
    {
        IDuplexOutputChannel _channel;

        public event EventHandler<TypedResponseReceivedEventArgs<TResponse>> ResponseReceived;
        public event EventHandler<DuplexChannelEventArgs> ConnectionOpened;
        public event EventHandler<DuplexChannelEventArgs> ConnectionClosed;

        public bool IsDuplexOutputChannelAttached => _channel != null;

        public void AttachDuplexOutputChannel(IDuplexOutputChannel duplexOutputChannel)
        {
            if (_channel != null)
                throw new InvalidOperationException("an output channel is attached already");
            duplexOutputChannel.ConnectionOpened += OnOpened;
            duplexOutputChannel.ConnectionClosed += OnClosed;
            duplexOutputChannel.ResponseMessageReceived += OnResponse;
            _channel = duplexOutputChannel;
            try
            {
                duplexOutputChannel.OpenConnection();
            }
            catch
            {
                DetachDuplexOutputChannel();
                throw;
            }
        }

        public void DetachDuplexOutputChannel()
        {
            IDuplexOutputChannel channel = _channel;
            if (channel == null)
                return;
            _channel = null;
            channel.ConnectionOpened -= OnOpened;
            channel.ConnectionClosed -= OnClosed;
            channel.ResponseMessageReceived -= OnResponse;
            channel.CloseConnection();
        }

        public void SendRequestMessage(TRequest message)
        {
            IDuplexOutputChannel channel = _channel ?? throw new InvalidOperationException("no output channel is attached");
            channel.SendMessage(Xml<TRequest>.Schreibe(message));
        }

        void OnOpened(object sender, DuplexChannelEventArgs e) => ConnectionOpened?.Invoke(this, e);
        void OnClosed(object sender, DuplexChannelEventArgs e) => ConnectionClosed?.Invoke(this, e);
        void OnResponse(object sender, MessageEventArgs e) => ResponseReceived?.Invoke(this, new TypedResponseReceivedEventArgs<TResponse>(Xml<TResponse>.Lies(e.Message)));
    }

    class Receiver<TResponse, TRequest> : IDuplexTypedMessageReceiver<TResponse, TRequest>
    {
        IDuplexInputChannel _channel;

        public event EventHandler<TypedRequestReceivedEventArgs<TRequest>> MessageReceived;

        /// <summary>
        /// Attaching again when a channel is already attached is not checked in this stub: it
        /// subscribes a second time and starts that channel listening. Real Eneter throws
        /// InvalidOperationException, as this stub's Sender does for output channels.
        /// </summary>
        public void AttachDuplexInputChannel(IDuplexInputChannel duplexInputChannel)
        {
            duplexInputChannel.MessageReceived += OnMessage;
            _channel = duplexInputChannel;
            duplexInputChannel.StartListening();
        }

        public void DetachDuplexInputChannel()
        {
            if (_channel == null)
                return;
            _channel.MessageReceived -= OnMessage;
            _channel.StopListening();
            _channel = null;
        }

        /// <summary>
        /// With no input channel attached, this stub fails with a NullReferenceException from the
        /// null _channel. Real Eneter throws an InvalidOperationException that says no input
        /// channel is attached.
        /// </summary>
        public void SendResponseMessage(string responseReceiverId, TResponse responseMessage) =>
            _channel.SendResponseMessage(responseReceiverId, Xml<TResponse>.Schreibe(responseMessage));

        void OnMessage(object sender, MessageEventArgs e) =>
            MessageReceived?.Invoke(this, new TypedRequestReceivedEventArgs<TRequest>(e.ResponseReceiverId, Xml<TRequest>.Lies(e.Message)));
    }
}

namespace Eneter.Messaging.MessagingSystems.Composites.MonitoredMessagingComposit
{
    /// <summary>
    /// Opens the channel again when the peer has closed it: a few tries a second apart, then
    /// ReconnectingFailed.
    /// </summary>
    public class Reconnecter
    {
        readonly IDuplexOutputChannel _channel;
        bool _aktiv;

        public Reconnecter(IDuplexOutputChannel duplexOutputChannel) { _channel = duplexOutputChannel; }

        public int Versuche { get; set; } = 5;
        public TimeSpan Pause { get; set; } = TimeSpan.FromSeconds(1);

        public event EventHandler<DuplexChannelEventArgs> ReconnectingFailed;

        public void EnableReconnecting()
        {
            if (_aktiv)
                return;
            _aktiv = true;
            _channel.ConnectionClosed += OnClosed;
        }

        public void DisableReconnecting()
        {
            _aktiv = false;
            _channel.ConnectionClosed -= OnClosed;
        }

        void OnClosed(object sender, DuplexChannelEventArgs e)
        {
            for (int i = 0; i < Versuche && _aktiv; i++)
            {
                Thread.Sleep(Pause);
                try
                {
                    _channel.OpenConnection();
                    return;
                }
                catch (Exception)
                {
                }
            }
            ReconnectingFailed?.Invoke(this, e);
        }
    }
}
