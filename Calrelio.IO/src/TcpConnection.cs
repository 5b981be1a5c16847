using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Calrelio.IO
{
    /// <summary>
    /// Defines the methods, properties, and events necessary to access an TCP connection
    /// asynchronously or using a polling method.
    /// </summary>
    public sealed class TcpConnection : IConnection
    {
        /// <summary>
        /// The internal buffer size for the physical connection and the internal buffer size
        /// for the polling mechanism.
        /// </summary>
        private const int BUFFER_SIZE = 2048;

        // Internal work thread variables
        Socket _sock = null;
        Thread _workThread = null;
        bool _shutdownThread = false;
        /// <summary>
        /// Captured at construction, so events and forced disconnects are posted to the
        /// constructing thread's context, not raised on the worker. A thread with no context gets
        /// the default one, which posts to the thread pool.
        /// </summary>
        SynchronizationContext _context = SynchronizationContext.Current ?? new SynchronizationContext();
        // Buffer handling variables
        object _readBufferCritSection = new object();
        object _writeBufferCritSection = new object();
        byte[] _internalReadBuffer = null;
        byte[] _internalWriteBuffer = null;
        /// <summary>
        /// Queued outgoing bytes at the front of _internalWriteBuffer, guarded by
        /// _writeBufferCritSection; only the worker resets it.
        /// </summary>
        int _bytesToWrite = 0;
        /// <summary>
        /// Unread bytes at the front of _internalReadBuffer in poll-only mode, never more than
        /// BUFFER_SIZE.
        /// </summary>
        int _bytesRead = 0;

        // These are placed in to facilitate orchastrating a bubbled up UI thread friendly event.        
        EventHandler<DataReceivedEventArgs> _eventDataReceived; // called when data is received, used for threaded mode only

        /// <summary>
        /// A callback type object that is fired when data arrives.
        /// </summary>
        /// <remarks>This is the main callback that allows for async operation.</remarks>
        public event EventHandler<DataReceivedEventArgs> DataReceived
        {
            add
            {
                // Compare-and-swap subscribe. If another thread replaced the list between the
                // snapshot and the exchange, CompareExchange returns that list and the combine is
                // retried on it, so no subscription is dropped.
                EventHandler<DataReceivedEventArgs> temp1 = _eventDataReceived;
                EventHandler<DataReceivedEventArgs> temp2;
                do
                {
                    temp2 = temp1;
                    EventHandler<DataReceivedEventArgs> newEventHandler = (EventHandler<DataReceivedEventArgs>)Delegate.Combine(temp2, value);
                    temp1 = System.Threading.Interlocked.CompareExchange<EventHandler<DataReceivedEventArgs>>(ref _eventDataReceived, newEventHandler, temp2);
                } while (temp1 != temp2);
            }
            remove
            {
                // Same retry loop as add. Removing an absent handler leaves the list as it was.
                EventHandler<DataReceivedEventArgs> temp1 = _eventDataReceived;
                EventHandler<DataReceivedEventArgs> temp2;
                do
                {
                    temp2 = temp1;
                    EventHandler<DataReceivedEventArgs> newEventHandler = (EventHandler<DataReceivedEventArgs>)Delegate.Remove(temp2, value);
                    temp1 = System.Threading.Interlocked.CompareExchange<EventHandler<DataReceivedEventArgs>>(ref _eventDataReceived, newEventHandler, temp2);
                } while (temp1 != temp2);
            }
        }

        /// <summary>
        /// Creates a new TcpConnection using the specified settings.
        /// </summary>
        /// <param name="settings">The settings to connect to the remote host.</param>
        public TcpConnection(TcpConnectionSettings settings) : this(settings, false) { }

        /// <summary>
        /// Creates a new TcpConnection using the specified settings.
        /// </summary>
        /// <param name="settings">The settings to connect to the remote host.</param>
        /// <param name="isPollOnly">Flag to determine if the connection is just a passive connection.</param>
        public TcpConnection(TcpConnectionSettings settings, bool isPollOnly)
        {
            ConnectionType = ConnectionType.TransmissionControlProtocol;
            Settings = settings;
            IsConnected = false;
            IsPollOnly = isPollOnly;
            // Init internal buffers
            IsDataAvailable = false;
            // Fixed-size buffers, never grown. The worker is created below but started only by
            // Connect.
            _internalReadBuffer = new byte[TcpConnection.BUFFER_SIZE];
            _internalWriteBuffer = new byte[TcpConnection.BUFFER_SIZE];
            // Setup work thread
            _workThread = new Thread(new ParameterizedThreadStart(WorkThread));
        }

        /// <summary>
        /// Provides a way to determine the type of connection being used.
        /// </summary>
        public ConnectionType ConnectionType { get; private set; }

        /// <summary>
        /// The settings used to connect to the remote host.
        /// </summary>
        public TcpConnectionSettings Settings { get; private set; }

        /// <summary>
        /// Whether the socket has been opened.
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Whether received data is buffered for polling instead of being raised as an event.
        /// It is determined by how the socket was initialized at the outset.
        /// </summary>
        public bool IsPollOnly { get; private set; }

        /// <summary>
        /// True while poll-mode bytes wait in the read buffer. The worker sets it, and Read clears
        /// it once the buffer is drained.
        /// </summary>
        public bool IsDataAvailable { get; private set; }

        /// <summary>
        /// Starts a connection to the remote TCP endpoint.
        /// </summary>
        /// <returns>True if the connection was made, false otherwise.</returns>
        public bool Connect()
        {
            // Check first to see if we have opened the connection 
            if (_sock == null)
            {
                try
                {
                    // An IPv4 stream socket, so Settings.Destination must be an IPv4 endpoint.
                    // Socket.Connect blocks until connected or throws into the catch, which closes
                    // the socket and clears the field for a later retry.
                    _sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    _sock.Connect(Settings.Destination);
                    // Start up the processing thread
                    _workThread.Start();
                }
                catch (Exception e)
                {
                    if (_sock != null)
                        _sock.Close();
                    _sock = null;
                    throw e;
                }
            }
            // if we've been stopped, restart the thread on a new one.
            else if (!_workThread.IsAlive)
            {
                // Ensure the work thread is running
                _workThread = new Thread(new ParameterizedThreadStart(WorkThread));
                _workThread.Start();
            }

            if (_sock == null)
            {
                IsConnected = false;
                return IsConnected;
            }
            // Socket.Connect throws on failure, so reaching here with a socket means it connected.
            IsConnected = true;
            return IsConnected;
        }

        /// <summary>
        /// Stops the current connection to the remote TCP endpoint.
        /// </summary>
        /// <returns>False once disconnected, true if no socket was open.</returns>
        public bool Disconnect()
        {
            // Returns true only when no socket exists; all other paths return false.
            if (_sock == null)
            {
                return true;
            }
            if (!IsConnected)
            {
                return IsConnected;
            }
            // Shutdown work thread before proceeding
            _shutdownThread = true;
            // Attempt to induce the thread nicely. Forcefully if it doesnt stop
            bool threadShutdown = _workThread.Join(3000);
            // The worker sees _shutdownThread on its next pass. Join waits up to 3000 ms before
            // aborting, so the socket is shut down only once the worker no longer uses it.
            if (!threadShutdown)
            {
                _workThread.Abort();
            }
            // A thread runs only once, so a fresh one waits for the next Connect, as the
            // constructor's did, with the flag cleared for it.
            _shutdownThread = false;
            _workThread = new Thread(new ParameterizedThreadStart(WorkThread));
            // Kill the connection
            _sock.Shutdown(SocketShutdown.Both);
            // Shutdown first stops sending and receiving in both directions. Disconnect(false)
            // means this socket cannot be reconnected, so it is closed, the field is cleared and
            // Connect creates a new one.
            _sock.Disconnect(false);
            _sock.Close();
            _sock = null;
            IsConnected = false;
            return IsConnected;
        }

        /// <summary>
        /// Queues a given buffer of data to be written to the open connection.
        /// </summary>
        /// <param name="data">The buffer of data to send.</param>
        /// <param name="start">The index to start transmission at.</param>
        /// <param name="length">The number of bytes to send.</param>
        public void Write(byte[] data, int start, int length)
        {
            // Shared with the worker's send, so appends and the send-and-reset never interleave.
            // Example: queuing 10 then 5 bytes before a send leaves _bytesToWrite at 15, sent as
            // one call. Unsent bytes must fit in BUFFER_SIZE (2048); otherwise Array.Copy throws.
            lock (_writeBufferCritSection)
            {
                // Write data to internal buffer so it's sent on the work thread
                Array.Copy(data, start, _internalWriteBuffer, _bytesToWrite, length);
                _bytesToWrite += length;
            }
        }

        /// <summary>
        /// Queues a given string to be written to the open connection.
        /// </summary>
        /// <param name="data">The buffer of data to send.</param>
        /// <param name="encoder">The type of encoder used to format the string to bytes.</param>
        public void Write(string data, Encoder encoder)
        {
            char[] stringInChars = data.ToCharArray();
            // Counting and encoding get identical arguments, so numBytes is exactly what GetBytes
            // writes. Flushing leaves no partial character in the encoder.
            int numBytes = encoder.GetByteCount(stringInChars, 0, stringInChars.Length, true);
            byte[] bytes = new byte[numBytes];
            encoder.GetBytes(stringInChars, 0, stringInChars.Length, bytes, 0, true);

            Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Reads all avaliable data.
        /// </summary>
        /// <returns>The bytes read</returns>
        public byte[] Read()
        {
            return Read(_bytesRead);
        }

        /// <summary>
        /// Reads numBytesToRead from the available data.
        /// </summary>
        public byte[] Read(int numBytesToRead)
        {
            byte[] outputArray = new byte[numBytesToRead];
            lock (_readBufferCritSection)
            {
                // numBytesToRead must not exceed _bytesRead. The remainder is shifted to the
                // front. Example: reading 30 of 100 buffered moves offsets 30–99 to 0–69.
                Array.Copy(_internalReadBuffer, 0, outputArray, 0, numBytesToRead);
                _bytesRead = _bytesRead - numBytesToRead;

                // Reaching zero clears IsDataAvailable so pollers stop reading.
                if (_bytesRead > 0)
                {
                    byte[] tempArray = new byte[_bytesRead];
                    Array.Copy(_internalReadBuffer, numBytesToRead, tempArray, 0, _bytesRead);
                    Array.Copy(tempArray, 0, _internalReadBuffer, 0, _bytesRead);
                }
                else
                    IsDataAvailable = false;
            }

            return outputArray;
        }

        /// <summary>
        /// Dispose of the remote host endpoint.
        /// </summary>
        public void Dispose()
        {
            // Disconnect clears _sock, so the check below only meets a socket that was never
            // marked connected.
            if (IsConnected)
                Disconnect();
            if (_sock != null)
                _sock = null;
        }

        #region Private Helper Functions
        /// <summary>
        ///   Fires off when a reply is received.  Our event will be on the same thread as
        ///   send.
        /// </summary>
        /// <param name="args"></param>
        private void FireDataReceived(DataReceivedEventArgs args)
        {
            //--------------------------------------------------------------
            // This event is called on the thread that owns this instance.
            //--------------------------------------------------------------
            if (_eventDataReceived != null)
                _eventDataReceived(this, args);
        }

        /// <summary>
        /// Serializes the execution of send or post events between the work thread and whatever it started out on.
        /// </summary>
        /// <param name="state">Expecting our sender thread's event data.</param>
        private void SendDataReceivedEvent(object state)
        {
            // Invoked through Post on the owner's context; a null state has nothing to raise.
            if (state == null)
                return;

            FireDataReceived(state as DataReceivedEventArgs);
        }

        /// <summary>
        /// If an error is encountered in the work thread pass this call back to force the disconnect.
        /// </summary>
        /// <param name="state">[out] The error that caused the force.</param>
        private void ForceDisconnect(object state)
        {
            // On the owner's context, the connection is closed first, then the worker's exception
            // is rethrown there so it surfaces on that thread.
            Disconnect();
            throw state as Exception;
        }

        /// <summary>
        /// This is the work thread that receives and transmits data on the connection.
        /// </summary>
        /// <param name="param">The local context for this thread loop.</param>
        private void WorkThread(object param)
        {
            // Scratch buffer for one receive; it caps each read at BUFFER_SIZE.
            byte[] bytes = new byte[TcpConnection.BUFFER_SIZE];

            try
            {
                // Each pass receives what fits, sends anything queued, then yields.
                while (!_shutdownThread)
                {
                    if (_sock != null)
                    {
                        if (_sock.Available > 0)
                        {
                            // Never take more than the local buffers can hold; the rest stays queued on the socket.
                            int bytesToReceive = Math.Min(_sock.Available, bytes.Length);
                            if (IsPollOnly)
                            {
                                // Poll-only mode reads no more than the read buffer can hold.
                                // Example: 2000 of 2048 unread allows 48. A full buffer allows 0,
                                // leaving data on the socket until Read frees space.
                                bytesToReceive = Math.Min(bytesToReceive, _internalReadBuffer.Length - _bytesRead);
                            }
                            if (bytesToReceive > 0)
                            {
                                // Receive may return fewer bytes than requested; only bytesRead is
                                // used afterwards.
                                int bytesRead = _sock.Receive(bytes, bytesToReceive, SocketFlags.None);
                                if (IsPollOnly)
                                {
                                    // Write available data to the connection's internal buffer
                                    lock (_readBufferCritSection)
                                    {
                                        Array.Copy(bytes, 0, _internalReadBuffer, _bytesRead, bytesRead);
                                        _bytesRead = _bytesRead + bytesRead;
                                        // Signal that we have bytes ready to be used.
                                        IsDataAvailable = true;
                                    }
                                }
                                else
                                {
                                    // Ensure we have a valid buffer
                                    if (bytesRead > 0)
                                    {
                                        DataReceivedEventArgs e = new DataReceivedEventArgs(bytes, 0, bytesRead);
                                        // Post returns at once, so receiving continues while the
                                        // handler runs on the owner's thread.
                                        _context.Post(SendDataReceivedEvent, e);
                                    }
                                }
                            }
                        }
                        // Transmit any data waiting in the transmit buffer
                        if (_bytesToWrite > 0)
                        {
                            // Only the worker zeroes _bytesToWrite, so the positive count seen
                            // outside the lock still holds inside it. Write callers block until
                            // this send finishes.
                            lock (_writeBufferCritSection)
                            {
                                _sock.Send(_internalWriteBuffer, _bytesToWrite, SocketFlags.None);
                                _bytesToWrite = 0;
                            }
                        }
                    }
                    // Sleep(0) yields the time slice to any ready thread and returns at once if
                    // none is waiting.
                    Thread.Sleep(0);
                }
            }
            // kill the current connection if this thread breaks from a fault in the network code.
            catch (Exception e)
            {
                // Any exception ends the loop; disconnect and rethrow are posted to the owner's
                // context.
                _context.Post(ForceDisconnect, e);
            }
        }

        #endregion
    }
}
