using System.Collections.Generic;
using System.IO.Ports;
using Calrelio.IO;

namespace Calrelio.Targets
{
	/// <summary>
	/// A target device and how to reach it, over a serial line or TCP. It also serves as the
	/// comparer that tells changed devices from unchanged ones.
	/// </summary>
	public class Device : IEqualityComparer<Device>
	{
		private string _name;
		private bool _isSerial;
		private string _portName;
		private int _baud;
		private int _dataBits;
		private Parity _parity;
		private StopBits _stopBits;
		private string _ipAddress;
		private int _port;

		/// <summary>
		/// The connection values start as the Calrelio.IO settings default them.
		/// </summary>
		public Device()
		{
			SerialConnectionSettings serial = new SerialConnectionSettings();
			TcpConnectionSettings tcp = new TcpConnectionSettings();

			_name = "";
			_portName = serial.Port;
			_baud = serial.Baud;
			_dataBits = serial.DataBits;
			_parity = serial.Parity;
			_stopBits = serial.StopBits;
			_ipAddress = tcp.Address.ToString();
			_port = tcp.Port;
		}

		#region Properties

		public string Name
		{
			get
			{
				return _name;
			}
			set
			{
				_name = value;
			}
		}

		public bool IsSerial
		{
			get
			{
				return _isSerial;
			}
			set
			{
				_isSerial = value;
			}
		}

		public string PortName
		{
			get
			{
				return _portName;
			}
			set
			{
				_portName = value;
			}
		}

		public int Baud
		{
			get
			{
				return _baud;
			}
			set
			{
				_baud = value;
			}
		}

		public int DataBits
		{
			get
			{
				return _dataBits;
			}
			set
			{
				_dataBits = value;
			}
		}

		public Parity Parity
		{
			get
			{
				return _parity;
			}
			set
			{
				_parity = value;
			}
		}

		public StopBits StopBits
		{
			get
			{
				return _stopBits;
			}
			set
			{
				_stopBits = value;
			}
		}

		public string IpAddress
		{
			get
			{
				return _ipAddress;
			}
			set
			{
				_ipAddress = value;
			}
		}

		public int Port
		{
			get
			{
				return _port;
			}
			set
			{
				_port = value;
			}
		}

		#endregion Properties

		#region Methods

		public Device Copy()
		{
			return new Device
			{
				Name = this.Name,
				IsSerial = this.IsSerial,
				PortName = this.PortName,
				Baud = this.Baud,
				DataBits = this.DataBits,
				Parity = this.Parity,
				StopBits = this.StopBits,
				IpAddress = this.IpAddress,
				Port = this.Port
			};
		}

		public bool Equals(Device x, Device y)
		{
			if (x == null || y == null)
			{
				return x == y;
			}

			return x.Name == y.Name && x.IsSerial == y.IsSerial && x.PortName == y.PortName
				&& x.Baud == y.Baud && x.DataBits == y.DataBits && x.Parity == y.Parity
				&& x.StopBits == y.StopBits && x.IpAddress == y.IpAddress && x.Port == y.Port;
		}

		/// <summary>
		/// Equal devices have equal names, so the name alone gives a consistent hash.
		/// </summary>
		public int GetHashCode(Device obj)
		{
			return obj.Name == null ? 0 : obj.Name.GetHashCode();
		}

		#endregion Methods
	}
}
