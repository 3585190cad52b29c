/*
 * Describes a profile as a data contract: names, a version and arrays of ids and contact entries,
 * each marked for serialization.
 */
using System;
using System.Runtime.Serialization;

namespace Wellato.ProfileLib
{
    /// <summary>
    /// With [DataContract], DataContractSerializer writes only the [DataMember] properties, under
    /// their own names; the private fields are not serialized directly.
    /// </summary>
    [DataContract]
    public class ProfileMatch
    {
        private int _Version;
        private string _FirstName;
        private string _LastName;
        /// <summary>
        /// Arrays stay null until set, and each getter hands back the stored array itself, so
        /// editing its elements changes this object.
        /// </summary>
        private string[] _PropertyIds;
        private Email[] _EmailAddresses;
        private PhoneNumber[] _PhoneNumbers;
        private Address[] _Addresses;
        private ProfileId[] _ProfileIds;

        /// <summary>
        /// Version is an int, so it reads 0 when never set or when absent from serialized input.
        /// </summary>
        [DataMember]
        public int Version
        {
            get { return _Version; }
            set { _Version = value; }
        }
        [DataMember]
        public string FirstName
        {
            get { return _FirstName; }
            set { _FirstName = value; }
        }
        [DataMember]
        public string LastName
        {
            get { return _LastName; }
            set { _LastName = value; }
        }
        [DataMember]
        public string[] PropertyIds
        {
            get { return _PropertyIds; }
            set { _PropertyIds = value; }
        }
        [DataMember]
        public Email[] EmailAddresses
        {
            get { return _EmailAddresses; }
            set { _EmailAddresses = value; }
        }
        [DataMember]
        public PhoneNumber[] PhoneNumbers
        {
            get { return _PhoneNumbers; }
            set { _PhoneNumbers = value; }
        }
        [DataMember]
        public Address[] Addresses
        {
            get { return _Addresses; }
            set { _Addresses = value; }
        }
        [DataMember]
        public ProfileId[] ProfileIds
        {
            get { return _ProfileIds; }
            set { _ProfileIds = value; }
        }

    }
}
