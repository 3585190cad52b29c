/*
 * Handles the sign-in page's postbacks. Every submit button routes to OnSubmit, which builds a
 * JSON client for the SSO endpoint and then calls login, password update, forgotten password,
 * reset or registration, depending on which button was clicked. Each call is signed with the
 * signature from the caller's Authorization header when one was sent, and otherwise with Global's
 * application. Page_Load must run first because it sets the cookie domain and the signature.
 * DoLogin can leave a pending session in session state for DoUpdatePassword to use. Results reach
 * the browser through the hidden message and activeForm fields, or by a redirect.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.ComponentModel;
using System.Linq;
using ServiceStack;
using Wellato.SSO;
using System.Net;
using System.Text.RegularExpressions;
using SSO2Rest.ServiceModel;
using System.Net.NetworkInformation;

namespace PromptAdmin.UI
{
  /// <summary>
  /// This page handles user login (create session), register new user, reset user's password.
  /// Login is initialized from outside with a redirection url.
  /// For example: http://www.example.com/admin/online-engagement/Login.aspx?redirectUrl=http://www.example.com/admin/online-engagement
  /// The signature used to call SSO is taken from the Authorization header, otherwise the application configured in the web.config file is used.
  /// When the user is validated by SSO, the session id is stored in a cookie for the url domain and the user is redirected to redirectUrl.
  /// </summary>
  public partial class Login : System.Web.UI.Page
  {
    /// <summary>
    /// Set by Page_Load and used both as the cookie domain and as the base host that
    /// IsRedirectAllowed checks against.
    /// </summary>
    private string domain;
    /// <summary>
    /// When this is null, GetAuthHeader and every ApplicationId choice fall back to Global.SSOApp.
    /// </summary>
    private Signature sig;
    private static Regex reBase64 = new Regex(@"^(?:[A-Za-z0-9+/]{4})*(?:[A-Za-z0-9+/]{2}==|[A-Za-z0-9+/]{3}=)?$",
      RegexOptions.Compiled);

    private static EnumConverter ecvt = new EnumConverter(typeof(LoginForms));

    protected global::System.Web.UI.HtmlControls.HtmlForm mainForm;
    protected global::System.Web.UI.HtmlControls.HtmlInputHidden userId;
    protected global::System.Web.UI.HtmlControls.HtmlInputHidden redirectUrl;
    protected global::System.Web.UI.HtmlControls.HtmlInputHidden activeForm;
    protected global::System.Web.UI.HtmlControls.HtmlInputHidden message;
    protected global::System.Web.UI.HtmlControls.HtmlButton loginSubmit;
    protected global::System.Web.UI.HtmlControls.HtmlButton updateSubmit;
    protected global::System.Web.UI.HtmlControls.HtmlButton forgotSubmit;
    protected global::System.Web.UI.HtmlControls.HtmlGenericControl instructions;
    protected global::System.Web.UI.HtmlControls.HtmlButton resetSubmit;
    protected global::System.Web.UI.HtmlControls.HtmlGenericControl messageUserRegistration;
    protected global::System.Web.UI.HtmlControls.HtmlButton registerSubmit;

    protected void Page_Load(object sender, EventArgs e)
    {
      // Keeps the last two dot-separated labels of the host, so a.shop.test gives .shop.test. A
      // one-label host such as localhost gives .localhost.
      domain = "." + string.Join(".", Request.Url.Host.Split('.').Reverse().Take(2).Reverse());
      // All five buttons share one handler, and OnSubmit tells them apart by comparing sender.
      loginSubmit.ServerClick += new EventHandler(OnSubmit);
      updateSubmit.ServerClick += new EventHandler(OnSubmit);
      forgotSubmit.ServerClick += new EventHandler(OnSubmit);
      resetSubmit.ServerClick += new EventHandler(OnSubmit);
      registerSubmit.ServerClick += new EventHandler(OnSubmit);
      // Read on every request: each form submission is a postback handled by a new page instance.
      sig = CSSOAuth.GetSignatureFromAuthHeader(Request.Headers["Authorization"]);

      // Only the first request copies redirectUrl from the query or form into the hidden field, so
      // later postbacks carry it back in the posted form.
      if (!IsPostBack)
      {
        redirectUrl.Value = Request["redirectUrl"];

        if (Global.SSOApp == null)
          message.Value = "The application is not correctly configured!";
      }
    }

    private bool IsRedirectAllowed(string url)
    {
      if (string.IsNullOrEmpty(url) || url.Any(c => char.IsControl(c) || c == '\\'))
        return false;

      string target = url.Trim();
      Uri uri;
      if (!Uri.TryCreate(target, UriKind.RelativeOrAbsolute, out uri))
        return false;

      // A leading // makes the browser treat the rest as a host, so such relative forms are
      // refused.
      if (!uri.IsAbsoluteUri)
        return !target.StartsWith("//");

      if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        return false;

      string host = uri.Host.ToLowerInvariant();
      string baseHost = domain.TrimStart('.').ToLowerInvariant();
      return host == baseHost || host.EndsWith("." + baseHost);
    }

    /// <summary>
    /// Signs with the caller's signature when one is present, and otherwise with the configured
    /// application.
    /// </summary>
    private string GetAuthHeader(Signature sig)
    {
      if (sig == null)
        return CSSOAuth.CreateAuthHeader(Global.SSOApp);
      else
        return CSSOAuth.CreateAuthHeader(sig);
    }

    /// <summary>
    /// Does nothing when validation fails or no SSOApp was built. The filter runs for each outgoing
    /// request and reads the sig field at that moment.
    /// </summary>
    private void OnSubmit(object sender, EventArgs e)
    {
      if (Page.IsValid && Global.SSOApp != null)
      {
        var sso = new JsonServiceClient(Global.SSOEndpoint);
        sso.RequestFilter = delegate(HttpWebRequest httpReq)
        {
          httpReq.Headers.Add(HttpRequestHeader.Authorization, GetAuthHeader(sig));
        };

        if (sender == loginSubmit)
        {
          DoLogin(sso);
        }
        else if (sender == updateSubmit)
        {
          DoUpdatePassword(sso);
        }
        else if (sender == forgotSubmit)
        {
          DoForgotPassword(sso);
        }
        else if (sender == resetSubmit)
        {
          DoResetPassword(sso);
        }
        else if (sender == registerSubmit)
        {
          // Registration builds its own client because its signer depends on a trust check, so the
          // sso client built here goes unused.
          DoRegisterUser();
        }
      }
    }

    /// <summary>
    /// Login user with SSO Service login method, store a sessionId in Session and in cookie header
    /// </summary>
    private void DoLogin(global::ServiceStack.JsonServiceClient sso)
    {
      // Starts as an empty Session, so a failed call leaves SessionId at Guid.Empty and the
      // failure branch reports the LoginStatus set in the catch.
      Session sess = new Session();

      try
      {
        // ApplicationId follows the signer: the caller's SigningId when a signature came in, and
        // otherwise the application's Id.
        sess = sso.Post<Session>(new SSO2Rest.ServiceModel.Login
        {
          ApplicationId = (sig == null ? Global.SSOApp.Id : sig.SigningId),
          Credentials = new UserCredential
          {
            UserId = Request.Form["username"].Trim(), 
            Password = Request.Form["password"].Trim()
          }
        });
      }
      catch (Exception ex)
      {
        Global.Log.Error(String.Format("An error occurred trying to login user {0}", Request.Form["username"].Trim()), ex);
        sess.LoginStatus = "An error occurred while attempting login";
      }

      if (sess.SessionId != Guid.Empty)
      {
        //store the sso session in the Sesion state
        Session["session"] = sess;

        // A required password change leaves the cookie unset and switches the page to the Update
        // form. DoUpdatePassword then uses the session stored just above.
        if (sess.LoginCode == SSOStatus.PasswordUpdateRequired)
        {
          //update their password then resubmit
          activeForm.Value = LoginForms.Update.ToString();
        }
        else
        {
          Global.Log.InfoFormat("Logged in user {0} for {1}", Request.Form["username"].Trim(), sig == null ? Global.SSOApp.Id : sig.SigningId);
          // Domain and path / let every site under the base domain read the cookie. It expires
          // with the SSO session and is marked Secure only when this request arrived over HTTPS.
          var newCookie = new HttpCookie("SSOSession")
          {
            Value = sess.SessionId.ToString(),
            HttpOnly = true,
            Secure = Request.IsSecureConnection,
            Domain = domain,
            Path = "/",
            Expires = sess.SessionExpiration
          };

          Response.Cookies.Add(newCookie);

          // Passing true ends the response at the redirect. Without an allowed target, Success is
          // shown instead.
          if (!string.IsNullOrEmpty(redirectUrl.Value) && IsRedirectAllowed(redirectUrl.Value))
            Response.Redirect(redirectUrl.Value, true);
          else
            message.Value = "Success";
        }
      }
      else
      {
        Global.Log.WarnFormat("Login failed for user {0}: {1}", Request.Form["username"].Trim(), sess.LoginStatus);
        message.Value = sess.LoginStatus;
      }
    }

    protected void DoUpdatePassword(global::ServiceStack.JsonServiceClient sso)
    {
      // A temporary password signs in without the cookie; its session waits in the session state and comes first,
      // since a cookie left by an earlier sign-in in this browser may be another user's.
      HttpCookie ssoCookie = Session["session"] is Wellato.SSO.Session pending
        ? new HttpCookie("SSOSession", pending.SessionId.ToString()) { Domain = domain, Path = "/", Expires = pending.SessionExpiration } : Request.Cookies["SSOSession"];

      // Returns without a message when no session is found or its value is empty or Guid.Empty.
      if (ssoCookie != null && !string.IsNullOrEmpty(ssoCookie.Value) && ssoCookie.Value != Guid.Empty.ToString())
      {
        SSOResponse ssr;
        try
        {
          ssr = sso.Put<SSOResponse>(new UpdatePassword
          {
            ApplicationId = (sig == null ? Global.SSOApp.Id : sig.SigningId),
            Credentials = new PasswordCredentials
            {
              UserId = Request.Form["username"],
              NewPassword = Request.Form["updatePassword1"]
            },
            SessionId = ssoCookie.Value
          });

          // On success the cookie is written with the session the update ran under. When that
          // session came from session state, this is the first time the browser receives it.
          if (ssr.Status == SSOStatus.Success)
          {
            // make sure that our session cookie is not updated here
            Response.Cookies.Add(ssoCookie);

            if (!string.IsNullOrEmpty(redirectUrl.Value) && IsRedirectAllowed(redirectUrl.Value))
              Response.Redirect(redirectUrl.Value, false);
          }
          else
          {
            // The service's own message is shown when the status is anything but Success.
            message.Value = ssr.Message;
          }
        }
        catch (Exception ex)
        {
          Global.Log.Error(String.Format("An error occurred trying to update password for user {0}", Request.Form["username"]), ex);
          message.Value = "An error occurred while updating your password";
        }
      }
    }

    /// <summary>
    /// Always identifies itself with Global.SSOApp.Id, even when the caller sent a signature.
    /// </summary>
    protected void DoForgotPassword(global::ServiceStack.JsonServiceClient sso)
    {
      try
      {
        // First asks for a reset code. On success the service message becomes the instructions and
        // the Reset form opens.
        SSOResponse ssr = sso.Get<SSOResponse>
        (new PasswordResetCode
        {
          ApplicationId = Global.SSOApp.Id,
          UserId = Request.Form["email"]
        });

        if (ssr.Status == SSOStatus.Success)
        {
          instructions.InnerText = ssr.Message;
          activeForm.Value = LoginForms.Reset.ToString();
        }
        else
        {
          // As a fallback, fetches the user's security question, which becomes the instructions.
          // An empty answer means no recovery route exists.
          string question =
          sso.Get<string>(new PasswordChallenge
          {
            ApplicationId = Global.SSOApp.Id,
            UserId = Request.Form["email"]
          });

          if (!string.IsNullOrEmpty(question))
          {
            instructions.InnerText = question;
            activeForm.Value = LoginForms.Reset.ToString();
          }
          else
            message.Value = "An error occurred trying to retrieve your password recovery options. Please contact the site administrator for assistance.";
        }
      }
      catch (Exception ex)
      {
        Global.Log.Error("An error occurred trying to get user's passowrd reset info", ex);
        message.Value = "An error occurred trying to retrieve your password recovery options. Please contact the site administrator for assistance.";
      }
    }

    protected void DoResetPassword(global::ServiceStack.JsonServiceClient sso)
    {
      try
      {
        // The user name is sent both inside the credentials and at the top level. The service
        // message is shown whatever its status.
        SSOResponse ssr = sso.Put
        (new ResetPassword
        {
          Credentials = new PasswordCredentials 
          {
            UserId = Request.Form["userName"].Trim(),
            NewPassword = Request.Form["newPassword"].Trim(),
            ResetToken = Request.Form["resetToken"].Trim()
          },
          UserId = Request.Form["userName"].Trim(),
          ApplicationId = Global.SSOApp.Id
        });

        message.Value = ssr.Message;
      }
      catch (Exception ex)
      {
        Global.Log.Error(String.Format("An error occurred trying to reset password for user {0}", Request.Form["userName"].Trim()), ex);
        message.Value = "An error occured trying to reset your pasword. Please contact the site administrator for assistance.";
      }
    }

    protected void DoRegisterUser()
    {
      if (Page.IsValid)
      {
        // Re-reads the Authorization header instead of using sig, and keeps it only if the
        // application's trust list names its SigningId.
        Signature supersig = CSSOAuth.GetSignatureFromAuthHeader(Request.Headers["Authorization"]);

        var sso = new JsonServiceClient(Global.SSOEndpoint);
        if (supersig != null)
        {
          // The trust lookup is signed by the application itself, because the caller's signature
          // has not been accepted yet.
          sso.RequestFilter = delegate(HttpWebRequest httpReq)
          {
            httpReq.Headers.Add(HttpRequestHeader.Authorization, CSSOAuth.CreateAuthHeader(Global.SSOApp));
          };

          string[] trustList = null;
          try
          {
            trustList = sso.Get<string[]>(new GetTrusts { ApplicationId = Global.SSOApp.Id });
          }
          catch (Exception ex)
          {
            Global.Log.Error("An error occurred trying to get the trusted applications", ex);
          }

          // Without the list no application is trusted, and the site signs itself.
          if (trustList == null || !trustList.Contains(supersig.SigningId))
            supersig = null;
        }

        // Replaces the first filter. GetAuthHeader signs with the caller when trusted, and with
        // the application when supersig was cleared or absent.
        sso.RequestFilter = delegate(HttpWebRequest httpReq)
        {
          httpReq.Headers.Add(HttpRequestHeader.Authorization, this.GetAuthHeader(supersig));
        };

        RegistrationResponse regResult = null;
        try
        {
          RegisterUser reg = new RegisterUser
          {
            ApplicationId = Global.SSOApp.Id,
            UserId = Request["emailUserRegistration"].Trim(),
            Profile = new UserProfile
            {
              Email = Request.Form["emailUserRegistration"].Trim(),
              FirstName = Request.Form["firstName"].Trim(),
              LastName = Request.Form["lastName"].Trim(),
              Password = Request.Form["passwordUserRegistration"].Trim(),
              PasswordResetQuestion = Request.Form["passwordQuestion"].Trim(),
              PasswordResetAnswer = Request.Form["passwordAnswer"].Trim(),
              CellPhoneNumber = Request.Form["mobileNumber"].Trim(),
              ExtProfileId = DBNull.Value.ToString(),
              ExtProfileSource = Global.SSOApp.Id
            }
          };

          regResult = sso.Post<RegistrationResponse>(reg);
          // A missing form field makes Trim throw, which lands in the catch below and shows the
          // generic message.
          messageUserRegistration.InnerText = regResult.Message;
        }
        catch (Exception ex)
        {
          Global.Log.Error(String.Format("An error occurred trying to register user {0}", Request.Form["emailUserRegistration"]), ex);
          messageUserRegistration.InnerText = "An error occurred while registering you. Please contact the site administrator for assistance.";
        }
      }
    }
  }
}
