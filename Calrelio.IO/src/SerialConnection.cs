using System;
using System.IO.Ports;
using System.Text;
using System.Threading;

namespace Calrelio.IO
{
    /// <summary>
    /// Defines the methods, properties, and events necessary to access an serial Bus
    /// asynchronously or using a polling method.
    /// </summary>
    public sealed class SerialConnection : IConnection
    {
        /// <summary>
        /// The internal buffer size for the physical connection and the internal buffer size
        /// for the polling mechanism.
        /// </summary>
        private const int BUFFER_SIZE = 2048;

        // Internal work thread variables
        System.IO.Ports.SerialPort _serialPort = null;
        Thread _workThread = null;
        bool _shutdownThread = false;
        /// <summary>
        /// Captured when the instance is constructed, so DataReceived and forced disconnects are
        /// posted to that thread's context instead of being raised on the worker. A thread with no
        /// context gets the default one, which posts to the thread pool.
        /// </summary>
        SynchronizationContext _context = SynchronizationContext.Current ?? new SynchronizationContext();
        // Buffer handling variables
        object _readBufferCritSection = new object();
        object _writeBufferCritSection = new object();
        byte[] _internalReadBuffer = null;
        byte[] _internalWriteBuffer = null;
        /// <summary>
        /// Count of queued outgoing bytes at the front of _internalWriteBuffer. It is guarded by
        /// _writeBufferCritSection, and only the worker resets it, after a send.
        /// </summary>
        int _bytesToWrite = 0;
        /// <summary>
        /// Count of unread bytes at the front of _internalReadBuffer in poll-only mode, at most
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
                // Lock-free subscribe. A combined delegate is built from a snapshot and published
                // only if the field still holds that snapshot. If another thread changed it
                // meanwhile, CompareExchange returns the newer list and the loop retries with it,
                // so no concurrent subscription is lost.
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
                // Same compare-and-swap loop as add. Removing a handler that is not subscribed
                // leaves the list unchanged.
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
        /// Creates a new SerialConnection using the specified settings.
        /// </summary>
        /// <param name="settings">The settings to connect to the remote host.</param>
        public SerialConnection(SerialConnectionSettings settings) : this(settings, false) { }

        /// <summary>
        /// Creates a new SerialConnection using the specified settings.
        /// </summary>
        /// <param name="settings">The settings to connect to the remote host.</param>
        /// <param name="isPollOnly">Flag to determine if the connection is just a passive connection.</param>
        public SerialConnection(SerialConnectionSettings settings, bool isPollOnly)
        {
            ConnectionType = ConnectionType.SerialBus;
            Settings = settings;
            IsConnected = false;
            IsPollOnly = isPollOnly;
            // Init internal buffers
            IsDataAvailable = false;
            // Both buffers have a fixed size and are never grown. The worker thread is created
            // below but only started by Connect.
            _internalReadBuffer = new byte[SerialConnection.BUFFER_SIZE];
            _internalWriteBuffer = new byte[SerialConnection.BUFFER_SIZE];
            // Setup work thread
            _workThread = new Thread(new ParameterizedThreadStart(WorkThread));
        }

        /// <summary>
        /// Provides a way to determine the type of connection being used.
        /// </summary>
        public ConnectionType ConnectionType { get; private set; }

        /// <summary>
        /// The settings used to open the serial port.
        /// </summary>
        public SerialConnectionSettings Settings { get; private set; }

        /// <summary>
        /// Whether the connection has been opened.
        /// </summary>
        public bool IsConnected { get; private set; }

        /// <summary>
        /// Whether received data is buffered for polling instead of being raised as an event.
        /// It is determined by how the connection was initialized at the outset.
        /// </summary>
        public bool IsPollOnly { get; private set; }

        /// <summary>
        /// True while poll-mode data waits in the read buffer. The worker sets it after copying
        /// bytes in, and Read clears it once the buffer is empty.
        /// </summary>
        public bool IsDataAvailable { get; private set; }

        /// <summary>
        /// Starts a connection to the remote serial port.
        /// </summary>
        /// <returns>True if the connection was made, false otherwise.</returns>
        public bool Connect()
        {
            if (_serialPort == null)
            {
                try
                {
                    // Any failure from construction or Open lands in the catch, which closes the
                    // port and clears the field so a later Connect starts over.
                    _serialPort = new SerialPort(Settings.Port, Settings.Baud, Settings.Parity, Settings.DataBits, Settings.StopBits);
                    _serialPort.Handshake = Settings.Handshake;
                    _serialPort.Open();
                    // Start up the processing thread
                    _workThread.Start();
                }
                catch (Exception e)
                {
                    if (_serialPort != null)
                        _serialPort.Close();
                    _serialPort = null;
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

            if (_serialPort == null)
            {
                IsConnected = false;
                return IsConnected;
            }
            // Reports the port's actual open state rather than assuming Open succeeded.
            IsConnected = _serialPort.IsOpen;
            return IsConnected;
        }

        /// <summary>
        /// Stops the current connection to the remote serial port.
        /// </summary>
        /// <returns>False once disconnected, true if no port was open.</returns>
        public bool Disconnect()
        {
            // Returns true only when there was no port; every other path returns false.
            if (_serialPort == null)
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
            // The worker checks _shutdownThread once per loop pass. Join gives it up to 3000 ms to
            // see the flag and exit before the thread is aborted. The port is closed only after
            // this, so the worker is not using it when it closes.
            if (!threadShutdown)
            {
                _workThread.Abort();
            }
            // A thread runs only once, so a fresh one waits for the next Connect, as the
            // constructor's did, with the flag cleared for it.
            _shutdownThread = false;
            _workThread = new Thread(new ParameterizedThreadStart(WorkThread));
            // Kill the connection
            _serialPort.Close();
            // Clearing the field makes the next Connect build and open a fresh port.
            _serialPort = null;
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
            // Shared with the worker's send step, so an append never interleaves with a send and
            // reset. Example: writes of 10 and 5 bytes before the worker runs leave _bytesToWrite
            // at 15, sent as one write. Unsent bytes must total at most BUFFER_SIZE (2048);
            // otherwise Array.Copy throws.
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
            // Counting and encoding use the same arguments, so numBytes matches what GetBytes
            // writes. A flush of true leaves no partial character held in the encoder for the next
            // call.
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
                // numBytesToRead must not exceed _bytesRead. Bytes are taken from the front and
                // the rest shifted down. Example: with 100 buffered, reading 30 leaves 70, moved
                // from offsets 30–99 to 0–69.
                Array.Copy(_internalReadBuffer, 0, outputArray, 0, numBytesToRead);
                _bytesRead = _bytesRead - numBytesToRead;

                // When the count reaches zero, IsDataAvailable is cleared so pollers stop reading.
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
        /// Dispose of the serial port.
        /// </summary>
        public void Dispose()
        {
            // Disconnect sets the port field to null, so the disposal below only reaches a port
            // that exists but was never marked connected.
            if (IsConnected)
                Disconnect();
            if (_serialPort != null)
                _serialPort.Dispose();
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
            // Runs on the owner's context via Post. A null state means there is nothing to raise.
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
            // Runs on the owner's context. The connection is torn down first, then the worker's
            // exception is rethrown on that thread so it surfaces there.
            Disconnect();
            throw state as Exception;
        }

        /// <summary>
        /// This is the work thread that receives and transmits data on the connection.
        /// </summary>
        /// <param name="param">The local context for this thread loop.</param>
        private void WorkThread(object param)
        {
            // Scratch buffer for one receive; its size caps each read at BUFFER_SIZE.
            byte[] bytes = new byte[SerialConnection.BUFFER_SIZE];

            try
            {
                // Each pass receives what fits, then sends anything queued, then yields.
                while (!_shutdownThread)
                {
                    if (_serialPort != null)
                    {
                        if (_serialPort.BytesToRead > 0)
                        {
                            // Never take more than the local buffers can hold; the rest stays queued on the port.
                            int bytesToReceive = Math.Min(_serialPort.BytesToRead, bytes.Length);
                            if (IsPollOnly)
                            {
                                // In poll-only mode, take only what the read buffer has room for.
                                // Example: 2000 of 2048 bytes unread caps this at 48. A full
                                // buffer gives 0, and the data stays on the port until Read frees
                                // space.
                                bytesToReceive = Math.Min(bytesToReceive, _internalReadBuffer.Length - _bytesRead);
                            }
                            if (bytesToReceive > 0)
                            {
                                // SerialPort.Read may return fewer bytes than requested, so only
                                // bytesRead is used after this.
                                int bytesRead = _serialPort.Read(bytes, 0, bytesToReceive);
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
                                        // Post is asynchronous: the worker carries on while the
                                        // handler runs on the owner's thread.
                                        _context.Post(SendDataReceivedEvent, e);
                                    }
                                }
                            }
                        }
                        // Transmit any data waiting in the transmit buffer
                        if (_bytesToWrite > 0)
                        {
                            // Only the worker resets _bytesToWrite, so a positive count seen
                            // before the lock is still positive inside it. Holding the lock during
                            // the send makes Write callers wait until it completes.
                            lock (_writeBufferCritSection)
                            {
                                _serialPort.Write(_internalWriteBuffer, 0, _bytesToWrite);
                                _bytesToWrite = 0;
                            }
                        }
                    }
                    // Sleep(0) gives the rest of the time slice to any ready thread; with none
                    // ready, the loop continues at once.
                    Thread.Sleep(0);
                }
            }
            // kill the current connection if this thread breaks from a fault in the port code.
            catch (Exception e)
            {
                // Any exception ends the loop, and the disconnect and rethrow are handed to the
                // owner's context.
                _context.Post(ForceDisconnect, e);
            }
        }

        #endregion
    }
}
