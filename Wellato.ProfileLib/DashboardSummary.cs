using System.Collections.Generic;

namespace Wellato.ProfileLib
{
    /// <summary>
    /// Holder of data to populate home dashboard screen summary information
    /// </summary>
    public class DashboardSummary
    {
        /// <summary>
        /// Both lists start as null and the class never creates them, so code reading a summary
        /// must check for null before counting or iterating.
        /// </summary>
        private List<DashboardBlock> _dashboardBlocks;
        private List<DashboardGroupItem> _dashboardGroupItems;
        private string _dateFormat;

        /// <summary>
        /// Individual counters representing statistics we want to show on the home page
        /// </summary>
        public List<DashboardBlock> DashboardBlocks
        {
            get { return _dashboardBlocks; }
            // The setter keeps the caller's list itself, not a copy, so later changes through
            // either reference show up in both.
            set { _dashboardBlocks = value; }
        }

        /// <summary>
        /// Group type stats to allow grouping of results
        /// </summary>
        public List<DashboardGroupItem> DashboardGroupItems
        {
            get { return _dashboardGroupItems; }
            set { _dashboardGroupItems = value; }
        }


        /// <summary>
        /// Date format to be used when displaying dates on the viewer
        /// </summary>
        public string DateFormat
        {
            // Stored as given; nothing here checks that it is a usable date pattern.
            get { return _dateFormat; }
            set { _dateFormat = value; }
        }
    }
}
