/*
 * Describes a guest search as a search type plus up to three string identifiers whose meaning
 * depends on the type, with an optional filter, result limit, group and global-profile flag.
 * Static factory methods fill the identifier slots for each search type so callers need not know
 * the layout. Equals compares only the type and the three identifiers.
 */
using System;
using System.Runtime.Serialization;

namespace Wellato.ProfileLib
{
	/// <summary>
	/// Only members marked DataMember are serialized; WellatoPropertyId and RequestOrigin are not
	/// marked and come back null after a round trip.
	/// </summary>
	[DataContract]
	public class SearchCriteria
	{
		private GuestSearchType _type;
		private SearchFilterType _searchFilterType;
		private string _identifier1;
		private string _identifier2;
		private string _identifier3;
		private int? _resultsLimit;
		private int? _group;
		private string _wellatoPropertyId;
		private bool _globalProfile;


		/// <summary>
		/// Setters store values as given, with no validation or trimming.
		/// </summary>
		[DataMember]
		public GuestSearchType Type
		{
			get { return _type; }
			set { _type = value; }
		}
		/// <summary>
		/// When absent from an incoming message the field keeps its zero default, which is
		/// SearchFilterType.Network.
		/// </summary>
		[DataMember(IsRequired = false)]
		public SearchFilterType SearchFilterType
		{
			get { return _searchFilterType; }
			set { _searchFilterType = value; }
		}
		[DataMember]
		public string Identifier1
		{
			get { return _identifier1; }
			set { _identifier1 = value; }
		}
		[DataMember]
		public string Identifier2
		{
			get { return _identifier2; }
			set { _identifier2 = value; }
		}
		[DataMember(IsRequired = false)]
		public string Identifier3
		{
			get { return _identifier3; }
			set { _identifier3 = value; }
		}
		/// <summary>
		/// Null when not supplied; no limit is applied or range-checked in this class.
		/// </summary>
		[DataMember(IsRequired = false)]
		public int? ResultsLimit
		{
			get { return _resultsLimit; }
			set { _resultsLimit = value; }
		}
		[DataMember(IsRequired =false)]
		public int? Group
		{
			get { return _group; }
			set { _group = value; }
		}
		public string WellatoPropertyId
		{
			get { return _wellatoPropertyId; }
			set { _wellatoPropertyId = value; }
		}
		/// <summary>
		/// A message without this member deserializes as false.
		/// </summary>
		[DataMember(IsRequired = false)]
		public bool GlobalProfile {
			get { return _globalProfile; }
			set { _globalProfile = value; }
		}

		/// <summary>
		/// Two criteria are equal when their search type and all three identifiers match.
		/// </summary>
		/// <param name="obj"></param>
		/// <returns></returns>
		public override bool Equals(object obj)
		{
			// The is test fails on null, so Equals(null) returns false. Identifiers use string ==,
			// which is case-sensitive: "Smith" and "smith" differ. Filter, limit, group,
			// GlobalProfile, property id and RequestOrigin are ignored, so two criteria differing
			// only in GlobalProfile are equal.
			if (obj is SearchCriteria)
			{
				SearchCriteria obj_sc = obj as SearchCriteria;
				return (this.Type == obj_sc.Type &&
							this.Identifier1 == obj_sc.Identifier1 &&
							this.Identifier2 == obj_sc.Identifier2 &&
							this.Identifier3 == obj_sc.Identifier3);
			}
			else
				return false;
		}

		/// <summary>
		/// Profile id goes in Identifier1 and its source in Identifier2; Identifier3 stays null.
		/// </summary>
		public static SearchCriteria SearchByProfile(string profileId, string profileSource, bool globalProfile = false, string requestOrigin = null)
		{
			var _scriteria = new SearchCriteria();
			_scriteria.Type = GuestSearchType.Profile;
			_scriteria.Identifier1 = profileId;
			_scriteria.Identifier2 = profileSource;
			_scriteria.Identifier3 = null;
			_scriteria.GlobalProfile = globalProfile;
			_scriteria.RequestOrigin = requestOrigin;

			return _scriteria;
		}
		public static SearchCriteria SearchByEmail(string email, string firstName, string lastName, bool globalProfile = false, string requestOrigin = null)
		{
			var _scriteria = new SearchCriteria();
			_scriteria.Type = GuestSearchType.Email;
			_scriteria.Identifier1 = firstName;
			_scriteria.Identifier2 = lastName;
			_scriteria.Identifier3 = email;
			_scriteria.GlobalProfile = globalProfile;
			_scriteria.RequestOrigin = requestOrigin;

			return _scriteria;
		}
		/// <summary>
		/// Same layout as the email search, with the phone in Identifier3, so an email and a phone
		/// search with identical strings differ only by Type.
		/// </summary>
		public static SearchCriteria SearchByPhone(string phone, string firstName, string lastName, bool globalProfile = false, string requestOrigin = null)
		{
			var _scriteria = new SearchCriteria();
			_scriteria.Type = GuestSearchType.Phone;
			_scriteria.Identifier1 = firstName;
			_scriteria.Identifier2 = lastName;
			_scriteria.Identifier3 = phone;
			_scriteria.GlobalProfile = globalProfile;
			_scriteria.RequestOrigin = requestOrigin;

			return _scriteria;
		}
		/// <summary>
		/// Only Identifier1 is used; the other two slots are set to null.
		/// </summary>
		public static SearchCriteria SearchByReservation(string reservationId, bool globalProfile = false, string requestOrigin = null)
		{
			var _scriteria = new SearchCriteria();
			_scriteria.Type = GuestSearchType.Reservation;
			_scriteria.Identifier1 = reservationId;
			_scriteria.Identifier2 = null;
			_scriteria.Identifier3 = null;
			_scriteria.GlobalProfile = globalProfile;
			_scriteria.RequestOrigin = requestOrigin;

			return _scriteria;
		}
		/// <summary>
		/// Names fill slots one and two, leaving Identifier3 null.
		/// </summary>
		public static SearchCriteria SearchByName(string firstName, string lastName, bool globalProfile = false, string requestOrigin = null)
		{
			var _scriteria = new SearchCriteria();
			_scriteria.Type = GuestSearchType.Name;
			_scriteria.Identifier1 = firstName;
			_scriteria.Identifier2 = lastName;
			_scriteria.Identifier3 = null;
			_scriteria.GlobalProfile = globalProfile;
			_scriteria.RequestOrigin = requestOrigin;

			return _scriteria;
		}
		/// <summary>
		/// Every factory method sets this, yet Equals never compares it.
		/// </summary>
		public string RequestOrigin { get; set; }
	}

	[DataContract]
	public enum GuestSearchType
	{
		[EnumMember(Value = "Profile")]
		Profile = 0,
		[EnumMember(Value = "Email")]
		Email = 1,
		[EnumMember(Value = "Phone")]
		Phone = 2,
		[EnumMember(Value = "Reservation")]
		Reservation = 3,
		/// <summary>
		/// No factory method in this class builds a Membership search.
		/// </summary>
		[EnumMember(Value = "Membership")]
		Membership = 4,
		[EnumMember(Value = "Name")]
		Name = 5,

		// Names the services and the DAL use for the same searches.
		Id = Profile,
		/// <summary>
		/// Aliases share numeric values, so criteria built with GuestSearchType.ProfileId have Type
		/// equal to Profile and Equals treats them as the same search type.
		/// </summary>
		ProfileId = Profile,
		EmailOrName = Email,
		PhoneOrName = Phone,
		MemberId = Membership,
		MembershipId = Membership,
		NameAndZip = Name
	}
}
