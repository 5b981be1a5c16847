using System;
using System.Text;
using System.IO.Ports;

namespace Calrelio.IO
{
    public enum ConnectionType
    {
        None,
        SerialBus,
        TransmissionControlProtocol,
        NamedPipe,
    }

    public interface IConnection : IDisposable
    {
        event EventHandler<DataReceivedEventArgs> DataReceived;

        #region [Properties]
        /// <summary>
        /// Gets the connection type.
        /// </summary>
        ConnectionType ConnectionType
        {
            get;
        }

        /// <summary>
        /// Gets if the connection is currently connected.
        /// </summary>
        bool IsConnected
        {
            get;
        }
        
        /// <summary>
        /// Marks a connection whose incoming data has to be fetched with Read rather than arriving
        /// through DataReceived.
        /// </summary>
        bool IsPollOnly
        {
            get;
        }

        bool IsDataAvailable
        {
            get;
        }
        #endregion

        #region [Methods]
        /// <summary>
        /// Attempts to connect to the connection.
        /// </summary>
        /// <returns>true if the connection was successful, otherwise false.</returns>
        bool Connect();                         // With no parameters
        /// <summary>
        /// Returns true when the disconnect succeeded, mirroring Connect.
        /// </summary>
        bool Disconnect();

        void Write(Byte[] data, Int32 start, Int32 length);
        /// <summary>
        /// The encoder turns the string into bytes before sending, so both ends must agree on the
        /// encoding.
        /// </summary>
        void Write(String data, System.Text.Encoder encoder);

        Byte[] Read();
        /// <summary>
        /// Asks for a set number of bytes, whereas the parameterless Read takes whatever is
        /// available.
        /// </summary>
        Byte[] Read(Int32 numBytesToRead);
        #endregion
    }
}
