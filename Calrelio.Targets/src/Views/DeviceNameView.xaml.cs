/*
 * A small modal dialog that asks for a device name and starts with a supplied default. When it
 * loads, the text is selected and focused so typing replaces it. OK closes with a true result only
 * if the name is not blank. The caller then reads DeviceName.
 */
using System.ComponentModel;
using System.Windows;
namespace Calrelio.Targets.Views
{
	/// <summary>
	/// Interaction logic for DeviceNameView.xaml
	/// </summary>
	public partial class DeviceNameView : Window, INotifyPropertyChanged
	{
		private string _deviceName;

		public DeviceNameView(string defaultDeviceName)
		{
			InitializeComponent();
			_deviceName = defaultDeviceName;
		}

		#region Event Handlers

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			this.DataContext = this;
			// Selecting all the text lets the user overwrite the suggested default by just typing.
			this.deviceNameTextBox.SelectAll();
			this.deviceNameTextBox.Focus();
		}

		#endregion Event Handlers

		#region Properties

		public string DeviceName
		{
			get
			{
				return _deviceName;
			}
			set
			{
				_deviceName = value;
				this.FirePropertyChanged("DeviceName");
			}
		}

		#endregion Properties

		#region Event Declarations

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion Event Declarations

		#region Methods

		private void FirePropertyChanged(string propertyName)
		{
			if (PropertyChanged != null)
			{
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		private void okButton_Click(object sender, RoutedEventArgs e)
		{
			// A blank or whitespace-only name keeps the dialog open, so ShowDialog never returns
			// true with an empty name.
			if (!string.IsNullOrWhiteSpace(this.DeviceName))
			{
				this.DialogResult = true;
				this.Close();
			}
			else
			{
				MessageBox.Show("The name of the new device cannot be empty.");
			}
		}

		private void cancelButton_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
		}


		#endregion Methods

	}

}
