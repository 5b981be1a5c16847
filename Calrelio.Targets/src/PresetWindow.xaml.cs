using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Calrelio.Targets
{
	/// <summary>
	/// Interaction logic for PresetWindow.xaml
	/// </summary>
	public partial class PresetWindow : Window, INotifyPropertyChanged
	{
		private string _windowTitle;
		private Preset _preset;

		public PresetWindow()
		{
			InitializeComponent();
			// Replaced by the caller when an existing preset is edited.
			_preset = new Preset();
		}

		#region Event Handlers

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			this.DataContext = this;
			this.descriptionTextBox.Focus();
		}

		#endregion Event Handlers

		#region Properties

		public string WindowTitle
		{
			get
			{
				return _windowTitle;
			}
			set
			{
				_windowTitle = value;
				this.FirePropertyChanged("WindowTitle");
			}
		}

		public Preset Preset
		{
			get
			{
				return _preset;
			}
			set
			{
				_preset = value;
				this.FirePropertyChanged("Preset");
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
			// The limit boxes update their source when they lose focus, which Enter on the default
			// button does not do by itself.
			this.okButton.Focus();

			if (string.IsNullOrWhiteSpace(this.Preset.Description))
			{
				MessageBox.Show("The description of the preset cannot be empty.");
				this.descriptionTextBox.Focus();
				return;
			}

			if (Validation.GetHasError(this.lowerLimitTextBox) || Validation.GetHasError(this.upperLimitTextBox))
			{
				MessageBox.Show("The lower and upper limits must be numbers.");
				return;
			}

			this.DialogResult = true;
			this.Close();
		}

		private void cancelButton_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
		}

		#endregion Methods
	}
}
