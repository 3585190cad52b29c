using System.Linq;

namespace Wellato.ProfileLib
{
    /// <summary>
    /// Loyalty Id as it is uniquely known in some loyalty program
    /// </summary>
    public class LoyaltyId
    {
        /// <summary>
        /// Id is meant to be unique only within one program, so ProgramName or ProgramCode must go
        /// with it for a match. Name and code are both optional strings, and nothing keeps them
        /// consistent with each other.
        /// </summary>
        private string _programName;
        private string _id;
        private string _membershipLevel;
        private string _source;
        private string _wellatoPropertyId;
        private ProfileStatus _recordStatus;
        private string _programCode;
        
        /// <summary>
        /// Implicit constructor
        /// </summary>
        public LoyaltyId()
        {
        }

        /// <summary>
        /// Name of the loyalty program that a generic id is associated with
        /// </summary>
        public string ProgramName
        {
            get
            {
                return _programName;
            }
            set
            {
                _programName = value;
            }
        }

        /// <summary>
        /// Id which is unique in a loyalty program
        /// </summary>
        public string Id
        {
            get
            {
                return _id;
            }
            set
            {
                _id = value;
            }
        }

        /// <summary>
        /// Membership level if known on this loyalty program and address
        /// </summary>
        public string MembershipLevel
        {
            // Free text. Levels are not ordered or checked here, so comparing two levels needs
            // rules from outside this class.
            get
            {
                return _membershipLevel;
            }
            set
            {
                _membershipLevel = value;
            }
        }

        /// <summary>
        /// Source of where this id came from
        /// </summary>
        public string Source
        {
            get
            {
                return _source;
            }
            set
            {
                _source = value;
            }
        }

        /// <summary>
        /// Associated wellato property id if we are importing loyalty data from a file
        /// </summary>
        public string WellatoPropertyId
        {
            // Independent of Profile.PropertyId, and this class does not check that they agree.
            // The summary ties it to file imports, so other entries may leave it null.
            get
            {
                return _wellatoPropertyId;
            }
            set
            {
                _wellatoPropertyId = value;
            }
        }


        /// <summary>
        /// Status of the record row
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
        /// Short code or identifier for the program if available
        /// </summary>
        public string ProgramCode
        {
            get
            {
                return _programCode;
            }
            set
            {
                _programCode = value;
            }
        }


        public System.DateTime StartDate { get; set; }

        public System.DateTime ExpirationDate { get; set; }

        public System.DateTime LevelChangedDate { get; set; }

        public int NightsToNextLevel { get; set; }

        public int LifetimeStays { get; set; }
    }
}
