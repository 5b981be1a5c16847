using System.Globalization;
using System.Net;
using System.Windows.Controls;

namespace Calrelio.Targets
{
	/// <summary>
	/// Passes text that parses as an IP address.
	/// </summary>
	public class IpAddressValidationRule : ValidationRule
	{
		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			IPAddress address;

			if (IPAddress.TryParse(value as string, out address))
			{
				return ValidationResult.ValidResult;
			}

			return new ValidationResult(false, "Not a valid IP address.");
		}
	}

	/// <summary>
	/// Passes a whole number over 1024.
	/// </summary>
	public class IpPortValidationRule : ValidationRule
	{
		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			int port;

			if (int.TryParse(value as string, out port) && port > 1024)
			{
				return ValidationResult.ValidResult;
			}

			return new ValidationResult(false, "Not a port number over 1024.");
		}
	}
}
