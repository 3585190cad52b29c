/*
 * Defines the guest data shapes shared by the service. A Profile groups contact, identity,
 * loyalty, preference and interest arrays with an optional GuestSummary of stay, spend and
 * activity history and an RFMData block of totals. Every class except Reservation is a
 * DataContract, so only its [DataMember] properties take part in DataContract serialization.
 * Constructors fill collection properties with empty arrays so that code building objects can
 * enumerate them without null checks. DataContractSerializer does not run constructors, so a
 * deserialized object can still hold null arrays when a member is absent.
 */
using System;
using System.Runtime.Serialization;

namespace Wellato.ProfileLib
{
    [DataContract]
    public class ActivityData
    {
        [DataMember]
        public virtual string WellatoPropertyId{ get; set; }
        [DataMember]
        public virtual string ReservationId{ get; set; }
        [DataMember]
        public virtual string ActivityName{ get; set; }
        [DataMember]
        public virtual string Description{ get; set; }
        /// <summary>
        /// DateTime is a value type, so an unset ActivityDate reads as DateTime.MinValue, not null.
        /// </summary>
        [DataMember]
        public virtual DateTime ActivityDate{ get; set; }
    }

    /// <summary>
    /// Each contact record carries its own RecordStatus, separate from the RecordStatus on the
    /// owning Profile.
    /// </summary>
    [DataContract]
    public class Address
    {
        [DataMember]
        public virtual string Address1{ get; set; }
        [DataMember]
        public virtual string Address2{ get; set; }
        [DataMember]
        public virtual string City{ get; set; }
        [DataMember]
        public virtual string State{ get; set; }
        [DataMember]
        public virtual string PostalCode{ get; set; }
        [DataMember]
        public virtual string Country{ get; set; }
        [DataMember]
        public virtual string AddressType{ get; set; }
        [DataMember]
        public virtual ProfileStatus RecordStatus{ get; set; }
    }

    [DataContract]
    public class Email
    {
        [DataMember]
        public virtual string EmailAddress{ get; set; }
        [DataMember]
        public virtual string Source{ get; set; }
        [DataMember]
        public virtual ProfileStatus RecordStatus{ get; set; }
    }

    [DataContract]
    public class GuestSummary
    {
        /// <summary>
        /// The three histories start as empty arrays, so a summary with no history enumerates as
        /// zero items instead of throwing.
        /// </summary>
        public GuestSummary()
        {
            StayHistory = new StayData[0];
            SpendHistory = new SpendData[0];
            ActivityHistory = new ActivityData[0];
        }
        [DataMember]
        public virtual StayData[] StayHistory{ get; set; }
        [DataMember]
        public virtual SpendData[] SpendHistory{ get; set; }
        [DataMember]
        public virtual ActivityData[] ActivityHistory{ get; set; }
    }

    [DataContract]
    public class Interest
    {
        [DataMember]
        public virtual string InterestName{ get; set; }
        [DataMember]
        public virtual ProfileStatus RecordStatus{ get; set; }
    }

    [DataContract]
    public class LoyaltyId
    {
        [DataMember]
        public virtual string ProgramName{ get; set; }
        [DataMember]
        public virtual string Id{ get; set; }
        [DataMember]
        public virtual string MembershipLevel{ get; set; }
        [DataMember]
        public virtual string Source{ get; set; }
        [DataMember]
        public virtual ProfileStatus RecordStatus{ get; set; }
    }

    /// <summary>
    /// Phone is a string, so formatting such as a leading + or leading zeros is kept as entered.
    /// </summary>
    [DataContract]
    public class PhoneNumber
    {
        [DataMember]
        public virtual string Phone{ get; set; }
        [DataMember]
        public virtual string PhoneType{ get; set; }
        [DataMember]
        public virtual string Source{ get; set; }
        [DataMember]
        public virtual ProfileStatus RecordStatus{ get; set; }
    }

    [DataContract]
    public class Preference
    {
        public Preference()
        {
            // AllowedValues starts empty, and nothing here checks PreferenceValue against it.
            AllowedValues = new string[0];
        }
        [DataMember]
        public virtual string PreferenceName{ get; set; }
        [DataMember]
        public virtual string PreferenceValue{ get; set; }
        [DataMember]
        public virtual string[] AllowedValues{ get; set; }
        [DataMember]
        public virtual ProfileStatus RecordStatus{ get; set; }
    }

    [DataContract]
    public class Profile
    {
        /// <summary>
        /// The seven arrays start empty. GuestSummary and RFM are left null, so a new Profile has
        /// no summary or RFM data until one is assigned.
        /// </summary>
        public Profile()
        {
            EmailAddresses = new Email[0];
            PhoneNumbers = new PhoneNumber[0];
            Addresses = new Address[0];
            ProfileIds = new ProfileId[0];
            LoyaltyIds = new LoyaltyId[0];
            Preferences = new Preference[0];
            Interests = new Interest[0];
        }
        /// <summary>
        /// Version and both ids are ints, so an unset value reads as 0 rather than null.
        /// </summary>
        [DataMember]
        public virtual int Version{ get; set; }
        [DataMember]
        public virtual int ProfileInternalId{ get; set; }
        [DataMember]
        public virtual int ProfileGlobalId{ get; set; }
        [DataMember]
        public virtual string PropertyId{ get; set; }
        [DataMember]
        public virtual string FirstName{ get; set; }
        [DataMember]
        public virtual string MiddleName{ get; set; }
        [DataMember]
        public virtual string LastName{ get; set; }
        [DataMember]
        public virtual string VIPCode{ get; set; }
        [DataMember]
        public virtual Email[] EmailAddresses{ get; set; }
        [DataMember]
        public virtual PhoneNumber[] PhoneNumbers{ get; set; }
        [DataMember]
        public virtual Address[] Addresses{ get; set; }
        [DataMember]
        public virtual ProfileId[] ProfileIds{ get; set; }
        [DataMember]
        public virtual LoyaltyId[] LoyaltyIds{ get; set; }
        [DataMember]
        public virtual string Salutation{ get; set; }
        [DataMember]
        public virtual string Title{ get; set; }
        [DataMember]
        public virtual string Nickname{ get; set; }
        [DataMember]
        public virtual string Suffix{ get; set; }
        [DataMember]
        public virtual string CompanyName{ get; set; }
        [DataMember]
        public virtual Preference[] Preferences{ get; set; }
        [DataMember]
        public virtual Interest[] Interests{ get; set; }
        [DataMember]
        public virtual GuestSummary GuestSummary{ get; set; }
        [DataMember]
        public virtual ProfileStatus RecordStatus{ get; set; }
        [DataMember]
        public virtual RFMData RFM{ get; set; }
    }

    [DataContract]
    public class ProfileId
    {
        [DataMember]
        public virtual string Id{ get; set; }
        [DataMember]
        public virtual string Source{ get; set; }
        [DataMember]
        public virtual ProfileStatus RecordStatus{ get; set; }
    }

    /// <summary>
    /// Reservation has no [DataContract], so every public property here serializes under default
    /// rules. Its flat shape repeats the profile name fields beside the stay details.
    /// </summary>
    public class Reservation
    {
        public virtual int ProfileInternalId{ get; set; }
        public virtual int ProfileGlobalId{ get; set; }
        public virtual string PMSProfileId{ get; set; }
        public virtual string FirstName{ get; set; }
        public virtual string MiddleName{ get; set; }
        public virtual string LastName{ get; set; }
        public virtual string Salutation{ get; set; }
        public virtual string Title{ get; set; }
        public virtual string WellatoPropertyId{ get; set; }
        public virtual string PropertyCode{ get; set; }
        public virtual string ReservationId{ get; set; }
        public virtual string Status{ get; set; }
        /// <summary>
        /// ArriveDate, DepartDate and ResCreationDate default to DateTime.MinValue when unset.
        /// StayNights is stored separately, and nothing here derives it from the two dates.
        /// </summary>
        public virtual DateTime ArriveDate{ get; set; }
        public virtual DateTime DepartDate{ get; set; }
        public virtual int NumberOfAdults{ get; set; }
        public virtual int NumberOfChildren{ get; set; }
        public virtual string RoomNumber{ get; set; }
        public virtual string RoomType{ get; set; }
        public virtual string RateType{ get; set; }
        /// <summary>
        /// Revenue uses decimal, which keeps currency amounts such as 0.10 exact. TotalRevenue is
        /// stored on its own and is not computed here, so nothing ensures it equals RoomRevenue
        /// plus OtherRevenue; for example, 100 and 20 need not give a total of 120.
        /// </summary>
        public virtual decimal RoomRevenue{ get; set; }
        public virtual decimal OtherRevenue{ get; set; }
        public virtual decimal TotalRevenue{ get; set; }
        public virtual DateTime ResCreationDate{ get; set; }
        public virtual string SourceOfBusiness{ get; set; }
        public virtual string MarketSegment{ get; set; }
        public virtual int StayNights{ get; set; }
        public virtual string ReservationAgent{ get; set; }
        public virtual string CheckinAgent{ get; set; }
    }

    /// <summary>
    /// RFMData holds four stored totals, and no code here computes them from the stay or spend
    /// histories.
    /// </summary>
    [DataContract]
    public class RFMData
    {
        [DataMember]
        public virtual decimal TotalSpend{ get; set; }
        [DataMember]
        public virtual int TotalStays{ get; set; }
        [DataMember]
        public virtual int TotalNights{ get; set; }
        [DataMember]
        public virtual int DaysSinceLastStay{ get; set; }
    }

    [DataContract]
    public class SearchCriteria
    {
        [DataMember]
        public virtual GuestSearchType Type{ get; set; }
        [DataMember]
        public virtual string Identifier1{ get; set; }
        [DataMember]
        public virtual string Identifier2{ get; set; }
        [DataMember]
        public virtual string Identifier3{ get; set; }
        [DataMember]
        public virtual int? ResultsLimit{ get; set; }
    }

    /// <summary>
    /// Each SpendData row ties an amount to a property, a reservation and a SpendBucket. Spend is
    /// decimal, and DateOfSpend defaults to DateTime.MinValue when unset.
    /// </summary>
    [DataContract]
    public class SpendData
    {
        [DataMember]
        public virtual string WellatoPropertyId{ get; set; }
        [DataMember]
        public virtual string ReservationId{ get; set; }
        [DataMember]
        public virtual string SpendBucket{ get; set; }
        [DataMember]
        public virtual decimal Spend{ get; set; }
        [DataMember]
        public virtual string Description{ get; set; }
        [DataMember]
        public virtual DateTime DateOfSpend{ get; set; }
    }

    /// <summary>
    /// StayData keeps a single NumberOfGuests where Reservation splits adults and children, and
    /// nothing here converts one into the other.
    /// </summary>
    [DataContract]
    public class StayData
    {
        [DataMember]
        public virtual string WellatoPropertyId{ get; set; }
        [DataMember]
        public virtual string PropertyCode{ get; set; }
        [DataMember]
        public virtual string ReservationId{ get; set; }
        [DataMember]
        public virtual string Status{ get; set; }
        [DataMember]
        public virtual DateTime ArriveDate{ get; set; }
        [DataMember]
        public virtual DateTime DepartDate{ get; set; }
        [DataMember]
        public virtual int NumberOfGuests{ get; set; }
        [DataMember]
        public virtual string RoomType{ get; set; }
        [DataMember]
        public virtual string RateType{ get; set; }
        /// <summary>
        /// As in Reservation, TotalRevenue is stored beside RoomRevenue and OtherRevenue rather
        /// than derived from them.
        /// </summary>
        [DataMember]
        public virtual decimal RoomRevenue{ get; set; }
        [DataMember]
        public virtual decimal OtherRevenue{ get; set; }
        [DataMember]
        public virtual decimal TotalRevenue{ get; set; }
    }
}
