namespace Wellato.ProfileLib
{
    /// <summary>
    /// Summary of transactional history on guest profile
    /// </summary>
    public class GuestSummary
    {
        /// <summary>
        /// The three histories and the RFM block start as null, and the constructor builds nothing.
        /// A never-loaded history is null, while an empty one is a zero-length array.
        /// </summary>
        StayData[] _stayHistory;
        SpendData[] _spendHistory;
        ActivityData[] _activityHistory;
        MultiCurrencyRFMData _rfmData;

        /// <summary>
        /// Implicit constructor
        /// </summary>
        public GuestSummary()
        {
        }

        /// <summary>
        /// Collection of decoratd stay data summarizing prior visits and stays
        /// </summary>
        public StayData[] StayHistory
        {
            // The getter returns the stored array, so edits to its elements change this summary;
            // adding a stay needs a new array.
            get
            {
                return _stayHistory;
            }
            set
            {
                _stayHistory = value;
            }
        }

        /// <summary>
        /// Spend data summarizing spending at various propeties and by billing and departments codes
        /// </summary>
        public SpendData[] SpendHistory
        {
            get
            {
                return _spendHistory;
            }
            set
            {
                _spendHistory = value;
            }
        }

        /// <summary>
        /// Various guest interaction with our website, email, surveys, and loyalty programs
        /// </summary>
        public ActivityData[] ActivityHistory
        {
            get
            {
                return _activityHistory;
            }
            set
            {
                _activityHistory = value;
            }
        }

        /// <summary>
        /// Multi-currency RFM Data 
        /// </summary>
        public MultiCurrencyRFMData RFMData
        {
            // Multi-currency figures held apart from Profile.RFM; updating one does not change the
            // other.
            get
            {
                return _rfmData;
            }
            set
            {
                _rfmData = value;
            }
        }

        public BannerIcon[] BannerIcons { get; set; }
    }
}
