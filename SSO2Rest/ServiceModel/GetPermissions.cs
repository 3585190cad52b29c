/*
 * Request DTOs for the permission lookups; ServiceStack fills each {placeholder} from the URL path
 * and reads the reply as the IReturn type.
 */
using ServiceStack;
using Wellato.SSO;
using System.Collections.Generic;


namespace SSO2Rest.ServiceModel
{
    /// <summary>
    /// AuthenticationHelper.GetRole sends this with PermissionName "Role" and takes the reply as
    /// one string.
    /// </summary>
    [Route("/permissions/{ApplicationId}/{UserId}/{PermissionName}", "GET")]
    public class GetPermissions : IReturn<string>
    {
        public virtual string ApplicationId { get; set; }
        public virtual string UserId { get; set; }
        public virtual string PermissionName { get; set; }    
    }
    
    
    /// <summary>
    /// AuthenticationHelper.GetPermissions sends this with the app's Id; VerifyPermission then
    /// searches the returned list.
    /// </summary>
    [Route("/permissions/all/{ApplicationId}/{UserId}", "GET")]
    public class GetPermissionSet : IReturn<List<Permission>>
    {
        public virtual string ApplicationId { get; set; }
        public virtual string UserId { get; set; }
    }
    
    
    [Route("/permissions/{ApplicationId}/{SessionId}", "GET")]
    public class GetSessionPermissions : IReturn<List<Permission>>
    {
        public virtual string ApplicationId { get; set; }
        public virtual string SessionId { get; set; }
    }
    
}
