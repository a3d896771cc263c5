/*
 * Issues logon tokens and refreshes session timestamps against the license data store. Index
 * compares the caller value s with a fixed string, then AddLogonTokenEntry builds a LogonInfo from
 * the username and the request's security token and logs on through ViewSessionMgr, returning the
 * resulting token or an empty string. UpdateSessionStatus checks the request's security token and
 * updates the stored session's timestamp by its numeric ID. Both paths get the store from
 * GetLicDB, which reads the LicConStr global.
 */
using System;
using System.Web;
using System.Web.Mvc;
using MqUtilsNET;
using MqCenCore;

namespace ServiceCensusCore.Controllers
{
  public class LogonController : Controller
  {
    public string Index(string s, string UN)
    {
      string token = "";

      // A null or empty s leaves caller empty, which never matches the expected value.
      string caller = "";
      if (!string.IsNullOrEmpty(s))
      {
        caller = s;
      }

      if (caller == "CALLER_TOKEN_PLACEHOLDER")
      {
        string logonUsername = "";
        if (!string.IsNullOrEmpty(UN))
        {
          logonUsername = UN;
        }
        // A missing UN is passed on as an empty username.
        token = AddLogonTokenEntry(logonUsername);
      }
      else
      {
        MqEventLog.LogInformation("LogonController - Caller token doesn't match");
      }
      return token;
    }

    [HttpGet]
    public string UpdateSessionStatus(string sessionID)
    {
      // sessionID is parsed before the try, so a non-numeric value throws here instead of
      // returning "False".
      return UpdateSessionExpiration(int.Parse(sessionID)).ToString();
    }

    private string AddLogonTokenEntry(string logonUser)
    {
      string token = "";
      CyneZo.VNDataStore licDB = GetLicDB();
      if (licDB != null)
      {
        LogonInfo logonInfo = new LogonInfo();
        string accessToken = SecurityToken.Get(Request);
        logonInfo.LogonName = logonUser;
        logonInfo.Token = accessToken;

        ViewSessionMgr sessionMgr = new ViewSessionMgr();
        if (sessionMgr.Logon(licDB, logonInfo))
        {
          // The returned token is whatever logonInfo.Token holds after a successful Logon; an
          // empty one gives an empty string.
          string exToken = logonInfo.Token;
          if (!string.IsNullOrEmpty(exToken))
          {
            token = exToken;
          }
          else
          {
            MqEventLog.LogInformation("Token is empty");
          }
        }
        else
        {
          MqEventLog.LogWarning("LogonController.AddLogonTokenEntry - Failed to logon to the view session with " + logonUser);
        }
      }
      else
      {
        MqEventLog.LogWarning("LogonController.AddLogonTokenEntry - licDB is null");
      }

      return token;
    }

    private bool UpdateSessionExpiration(int sessionID)
    {
      bool status = false;

      try
      {
        ExternalLogonInfo logonInfo = new ExternalLogonInfo();
        if (SecurityToken.IsValid(Request, logonInfo))
        {
          CyneZo.VNDataStore licDB = GetLicDB();
          ViewSessionMgr sessionMgr = new ViewSessionMgr();
          LogonInfo updLogonInfo = new LogonInfo();
          // Only the ID is set; it picks the session record whose timestamp is updated.
          updLogonInfo.ID = sessionID;
          if (sessionMgr.UpdateTimestamp(licDB, updLogonInfo))
          {
            status = true;
          }
        }
        else
        {
          MqEventLog.LogInformation("Token is not valid");
        }
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }

      return status;
    }

    private CyneZo.VNDataStore GetLicDB()
    {
      // Stays null when the LicConStr global is empty, and callers receive that null.
      CyneZo.VNDataStore licDB = null;

      string licConStr = GlobalVariables.Get("LicConStr");
      if (!string.IsNullOrEmpty(licConStr))
      {
        licDB = new CyneZo.VNDataStore(licConStr, "Licenses_mdb");
        MqEventLog.LogInformation("licConStr loaded");
      }
      else
      {
        MqEventLog.LogWarning("LogonController.GetLicDB, connection string is empty.");
      }
      return licDB;
    }
  }
}
