using System.Windows;
namespace Calrelio.Targets.Views
{
	/// <summary>
	/// Interaction logic for RegistrationView.xaml
	/// </summary>
	public partial class RegistrationView : Window
	{
		private Registration _currentRegistration;

		public RegistrationView(Registration registration)
		{
			InitializeComponent();
			// The boxes edit this instance. The caller hands in a copy, so Cancel leaves its own
			// registration untouched.
			_currentRegistration = registration;
		}

		#region Event Handlers

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			this.DataContext = this;
			this.facilityTextBox.Focus();
		}

		#endregion Event Handlers

		#region Properties

		public Registration CurrentRegistration
		{
			get
			{
				return _currentRegistration;
			}
		}

		#endregion Properties

		#region Methods

		private void okButton_Click(object sender, RoutedEventArgs e)
		{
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
