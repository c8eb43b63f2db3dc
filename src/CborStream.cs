using PeterO.Cbor;
using System;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Braridex.IO;
using Braridex.IO.Helpers;

namespace Braridex.IO
{
    /// <summary>
    /// CBOR push stream
    /// </summary>
    internal class CborStream : IDisposable
    {
        /// <summary>
        /// Max timeout between reconnects
        /// </summary>
        private const int MAX_RECONNECT_DELAY = 30000;

        /// <summary>
        /// Web socket object
        /// </summary>
        private volatile ClientWebSocket socket;

        /// <summary>
        /// Socket state
        /// </summary>
        private volatile WebSocketState state;

        /// <summary>
        /// Destination URI
        /// </summary>
        private readonly Uri uri;

        /// <summary>
        /// CBOR objects sent
        /// </summary>
        private int messageId;

        /// <summary>
        /// Last CBOR object ACK.
        /// </summary>
        private int lastMessageAck;

        /// <summary>
        /// Sender lock
        /// </summary>
        private SemaphoreSlim semaphore = new SemaphoreSlim(1);

        /// <summary>
        /// Receive buffer
        /// </summary>
        private byte[] receiveBuffer = new byte[16 * 1024];

        private static Random random = new Random();

        /// <summary>
        /// Instantiates an instance.
        /// </summary>
        /// <param name="uri"></param>
        public CborStream(Uri uri)
        {
            if (uri == null)
                throw new ArgumentNullException(nameof(uri));

            this.uri = uri.UseWebSocketScheme();
        }

        /// <summary>
        /// Current state
        /// </summary>
        public WebSocketState State => state;

        #region Public Interface Methods

        /// <summary>
        /// Connect stream async
        /// </summary>
        public async Task ConnectAsync()
        {
            // A stream connects once. A second call, even after Dispose, throws.
            if (state != WebSocketState.None)
                throw new InvalidOperationException();

            state = WebSocketState.Connecting;
            socket = CreateSocket();

            try
            {
                await socket.ConnectAsync(uri, CancellationToken.None);
            }
            catch
            {
                // After a failed first attempt this retries until connected or disposed. Reconnect
                // starts the receive loop itself. Connected is raised either way, also when
                // Dispose stopped the retries.
                await Reconnect();

                Connected?.Invoke(this);
                return;
            }

            // Dispose during the attempt set Closing, which stands: the new socket is dropped.
            if (state == WebSocketState.Closing)
            {
                socket.Dispose();
                return;
            }

            state = WebSocketState.Connected;

            Connected?.Invoke(this);

            ThreadPool.QueueUserWorkItem(async _ => await ReceiveLoop());
        }

        /// <summary>
        /// Connect without blocking context
        /// </summary>
        public void Connect()
        {
            ThreadPool.QueueUserWorkItem(async _ => await ConnectAsync());
        }

        /// <summary>
        /// Socket factory
        /// </summary>
        private ClientWebSocket CreateSocket()
        {
            var socket = new ClientWebSocket();

            // The token is read here, so a changed Token takes effect only on the next connection
            // attempt.
            socket.Options.SetRequestHeader("Authorization", $"Bearer {this.Token}");

            BraridexIO.Instance.Rest.ApplyHeaders((n, v) =>
            {
                socket.Options.SetRequestHeader(n, v);
            });

            socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(60);
            socket.Options.UseDefaultCredentials = false;

            return socket;
        }
        #endregion Public Interface Methods

        #region Public Events

        /// <summary>
        /// Event for connection
        /// </summary>
        public event Action<CborStream> Connected;

        /// <summary>
        /// Event for received message
        /// </summary>
        public event Func<CborStream, CBORObject, Task> MessageReceived;

        #endregion Public Events

        #region Private Methods
        /// <summary>
        /// Accuieres new WS connection
        /// </summary>
        /// <returns></returns>
        private async Task Reconnect()
        {
            int attemptNum = 0;

            // Only Dispose, which sets Closing, stops the retries. There is no attempt limit.
            while(state != WebSocketState.Closing)
            {
                state = WebSocketState.Reconnecting;

                socket?.Dispose();
                socket = CreateSocket();

                try
                {
                    await socket.ConnectAsync(uri, CancellationToken.None);
                    if (state == WebSocketState.Closing)
                    {
                        socket.Dispose();
                        break;
                    }
                    state = WebSocketState.Connected;

                    // Each successful connection owns exactly one receive loop.
                    ThreadPool.QueueUserWorkItem(async _ => await ReceiveLoop());
                    break;
                } 
                catch
                {
                    socket.Dispose();
                    if (state == WebSocketState.Closing)
                        break;
                    attemptNum++;

                    var time = GetReconnectDelay(attemptNum);

                    state = WebSocketState.ReconnectDelay;
                    await Task.Delay(time);
                }
            }
        }

        /// <summary>
        /// Receives loop
        /// </summary>
        private async Task ReceiveLoop()
        {
            int offset = 0;
            int count = 0;

            while (state != WebSocketState.Closed)
            {
                WebSocketReceiveResult result;

                try
                {
                    result = await socket.ReceiveAsync(new ArraySegment<byte>(receiveBuffer, offset, receiveBuffer.Length - offset), CancellationToken.None);
                } 
                catch
                {
                    // A failed receive hands over to Reconnect, which starts a fresh loop, so this
                    // loop must end.
                    await Reconnect();
                    return;
                }

                // A close frame ends the loop when this stream is closing. One that the server
                // sends unasked hands over to Reconnect, as a failed receive does.
                if (result.CloseStatus.HasValue)
                {
                    if (state != WebSocketState.Connected)
                        break;
                    await Reconnect();
                    return;
                }

                count += result.Count;

                if (result.EndOfMessage == false)
                {
                    offset += result.Count;

                    //Availble receive buffer size could be tooo small, so we extend receiveBuffer
                    if (receiveBuffer.Length - offset < result.Count * 2)
                    {
                        // The buffer doubles when the free space is under twice the last fragment.
                        // Example: after a 6 KiB fragment, a 16 KiB buffer has 10 KiB free, which
                        // is under 12 KiB, so it grows to 32 KiB.
                        var newBuffer = new byte[receiveBuffer.Length * 2];
                        Array.Copy(receiveBuffer, 0, newBuffer, 0, offset);
                        receiveBuffer = newBuffer;
                    }
                } 
                else
                {
                    // Copied out because receiveBuffer is reused for the next message.
                    var buffer = new byte[count];

                    Array.Copy(receiveBuffer, buffer, count);

                    count = 0;
                    offset = 0;

                    try
                    {
                        // Handler exceptions are swallowed, so one bad message does not stop
                        // receiving.
                        await HandleMessage(buffer);
                    }
                    catch (Exception)
                    {
                        // Prevent rethrow
                    }
                }
            }

            socket.Dispose();
            socket = null;
        }
        #endregion Private Methods

        #region Public Properties
        /// <summary>
        /// Enable verbose logging
        /// </summary>
        public bool Verbose { get; set; }

        /// <summary>
        /// Optional socket name
        /// </summary>
        public string Name { get; set; }
        #endregion Public Properties

        #region Message Handling
        /// <summary>
        /// Handles CBOR message
        /// </summary>
        protected async Task HandleMessage(byte[] buffer)
        {
            var root = CBORObject.DecodeFromBytes(buffer);

            // Check ACK
            var ack=root["ack"];

            if (ack != null && ack.Type == CBORType.Integer)
            {
                // Only integer acks are recorded, and they feed MessageLag.
                lastMessageAck = ack.AsInt32();

                if (Verbose)
                    Trace.WriteLine($"Ack received: {lastMessageAck}");
            }

            if (MessageReceived != null)
                await MessageReceived(this, root);
        }
        #endregion Message Handling

        #region Ack Statistics

        /// <summary>
        /// Lag between message id and last reply ack
        /// </summary>
        public int MessageLag {
            get
            {
                // Stays zero until the first ack arrives. Example: 10 sent with last ack 7 gives a
                // lag of 3.
                if (lastMessageAck == 0)
                    return 0;

                return messageId - lastMessageAck;
            }
        }
        #endregion Ack Statistics

        #region Access Token

        /// <summary>
        /// Access token for authorization
        /// </summary>
        public string Token { get; set; }

        #endregion Access Token

        #region Message Generator

        /// <summary>
        /// Sends CBOR object
        /// </summary>
        public async Task Send(CBORObject obj)
        {
            // Messages sent while not connected, including during reconnects, are dropped without
            // error.
            if (state != WebSocketState.Connected)
                return;

            // The caller's object is modified: it receives this message id.
            obj.Add("id", Interlocked.Increment(ref messageId));

            var buffer = obj.EncodeToBytes();

            // ClientWebSocket allows one send at a time, so sends are serialised. Send failures
            // are swallowed.
            await semaphore.WaitAsync();

            try
            {
                await socket.SendAsync(new ArraySegment<byte>(buffer), WebSocketMessageType.Binary, true, CancellationToken.None);

                if (Verbose)
                    Trace.WriteLine($"Packet sent: {messageId}");
            }
            catch (Exception)
            {
                // Prevent rethrow
            }
            finally
            {
                semaphore.Release();
            }
        }
        #endregion Message Generator

        #region Shutdown
        /// <summary>
        /// Closes stream and releases associated resources
        /// </summary>
        private async Task Close()
        {
            await semaphore.WaitAsync();

            try
            {
                await socket.CloseAsync(WebSocketCloseStatus.Empty, null, CancellationToken.None);
            }
            finally
            {
                semaphore.Release();
            }

            // After this the stream cannot send again, and Closed also ends the receive loop.
            semaphore.Dispose();

            state = WebSocketState.Closed;
        }

        /// <summary>
        /// WebSocket state codes
        /// </summary>
        public enum WebSocketState
        {
            /// <summary>
            /// Closed, instantiated
            /// </summary>
            None,

            /// <summary>
            /// Connection opened
            /// </summary>
            Connecting,

            /// <summary>
            /// Reconnection opened
            /// </summary>
            Reconnecting,

            /// <summary>
            /// Waiting reconnection delay
            /// </summary>
            ReconnectDelay,

            /// <summary>
            /// Fully connected and operating
            /// </summary>
            Connected,

            /// <summary>
            /// Socket closing
            /// </summary>
            Closing,

            /// <summary>
            /// Socket closed
            /// </summary>
            Closed
        }
        #endregion Shutdown

        #region Misc
        /// <summary>
        /// Calculates reconnection delay
        /// </summary>
        private static int GetReconnectDelay(int attemptNum)
        {
            // Jitter multiplies the delay by 1.0 up to 1.5.
            var jitterCoeff = 1.0 + 0.5 * random.NextDouble();

            // The delay is (300·n)^1.2 ms times the jitter. Attempt 1 gives about 939–1408 ms and
            // attempt 10 about 14.9–22.3 s. From attempt 13 on, the 30 s cap can apply.
            var result = Math.Pow(300 * attemptNum, 1.2) * jitterCoeff;

            if (result > MAX_RECONNECT_DELAY)
            {
                return MAX_RECONNECT_DELAY;
            }

            return (int)result;
        }
        #endregion Misc

        #region Disposal

        /// <summary>
        /// Stop the stream (if not done already)
        /// </summary>
        public void Dispose()
        {
            // Only a connected stream is closed gracefully, in the background. In any other state,
            // setting Closing stops a pending reconnect at its next check.
            if (state == WebSocketState.Connected)
                Task.Run(Close);

            state = WebSocketState.Closing;
        }
        #endregion Disposal
    }
}
