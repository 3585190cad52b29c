namespace Wellato.ProfileLib
{
    /// <summary>
    /// Email subscriptions that are tagged to the email address record on the profile object
    /// </summary>
    public class EmailSubscriptions
    {
        /// <summary>
        /// Property names are snake_case, unlike the other types. Under default serialization these
        /// names are the element names that are written and read, so renaming one changes that
        /// element name.
        /// </summary>
        private int _emailId;
        private int _mailingListId;
        private string _mailingListCode;
        private string _mailingListName;
        private bool _isSubscribed;

        /// <summary>
        /// Id of the email address record
        /// </summary>
        public int email_id
        {
            get
            {
                return _emailId;
            }
            set
            {
                _emailId = value;
            }
        }

        /// <summary>
        /// Id of the mailing list that this email address is signed up for
        /// </summary>
        public int mailing_list_id
        {
            // An int id held alongside a string code and name; nothing here keeps the three
            // consistent.
            get
            {
                return _mailingListId;
            }
            set
            {
                _mailingListId = value;
            }
        }

        /// <summary>
        /// Code text description of the Mailing list
        /// </summary>
        public string mailing_list_code
        {
            get
            {
                return _mailingListCode;
            }
            set
            {
                _mailingListCode = value;
            }
        }

        /// <summary>
        /// Name text name of the mailing list
        /// </summary>
        public string mailing_list_name
        {
            get
            {
                return _mailingListName;
            }
            set
            {
                _mailingListName = value;
            }
        }

        /// <summary>
        /// Is Subscribed
        /// </summary>
        public bool is_subscribed
        {
            // Defaults to false, so an entry created without setting it reads as unsubscribed.
            get
            {
                return _isSubscribed;
            }
            set
            {
                _isSubscribed = value;
            }
        }

        public string email_address { get; set; }
    }
}
