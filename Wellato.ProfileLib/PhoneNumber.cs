using System;
using System.Linq;

namespace Wellato.ProfileLib
{
    /// <summary>
    /// Phone number to be associated with a profile document
    /// </summary>
    public class PhoneNumber
    {
        /// <summary>
        /// Every member is optional. Phone is stored as given, with no normalising or format check,
        /// so the same number written two ways is two different strings.
        /// </summary>
        private string _phone;
        private string _phoneType;
        private string _source;
        private ProfileStatus _recordStatus;

        /// <summary>
        /// Implicit constructor
        /// </summary>
        public PhoneNumber()
        {
        }

        /// <summary>
        /// Actual value of the phone number
        /// </summary>
        public string Phone
        {
            get
            {
                return _phone;
            }
            set
            {
                _phone = value;
            }
        }

        /// <summary>
        /// Type of the phone number, e.g. office, home, cell, etc.
        /// </summary>
        public string PhoneType
        {
            // Free text rather than a fixed set, so "Cell" and "cell" are different values here.
            get
            {
                return _phoneType;
            }
            set
            {
                _phoneType = value;
            }
        }

        /// <summary>
        /// Source of where we collected the phone number from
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
        /// Status of this record - active / deleted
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
