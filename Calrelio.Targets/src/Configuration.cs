namespace Calrelio.Targets
{
	/// <summary>
	/// Where the three toolbars stand. The defaults put them in band 0 in the order
	/// MainWindow.xaml declares them.
	/// </summary>
	public class Configuration
	{
		private int _menuBand = 0;
		private int _menuIndex = 0;
		private int _configBand = 0;
		private int _configIndex = 1;
		private int _actionBand = 0;
		private int _actionIndex = 2;

		#region Properties

		public int MenuBand
		{
			get
			{
				return _menuBand;
			}
			set
			{
				_menuBand = value;
			}
		}

		public int MenuIndex
		{
			get
			{
				return _menuIndex;
			}
			set
			{
				_menuIndex = value;
			}
		}

		public int ConfigBand
		{
			get
			{
				return _configBand;
			}
			set
			{
				_configBand = value;
			}
		}

		public int ConfigIndex
		{
			get
			{
				return _configIndex;
			}
			set
			{
				_configIndex = value;
			}
		}

		public int ActionBand
		{
			get
			{
				return _actionBand;
			}
			set
			{
				_actionBand = value;
			}
		}

		public int ActionIndex
		{
			get
			{
				return _actionIndex;
			}
			set
			{
				_actionIndex = value;
			}
		}

		#endregion Properties
	}
}
