using System.Reflection;
using System.Windows;
namespace Calrelio.Targets.Views
{
	/// <summary>
	/// Interaction logic for AboutView.xaml
	/// </summary>
	public partial class AboutView : Window
	{
		public AboutView()
		{
			InitializeComponent();
		}

		#region Event Handlers

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			this.DataContext = this;
		}

		#endregion Event Handlers

		#region Properties

		public string ProgramTitle
		{
			get
			{
				return Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyTitleAttribute>().Title;
			}
		}

		public string ProgramVersion
		{
			get
			{
				return Assembly.GetExecutingAssembly().GetName().Version.ToString();
			}
		}

		#endregion Properties

		#region Methods

		private void okButton_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		#endregion Methods
	}
}
