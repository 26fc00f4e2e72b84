// Replaces the Fleck WebSocket server package, which is not served here: only the members that
// WeldaZa calls, built on the deniszykov.WebSocketListener package.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using vtortola.WebSockets;
using vtortola.WebSockets.Rfc6455;

namespace Fleck
{
    /// <summary>
    /// Fleck's connection info also has Origin, Host, Headers, Cookies, Id and sub-protocol
    /// members; this stub keeps only these three.
    /// </summary>
    public interface IWebSocketConnectionInfo
    {
        string ClientIpAddress { get; }
        int ClientPort { get; }
        string Path { get; }
    }

    /// <summary>
    /// Fleck's connection also has OnPing, OnPong, Send(byte[]), SendPing, SendPong, Close and
    /// IsAvailable; only the members listed here exist.
    /// </summary>
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        Action<byte[]> OnBinary { get; set; }
        Action<Exception> OnError { get; set; }
        IWebSocketConnectionInfo ConnectionInfo { get; }
        Task Send(string message);
    }

    /// <summary>
    /// Listens on the address and port of a "ws://host:port" location and accepts every request
    /// path. For each client the config callback runs first, then OnOpen, then one OnMessage or
    /// OnBinary per message, then OnClose.
    /// </summary>
    public class WebSocketServer : IDisposable
    {
        private readonly IPEndPoint m_endPoint;
        private readonly bool m_bSupportDualStack;
        private readonly CancellationTokenSource m_cancel = new CancellationTokenSource();
        private WebSocketListener m_listener;

        public bool RestartAfterListenError { get; set; }

        public WebSocketServer(string location, bool supportDualStack)
        {
            // The scheme is not checked, so a wss location is served as plain ws. Fleck needs a
            // Certificate for wss and does not listen without one.
            Uri uri = new Uri(location);
            m_endPoint = new IPEndPoint(IPAddress.Parse(uri.Host.Trim('[', ']')), uri.Port);
            m_bSupportDualStack = supportDualStack;
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            m_listener = CreateListener();
            m_listener.StartAsync().GetAwaiter().GetResult();
            Task.Run(() => AcceptLoop(config));
        }

        /// <summary>
        /// Cancelling the shared token also ends the read loop of every open connection, and each
        /// then runs OnClose without OnError. Fleck's Dispose closes only the listening socket.
        /// </summary>
        public void Dispose()
        {
            m_cancel.Cancel();
            if (m_listener != null)
                m_listener.Dispose();
        }

        private WebSocketListener CreateListener()
        {
            WebSocketListenerOptions options = new WebSocketListenerOptions();
            options.Standards.RegisterRfc6455();
            options.Transports.ConfigureTcp(tcp =>
            {
                tcp.DualMode = m_bSupportDualStack && m_endPoint.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6;
            });
            return new WebSocketListener(m_endPoint, options);
        }

        private async Task AcceptLoop(Action<IWebSocketConnection> config)
        {
            while (!m_cancel.IsCancellationRequested)
            {
                WebSocket webSocket;
                try
                {
                    webSocket = await m_listener.AcceptWebSocketAsync(m_cancel.Token).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    if (m_cancel.IsCancellationRequested || !RestartAfterListenError)
                        return;

                    m_listener.Dispose();
                    m_listener = CreateListener();
                    await m_listener.StartAsync().ConfigureAwait(false);
                    continue;
                }

                if (webSocket != null)
                {
                    _ = Task.Run(() => new WebSocketConnection(webSocket).Run(config, m_cancel.Token));
                }
            }
        }
    }

    internal class WebSocketConnection : IWebSocketConnection, IWebSocketConnectionInfo
    {
        private readonly WebSocket m_webSocket;
        private readonly SemaphoreSlim m_sendLock = new SemaphoreSlim(1, 1);

        public Action OnOpen { get; set; } = () => { };
        public Action OnClose { get; set; } = () => { };
        public Action<string> OnMessage { get; set; } = message => { };
        public Action<byte[]> OnBinary { get; set; } = message => { };
        public Action<Exception> OnError { get; set; } = error => { };

        public IWebSocketConnectionInfo ConnectionInfo { get { return this; } }
        public string ClientIpAddress { get; private set; }
        public int ClientPort { get; private set; }
        public string Path { get; private set; }

        public WebSocketConnection(WebSocket webSocket)
        {
            m_webSocket = webSocket;
            IPEndPoint remote = webSocket.RemoteEndpoint as IPEndPoint;
            ClientIpAddress = remote != null ? remote.Address.ToString() : string.Empty;
            ClientPort = remote != null ? remote.Port : 0;
            Uri requestUri = webSocket.HttpRequest.RequestUri;
            Path = requestUri.IsAbsoluteUri ? requestUri.PathAndQuery : requestUri.OriginalString;
        }

        public async Task Run(Action<IWebSocketConnection> config, CancellationToken token)
        {
            config(this);
            OnOpen();
            try
            {
                while (m_webSocket.IsConnected)
                {
                    WebSocketMessageReadStream message = await m_webSocket.ReadMessageAsync(token).ConfigureAwait(false);
                    if (message == null)
                        break;

                    using (message)
                    {
                        if (message.MessageType == WebSocketMessageType.Text)
                        {
                            string strText;
                            using (StreamReader reader = new StreamReader(message, new UTF8Encoding(false)))
                                strText = await reader.ReadToEndAsync().ConfigureAwait(false);
                            OnMessage(strText);
                        }
                        else
                        {
                            MemoryStream buffer = new MemoryStream();
                            await message.CopyToAsync(buffer).ConfigureAwait(false);
                            OnBinary(buffer.ToArray());
                        }
                    }
                }
                await m_webSocket.CloseAsync().ConfigureAwait(false);
            }
            catch (Exception e)
            {
                if (!token.IsCancellationRequested)
                    OnError(e);
            }
            finally
            {
                OnClose();
                m_webSocket.Dispose();
            }
        }

        /// <summary>
        /// May be called from any thread: one message is written at a time.
        /// </summary>
        public async Task Send(string message)
        {
            await m_sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await m_webSocket.WriteStringAsync(message, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                OnError(e);
            }
            finally
            {
                m_sendLock.Release();
            }
        }
    }
}
