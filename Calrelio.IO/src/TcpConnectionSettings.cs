/*
 * Describes a TCP endpoint as an address and port, and builds an IPEndPoint from them on demand.
 */
using System.Net;

namespace Calrelio.IO
{
    public sealed class TcpConnectionSettings
    {
        private IPAddress _address;
        private int _port;

        #region [Constructors]
        /// <summary>
        /// Defaults to the IPv4 loopback address on port 50001, going through the string
        /// constructor.
        /// </summary>
        public TcpConnectionSettings()
            : this("127.0.0.1", 50001)
        {
        }

        public TcpConnectionSettings(IPAddress address, int port)
        {
            Address = address;
            Port = port;
        }

        public TcpConnectionSettings(string address, int port)
        {
            IPAddress i;
            
            // When the string does not parse, Address stays null, which makes Destination throw.
            if(IPAddress.TryParse(address, out i))
            {
                Address = i;
            }
            Port    = port;
        }
        #endregion
        
        #region [Properties]
        public IPAddress Address
        {
            get { return _address; }
            set { _address = value; }
        }

        public int Port
        {
            get { return _port; }
            set { _port = value; }
        }

        public IPEndPoint Destination
        {
            // A new endpoint is built on every read, so later changes to Address or Port show up.
            // A port outside 0 to 65535 makes the IPEndPoint constructor throw.
            get { return new IPEndPoint(Address, Port); }
        }
        #endregion
    }
}
