/*
 * Serves authorized JSON endpoints for a census service: lists of charges with a balance owing,
 * charge type choices and location choices, plus a POST that applies payments to charges. Each
 * action opens a trusted service session through GetSession(true), hands it to a private helper
 * that reads or updates data, and serializes or stringifies the result. Both the actions and the
 * helpers catch and log exceptions, so a failure gives an empty list, an empty string or false
 * rather than an error response. The three read actions call WebSessionProxy.OnEndRequest after
 * their helper returns.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using MqUtilsNET;
using MqCenCore;
using MqCenCore.InTouchRequestResponseEntities;

namespace ServiceCensusCore.Controllers
{
  public class InTouchController : Controller
  {
    [Authorize]
    public string Get()
    {
      // Created before the try so that a failed session open still serializes as an empty JSON
      // list.
      var fines = new List<FineResponse>();

      try
      {
        var session = GetSession(true);
        fines = GetFines(session);
        WebSessionProxy.OnEndRequest(Request);
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }

      return VNString.JSON_Serialize(fines);
    }
    /// <summary>
    /// With authorized true, opens a new trusted session as "apisvc" using the session file named
    /// in the service logon info file and the database authentication code; otherwise it takes the
    /// web session tied to the request. Every action here passes true.
    /// </summary>
    MqCenCore.MqCensusSessionCore GetSession(bool authorized)
    {
      MqCenCore.MqCensusSessionCore session = null;
      if (authorized)
      {
        MqCenCore.VNLogonInfoFile logonInfo = new MqCenCore.VNLogonInfoFile(MqCenCore.VNLogonInfoFile.GetServiceLogonInfoFile());
        session = new MqCenCore.MqCensusSessionCore();
        session.OpenTrustedSession("apisvc", logonInfo.CenSessionFile, MqCenCore.Database.AuthenticationCode);
      }
      else
      {
        session = WebSessionProxy.Get(this.Request);
      }
      return session;
    }

    [Authorize]
    public string Items()
    {
      List<FineTypeResponse> fineTypes = new List<FineTypeResponse>();

      try
      {
        var session = GetSession(true);
        fineTypes = GetFineTypes(session);
        WebSessionProxy.OnEndRequest(Request);
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }
      return VNString.JSON_Serialize(fineTypes);
    }

    [Authorize]
    public string Locations()
    {
      var locations = new List<LocationResponse>();

      try
      {
        var session = GetSession(true);
        locations = GetLocations(session);
        WebSessionProxy.OnEndRequest(Request);
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }

      return VNString.JSON_Serialize(locations);
    }

    [HttpPost]
    [Authorize]
    public string Update(ChargeUpdatesRequest request)
    {
      // Stays empty if opening the session or reading the request throws, so the caller then gets
      // an empty string instead of "True" or "False".
      string confirmMsg = "";

      try
      {
        var session = GetSession(true);
        // bool.ToString gives "True" or "False"; true means no payment was rejected.
        confirmMsg = UpdateCharges(session, request.chargeUpdates).ToString();
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }

      return confirmMsg;
    }
    private List<FineResponse> GetFines(MqCenCore.MqCensusSessionCore session)
    {
      var fineResps = new List<FineResponse>();
      try
      {
        var charges = new MoneyTransactionCollection(session);
        // Only transactions with a balance owing are loaded before conversion to the response
        // list.
        charges.Load_BalanceOwing();
        fineResps = charges.Convert<List<FineResponse>>();
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }
      return fineResps;
    }
    private List<FineTypeResponse> GetFineTypes(MqCenCore.MqCensusSessionCore session)
    {
      var fineTypesResp = new List<FineTypeResponse>();

      try
      {
        // Fine types are the choice values of the Charge_Type field in the Charges project.
        VNProject chargesProj = session.Projects.Get(VNProject.ProjTemplate.Charges);
        List<CyneZo.ChoiceValue> chargesTypeChoiceValues = chargesProj.Fields.GetField(MqCenCore.VNAction.DtsFields.Charge_Type).ChoiceValues.GetChoices();
        ChoiceListConverter converter = new ChoiceListConverter();
        fineTypesResp = converter.Convert<List<FineTypeResponse>>(chargesTypeChoiceValues);
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }
      return fineTypesResp;
    }
    private List<LocationResponse> GetLocations(MqCenCore.MqCensusSessionCore session)
    {
      var locationsResp = new List<LocationResponse>();

      try
      {
        // Locations are the choice values of the Location field in the User project.
        VNProject locationProj = session.Projects.Get(VNProject.ProjTemplate.User);
        List<CyneZo.ChoiceValue> chargesTypeChoiceValues = locationProj.Fields.GetField(MqCenCore.UserAccount.DtsFields.Location).ChoiceValues.GetChoices();
        ChoiceListConverter converter = new ChoiceListConverter();
        locationsResp = converter.Convert<List<LocationResponse>>(chargesTypeChoiceValues);
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
      }
      return locationsResp;
    }

    /// <summary>
    /// Returns false when any ApplyPayment call fails or anything throws; items whose fine id is
    /// absent, which resolve to null, or whose payment fails to convert are skipped without
    /// changing the result. An empty list returns true. Payments applied before an exception stay
    /// applied.
    /// </summary>
    private bool UpdateCharges(MqCenCore.MqCensusSessionCore session, List<ChargeUpdateRequest> chargeUpdates)
    {
      bool confirm = true;

      try
      {
        foreach (var chargeReq in chargeUpdates)
        {
          // A new collection is created and fully loaded for each update item.
          MoneyTransactionCollection charges = new MoneyTransactionCollection(session);
          charges.Load();
          if (charges.Exists(chargeReq.fineId))
          {
            MoneyTransaction charge = charges.Get(chargeReq.fineId);
            if (charge != null)
            {
              MoneyTransactionPayment payment = new MoneyTransactionPayment();
              if (payment.Convert(chargeReq))
              {
                // The Charges project is looked up again for each payment.
                if (!charge.ApplyPayment(session.Projects.Get(VNProject.ProjTemplate.Charges), payment))
                {
                  confirm = false;
                }
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        MqEventLog.LogError(ex);
        confirm = false;
      }
      return confirm;
    }
  }
}
