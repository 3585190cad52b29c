using System;
using System.Runtime.Serialization;


namespace Wellato.SSO
{
    /*
	 * The UserProperties class models a subset of the user information that is available
	 * to the trusted provider. This is the class that should be returned when requests are made
	 * through the ~/user/user-id/getUser interface.
	 */
    [DataContract]
    public class UserProperties
    {
        [DataMember]
        public virtual string UserId { get; set; }
        
        [DataMember]
        public virtual string FirstName { get; set; }

        [DataMember]
        public virtual string LastName { get; set; }

        [DataMember]
        public virtual string ParentApplication { get; set; }

        [DataMember]
        public virtual string ExtProfileId { get; set; }

        [DataMember]
        public virtual string ExtProfileSource { get; set; }

        [DataMember]
        public virtual UserStatus Status { get; set; }

        [DataMember]
        public virtual PasswordStatus PasswordState { get; set; }

        [DataMember]
        public virtual string CellNumber { get; set; }

        [DataMember]
        public virtual string PasswordResetQuestion { get; set; }

        /// <summary>
        /// Null when no value was sent.
        /// </summary>
        [DataMember]
        public virtual DateTime? LastSuccessfulLogin { get; set; }

        [DataMember]
        public virtual DateTime? LastFailedLogin { get; set; }

        [DataMember]
        public virtual int FailedLoginCount { get; set; }

        [DataMember]
        public virtual bool IsPCICompliant { get; set; }

        [DataMember]
        public virtual string[] PastLoginIds { get; set; }

        /// <summary>
        /// Starts PastLoginIds empty, so code that builds an instance can enumerate it at once.
        /// DataContract deserialization skips constructors, so a deserialized instance with the
        /// field absent still holds null.
        /// </summary>
        public UserProperties()
        {
            PastLoginIds = new string[] { };
        }
    }


}
