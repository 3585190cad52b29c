using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

using ServiceStack;
using Wellato.SSO;
using SSO2Rest.ServiceModel;


namespace Wellato.SSO
{
    /// <summary>
    /// Provides methods for authenticating service calls against the SSO service
    /// </summary>
    public class AuthenticationHelper
    {
        private string ssoEndpoint;
        private BaseApp app;
        private JsonServiceClient sso;
        
        
        /// <summary>
        /// Constructs a new AuthenticationHelper
        /// </summary>
        /// <param name="application">BaseApp object</param>
        /// <param name="endpoint">SSO service endpoint</param>
        public AuthenticationHelper(BaseApp application, string endpoint)
        {
            app = application;
            ssoEndpoint = endpoint;
            // One client serves every call from this helper, so a RequestFilter assigned by any
            // method stays in place for all later calls until another method replaces it.
            sso = new JsonServiceClient(ssoEndpoint);
        }


        /// <summary>
        /// Attempts to authenticate the specified session by calling SSO service. 
        /// If the session is valid, the session is returned. 
        /// The session’s permissions may be retrieved by calling the session permissions service.
        /// </summary>
        /// <param name="authorizationHeader">Authorization header string</param>
        /// <param name="sessionId">Guid Session Id</param>
        /// <param name="message">String Message returned from the SSO</param>
        /// <returns></returns>
        public Session Authenticate(string authorizationHeader, Guid sessionId, out string message)
        {
            // This message is kept only when the header fails to parse. When it parses, the
            // overload below overwrites it.
            message = "Invalid 'Authorization' header";
            Signature signature = CSSOAuth.GetSignatureFromAuthHeader(authorizationHeader);
            if (signature != null)
            {
                return Authenticate(signature, sessionId, out message);
            }
            // An unparsable header gives the same Guid.Empty session as every other failure.
            // Callers test SessionId, not null.
            return new Session() { SessionId = Guid.Empty };
        }


        /// <summary>
        /// Attempts to authenticate the specified session by calling SSO service. 
        /// If the session is valid, the session is returned. 
        /// The session’s permissions may be retrieved by calling the session permissions service.
        /// </summary>
        /// <param name="sig">Provider Signature</param>
        /// <param name="sessionId">Guid Session Id</param>
        /// <param name="message">String Message returned from the SSO</param>
        /// <returns></returns>
        public Session Authenticate(Signature sig, Guid sessionId, out string message)
        {
            // Guid.Empty marks failure. It stays unless the service returns a real session.
            Session session = new Session() { SessionId = Guid.Empty };

            if (sig != null && sessionId != Guid.Empty)
            {
                try
                {
                    // The application check goes out before this method assigns the header filter.
                    // It carries whatever filter an earlier call left on the shared client, or
                    // none on first use.
                    bool verificationResponse = sso.Post(new VerifyApplication { AppSig = sig });
                    // The lambda runs on each request, so every request gets a fresh nonce and
                    // signature. Assignment replaces any earlier filter instead of adding to it.
                    sso.RequestFilter = httpReq => httpReq.Headers.Add("AUTHORIZATION", CSSOAuth.CreateAuthHeader(app));

                    if (verificationResponse)
                    {
                        // This is reached only when the application signature verified. Otherwise
                        // the empty session is returned.
                        session = sso.Get(new VerifySession() { ApplicationId = sig.SigningId, SessionId = sessionId.ToString() });
                    }

                    message = session.SessionId != Guid.Empty ? "Authentication succeeded" : "Authentication  failed";
                }
                catch (Exception e)
                {
                    // A failure in either call is reported through message instead of being
                    // thrown. The returned session then still has Guid.Empty.
                    message = e.Message;
                }
            }
            else
            {
                message = "Authentication signature/session ID is missing";
            }
            return session;
        }



        /// <summary>
        /// Verifies that a given permission is assigned to the specified user. 
        /// The value is optional. If specified, then the permission and value are combined for the lookup. 
        /// If the value is not specified, only the user and permission values are used to match a permission.
        /// </summary>
        /// <param name="userId">The user ID to look up permission for</param>
        /// <param name="permission">Permission name to look up</param>
        /// <param name="value">The permission value to combine with the permission name to match</param>
        /// <returns></returns>
        public bool VerifyPermission(string userId, string permission, string value)
        {
            List<Permission> list = GetPermissions(userId);

            // SingleOrDefault throws if more than one permission matches. Permissions is split on
            // ',' without trimming. For example, "read,write" matches "write", but "read, write"
            // does not.
            return list.SingleOrDefault(x => (x.Name == permission) && (value == null || x.Permissions == value || new List<string>(x.Permissions.Split(',')).Contains(value))) != null;
        }


        /// <summary>
        /// Verifies the specified application signature against the SSO service
        /// </summary>
        /// <param name="sig">Provider Signature</param>
        /// <returns></returns>
        public bool VerifySignature(Signature sig)
        {
            // This is sent with whatever RequestFilter is currently set on the shared client.
            return sso.Post(new VerifyApplication { AppSig = sig });
        }



        /// <summary>
        /// Returns the current permissions in effect for the specified user profile based on their most recent sign in
        /// </summary>
        /// <param name="userId">The user ID to look up permissions for</param>
        /// <returns></returns>
        public List<Permission> GetPermissions(string userId)
        {
            List<Permission> permissions = new List<Permission>();

            // This sets the header filter that later calls on this client also use.
            sso.RequestFilter = httpReq => httpReq.Headers.Add("AUTHORIZATION", CSSOAuth.CreateAuthHeader(app));
            permissions = sso.Get(new GetPermissionSet() { ApplicationId = app.Id, UserId = userId });

            return permissions;
        }

        
        /// <summary>
        /// Returns the current role in effect for the specified user profile based on their most recent sign in
        /// </summary>
        /// <param name="userId">The user ID to look up permissions for</param>
        /// <returns></returns>
        public string GetRole(string userId)
        {
            string role = null;

            sso.RequestFilter = httpReq => httpReq.Headers.Add("AUTHORIZATION", CSSOAuth.CreateAuthHeader(app));
            // The role is read as the single permission named "Role".
            role = sso.Get(new GetPermissions() { ApplicationId = app.Id, UserId = userId, PermissionName = "Role" });

            return role;
        } 



    }  // class AuthenticationHelper

}  // namespace Wellato.SSO
