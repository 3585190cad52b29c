namespace SSO1
{
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="RegistrationResponse", Namespace="http://schemas.datacontract.org/2004/07/Wellato.SSO")]
    [System.SerializableAttribute()]
    public class RegistrationResponse : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string MessageField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private ResponseStatus StatusField;

        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Message {
            get {
                return this.MessageField;
            }
            set {
                if ((object.ReferenceEquals(this.MessageField, value) != true)) {
                    this.MessageField = value;
                    this.RaisePropertyChanged("Message");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public ResponseStatus Status {
            get {
                return this.StatusField;
            }
            set {
                if ((this.StatusField.Equals(value) != true)) {
                    this.StatusField = value;
                    this.RaisePropertyChanged("Status");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Session", Namespace="http://schemas.datacontract.org/2004/07/Wellato.SSO")]
    [System.SerializableAttribute()]
    public class Session : object, System.Runtime.Serialization.IExtensibleDataObject, System.ComponentModel.INotifyPropertyChanged {
        
        [System.NonSerializedAttribute()]
        private System.Runtime.Serialization.ExtensionDataObject extensionDataField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ApplicationNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ExternalProfileIdField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string ExternalProfileSourceField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string FirstNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string LastNameField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string LoginStatusField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.DateTime SessionExpirationField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private System.Guid SessionIdField;
        
        [System.Runtime.Serialization.OptionalFieldAttribute()]
        private string UserIdField;

        [global::System.ComponentModel.BrowsableAttribute(false)]
        public System.Runtime.Serialization.ExtensionDataObject ExtensionData {
            get {
                return this.extensionDataField;
            }
            set {
                this.extensionDataField = value;
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ApplicationName {
            get {
                return this.ApplicationNameField;
            }
            set {
                if ((object.ReferenceEquals(this.ApplicationNameField, value) != true)) {
                    this.ApplicationNameField = value;
                    this.RaisePropertyChanged("ApplicationName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ExternalProfileId {
            get {
                return this.ExternalProfileIdField;
            }
            set {
                if ((object.ReferenceEquals(this.ExternalProfileIdField, value) != true)) {
                    this.ExternalProfileIdField = value;
                    this.RaisePropertyChanged("ExternalProfileId");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ExternalProfileSource {
            get {
                return this.ExternalProfileSourceField;
            }
            set {
                if ((object.ReferenceEquals(this.ExternalProfileSourceField, value) != true)) {
                    this.ExternalProfileSourceField = value;
                    this.RaisePropertyChanged("ExternalProfileSource");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string FirstName {
            get {
                return this.FirstNameField;
            }
            set {
                if ((object.ReferenceEquals(this.FirstNameField, value) != true)) {
                    this.FirstNameField = value;
                    this.RaisePropertyChanged("FirstName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string LastName {
            get {
                return this.LastNameField;
            }
            set {
                if ((object.ReferenceEquals(this.LastNameField, value) != true)) {
                    this.LastNameField = value;
                    this.RaisePropertyChanged("LastName");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string LoginStatus {
            get {
                return this.LoginStatusField;
            }
            set {
                if ((object.ReferenceEquals(this.LoginStatusField, value) != true)) {
                    this.LoginStatusField = value;
                    this.RaisePropertyChanged("LoginStatus");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.DateTime SessionExpiration {
            get {
                return this.SessionExpirationField;
            }
            set {
                if ((this.SessionExpirationField.Equals(value) != true)) {
                    this.SessionExpirationField = value;
                    this.RaisePropertyChanged("SessionExpiration");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Guid SessionId {
            get {
                return this.SessionIdField;
            }
            set {
                if ((this.SessionIdField.Equals(value) != true)) {
                    this.SessionIdField = value;
                    this.RaisePropertyChanged("SessionId");
                }
            }
        }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string UserId {
            get {
                return this.UserIdField;
            }
            set {
                if ((object.ReferenceEquals(this.UserIdField, value) != true)) {
                    this.UserIdField = value;
                    this.RaisePropertyChanged("UserId");
                }
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        protected void RaisePropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler propertyChanged = this.PropertyChanged;
            if ((propertyChanged != null)) {
                propertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="SSO1.ISSO")]
    public interface ISSO {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/Status", ReplyAction="http://tempuri.org/ISSO/StatusResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]
        string Status();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/Status", ReplyAction="http://tempuri.org/ISSO/StatusResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]
        System.Threading.Tasks.Task<string> StatusAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/RegisterApplication", ReplyAction="http://tempuri.org/ISSO/RegisterApplicationResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]

        [return: System.Xml.Serialization.XmlElementAttribute("RegisterApplicationResult", Namespace="http://tempuri.org/")]
        RegistrationResponse RegisterApplication(string applicationId, string domainName, string publicKeyXml, int sessionTimeout);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/RegisterApplication", ReplyAction="http://tempuri.org/ISSO/RegisterApplicationResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]
        System.Threading.Tasks.Task<RegistrationResponse> RegisterApplicationAsync(string applicationId, string domainName, string publicKeyXml, int sessionTimeout);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/VerifyApplication", ReplyAction="http://tempuri.org/ISSO/VerifyApplicationResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]
        bool VerifyApplication(string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/VerifyApplication", ReplyAction="http://tempuri.org/ISSO/VerifyApplicationResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]
        System.Threading.Tasks.Task<bool> VerifyApplicationAsync(string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/RegisterUser2Factor", ReplyAction="http://tempuri.org/ISSO/RegisterUser2FactorResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]

        [return: System.Xml.Serialization.XmlElementAttribute("RegisterUser2FactorResult", Namespace="http://tempuri.org/")]
        RegistrationResponse RegisterUser2Factor(string userId, string firstName, string lastName, string password, string cellPhoneNumber, string extProfileId, string extProfileSource, string applicationName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/RegisterUser2Factor", ReplyAction="http://tempuri.org/ISSO/RegisterUser2FactorResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]
        System.Threading.Tasks.Task<RegistrationResponse> RegisterUser2FactorAsync(string userId, string firstName, string lastName, string password, string cellPhoneNumber, string extProfileId, string extProfileSource, string applicationName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/RegisterUser1Factor", ReplyAction="http://tempuri.org/ISSO/RegisterUser1FactorResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]

        [return: System.Xml.Serialization.XmlElementAttribute("RegisterUser1FactorResult", Namespace="http://tempuri.org/")]
        RegistrationResponse RegisterUser1Factor(string userId, string firstName, string lastName, string password, string passwordResetQuestion, string passwordResetAnswer, string extProfileId, string extProfileSource, string applicationName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/RegisterUser1Factor", ReplyAction="http://tempuri.org/ISSO/RegisterUser1FactorResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]
        System.Threading.Tasks.Task<RegistrationResponse> RegisterUser1FactorAsync(string userId, string firstName, string lastName, string password, string passwordResetQuestion, string passwordResetAnswer, string extProfileId, string extProfileSource, string applicationName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/RegisterUser", ReplyAction="http://tempuri.org/ISSO/RegisterUserResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]

        [return: System.Xml.Serialization.XmlElementAttribute("RegisterUserResult", Namespace="http://tempuri.org/")]
        RegistrationResponse RegisterUser(string userId, string firstName, string lastName, string password, string cellPhoneNumber, string passwordResetQuestion, string passwordResetAnswer, string extProfileId, string extProfileSource, string applicationName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/RegisterUser", ReplyAction="http://tempuri.org/ISSO/RegisterUserResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]
        System.Threading.Tasks.Task<RegistrationResponse> RegisterUserAsync(string userId, string firstName, string lastName, string password, string cellPhoneNumber, string passwordResetQuestion, string passwordResetAnswer, string extProfileId, string extProfileSource, string applicationName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/LoginUser", ReplyAction="http://tempuri.org/ISSO/LoginUserResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]

        [return: System.Xml.Serialization.XmlElementAttribute("LoginUserResult", Namespace="http://tempuri.org/")]
        Session LoginUser(string userId, string password, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/LoginUser", ReplyAction="http://tempuri.org/ISSO/LoginUserResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]
        System.Threading.Tasks.Task<Session> LoginUserAsync(string userId, string password, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/LogoffUser", ReplyAction="http://tempuri.org/ISSO/LogoffUserResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]

        [return: System.Xml.Serialization.XmlElementAttribute("LogoffUserResult", Namespace="http://tempuri.org/")]
        bool LogoffUser(System.Guid sessionId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/LogoffUser", ReplyAction="http://tempuri.org/ISSO/LogoffUserResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]
        System.Threading.Tasks.Task<bool> LogoffUserAsync(System.Guid sessionId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/RequestPasswordReset", ReplyAction="http://tempuri.org/ISSO/RequestPasswordResetResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]

        [return: System.Xml.Serialization.XmlElementAttribute("RequestPasswordResetResult", Namespace="http://tempuri.org/")]
        string RequestPasswordReset(string userId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/RequestPasswordReset", ReplyAction="http://tempuri.org/ISSO/RequestPasswordResetResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]
        System.Threading.Tasks.Task<string> RequestPasswordResetAsync(string userId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/RequestPasswordChallenge", ReplyAction="http://tempuri.org/ISSO/RequestPasswordChallengeResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]

        [return: System.Xml.Serialization.XmlElementAttribute("RequestPasswordChallengeResult", Namespace="http://tempuri.org/")]
        string RequestPasswordChallenge(string userId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/RequestPasswordChallenge", ReplyAction="http://tempuri.org/ISSO/RequestPasswordChallengeResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]
        System.Threading.Tasks.Task<string> RequestPasswordChallengeAsync(string userId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/RequestPasswordResetCode", ReplyAction="http://tempuri.org/ISSO/RequestPasswordResetCodeResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]

        [return: System.Xml.Serialization.XmlElementAttribute("RequestPasswordResetCodeResult", Namespace="http://tempuri.org/")]
        string RequestPasswordResetCode(string userId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/RequestPasswordResetCode", ReplyAction="http://tempuri.org/ISSO/RequestPasswordResetCodeResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]
        System.Threading.Tasks.Task<string> RequestPasswordResetCodeAsync(string userId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/RequestPasswordResetByEmail", ReplyAction="http://tempuri.org/ISSO/RequestPasswordResetByEmailResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]

        [return: System.Xml.Serialization.XmlElementAttribute("RequestPasswordResetByEmailResult", Namespace="http://tempuri.org/")]
        RegistrationResponse RequestPasswordResetByEmail(string userId, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/RequestPasswordResetByEmail", ReplyAction="http://tempuri.org/ISSO/RequestPasswordResetByEmailResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]
        System.Threading.Tasks.Task<RegistrationResponse> RequestPasswordResetByEmailAsync(string userId, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/ResetPassword", ReplyAction="http://tempuri.org/ISSO/ResetPasswordResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]

        [return: System.Xml.Serialization.XmlElementAttribute("ResetPasswordResult", Namespace="http://tempuri.org/")]
        RegistrationResponse ResetPassword(string userId, string resetToken, string newPassword);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/ResetPassword", ReplyAction="http://tempuri.org/ISSO/ResetPasswordResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]
        System.Threading.Tasks.Task<RegistrationResponse> ResetPasswordAsync(string userId, string resetToken, string newPassword);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/VerifySession", ReplyAction="http://tempuri.org/ISSO/VerifySessionResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]

        [return: System.Xml.Serialization.XmlElementAttribute("VerifySessionResult", Namespace="http://tempuri.org/")]
        Session VerifySession(System.Guid sessionId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/VerifySession", ReplyAction="http://tempuri.org/ISSO/VerifySessionResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]
        System.Threading.Tasks.Task<Session> VerifySessionAsync(System.Guid sessionId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/CheckUserExists", ReplyAction="http://tempuri.org/ISSO/CheckUserExistsResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]

        [return: System.Xml.Serialization.XmlElementAttribute("CheckUserExistsResult", Namespace="http://tempuri.org/")]
        bool CheckUserExists(string userId, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/CheckUserExists", ReplyAction="http://tempuri.org/ISSO/CheckUserExistsResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]
        System.Threading.Tasks.Task<bool> CheckUserExistsAsync(string userId, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/CheckUserActive", ReplyAction="http://tempuri.org/ISSO/CheckUserActiveResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]

        [return: System.Xml.Serialization.XmlElementAttribute("CheckUserActiveResult", Namespace="http://tempuri.org/")]
        bool CheckUserActive(string userId, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/CheckUserActive", ReplyAction="http://tempuri.org/ISSO/CheckUserActiveResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]
        System.Threading.Tasks.Task<bool> CheckUserActiveAsync(string userId, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/CheckPasswordTemporary", ReplyAction="http://tempuri.org/ISSO/CheckPasswordTemporaryResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]

        [return: System.Xml.Serialization.XmlElementAttribute("CheckPasswordTemporaryResult", Namespace="http://tempuri.org/")]
        bool CheckPasswordTemporary(string userId, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/CheckPasswordTemporary", ReplyAction="http://tempuri.org/ISSO/CheckPasswordTemporaryResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]
        System.Threading.Tasks.Task<bool> CheckPasswordTemporaryAsync(string userId, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/UpdateUser", ReplyAction="http://tempuri.org/ISSO/UpdateUserResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]

        [return: System.Xml.Serialization.XmlElementAttribute("UpdateUserResult", Namespace="http://tempuri.org/")]
        bool UpdateUser(SSO1.Session session, string firstName, string lastName, string cellPhoneNumber, string passwordResetQuestion, string passwordResetAnswer, string extProfileId, string extProfileSource, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/UpdateUser", ReplyAction="http://tempuri.org/ISSO/UpdateUserResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]
        System.Threading.Tasks.Task<bool> UpdateUserAsync(SSO1.Session session, string firstName, string lastName, string cellPhoneNumber, string passwordResetQuestion, string passwordResetAnswer, string extProfileId, string extProfileSource, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/UpdatePassword", ReplyAction="http://tempuri.org/ISSO/UpdatePasswordResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]

        [return: System.Xml.Serialization.XmlElementAttribute("UpdatePasswordResult", Namespace="http://tempuri.org/")]
        RegistrationResponse UpdatePassword(SSO1.Session session, string currentPassword, string newPassword, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/UpdatePassword", ReplyAction="http://tempuri.org/ISSO/UpdatePasswordResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]
        System.Threading.Tasks.Task<RegistrationResponse> UpdatePasswordAsync(SSO1.Session session, string currentPassword, string newPassword, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/UpdateUserId", ReplyAction="http://tempuri.org/ISSO/UpdateUserIdResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]

        [return: System.Xml.Serialization.XmlElementAttribute("UpdateUserIdResult", Namespace="http://tempuri.org/")]
        RegistrationResponse UpdateUserId(SSO1.Session session, string newUserId, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/UpdateUserId", ReplyAction="http://tempuri.org/ISSO/UpdateUserIdResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]
        System.Threading.Tasks.Task<RegistrationResponse> UpdateUserIdAsync(SSO1.Session session, string newUserId, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/GetPermissions", ReplyAction="http://tempuri.org/ISSO/GetPermissionsResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]

        [return: System.Xml.Serialization.XmlElementAttribute("GetPermissionsResult", Namespace="http://tempuri.org/")]
        string GetPermissions(string userId, string name, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/GetPermissions", ReplyAction="http://tempuri.org/ISSO/GetPermissionsResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]
        System.Threading.Tasks.Task<string> GetPermissionsAsync(string userId, string name, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/SetPermissions", ReplyAction="http://tempuri.org/ISSO/SetPermissionsResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]

        [return: System.Xml.Serialization.XmlElementAttribute("SetPermissionsResult", Namespace="http://tempuri.org/")]
        bool SetPermissions(string userId, string name, string permissions, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/SetPermissions", ReplyAction="http://tempuri.org/ISSO/SetPermissionsResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]
        System.Threading.Tasks.Task<bool> SetPermissionsAsync(string userId, string name, string permissions, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/RemovePermissions", ReplyAction="http://tempuri.org/ISSO/RemovePermissionsResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]

        [return: System.Xml.Serialization.XmlElementAttribute("RemovePermissionsResult", Namespace="http://tempuri.org/")]
        bool RemovePermissions(string userId, string name, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/RemovePermissions", ReplyAction="http://tempuri.org/ISSO/RemovePermissionsResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]
        System.Threading.Tasks.Task<bool> RemovePermissionsAsync(string userId, string name, string applicationId, string base64EncodedNonce, string base64EncodedSignature);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/ValidatePassword", ReplyAction="http://tempuri.org/ISSO/ValidatePasswordResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]

        [return: System.Xml.Serialization.XmlElementAttribute("ValidatePasswordResult", Namespace="http://tempuri.org/")]
        bool ValidatePassword(string password);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ISSO/ValidatePassword", ReplyAction="http://tempuri.org/ISSO/ValidatePasswordResponse")]
        [System.ServiceModel.XmlSerializerFormatAttribute(Style=System.ServiceModel.OperationFormatStyle.Rpc, SupportFaults=true)]
        System.Threading.Tasks.Task<bool> ValidatePasswordAsync(string password);
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class SSOClient : System.ServiceModel.ClientBase<ISSO>, ISSO {
        
        public SSOClient() {
        }
        
        public SSOClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public SSOClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public SSOClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public SSOClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public string Status() {
            return base.Channel.Status();
        }
        
        public System.Threading.Tasks.Task<string> StatusAsync() {
            return base.Channel.StatusAsync();
        }
        
        public RegistrationResponse RegisterApplication(string applicationId, string domainName, string publicKeyXml, int sessionTimeout) {
            return base.Channel.RegisterApplication(applicationId, domainName, publicKeyXml, sessionTimeout);
        }
        
        public System.Threading.Tasks.Task<RegistrationResponse> RegisterApplicationAsync(string applicationId, string domainName, string publicKeyXml, int sessionTimeout) {
            return base.Channel.RegisterApplicationAsync(applicationId, domainName, publicKeyXml, sessionTimeout);
        }
        
        public bool VerifyApplication(string applicationId, string base64EncodedNonce, string base64EncodedSignature) {
            return base.Channel.VerifyApplication(applicationId, base64EncodedNonce, base64EncodedSignature);
        }
        
        public System.Threading.Tasks.Task<bool> VerifyApplicationAsync(string applicationId, string base64EncodedNonce, string base64EncodedSignature) {
            return base.Channel.VerifyApplicationAsync(applicationId, base64EncodedNonce, base64EncodedSignature);
        }
        
        public RegistrationResponse RegisterUser2Factor(string userId, string firstName, string lastName, string password, string cellPhoneNumber, string extProfileId, string extProfileSource, string applicationName) {
            return base.Channel.RegisterUser2Factor(userId, firstName, lastName, password, cellPhoneNumber, extProfileId, extProfileSource, applicationName);
        }
        
        public System.Threading.Tasks.Task<RegistrationResponse> RegisterUser2FactorAsync(string userId, string firstName, string lastName, string password, string cellPhoneNumber, string extProfileId, string extProfileSource, string applicationName) {
            return base.Channel.RegisterUser2FactorAsync(userId, firstName, lastName, password, cellPhoneNumber, extProfileId, extProfileSource, applicationName);
        }
        
        public RegistrationResponse RegisterUser1Factor(string userId, string firstName, string lastName, string password, string passwordResetQuestion, string passwordResetAnswer, string extProfileId, string extProfileSource, string applicationName) {
            return base.Channel.RegisterUser1Factor(userId, firstName, lastName, password, passwordResetQuestion, passwordResetAnswer, extProfileId, extProfileSource, applicationName);
        }
        
        public System.Threading.Tasks.Task<RegistrationResponse> RegisterUser1FactorAsync(string userId, string firstName, string lastName, string password, string passwordResetQuestion, string passwordResetAnswer, string extProfileId, string extProfileSource, string applicationName) {
            return base.Channel.RegisterUser1FactorAsync(userId, firstName, lastName, password, passwordResetQuestion, passwordResetAnswer, extProfileId, extProfileSource, applicationName);
        }
        
        public RegistrationResponse RegisterUser(string userId, string firstName, string lastName, string password, string cellPhoneNumber, string passwordResetQuestion, string passwordResetAnswer, string extProfileId, string extProfileSource, string applicationName) {
            return base.Channel.RegisterUser(userId, firstName, lastName, password, cellPhoneNumber, passwordResetQuestion, passwordResetAnswer, extProfileId, extProfileSource, applicationName);
        }
        
        public System.Threading.Tasks.Task<RegistrationResponse> RegisterUserAsync(string userId, string firstName, string lastName, string password, string cellPhoneNumber, string passwordResetQuestion, string passwordResetAnswer, string extProfileId, string extProfileSource, string applicationName) {
            return base.Channel.RegisterUserAsync(userId, firstName, lastName, password, cellPhoneNumber, passwordResetQuestion, passwordResetAnswer, extProfileId, extProfileSource, applicationName);
        }
        
        public Session LoginUser(string userId, string password, string applicationId, string base64EncodedNonce, string base64EncodedSignature) {
            return base.Channel.LoginUser(userId, password, applicationId, base64EncodedNonce, base64EncodedSignature);
        }
        
        public System.Threading.Tasks.Task<Session> LoginUserAsync(string userId, string password, string applicationId, string base64EncodedNonce, string base64EncodedSignature) {
            return base.Channel.LoginUserAsync(userId, password, applicationId, base64EncodedNonce, base64EncodedSignature);
        }
        
        public bool LogoffUser(System.Guid sessionId) {
            return base.Channel.LogoffUser(sessionId);
        }
        
        public System.Threading.Tasks.Task<bool> LogoffUserAsync(System.Guid sessionId) {
            return base.Channel.LogoffUserAsync(sessionId);
        }
        
        public string RequestPasswordReset(string userId) {
            return base.Channel.RequestPasswordReset(userId);
        }
        
        public System.Threading.Tasks.Task<string> RequestPasswordResetAsync(string userId) {
            return base.Channel.RequestPasswordResetAsync(userId);
        }
        
        public string RequestPasswordChallenge(string userId) {
            return base.Channel.RequestPasswordChallenge(userId);
        }
        
        public System.Threading.Tasks.Task<string> RequestPasswordChallengeAsync(string userId) {
            return base.Channel.RequestPasswordChallengeAsync(userId);
        }
        
        public string RequestPasswordResetCode(string userId) {
            return base.Channel.RequestPasswordResetCode(userId);
        }
        
        public System.Threading.Tasks.Task<string> RequestPasswordResetCodeAsync(string userId) {
            return base.Channel.RequestPasswordResetCodeAsync(userId);
        }
        
        public RegistrationResponse RequestPasswordResetByEmail(string userId, string applicationId, string base64EncodedNonce, string base64EncodedSignature) {
            return base.Channel.RequestPasswordResetByEmail(userId, applicationId, base64EncodedNonce, base64EncodedSignature);
        }
        
        public System.Threading.Tasks.Task<RegistrationResponse> RequestPasswordResetByEmailAsync(string userId, string applicationId, string base64EncodedNonce, string base64EncodedSignature) {
            return base.Channel.RequestPasswordResetByEmailAsync(userId, applicationId, base64EncodedNonce, base64EncodedSignature);
        }
        
        public RegistrationResponse ResetPassword(string userId, string resetToken, string newPassword) {
            return base.Channel.ResetPassword(userId, resetToken, newPassword);
        }
        
        public System.Threading.Tasks.Task<RegistrationResponse> ResetPasswordAsync(string userId, string resetToken, string newPassword) {
            return base.Channel.ResetPasswordAsync(userId, resetToken, newPassword);
        }
        
        public Session VerifySession(System.Guid sessionId) {
            return base.Channel.VerifySession(sessionId);
        }
        
        public System.Threading.Tasks.Task<Session> VerifySessionAsync(System.Guid sessionId) {
            return base.Channel.VerifySessionAsync(sessionId);
        }
        
        public bool CheckUserExists(string userId, string applicationId, string base64EncodedNonce, string base64EncodedSignature) {
            return base.Channel.CheckUserExists(userId, applicationId, base64EncodedNonce, base64EncodedSignature);
        }
        
        public System.Threading.Tasks.Task<bool> CheckUserExistsAsync(string userId, string applicationId, string base64EncodedNonce, string base64EncodedSignature) {
            return base.Channel.CheckUserExistsAsync(userId, applicationId, base64EncodedNonce, base64EncodedSignature);
        }
        
        public bool CheckUserActive(string userId, string applicationId, string base64EncodedNonce, string base64EncodedSignature) {
            return base.Channel.CheckUserActive(userId, applicationId, base64EncodedNonce, base64EncodedSignature);
        }
        
        public System.Threading.Tasks.Task<bool> CheckUserActiveAsync(string userId, string applicationId, string base64EncodedNonce, string base64EncodedSignature) {
            return base.Channel.CheckUserActiveAsync(userId, applicationId, base64EncodedNonce, base64EncodedSignature);
        }
        
        public bool CheckPasswordTemporary(string userId, string applicationId, string base64EncodedNonce, string base64EncodedSignature) {
            return base.Channel.CheckPasswordTemporary(userId, applicationId, base64EncodedNonce, base64EncodedSignature);
        }
        
        public System.Threading.Tasks.Task<bool> CheckPasswordTemporaryAsync(string userId, string applicationId, string base64EncodedNonce, string base64EncodedSignature) {
            return base.Channel.CheckPasswordTemporaryAsync(userId, applicationId, base64EncodedNonce, base64EncodedSignature);
        }
        
        public bool UpdateUser(SSO1.Session session, string firstName, string lastName, string cellPhoneNumber, string passwordResetQuestion, string passwordResetAnswer, string extProfileId, string extProfileSource, string applicationId, string base64EncodedNonce, string base64EncodedSignature) {
            return base.Channel.UpdateUser(session, firstName, lastName, cellPhoneNumber, passwordResetQuestion, passwordResetAnswer, extProfileId, extProfileSource, applicationId, base64EncodedNonce, base64EncodedSignature);
        }
        
        public System.Threading.Tasks.Task<bool> UpdateUserAsync(SSO1.Session session, string firstName, string lastName, string cellPhoneNumber, string passwordResetQuestion, string passwordResetAnswer, string extProfileId, string extProfileSource, string applicationId, string base64EncodedNonce, string base64EncodedSignature) {
            return base.Channel.UpdateUserAsync(session, firstName, lastName, cellPhoneNumber, passwordResetQuestion, passwordResetAnswer, extProfileId, extProfileSource, applicationId, base64EncodedNonce, base64EncodedSignature);
        }
        
        public RegistrationResponse UpdatePassword(SSO1.Session session, string currentPassword, string newPassword, string applicationId, string base64EncodedNonce, string base64EncodedSignature) {
            return base.Channel.UpdatePassword(session, currentPassword, newPassword, applicationId, base64EncodedNonce, base64EncodedSignature);
        }
        
        public System.Threading.Tasks.Task<RegistrationResponse> UpdatePasswordAsync(SSO1.Session session, string currentPassword, string newPassword, string applicationId, string base64EncodedNonce, string base64EncodedSignature) {
            return base.Channel.UpdatePasswordAsync(session, currentPassword, newPassword, applicationId, base64EncodedNonce, base64EncodedSignature);
        }
        
        public RegistrationResponse UpdateUserId(SSO1.Session session, string newUserId, string applicationId, string base64EncodedNonce, string base64EncodedSignature) {
            return base.Channel.UpdateUserId(session, newUserId, applicationId, base64EncodedNonce, base64EncodedSignature);
        }
        
        public System.Threading.Tasks.Task<RegistrationResponse> UpdateUserIdAsync(SSO1.Session session, string newUserId, string applicationId, string base64EncodedNonce, string base64EncodedSignature) {
            return base.Channel.UpdateUserIdAsync(session, newUserId, applicationId, base64EncodedNonce, base64EncodedSignature);
        }
        
        public string GetPermissions(string userId, string name, string applicationId, string base64EncodedNonce, string base64EncodedSignature) {
            return base.Channel.GetPermissions(userId, name, applicationId, base64EncodedNonce, base64EncodedSignature);
        }
        
        public System.Threading.Tasks.Task<string> GetPermissionsAsync(string userId, string name, string applicationId, string base64EncodedNonce, string base64EncodedSignature) {
            return base.Channel.GetPermissionsAsync(userId, name, applicationId, base64EncodedNonce, base64EncodedSignature);
        }
        
        public bool SetPermissions(string userId, string name, string permissions, string applicationId, string base64EncodedNonce, string base64EncodedSignature) {
            return base.Channel.SetPermissions(userId, name, permissions, applicationId, base64EncodedNonce, base64EncodedSignature);
        }
        
        public System.Threading.Tasks.Task<bool> SetPermissionsAsync(string userId, string name, string permissions, string applicationId, string base64EncodedNonce, string base64EncodedSignature) {
            return base.Channel.SetPermissionsAsync(userId, name, permissions, applicationId, base64EncodedNonce, base64EncodedSignature);
        }
        
        public bool RemovePermissions(string userId, string name, string applicationId, string base64EncodedNonce, string base64EncodedSignature) {
            return base.Channel.RemovePermissions(userId, name, applicationId, base64EncodedNonce, base64EncodedSignature);
        }
        
        public System.Threading.Tasks.Task<bool> RemovePermissionsAsync(string userId, string name, string applicationId, string base64EncodedNonce, string base64EncodedSignature) {
            return base.Channel.RemovePermissionsAsync(userId, name, applicationId, base64EncodedNonce, base64EncodedSignature);
        }
        
        public bool ValidatePassword(string password) {
            return base.Channel.ValidatePassword(password);
        }
        
        public System.Threading.Tasks.Task<bool> ValidatePasswordAsync(string password) {
            return base.Channel.ValidatePasswordAsync(password);
        }
    }
}
