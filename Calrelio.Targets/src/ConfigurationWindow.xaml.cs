/*
 * A modal editor for a list of devices, each holding either serial settings (port, baud, data
 * bits, parity, stop bits) or IP settings (address and port). The window binds to itself, and one
 * shared set of selected-index and text properties edits whichever device is currently selected.
 * SetSelectedValues copies a device into those properties, and GetSelectedValues copies them back
 * into a device. Changing the selection saves the old device before loading the new one. Save
 * writes the current device back and closes with a true dialog result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Calrelio.IO;
using Calrelio.Registration;
using Calrelio.Targets.Views;

namespace Calrelio.Targets
{
	using System.ComponentModel;
	using System.IO.Ports;

	/// <summary>
	/// Interaction logic for ConfigurationWindow.xaml
	/// </summary>
	public partial class ConfigurationWindow : Window, INotifyPropertyChanged
	{
		/// <summary>
		/// Starts out empty, so a caller has to assign DeviceList before the window loads for any
		/// device to be preselected.
		/// </summary>
		private ObservableCollection<Device> _deviceList;

		private ObservableCollection<string> _portList;
		private ObservableCollection<int> _baudList;
		private ObservableCollection<int> _dataBitsList;
		private ObservableCollection<string> _parityList;
		private ObservableCollection<string> _stopBitsList;

		private Device _selectedDevice;

		/// <summary>
		/// Each index is a position in the matching option list, and -1 means the device's value is
		/// not in that list.
		/// </summary>
		private int _selectedPortIndex;
		private int _selectedBaudIndex;
		private int _selectedDataBitsIndex;
		private int _selectedParityIndex;
		private int _selectedStopBitsIndex;
		private bool _useSerial;
		private string _ipAddress;
		private string _ipPort;

		/// <summary>
		/// Matched against device names without regard to case when the window loads.
		/// </summary>
		private string _preselectedDeviceName;

		public ConfigurationWindow(string deviceName)
		{
			this.InitializeComponent();

			_preselectedDeviceName = deviceName;

			_deviceList = new ObservableCollection<Device>();
		}

		#region event handlers

		/// <summary>
		/// The option lists have to be built before SetSelectedValues runs, because it looks up
		/// each device value by IndexOf in those lists.
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			this.DataContext = this;
			// get list of COM ports
			string[] ports = SerialPort.GetPortNames();
			this.PortList = new ObservableCollection<string>(ports);

			// make list of allowed baud rates to be shown in a combobox list
			int[] baudRateList = new int[] { 300, 600, 1200, 2400, 4800, 9600, 14400, 28800, 38400, 57600, 115200 };
			this.BaudList = new ObservableCollection<int>(baudRateList);

			// make list of allowed data bit values to be shown in a combobox list
			int[] dataBitList = new int[] { 7, 8 };
			this.DataBitsList = new ObservableCollection<int>(dataBitList);

			// make list of allowed Parity values to be shown in a combobox list
			string[] parityList = Enum.GetNames(typeof(Parity));
			this.ParityList = new ObservableCollection<string>(parityList);

			// make list of allowed StopBits values to be shown in a combobox list
			string[] stopBitList = Enum.GetNames(typeof(StopBits));
			this.StopBitsList = new ObservableCollection<string>(stopBitList);

			if (! string.IsNullOrWhiteSpace(_preselectedDeviceName))
			{
				// SingleOrDefault expects at most one match, and addDevice_Click rejects names
				// that already exist when case is ignored.
				if (DeviceList.Where(x => x.Name.ToUpper() == _preselectedDeviceName.ToUpper()).Count() > 0)
				{
					SelectedDevice = DeviceList.Where(x => x.Name.ToUpper() == _preselectedDeviceName.ToUpper()).SingleOrDefault();
				}
				else
				{
					// If the requested name is not found, the first device is used, or no device
					// if the list is empty.
					SelectedDevice = null;
					if (DeviceList.Count > 0)
					{
						SelectedDevice = DeviceList[0];
					}
				}
			}
			else
			{
				SelectedDevice = null;
				if (DeviceList.Count > 0)
				{
					SelectedDevice = DeviceList[0];
				}
			}

			// With no device selected, the editing fields keep their default values.
			if (SelectedDevice != null)
			{
				SetSelectedValues(SelectedDevice);
			}
		}

		#endregion event handlers

		#region properties

		public ObservableCollection<string> PortList
		{
			get
			{
				return _portList;
			}
			set
			{
				_portList = value;
				this.FirePropertyChanged("PortList");
			}
		}

		public ObservableCollection<int> BaudList
		{
			get
			{
				return _baudList;
			}
			set
			{
				_baudList = value;
				this.FirePropertyChanged("BaudList");
			}
		}

		public ObservableCollection<int> DataBitsList
		{
			get
			{
				return _dataBitsList;
			}
			set
			{
				_dataBitsList = value;
				this.FirePropertyChanged("DataBitsList");
			}
		}

		public ObservableCollection<string> ParityList
		{
			get
			{
				return _parityList;
			}
			set
			{
				_parityList = value;
				this.FirePropertyChanged("ParityList");
			}
		}

		public ObservableCollection<string> StopBitsList
		{
			get
			{
				return _stopBitsList;
			}
			set
			{
				_stopBitsList = value;
				this.FirePropertyChanged("StopBitsList");
			}
		}

		public int SelectedPortIndex
		{
			get
			{
				return _selectedPortIndex;
			}
			set
			{
				_selectedPortIndex = value;
				this.FirePropertyChanged("SelectedPortIndex");
			}
		}

		public int SelectedBaudIndex
		{
			get
			{
				return _selectedBaudIndex;
			}
			set
			{
				_selectedBaudIndex = value;
				this.FirePropertyChanged("SelectedBaudIndex");
			}
		}

		public int SelectedDataBitsIndex
		{
			get
			{
				return _selectedDataBitsIndex;
			}
			set
			{
				_selectedDataBitsIndex = value;
				this.FirePropertyChanged("SelectedDataBitsIndex");
			}
		}

		public int SelectedParityIndex
		{
			get
			{
				return _selectedParityIndex;
			}
			set
			{
				_selectedParityIndex = value;
				this.FirePropertyChanged("SelectedParityIndex");
			}
		}

		public int SelectedStopBitsIndex
		{
			get
			{
				return _selectedStopBitsIndex;
			}
			set
			{
				_selectedStopBitsIndex = value;
				this.FirePropertyChanged("SelectedStopBitsIndex");
			}
		}

		public bool UseSerial
		{
			get
			{
				return _useSerial;
			}
			set
			{
				_useSerial = value;
				this.FirePropertyChanged("UseSerial");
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
				this.FirePropertyChanged("IpAddress");
			}
		}

		public string IpPort
		{
			get
			{
				return _ipPort;
			}
			set
			{
				_ipPort = value;
				this.FirePropertyChanged("IpPort");
			}
		}
		public ObservableCollection<Device> DeviceList
		{
			get
			{
				return _deviceList;
			}
			set
			{
				_deviceList = value;
				this.FirePropertyChanged("DeviceList");
			}
		}

		public Device SelectedDevice
		{
			get
			{
				return _selectedDevice;
			}
			set
			{
				_selectedDevice = value;
				this.FirePropertyChanged("SelectedDevice");
			}
		}

		#endregion properties

		#region event declarations

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion event declarations

		#region methods

		/// <summary>
		/// Only raises the event when at least one handler is attached.
		/// </summary>
		private void FirePropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		/// <summary>
		/// For example, a device with baud 19200 gets index -1 because 19200 is not in BaudList, so
		/// the combobox shows no selection.
		/// </summary>
		private void SetSelectedValues(Device device)
		{
			if (device == null)
			{
				return;
			}

			this.SelectedPortIndex = this.PortList.IndexOf(device.PortName);
			this.SelectedBaudIndex = this.BaudList.IndexOf(device.Baud);
			this.SelectedDataBitsIndex = this.DataBitsList.IndexOf(device.DataBits);
			this.SelectedParityIndex = this.ParityList.IndexOf(device.Parity.ToString());
			this.SelectedStopBitsIndex = this.StopBitsList.IndexOf(device.StopBits.ToString());

			this.UseSerial = device.IsSerial;
			this.IpAddress = device.IpAddress;
			this.IpPort = device.Port.ToString();
		}

		/// <summary>
		/// Any list whose index is -1 is skipped, which leaves the device's existing value as it
		/// was. In the 19200 example, the baud rate survives a save unchanged.
		/// </summary>
		private void GetSelectedValues(Device device)
		{
			if (device == null)
			{
				return;
			}

			if (this.SelectedPortIndex >= 0)
			{
				device.PortName = this.PortList[this.SelectedPortIndex];
			}

			if (this.SelectedBaudIndex >= 0)
			{
				device.Baud = this.BaudList[this.SelectedBaudIndex];
			}

			if (this.SelectedDataBitsIndex >= 0)
			{
				device.DataBits = this.DataBitsList[this.SelectedDataBitsIndex];
			}

			if (this.SelectedParityIndex >= 0)
			{
				device.Parity = (Parity)Enum.Parse(typeof(Parity), this.ParityList[this.SelectedParityIndex]);
			}

			if (this.SelectedStopBitsIndex >= 0)
			{
				device.StopBits = (StopBits)Enum.Parse(typeof(StopBits), this.StopBitsList[this.SelectedStopBitsIndex]);
			}

			device.IsSerial = this.UseSerial;
			device.IpAddress = this.IpAddress;
			// The port text is kept as a string for binding and converted to an integer only here.
			device.Port = int.Parse(this.IpPort);
		}


		#endregion methods

		private void saveButton_Click(object sender, RoutedEventArgs e)
		{
			// Checks the binding validation state of the two text boxes, so invalid input never
			// reaches GetSelectedValues.
			if (Validation.GetHasError(this.ipAddressText))
			{
				MessageBox.Show("You must enter a valid IP address.", "IP Address Error", MessageBoxButton.OK, MessageBoxImage.Hand);
				this.ipAddressText.Focus();
				return;
			}

			if (Validation.GetHasError(this.ipPortText))
			{
				MessageBox.Show("You must enter a valid port number over 1024.", "Port Number Error", MessageBoxButton.OK, MessageBoxImage.Hand);
				this.ipPortText.Focus();
				return;
			}

			// Only the selected device is written here. Other devices got their edits when the
			// selection moved away from them.
			this.GetSelectedValues(this.SelectedDevice);
			this.DialogResult = true;
			this.Close();
		}

		private void cancelButton_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
		}

		private void addDevice_Click(object sender, RoutedEventArgs e)
		{
			int count = DeviceList.Count();
			// The default name counts from the current list size and is padded to two digits. With
			// two devices this gives Device03, and with nine it gives Device10.
			string defaultName = string.Format("Device{0}", (count + 1).ToString("D2"));
			DeviceNameView dnv = new DeviceNameView(defaultName);
			dnv.Owner = this;
			dnv.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			bool? result = dnv.ShowDialog();
			if (result.HasValue && result.Value == true)
			{
				// make sure that device does not already exist with new name
				if (DeviceList.Where(x => x.Name.ToUpper() == dnv.DeviceName.ToUpper()).Count() > 0)
				{
					MessageBox.Show("Could not add device.  The name of the device already exists.");
					return;
				}

				Device d = new Device { Name = dnv.DeviceName };
				DeviceList.Add(d);
				SelectedDevice = d;
			}
		}

		private void deleteDevice_Click(object sender, RoutedEventArgs e)
		{
			if (SelectedDevice != null)
			{
				DeviceList.Remove(SelectedDevice);
				SelectedDevice = null;
			}
		}

		/// <summary>
		/// The previous device has to be written back before the new one is loaded. Both steps use
		/// the same shared properties, so reversing them would overwrite the old device's edits
		/// with the new device's values.
		/// </summary>
		private void device_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// prior item
			foreach (var item in e.RemovedItems)
			{
				Device d = (Device)item;
				this.GetSelectedValues(d);
			}

			// selected item
			foreach (var item in e.AddedItems)
			{
				Device d = (Device)item;
				this.SetSelectedValues(d);
			}
		}
	}
}
