using System;
using System.Collections.Generic;
using MongoDB.Bson.Serialization.Attributes;

namespace Wellato.ProfileLib
{
    /// <summary>
    /// Profile object
    /// </summary>
    [BsonIgnoreExtraElements]
    public class Profile
    {
        /// <summary>
        /// Because of BsonIgnoreExtraElements, elements in a stored document that match no member
        /// here are skipped on read instead of failing. Their values are not loaded into the
        /// object. The attribute covers this class only and does not reach nested types such as
        /// Email or Address. With the driver's default mapping, element names come from the public
        /// property names, so renaming a property changes the stored name. Every member starts at
        /// its type's default: strings, arrays and lists null, ints 0, Birthday null.
        /// </summary>
        private int _version;
        private int _profileInternalId;
        private int _profileGlobalId;
        private string _propertyId;
        private string _firstName;
        private string _middleName;
        private string _lastName;
        private string _VIPCode;
        private string _languageCode;
        private string _nationality;
        private Nullable<System.DateTime> _birthday;
        private Email[] _emailAddresses;
        private PhoneNumber[] _phoneNumbers;
        private Address[] _addresses;
        private ProfileId[] _profileIds;
        private LoyaltyId[] _loyaltyIds;
        private string _salutation;
        private string _title;
        private string _nickname;
        private string _suffix;
        private string _companyName;
        private Preference[] _preferences;
        private Interest[] _interests;
        private GuestSummary _guestSummary;
        private ProfileStatus _recordStatus;
        private RFMData _RFM;
        private RevenueData _revenue;
        List<ProfileMetadata> _metadata;
        string _dateFormat;
        StayData _nextStay;
        List<SpecialRequest> _specialRequests;
        GroupInfo _currentGroup;
        ProfilePolicies[] _profilePolicies;
        /// <summary>
        /// A public static field, not a constant. It belongs to the type and is shared by every
        /// profile. It is not an instance member, so it is not stored with each record, unlike
        /// Version.
        /// </summary>
        public static int InterfaceVersion = 2;

        /// <summary>
        /// Implicit constructor
        /// </summary>
        public Profile()
        {
        }

        /// <summary>
        /// Version of this profile object record
        /// </summary>
        public int Version
        {
            // Per-record value, separate from the static InterfaceVersion. Nothing here increments
            // it when other members change.
            get
            {
                return _version;
            }
            set
            {
                _version = value;
            }
        }

        /// <summary>
        /// Local database id of this record object
        /// </summary>
        public int ProfileInternalId
        {
            // Both ids read 0 when unset, and a real id of 0 looks the same in this class.
            get
            {
                return _profileInternalId;
            }
            set
            {
                _profileInternalId = value;
            }
        }

        /// <summary>
        /// Global profile id of this profile record
        /// </summary>
        public int ProfileGlobalId
        {
            get
            {
                return _profileGlobalId;
            }
            set
            {
                _profileGlobalId = value;
            }
        }

        /// <summary>
        /// Partition id of the profile record due to our
        /// multi-tenant architecture
        /// </summary>
        public string PropertyId
        {
            // Nothing here checks that the WellatoPropertyId values on the loyalty ids agree with
            // this value.
            get
            {
                return _propertyId;
            }
            set
            {
                _propertyId = value;
            }
        }

        /// <summary>
        /// Guest first name
        /// </summary>
        public string FirstName
        {
            get
            {
                return _firstName;
            }
            set
            {
                _firstName = value;
            }
        }

        /// <summary>
        /// Guest middle name
        /// </summary>
        public string MiddleName
        {
            get
            {
                return _middleName;
            }
            set
            {
                _middleName = value;
            }
        }

        /// <summary>
        /// Guest last name
        /// </summary>
        public string LastName
        {
            get
            {
                return _lastName;
            }
            set
            {
                _lastName = value;
            }
        }

        /// <summary>
        /// Guest VIP code
        /// </summary>
        public string VIPCode
        {
            get
            {
                return _VIPCode;
            }
            set
            {
                _VIPCode = value;
            }
        }

        /// <summary>
        /// Guest Language for default communications
        /// </summary>
        public string LanguageCode
        {
            get
            {
                return _languageCode;
            }
            set
            {
                _languageCode = value;
            }
        }

        /// <summary>
        /// Guest nationality
        /// </summary>
        public string Nationality
        {
            get
            {
                return _nationality;
            }
            set
            {
                _nationality = value;
            }
        }

        /// <summary>
        /// Guest birthday if known
        /// </summary>
        public Nullable<System.DateTime> Birthday
        {
            // Nullable, so an unknown birthday is null rather than DateTime.MinValue, unlike the
            // non-nullable dates in ProfilePolicies.
            get
            {
                return _birthday;
            }
            set
            {
                _birthday = value;
            }
        }

        /// <summary>
        /// Emails the guest has associated with this profile
        /// including source, subscription preferences, etc.
        /// </summary>
        public Email[] EmailAddresses
        {
            // The getter hands back the stored array itself, so changing an element through it
            // changes this profile. Arrays cannot grow: adding an address means building a new
            // array and assigning it. The same holds for the other array members.
            get
            {
                return _emailAddresses;
            }
            set
            {
                _emailAddresses = value;
            }
        }

        /// <summary>
        /// Phone numbers associatd with this profile
        /// </summary>
        public PhoneNumber[] PhoneNumbers
        {
            get
            {
                    return _phoneNumbers;
            }

            set
            {
                    _phoneNumbers = value;
            }
        }

        /// <summary>
        /// Mailing addresses associated with this profile
        /// </summary>
        public Address[] Addresses
        {
            get
            {
                return _addresses;
            }
            set
            {
                _addresses = value;
            }
        }

        /// <summary>
        /// Ids which help to indentify the profile by some internal or external source
        /// organization (aka matching id)
        /// </summary>
        public ProfileId[] ProfileIds
        {
            get
            {
                return _profileIds;
            }
            set
            {
                _profileIds = value;
            }
        }

        /// <summary>
        /// Loyalty ids which identify the profile in certain
        /// loyalty programs
        /// </summary>
        public LoyaltyId[] LoyaltyIds
        {
            get
            {
                return _loyaltyIds;
            }
            set
            {
                _loyaltyIds = value;
            }
        }

        /// <summary>
        /// Salutation of the guest, e.g. Mr./Ms, Dr., etc.
        /// </summary>
        public string Salutation
        {
            get
            {
                return _salutation;
            }
            set
            {
                _salutation = value;
            }
        }

        /// <summary>
        /// Title of the guest, e.g. VP
        /// </summary>
        public string Title
        {
            get
            {
                return _title;
            }
            set
            {
                _title = value;
            }
        }

        /// <summary>
        /// Nickname of the guest
        /// </summary>
        public string Nickname
        {
            get
            {
                return _nickname;
            }
            set
            {
                _nickname = value;
            }
        }

        /// <summary>
        /// Suffix of the guest, Jr, III, etc
        /// </summary>
        public string Suffix
        {
            get
            {
                return _suffix;
            }
            set
            {
                _suffix = value;
            }
        }

        /// <summary>
        /// Company name of the guest
        /// </summary>
        public string CompanyName
        {
            get
            {
                return _companyName;
            }
            set
            {
                _companyName = value;
            }
        }

        /// <summary>
        /// Preferences that the guest has marked or that are associated
        /// with his previous habits, e.g. King bed, No-Smoking
        /// </summary>
        public Preference[] Preferences
        {
            get
            {
                return _preferences;
            }
            set
            {
                _preferences = value;
            }
        }

        /// <summary>
        /// Guest marked or captured interests
        /// </summary>
        public Interest[] Interests
        {
            get
            {
                return _interests;
            }
            set
            {
                _interests = value;
            }
        }

        /// <summary>
        /// Guest summary data which can be used to understand details about
        /// transactional history, e.g. last stay dates, rates, revenue, etc.
        /// </summary>
        public GuestSummary GuestSummary
        {
            get
            {
                return _guestSummary;
            }
            set
            {
                _guestSummary = value;
            }
        }

        /// <summary>
        /// Status of the profile record
        /// </summary>
        public ProfileStatus RecordStatus
        {
            get
            {
                return _recordStatus;
            }
            set
            {
                _recordStatus = value;
            }
        }

        /// <summary>
        /// Guest RFM Data: used to calculate a customer value and store the RFM metrics in profile
        /// </summary>
        public RFMData RFM
        {
            // Held apart from GuestSummary.RFMData, which uses its own multi-currency type;
            // nothing here keeps the two in step.
            get
            {
                return _RFM;
            }
            set
            {
                _RFM = value;
            }
        }

        /// <summary>
        /// Room revenue details that are necessary when calculating RFM score
        /// </summary>
        public RevenueData Revenue
        {
            // Assigned independently of RFM; setting one does not recompute the other.
            get
            {
                return _revenue;
            }
            set
            {
                _revenue = value;
            }
        }

        /// <summary>
        /// Collection of key value pairs associated with the profile.
        /// Primarily used by next gen profile server engine to store certain 
        /// algorithmic or value adds to the profile
        /// </summary>
        public List<ProfileMetadata> Metadata
        {
            // A List rather than an array, so entries can be added in place through the getter.
            // That only works after a list has been assigned, since it starts as null.
            get
            {
                return _metadata;
            }
            set
            {
                _metadata = value;
            }
        }

        /// <summary>
        /// Date format to use for this profile dates
        /// </summary>
        public string DateFormat
        {
            // Held per profile, apart from DashboardSummary.DateFormat; nothing links the two.
            get
            {
                return _dateFormat;
            }
            set
            {
                _dateFormat = value;
            }
        }

        /// <summary>
        /// Next scheduled future stay for the guest profile
        /// </summary>
        public StayData NextStay
        {
            // Held apart from GuestSummary.StayHistory even though both use StayData; nothing here
            // moves a stay from one to the other.
            get
            {
                return _nextStay;
            }
            set
            {
                _nextStay = value;
            }
        }

        /// <summary>
        /// Optionally defined special requests for the guest, e.g. '2 Allergic to Dogs'
        /// </summary>
        public List<SpecialRequest> SpecialRequests
        {
            // Starts as null like Metadata, so a list must be assigned before entries can be added
            // through the getter.
            get
            {
                return _specialRequests;
            }
            set
            {
                _specialRequests = value;
            }
        }


        /// <summary>
        /// If this profile is part of a group and if that group is to be displayed
        /// at this current time, e.g. pre-arrival/in-house
        /// </summary>
       public GroupInfo CurrentGroup
        {
            get
            {
                return _currentGroup;
            }
            set
            {
                _currentGroup = value;
            }
        }


       /// <summary>
       /// Guest profile policies
       /// </summary>
       public ProfilePolicies[] ProfilePolicies
       {
           // Shares its name with the element type ProfilePolicies. Inside Profile, an unqualified
           // use of that name in an expression means this property, not the type.
           get
           {
               return _profilePolicies;
           }
           set
           {
               _profilePolicies = value;
           }
       }

       /// <summary>
       /// RFM score as text out of 100, e.g. "87/100"; empty when unknown.
       /// </summary>
       public string RFMScore { get; set; }

       public Cluster[] Clusters { get; set; }
    }
}
