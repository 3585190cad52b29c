namespace Wellato.ProfileLib
{
    /// <summary>
    /// Structure of a data element going into the info dialog box
    /// of the home screen to show more details around the current
    /// statistic, e.g. heavy users
    /// </summary>
    public class DashboardListItem
    {
        /// <summary>
        /// All three values are plain strings. Info carries a date and time as text, so it must be
        /// formatted before it is set, and nothing here parses it back.
        /// </summary>
        private string _displayText;
        private string _searchId;
        private string _info;

        /// <summary>
        /// Text to display to the screen
        /// </summary>
        public string DisplayText
        {
            get { return _displayText; }
            set { _displayText = value; }
        }

        /// <summary>
        /// search id to use to perform a more specific list of user search, e.g top membership
        /// customers
        /// </summary>
        public string SearchId
        {
            get { return _searchId; }
            set { _searchId = value; }
        }

        /// <summary>
        /// Additional information we should display to the user.  Initially this is the date and time
        /// </summary>
        public string Info
        {
            get { return _info; }
            set { _info = value; }
        }
    }
}
