/*
 * Signs in a user who was authenticated elsewhere. The constructor opens a trusted service session
 * from the service logon info file. SignIn checks the user name against that session's accounts
 * and, if the automatic-account setting is yes, creates a missing account. It then builds a signed
 * query string for the logon, linked to a view when the request names one. GetDefaultLogonURL is a
 * static helper that needs no session.
 */
using MqCenCore;
using MqUtilsNET;
using System;
using System.CodeDom;
using System.Linq;
using System.Text;
using System.Web;

namespace ServiceCensusCore
{
    public partial class ExternalLogon
    {
        public const string QS_IS_VALID_USER = "ValidUser";
        public const string QS_LOGON_TYPE = "LogonType";
        public const string QS_USER_NAME = "UserName";
        public const string QS_SIGNATURE = "Sig";

        private HttpRequestBase _request = null;
        /// <summary>
        /// The session is opened per instance and stays open until the finalizer runs.
        /// </summary>
        public ExternalLogon(HttpRequestBase request)
        {
          _request = request;
          _session = new MqCensusSessionCore();
          VNLogonInfoFile logInfo = new VNLogonInfoFile(VNLogonInfoFile.GetServiceLogonInfoFile());
          _session.OpenTrustedSession(logInfo.User, logInfo.CenSessionFile, MqCenCore.Database.AuthenticationCode); 
        }  
        /// <summary>
        /// This runs on the finalizer thread at a time the garbage collector chooses, so the
        /// session stays open until then. Errors are logged here because an exception leaving a
        /// finalizer would end the process.
        /// </summary>
        ~ExternalLogon()
        {
          try
          {
            if (_session != null) { _session.CloseSession(); }
          }
          catch (Exception ex)
          {
            MqEventLog.LogError(ex);
          }
        }
        
        public bool SignIn(ExternalLogonInfo logonInfo, out string urlQryStrForLogon)
        {
          // logonInfo.UserAccount must not be null, since its Email is read before any check.
          MqEventLog.LogInformation("ExternalLogon.SignIn, " + String.Concat("User name: ", logonInfo.UserName, ", Email: ", logonInfo.UserAccount.Email), MqEventLog.EventLogLevel.NoMultimedia, "SignIn");
          //***
          bool valid = false;

          // This stands for every failure path, including a blank user name: "ValidUser=0&".
          urlQryStrForLogon = QS_IS_VALID_USER + "=" + 0 + "&";

          if (!string.IsNullOrWhiteSpace(logonInfo.UserName))
          {
            valid = IsValidUser(logonInfo.UserName);
            if (!valid)
            {
              //** Create it if it does not exist
              if(_session.Settings.GetSettingValueYN(ConfigurationItemManager.Setting.Create_automatic_user_account_YN) == MqUtilsNET.YesNo.Values.YES_SETTING)
              {
                UserAccountManager manager = new UserAccountManager(_session);
                int newUserID = manager.CreateUser(logonInfo.UserAccount, true, UserAccountManager.ValidateConditions.UserEmailExists);
                valid = (newUserID > 0);
              }
            }
       
            if (valid)
            {
              // Every pair ends in '&'. For user "ann" the result is
              // "LogonType=n&UserName=ann&ValidUser=1&Sig=…&", with n the int value of
              // HttpMenu.LogonType.EXTERNAL.
              StringBuilder qs= new StringBuilder();
              qs.Append(QS_LOGON_TYPE + "=" + (int)HttpMenu.LogonType.EXTERNAL + "&");
              qs.Append(QS_USER_NAME + "=" + MqUtilsNET.MqCenUtils.URLEncode(logonInfo.UserName) + "&");
              qs.Append(QS_IS_VALID_USER + "=" + 1 + "&");
              LogonSignatureValidator sigValidator = new LogonSignatureValidator();
              // The signature is generated from the incoming request and URL-encoded before it is
              // appended.
              qs.Append(QS_SIGNATURE + "=" + MqUtilsNET.MqCenUtils.URLEncode(sigValidator.Generate(_request, true, true, "", 0)) + "&");
              urlQryStrForLogon = qs.ToString();

              // When the request names a view that GetView finds, BuildQSLinkToView rewrites the
              // query string; otherwise the signed string stands as built.
              WebViewURL urlView = new WebViewURL(_request);
              WebView view = urlView.GetView(_session);
              if (view != null)
              {
                urlQryStrForLogon = urlView.BuildQSLinkToView(urlQryStrForLogon, view);
              }
            }
          }

          MqEventLog.LogInformation("ExternalLogon.SignIn, " + "ret:"+ valid +", URL Query String For Logon: " + urlQryStrForLogon, MqEventLog.EventLogLevel.NoMultimedia, "SignIn");

          return valid;
        }
    
        private bool IsValidUser(string userName)
        {
          bool valid = false;
          int userId = 0;

          try
          {
            // Any user id above zero counts as an existing user. Zero, a negative id or an
            // exception all give false, and the exception is logged.
            userId = UserAccount.GetUserID(userName, _session);
            if (userId > 0)
            {
              valid = true;
            }
            MqEventLog.LogInformation("ExternalLogIn.IsValidUser, " + "UserID is valid: " + valid + ", UserID: " + userId, MqEventLog.EventLogLevel.NoMultimedia, "IsValidUser");
 
          }
          catch (Exception ex)
          {
              MqEventLog.LogError(ex);
          }
          return valid;

        }

        public static string GetDefaultLogonURL(HttpRequestBase request)
        {
          // mob is carried over only when it has a value: a request for /app/x with mob=1 gives
          // "/app/logon.asp?mob=1&".
          string mobile = MqCenUtils.IfNull(request.QueryString.Get("mob"));
          if (!string.IsNullOrEmpty(mobile))
          {
            mobile = "mob=" + mobile + "&";
          }
          // Index 1 is the first path segment, since Path begins with "/"; a root path "/" yields
          // an empty segment and "//logon.asp?".
          return "/" + request.Path.Split('/')[1] + "/logon.asp?" + mobile;
        }
    }
}
