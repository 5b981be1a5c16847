/*
 * Holds the line parameters for opening a serial port as plain mutable values, none of them
 * validated here. The shorter constructors chain into the six-argument one and fill in defaults.
 */
using System.IO.Ports;

namespace Calrelio.IO
{
    public sealed class SerialConnectionSettings
    {
        private string _port;
        private int _baud;
        private int _dataBits;
        private Parity _parity;
        private StopBits _stopBits;
        private Handshake _handshake;

        #region [Constructors]
        /// <summary>
        /// Defaults to 9600 baud, 8 data bits, no parity, one stop bit and no handshake. The port
        /// name is empty, so Port must be assigned before these settings name a real port.
        /// </summary>
        public SerialConnectionSettings()
            : this("", 9600, 8, Parity.None, StopBits.One, Handshake.None)
        {
        }

        /// <summary>
        /// Same as the full constructor with Handshake.None, so flow control stays off unless
        /// Handshake is set afterwards.
        /// </summary>
        public SerialConnectionSettings(string portName, int baud, int dataBits, Parity parity, StopBits stopBits)
            : this(portName, baud, dataBits, parity, stopBits, Handshake.None)
        {
        }

        public SerialConnectionSettings(string portName, int baud, int dataBits, Parity parity, StopBits stopBits, Handshake handshake)
        {
            this.Port = portName;
            this.Baud = baud;
            this.DataBits = dataBits;
            this.Parity = parity;
            this.StopBits = stopBits;
            this.Handshake = handshake;
        }
        #endregion

        #region [Properties]
        public string Port
        {
            get { return _port; }
            set { _port = value; }
        }

        public int Baud
        {
            get { return _baud; }
            set { _baud = value; }
        }

        public int DataBits
        {
            get { return _dataBits; }
            set { _dataBits = value; }
        }

        public Parity Parity
        {
            get { return _parity; }
            set { _parity = value; }
        }

        public StopBits StopBits
        {
            get { return _stopBits; }
            set { _stopBits = value; }
        }

        public Handshake Handshake
        {
            get { return _handshake; }
            set { _handshake = value; }
        }
        #endregion
    }
}
