using Calrelio.Registration;

namespace Calrelio.Targets
{
	/// <summary>
	/// The details this copy of the program is registered to, and the key that goes with them.
	/// </summary>
	public class Registration
	{
		/// <summary>
		/// The registration type of this program in RegistrationHelper.
		/// </summary>
		private const string _registrationType = "1";

		private string _key = "";
		private string _salesOrder = "";
		private string _stationId = "";
		private string _facility = "";
		private string _city = "";
		private string _state = "";

		#region Properties

		public string Key
		{
			get
			{
				return _key;
			}
			set
			{
				_key = value;
			}
		}

		public string SalesOrder
		{
			get
			{
				return _salesOrder;
			}
			set
			{
				_salesOrder = value;
			}
		}

		public string StationId
		{
			get
			{
				return _stationId;
			}
			set
			{
				_stationId = value;
			}
		}

		public string Facility
		{
			get
			{
				return _facility;
			}
			set
			{
				_facility = value;
			}
		}

		public string City
		{
			get
			{
				return _city;
			}
			set
			{
				_city = value;
			}
		}

		public string State
		{
			get
			{
				return _state;
			}
			set
			{
				_state = value;
			}
		}

		#endregion Properties

		#region Methods

		public Registration CopyOf()
		{
			Registration r = new Registration();
			Registration original = this;
			r.CopyFrom(ref original);
			return r;
		}

		public void CopyFrom(ref Registration other)
		{
			this.Key = other.Key;
			this.SalesOrder = other.SalesOrder;
			this.StationId = other.StationId;
			this.Facility = other.Facility;
			this.City = other.City;
			this.State = other.State;
		}

		/// <summary>
		/// True unless the key belongs to the other five details.
		/// </summary>
		public bool IsInvalid()
		{
			return this.Key != RegistrationHelper.GetRegKey(_registrationType, this.Facility, this.StationId, this.City, this.State, this.SalesOrder);
		}

		#endregion Methods
	}
}
