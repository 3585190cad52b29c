using System;

namespace Wellato.ProfileLib
{
    /// <summary>
    /// History search critera, used to define how we search when
    /// we are trying to get search history etc
    /// </summary>
    public class HistorySearchCriteria
    {
        /// <summary>
        /// User id of the user that we should search
        /// </summary>

        string _userId;

        /// <summary>
        /// Session id that we want to get history back about
        /// </summary>
        System.Guid _sessionId;

        /// <summary>
        /// Search history start date
        /// </summary>
        private System.DateTime _startDate;

        /// <summary>
        /// End date of history to retrieve
        /// </summary>
        private System.DateTime _endDate;

        /// <summary>
        /// Implicit constructor
        /// </summary>
        public HistorySearchCriteria()
        {
        }

        /// <summary>
        /// User id to serch with
        /// </summary>
        public string UserId
		{
            // Accepts any value, including null or empty; nothing checks that the user exists.
            set
            {
                _userId = value;
            }
            get
            {
                return _userId;
            }
        }

        /// <summary>
        /// Session id to search with
        /// </summary>
        public System.Guid SessionId
		{
            // An unset session id reads as Guid.Empty, which looks the same as a caller asking for
            // the empty id.
            set
            {
                _sessionId = value;
            }
            get
            {
                return _sessionId;
            }
        }

        /// <summary>
        /// Start date to begin our search
        /// </summary>
        public System.DateTime StartDate
		{
            // Both dates are non-nullable, so an unset date reads as DateTime.MinValue. Nothing
            // checks that StartDate is on or before EndDate, or which DateTimeKind either holds.
            set
            {
                _startDate = value;
            }
            get
            {
                return _startDate;
            }
        }

        /// <summary>
        /// End date of our search
        /// </summary>
        public System.DateTime EndDate
		{
            set
            {
                _endDate = value;
            }
            get
            {
                return _endDate;
            }
        }


    }
}
