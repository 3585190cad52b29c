/*
 * Describes one request type with its id, name, category pair, a UI type string, an active flag
 * and an array of options, each property marked [DataMember].
 */
using System.Runtime.Serialization;

namespace Wellato.ProfileLib
{
    public class SpecialRequest
    {
        private int _Id;
        private string _Name;
        private string _Category;
        private string _SubCategory;
        private string _UiType;
        /// <summary>
        /// Defaults to false, so a newly built request counts as inactive until set.
        /// </summary>
        private bool _Active;
        /// <summary>
        /// Null until assigned; the getter returns the stored array itself, so callers share it
        /// with this object.
        /// </summary>
        private SpecialRequestOption[] _Options;

        [DataMember]
        public int Id
        {
            get { return _Id; }
            set { _Id = value; }
        }
        [DataMember]
      public string Name
        {
            get { return _Name; }
            set { _Name = value; }
        }
        [DataMember]
        public string Category
        {
            get { return _Category; }
            set { _Category = value; }
        }
        [DataMember]
        public string SubCategory
        {
            get { return _SubCategory; }
            set { _SubCategory = value; }
        }
        [DataMember]
        public string UiType
        {
            get { return _UiType; }
            set { _UiType = value; }
        }
        [DataMember]
        public bool Active
        {
            get { return _Active; }
            set { _Active = value; }
        }
        [DataMember]
        public SpecialRequestOption[] Options
        {
            get { return _Options; }
            set { _Options = value; }
        }

    }
}
