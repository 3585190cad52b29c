namespace Wellato.ProfileLib
{
    /// <summary>
    /// Guest interests, e.g Golf, Tenis, Shopping, etc.  Include those identified in POS or survey etc.
    /// </summary>
    public class Interest
    {
        /// <summary>
        /// Only a name and a status. Nothing prevents the same InterestName twice on one profile,
        /// and names that differ only in case are distinct strings.
        /// </summary>
        private string _interestName;
        private ProfileStatus _recordStatus;

        /// <summary>
        /// Implicit constructor
        /// </summary>
        public Interest()
        {
        }

        /// <summary>
        /// Name of the interest captured for this profile
        /// </summary>
        public string InterestName
        {
            get
            {
                return _interestName;
            }
            set
            {
                _interestName = value;
            }
        }

        /// <summary>
        /// Status of the record, e.g. active, deleted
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
    }
}
