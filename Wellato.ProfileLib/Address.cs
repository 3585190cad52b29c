using System;

namespace Wellato.ProfileLib
{
    /// <summary>
    /// Mailing address object to be included on the profile record for
    /// a given guest profile
    /// </summary>
    public class Address
    {
        /// <summary>
        /// All parts are optional strings. Address1 may hold the whole address in one string. Code
        /// reading an address cannot assume City, State, PostalCode or Country are filled just
        /// because Address1 is.
        /// </summary>
        private string _address1;
        private string _address2;
        private string _city;
        private string _state;
        private string _postalCode;
        private string _country;
        private string _addressType;
        private ProfileStatus _recordStatus;

        /// <summary>
        /// Implicit constructor
        /// </summary>
        public Address()
        {
        }

        /// <summary>
        /// Line 1 of the address.  When supplied in a profile JSON, can accept
        /// entire address if need be and just needs to fill this field
        /// </summary>
        public string Address1
        {
            get
            {
                return _address1;
            }
            set
            {
                _address1 = value;
            }
        }

        /// <summary>
        /// Line 2 of the address
        /// </summary>
        public string Address2
        {
            get
            {
                return _address2;
            }
            set
            {
                _address2 = value;
            }
        }

        /// <summary>
        /// City of the address
        /// </summary>
        public string City
        {
            get
            {
                return _city;
            }
            set
            {
                _city = value;
            }
        }

        /// <summary>
        /// State of the address
        /// </summary>
        public string State
        {
            // No format check and no check against Country or PostalCode.
            get
            {
                return _state;
            }
            set
            {
                _state = value;
            }
        }
        
        /// <summary>
        /// Postal code of the address
        /// </summary>
        public string PostalCode
        {
            // As a string, leading zeros and letters in a postal code are kept.
            get
            {
                return _postalCode;
            }
            set
            {
                _postalCode = value;
            }
        }
        
        /// <summary>
        /// Country of the address
        /// </summary>
        public string Country
        {
            get
            {
                return _country;
            }
            set
            {
                _country = value;
            }
        }

        /// <summary>
        /// Type of address.  Should be filled out when supplied, e.g. Mailing, Work, Home, Shipping, Billing
        /// </summary>
        public string AddressType
        {
            // Free text, and nothing here prevents two addresses of the same type on one profile,
            // so a lookup by type may find more than one.
            get
            {
                return _addressType;
            }
            set
            {
                _addressType = value;
            }
        }

        /// <summary>
        /// Status of the record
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
