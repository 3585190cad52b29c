using System.Collections.Generic;

namespace Wellato.ProfileLib
{
    /// <summary>
    /// Sub-grouping of statistics displayed on the dashboard
    /// </summary>
    public class DashboardGroupItem
    {
        /// <summary>
        /// ListItems is null until assigned, so a group whose list was never set and a group with
        /// an empty list look different to callers.
        /// </summary>
        private string _name;
        private List<DashboardListItem> _listItems;

        /// <summary>
        /// Name of the group of list items
        /// </summary>
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        /// <summary>
        /// List of items where this name is the common link
        /// </summary>
        public List<DashboardListItem> ListItems
        {
            get { return _listItems; }
            set { _listItems = value; }
        }
    }
}
