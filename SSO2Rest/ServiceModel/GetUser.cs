using System;
using ServiceStack;
using Wellato.SSO;

namespace SSO2Rest.ServiceModel
{
    /*
    * This request is used by trusted providers to request user information based on a valid input user ID.
    * It returns an object of type UserProperties.
    */
    [Route("/user/{UserId}/getuser/{ApplicationId}", "GET")]
    public class GetUser : IReturn<UserProperties>
    {
        /// <summary>
        /// UserId comes before ApplicationId in the route. Placeholders bind by name, not by
        /// position.
        /// </summary>
        public virtual string ApplicationId { get; set; }
        public virtual string UserId { get; set; }
    }
}
