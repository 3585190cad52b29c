/*
 * Holds one name, value and key string triple with no checks; all three start null.
 */
namespace Wellato.ProfileLib
{
    public class ProfileMetadata
    {
        private string _Name;
        private string _Value;
      private string _Key;

        public string Name
        {
            get { return _Name; }
            set { _Name = value; }

        }


        public string Value
        {
            get { return _Value; }
            set { _Value = value; }

        }

        /// <summary>
        /// Key is kept apart from Name, and nothing here keeps the two equal or unique.
        /// </summary>
        public string Key
        {
          get { return _Key; }
          set { _Key = value; }
        }
    }
}
