using System.Linq;

namespace Wellato.ProfileLib
{
    /// <summary>
    /// Id to be associated with the profile record.  
    /// </summary>
    public class ProfileId
    {
        /// <summary>
        /// Id is meant to be unique only within its Source, so a match needs both. The same Id
        /// string from two sources names two different records. Nothing here enforces uniqueness.
        /// </summary>
        private string _id;
        private string _source;
        private ProfileStatus _recordStatus;

        /// <summary>
        /// Constructor
        /// </summary>
        public ProfileId()
        {
        }

        /// <summary>
        /// Id unique in a source system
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
        /// Source of where this id comes from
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
        /// Record status of this entry: active, deleted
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
