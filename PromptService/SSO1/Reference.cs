namespace SSO1 {
    using System.Runtime.Serialization;
    using System;
    
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ResponseStatus", Namespace="http://schemas.datacontract.org/2004/07/Wellato.SSO")]
    public enum ResponseStatus : int {
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Success = 0,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        AlreadyRegistered = 1,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BadDomainName = 2,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        BadKey = 3,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        MissingData = 4,
        
        /// <remarks/>
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Error = 5,
    }
    
    /// <remarks/>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www2.cendynhub.com/contracts/sso", ConfigurationName="SSO1.ISSO")]
    public interface ISSO {
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/Status", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/StatusResponse")]
        string Status();
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/Status", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/StatusResponse")]
        System.Threading.Tasks.Task<string> StatusAsync();
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/RegisterApplication", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/RegisterApplicationResponse")]
        RegistrationResponse RegisterApplication(string applicationId, string domainName, string publicKeyXml, int sessionTimeout);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/RegisterApplication", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/RegisterApplicationResponse")]
        System.Threading.Tasks.Task<RegistrationResponse> RegisterApplicationAsync(string applicationId, string domainName, string publicKeyXml, int sessionTimeout);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/VerifyApplication", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/VerifyApplicationResponse")]
        bool VerifyApplication(string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/VerifyApplication", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/VerifyApplicationResponse")]
        System.Threading.Tasks.Task<bool> VerifyApplicationAsync(string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/RegisterUser2Factor", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/RegisterUser2FactorResponse")]
        RegistrationResponse RegisterUser2Factor(string userId, string firstName, string lastName, string password, string cellPhoneNumber, string extProfileId, string extProfileSource, string applicationName);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/RegisterUser2Factor", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/RegisterUser2FactorResponse")]
        System.Threading.Tasks.Task<RegistrationResponse> RegisterUser2FactorAsync(string userId, string firstName, string lastName, string password, string cellPhoneNumber, string extProfileId, string extProfileSource, string applicationName);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/RegisterUser1Factor", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/RegisterUser1FactorResponse")]
        RegistrationResponse RegisterUser1Factor(string userId, string firstName, string lastName, string password, string passwordResetQuestion, string passwordResetAnswer, string extProfileId, string extProfileSource, string applicationName);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/RegisterUser1Factor", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/RegisterUser1FactorResponse")]
        System.Threading.Tasks.Task<RegistrationResponse> RegisterUser1FactorAsync(string userId, string firstName, string lastName, string password, string passwordResetQuestion, string passwordResetAnswer, string extProfileId, string extProfileSource, string applicationName);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/RegisterUser", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/RegisterUserResponse")]
        RegistrationResponse RegisterUser(string userId, string firstName, string lastName, string password, string cellPhoneNumber, string passwordResetQuestion, string passwordResetAnswer, string extProfileId, string extProfileSource, string applicationName);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/RegisterUser", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/RegisterUserResponse")]
        System.Threading.Tasks.Task<RegistrationResponse> RegisterUserAsync(string userId, string firstName, string lastName, string password, string cellPhoneNumber, string passwordResetQuestion, string passwordResetAnswer, string extProfileId, string extProfileSource, string applicationName);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/LoginUser", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/LoginUserResponse")]
        Session LoginUser(string userId, string password, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/LoginUser", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/LoginUserResponse")]
        System.Threading.Tasks.Task<Session> LoginUserAsync(string userId, string password, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/LogoffUser", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/LogoffUserResponse")]
        bool LogoffUser(System.Guid sessionId);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/LogoffUser", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/LogoffUserResponse")]
        System.Threading.Tasks.Task<bool> LogoffUserAsync(System.Guid sessionId);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/RequestPasswordReset", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/RequestPasswordResetResponse")]
        string RequestPasswordReset(string userId);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/RequestPasswordReset", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/RequestPasswordResetResponse")]
        System.Threading.Tasks.Task<string> RequestPasswordResetAsync(string userId);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/RequestPasswordChallenge", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/RequestPasswordChallengeResponse")]
        string RequestPasswordChallenge(string userId);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/RequestPasswordChallenge", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/RequestPasswordChallengeResponse")]
        System.Threading.Tasks.Task<string> RequestPasswordChallengeAsync(string userId);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/RequestPasswordResetCode", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/RequestPasswordResetCodeResponse")]
        string RequestPasswordResetCode(string userId);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/RequestPasswordResetCode", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/RequestPasswordResetCodeResponse")]
        System.Threading.Tasks.Task<string> RequestPasswordResetCodeAsync(string userId);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/RequestPasswordResetByEmail", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/RequestPasswordResetByEmailResponse")]
        RegistrationResponse RequestPasswordResetByEmail(string userId, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/RequestPasswordResetByEmail", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/RequestPasswordResetByEmailResponse")]
        System.Threading.Tasks.Task<RegistrationResponse> RequestPasswordResetByEmailAsync(string userId, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/ResetPassword", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/ResetPasswordResponse")]
        RegistrationResponse ResetPassword(string userId, string resetToken, string newPassword);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/ResetPassword", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/ResetPasswordResponse")]
        System.Threading.Tasks.Task<RegistrationResponse> ResetPasswordAsync(string userId, string resetToken, string newPassword);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/VerifySession", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/VerifySessionResponse")]
        Session VerifySession(System.Guid sessionId);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/VerifySession", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/VerifySessionResponse")]
        System.Threading.Tasks.Task<Session> VerifySessionAsync(System.Guid sessionId);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/CheckUserExists", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/CheckUserExistsResponse")]
        bool CheckUserExists(string userId, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/CheckUserExists", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/CheckUserExistsResponse")]
        System.Threading.Tasks.Task<bool> CheckUserExistsAsync(string userId, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/CheckUserActive", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/CheckUserActiveResponse")]
        bool CheckUserActive(string userId, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/CheckUserActive", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/CheckUserActiveResponse")]
        System.Threading.Tasks.Task<bool> CheckUserActiveAsync(string userId, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/CheckPasswordTemporary", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/CheckPasswordTemporaryResponse")]
        bool CheckPasswordTemporary(string userId, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/CheckPasswordTemporary", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/CheckPasswordTemporaryResponse")]
        System.Threading.Tasks.Task<bool> CheckPasswordTemporaryAsync(string userId, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/UpdateUser", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/UpdateUserResponse")]
        bool UpdateUser(Session session, string firstName, string lastName, string cellPhoneNumber, string passwordResetQuestion, string passwordResetAnswer, string extProfileId, string extProfileSource, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/UpdateUser", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/UpdateUserResponse")]
        System.Threading.Tasks.Task<bool> UpdateUserAsync(Session session, string firstName, string lastName, string cellPhoneNumber, string passwordResetQuestion, string passwordResetAnswer, string extProfileId, string extProfileSource, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/UpdatePassword", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/UpdatePasswordResponse")]
        RegistrationResponse UpdatePassword(Session session, string currentPassword, string newPassword, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/UpdatePassword", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/UpdatePasswordResponse")]
        System.Threading.Tasks.Task<RegistrationResponse> UpdatePasswordAsync(Session session, string currentPassword, string newPassword, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/UpdateUserId", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/UpdateUserIdResponse")]
        RegistrationResponse UpdateUserId(Session session, string newUserId, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/UpdateUserId", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/UpdateUserIdResponse")]
        System.Threading.Tasks.Task<RegistrationResponse> UpdateUserIdAsync(Session session, string newUserId, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/GetPermissions", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/GetPermissionsResponse")]
        string GetPermissions(string userId, string name, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/GetPermissions", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/GetPermissionsResponse")]
        System.Threading.Tasks.Task<string> GetPermissionsAsync(string userId, string name, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/SetPermissions", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/SetPermissionsResponse")]
        bool SetPermissions(string userId, string name, string permissions, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/SetPermissions", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/SetPermissionsResponse")]
        System.Threading.Tasks.Task<bool> SetPermissionsAsync(string userId, string name, string permissions, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/RemovePermissions", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/RemovePermissionsResponse")]
        bool RemovePermissions(string userId, string name, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/RemovePermissions", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/RemovePermissionsResponse")]
        System.Threading.Tasks.Task<bool> RemovePermissionsAsync(string userId, string name, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/ValidatePassword", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/ValidatePasswordResponse")]
        bool ValidatePassword(string password);
        
        /// <remarks/>
        [System.ServiceModel.OperationContractAttribute(Action="http://www2.cendynhub.com/contracts/sso/ISSO/ValidatePassword", ReplyAction="http://www2.cendynhub.com/contracts/sso/ISSO/ValidatePasswordResponse")]
        System.Threading.Tasks.Task<bool> ValidatePasswordAsync(string password);
    }
}
