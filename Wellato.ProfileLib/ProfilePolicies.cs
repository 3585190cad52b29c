/*
 * Plain data holder for one policy entry on a guest profile, held in the Profile.ProfilePolicies
 * array; its properties only read and write backing fields, with no checks or conversions.
 */
using System;

namespace Wellato.ProfileLib
{
    public class ProfilePolicies
    {

        /// <summary>
        /// Policy type key behind FK_PolicyTypes; reads as 0 until assigned.
        /// </summary>
        private int _fkPolicyTypes;
        private string _attributeName;
        private int _integerValue;
        private string _stringValue;
        /// <summary>
        /// Both dates read as DateTime.MinValue until assigned, and no order between start and
        /// expiration is enforced here.
        /// </summary>
        private System.DateTime _startDate;
        private System.DateTime _expirationDate;
        private string _comments;

        /// <summary>
        /// Implicit constructor
        /// </summary>
        public ProfilePolicies()
        {
        }


      
        public int FK_PolicyTypes
        {
            get
            {
                return _fkPolicyTypes;
            }
            set
            {
                _fkPolicyTypes = value;
            }
        }

        public string AttributeName
        {
            get
            {
                return _attributeName;
            }
            set
            {
                _attributeName = value;
            }
        }

        /// <summary>
        /// IntegerValue and StringValue are stored separately, so setting one leaves the other
        /// unchanged and both can hold values at once.
        /// </summary>
        public int IntegerValue
        {
            get
            {
                return _integerValue;
            }
            set
            {
                _integerValue = value;
            }
        }

        public string StringValue
        {
            get
            {
                return _stringValue;
            }
            set
            {
                _stringValue = value;
            }
        }

        public System.DateTime StartDate
        {
            get
            {
                return _startDate;
            }
            set
            {
                _startDate = value;
            }
        }

        public System.DateTime ExpirationDate
        {
            get
            {
                return _expirationDate;
            }
            set
            {
                _expirationDate = value;
            }
        }

        /// <summary>
        /// Free text; stays null unless a caller sets it.
        /// </summary>
        public string Comments
        {
            get
            {
                return _comments;
            }
            set
            {
                _comments = value;
            }
        }



    }
}
