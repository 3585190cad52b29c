/*
 * Status enums for applications, passwords, responses, SSO operations and users, each numbered
 * from zero in declaration order.
 */
namespace Wellato.SSO
{
    using System.Runtime.Serialization;

    public enum ApplicationStatus
    {
        Active,

        Inactive
    }

    [DataContract]
    public enum PasswordStatus
    {
        OK,

        Temporary,

        Expired,

        LockedOut
    }

    [DataContract]
    public enum ResponseStatus
    {
        Success,

        AlreadyRegistered,

        BadDomainName,

        BadKey,

        MissingData,

        Error,

        NotAuthorized,

        WeakPassword
    }

    /// <summary>
    /// Separates password outcomes (weak, reused, expired, update required) from account states
    /// such as LockedOut.
    /// </summary>
    public enum SSOStatus
    {
        Success,

        Failure,

        LockedOut,

        NotAuthorized,

        UnknownUser,

        UnknownApplication,

        WeakPassword,

        ReusedPassword,

        Error,

        InvalidData,

        ExpiredPassword,

        AccountDisabled,

        PasswordUpdateRequired
    }

    /// <summary>
    /// LockedOut here equals 2 but PasswordStatus.LockedOut equals 3, so never cast between them.
    /// </summary>
    [DataContract]
    public enum UserStatus
    {
        Active,

        Inactive,

        LockedOut,

        Disabled
    }
}
