/*
 * Carries a group's identifying settings, built either empty and filled through the setters or in
 * one step by the five-argument constructor.
 */
using System.Runtime.Serialization;

namespace Wellato.ProfileLib
{
    public class GroupInfo
    {
        private int _GroupId;
        string _WellatoPropertyId;
        string _DateFormat;
        string _Brand;

        string _HotelName;
        /// <summary>
        /// Leaves every field at its default: GroupId 0 and the four strings null.
        /// </summary>
        public GroupInfo()
        {

        }

      /// <summary>
      /// Assigns through the properties rather than the fields, so any setter logic applies here
      /// too; no argument is checked, so null strings are stored as given.
      /// </summary>
      public GroupInfo(int groupId, string wellatoPropertyId, string dateFormat, string brand, string hotelName)
        {
            GroupId = groupId;
            WellatoPropertyId = wellatoPropertyId;
            DateFormat = dateFormat;
            Brand = brand;
            HotelName = hotelName;
        }

        [DataMember]
        public int GroupId
        {
            get { return _GroupId; }
            set { _GroupId = value; }
        }

        [DataMember]
        public string WellatoPropertyId
        {
            get { return _WellatoPropertyId; }
            set { _WellatoPropertyId = value; }
        }

        [DataMember]
        public string DateFormat
        {
            get { return _DateFormat; }
            set { _DateFormat = value; }
        }

        [DataMember]
        public string Brand
        {
            get { return _Brand; }
            set { _Brand = value; }
        }

        [DataMember]
        public string HotelName
        {
            get { return _HotelName; }
            set { _HotelName = value; }
        }


    }
}
