/*
 * Plain property classes that nest into one guest record: TravelClickGuestInfo holds a list of
 * loyalty entries, a profile wrapping a customer with name, email, address list and phone list,
 * and a unique id with its type. None of the classes has logic or constructors.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Wellato.ProfileLib
{
	public class TravelClickGuestInfo
	{

		/// <summary>
		/// Lists here and in TCCustomer have no initializer, so they stay null until assigned and
		/// callers must check before iterating.
		/// </summary>
		public List<TCLoyalty> loyalty { get; set; }

		public TCProfile profile { get; set; }

		public TCId uniqueId { get; set; }

	}

	public class TCLoyalty
	{
		public string id { get; set; }

		public string memberOfferCode { get; set; }

		/// <summary>
		/// Held as a whole number, unlike the other loyalty fields, which are strings.
		/// </summary>
		public int rewardBalance { get; set; }

		public string type { get; set; }

	}

	public class TCProfile
	{

		public TCCustomer customer { get; set; }

		/// <summary>
		/// Kept as a string, so whatever indicator text arrives is stored without conversion to a
		/// boolean.
		/// </summary>
		public string shareAllMarketInd { get; set; }
	}

	public class TCId
	{
		public string id { get; set; }

		public string type { get; set; }
	}

	public class TCCustomer
	{
		public List<TCAddress> address { get; set; }

		public string email { get; set; }

		public string givenName { get; set; }

		public string namePrefix { get; set; }

		public string nameSuffix { get; set; }

		public string surName { get; set; }

		public List<TCPhone> telephone { get; set; }

		public string title { get; set; }

	}

	public class TCAddress
	{
		public string addressLine1 { get; set; }

		public string addressLine2 { get; set; }

		public string cityName { get; set; }

		public string countryCode { get; set; }

		public string countryName { get; set; }

		public string postalCode { get; set; }

		public string stateCode { get; set; }

		public string stateName { get; set; }

		public string type { get; set; }
	}

	public class TCPhone
	{
		public string phoneNumber { get; set; }

		public string phoneUseType { get; set; }

	}
}
