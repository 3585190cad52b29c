namespace Wellato.ProfileLib
{
    /// <summary>
    /// Representation of a block of data to display on the home screen dashboard
    /// </summary>
    public class DashboardBlock
    {
        /// <summary>
        /// Plain holder with no checks. Numbers start at zero and flags at false, so a block built
        /// without setting the flags shows both its progress bar and its room count.
        /// </summary>
        private string _name;
        private double _percent;
        private double _amount;
        private int _conditionalAmount;
        private string _icon;
        private string _progressText;
        private string _searchId;
        private bool _hideProgress;
        private int _numberOfRooms;
        private bool _hideNumberOfRooms;
        

        /// <summary>
        /// Name of the stat that this object is collecting data about
        /// </summary>
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// Percent achieved for current value for this stat
        /// </summary>
        public double Percent
        {
            // Not clamped. Values below zero or past the top of the scale are stored as given, and
            // nothing here ties this value to Amount or ProgressText.
            get { return _percent; }
            set { _percent = value; }
        }

        /// <summary>
        /// Amount achieved for this stat
        /// </summary>
        public double Amount
        {
            get { return _amount; }
            set { _amount = value; }
        }

        /// <summary>
        /// Ammount of conditional rating if this stat has a conditional condition flag
        /// associated to it
        /// </summary>
        public int ConditionalAmount
        {
            // An int, so a fractional rating cannot be held here, unlike Amount.
            get { return _conditionalAmount; }
            set { _conditionalAmount = value; }
        }

        /// <summary>
        /// Icon we should ue for this statistic
        /// </summary>
        public string Icon
        {
            get { return _icon; }
            set { _icon = value; }
        }

        /// <summary>
        /// Display text to use when progress bar is presented with this object, 
        /// e.g. 15/20 
        /// </summary>
        public string ProgressText
        {
            // Free text kept apart from Percent; setting one does not update the other.
            get { return _progressText; }
            set { _progressText = value; }
        }

        /// <summary>
        /// If we are to perform a search, this represents the search id of the 
        /// search that we should trigger
        /// </summary>
        public string SearchId
        {
            get { return _searchId; }
            set { _searchId = value; }
        }

        /// <summary>
        /// Hide progress bar in the dashboard when this is true
        /// </summary>
        public bool HideProgress
        {
            get { return _hideProgress; }
            set { _hideProgress = value; }
        }

        /// <summary>
        /// Number of rooms, e.g. room nights of a stay.  This can be calculated
        /// or hidden if we don't care
        /// </summary>
        public int NumberOfRooms
        {
            // Keeps its value when HideNumberOfRooms is true; the two members are independent.
            get { return _numberOfRooms; }
            set { _numberOfRooms = value; }
        }

        /// <summary>
        /// Will hide the number of rooms if we don't care about this information
        /// </summary>

        public bool HideNumberOfRooms
        {
            get { return _hideNumberOfRooms; }
            set { _hideNumberOfRooms = value; }
        }

        public string ToolTip { get; set; }
    }
}
