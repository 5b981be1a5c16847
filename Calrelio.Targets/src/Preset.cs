using System.ComponentModel;

namespace Calrelio.Targets
{
	/// <summary>
	/// A named pair of weight limits. IsUsed and Ordinal place it in the send order.
	/// </summary>
	public class Preset : INotifyPropertyChanged
	{
		private string _description;
		private float _lowerLimit;
		private float _upperLimit;
		private bool _isUsed;
		private int _ordinal;

		#region Properties

		public string Description
		{
			get
			{
				return _description;
			}
			set
			{
				_description = value;
				this.FirePropertyChanged("Description");
			}
		}

		public float LowerLimit
		{
			get
			{
				return _lowerLimit;
			}
			set
			{
				_lowerLimit = value;
				this.FirePropertyChanged("LowerLimit");
			}
		}

		public float UpperLimit
		{
			get
			{
				return _upperLimit;
			}
			set
			{
				_upperLimit = value;
				this.FirePropertyChanged("UpperLimit");
			}
		}

		public bool IsUsed
		{
			get
			{
				return _isUsed;
			}
			set
			{
				_isUsed = value;
				this.FirePropertyChanged("IsUsed");
			}
		}

		public int Ordinal
		{
			get
			{
				return _ordinal;
			}
			set
			{
				_ordinal = value;
				this.FirePropertyChanged("Ordinal");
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

		public Preset Copy()
		{
			return new Preset
			{
				Description = this.Description,
				LowerLimit = this.LowerLimit,
				UpperLimit = this.UpperLimit,
				IsUsed = this.IsUsed,
				Ordinal = this.Ordinal
			};
		}

		#endregion Methods
	}
}
