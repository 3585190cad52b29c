using System;
using System.Linq;

namespace Wellato.ProfileLib
{
    /// <summary>
    /// Known guest preference
    /// </summary>
    public class Preference
    {
        /// <summary>
        /// The property names differ from the field names, such as PreferenceName over _name.
        /// Serializers use the property names.
        /// </summary>
        private string _name;
        private string _value;
        private string[] _allowedValues;
        private ProfileStatus _recordStatus;
        private Nullable<System.DateTime> _arrivalDate;

        /// <summary>
        /// Implicit constructor
        /// </summary>
        public Preference()
        {
        }

        /// <summary>
        /// Actual preference name, e.g. Room Type, Bed Type
        /// </summary>
        public string PreferenceName
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        /// <summary>
        /// Actual preference value, e.g. King Bed
        /// </summary>
        public string PreferenceValue
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
            }
        }

        /// <summary>
        /// Reservation arrival date that this preference is associated with
        /// </summary>
        public Nullable<System.DateTime> ArrivalDate
        {
            // Nullable, so a preference with no arrival date reads as null rather than
            // DateTime.MinValue.
            get
            {
                return _arrivalDate;
            }
            set
            {
                _arrivalDate = value;
            }
        }

        /// <summary>
        /// Potential preference selections if an option is presented to select from a 
        /// list of possible options
        /// </summary>
        public string[] AllowedValues
        {
            // Nothing here checks PreferenceValue against this list, whether the list is null,
            // empty or filled. The getter returns the stored array itself.
            get
            {
                return _allowedValues;
            }
            set
            {
                _allowedValues = value;
            }
        }

        /// <summary>
        /// Status of the preference when not deleted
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

        public string PreferenceSource { get; set; }
    }
}
