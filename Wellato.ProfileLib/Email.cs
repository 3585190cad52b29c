using System.Collections.Generic;
using System.Linq;

namespace Wellato.ProfileLib
{
    /// <summary>
    /// Email addresses to be associated with the profile record
    /// </summary>
    public class Email
    {
        /// <summary>
        /// Entry in Profile.EmailAddresses. Subscriptions starts as null. Nothing here prevents the
        /// same address appearing twice on a profile or checks the address format.
        /// </summary>
        private string _emailAddress;
        private int _emailStatus;
        private string _source;
        private ProfileStatus _recordStatus;
        private List<EmailSubscriptions> _subscriptions;

        /// <summary>
        /// Implicit constructor
        /// </summary>
        public Email()
        {
        }

        /// <summary>
        /// Actual value of the email address
        /// </summary>
        public string EmailAddress
        {
            get
            {
                return _emailAddress;
            }
            set
            {
                _emailAddress = value;
            }
        }

        /// <summary>
        /// Status of the email address.  While this in no way guarantees deliverability, valid/invalid
        /// may help us determine bad email addresses
        /// </summary>
        public int EmailStatus
        {
            // The int values carry no names here, and an unset status reads as 0.
            get
            {
                return _emailStatus;
            }
            set
            {
                _emailStatus = value;
            }
        }

        /// <summary>
        /// Source of where the email address was obtained from if known and if it matters
        /// e.g. Conference ABC Website, POS, etc.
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
        /// Status of this record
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
        /// Email subscriptions collection that this email address is signed up for
        /// </summary>
        public List<EmailSubscriptions> Subscriptions
        {
            // The getter hands back the stored list, so callers can add or remove subscriptions in
            // place once a list has been assigned. Nothing in this class sets email_id on its
            // entries.
            get
            {
                return _subscriptions;
            }
            set
            {
                _subscriptions = value;
            }
        }

    }
}
