/*
 * Anonymous endpoints that do locale-aware currency arithmetic on query-string values. Each reads
 * its inputs plus a culture name L, parses the values with NumberStyles.Currency in that culture,
 * computes in decimal and formats the result with the same culture. Any failure, such as an
 * unknown culture name or an unparsable value, is logged and answered with the plain string "0".
 */
using System;
using System.Globalization;

using System.Web;
using System.Web.Mvc;

using MqCenCore;
using MqUtilsNET;

namespace ServiceCensusCore.Controllers
{
    public class VNMathCalcController : Controller
    {
        #region Controller Methods

        #region Currency
        [AllowAnonymous]
        public string APlusB_Curr()
        {
            try
            {
                decimal valA = 0;
                decimal valB = 0;

                string varA = MqCenUtils.IfNull(Request.QueryString.Get("V1"));
                string varB = MqCenUtils.IfNull(Request.QueryString.Get("V2"));
                string locale = MqCenUtils.IfNull(Request.QueryString.Get("L"));

                MqEventLog.LogInformation("APlusB_Curr: val1=" + varA + "; val2=" + varB + "; locale=" + locale);

                // The same culture is used for parsing and formatting, so separators round-trip in
                // the caller's locale.
                CultureInfo cultureLoc = new CultureInfo(locale);

                MqEventLog.LogInformation("APlusB_Curr: cultureLoc=" + cultureLoc.DisplayName);

                //Parse the currency value based on the locale
                if (varA != "")
                {
                    // Currency style accepts the culture's currency symbol and group separators;
                    // with "en-US", "$1,234.50" parses to 1234.50. A missing value stays 0.
                    valA = decimal.Parse(varA, System.Globalization.NumberStyles.Currency, cultureLoc);
                }
                if (varB != "")
                {
                    valB = decimal.Parse(varB, System.Globalization.NumberStyles.Currency, cultureLoc);
                }

                // Example with "en-US": V1 "$1.50" and V2 "$2.25" give 3.75, returned as "3.75";
                // the formatted result carries no currency symbol.
                decimal calc = valA + valB;

                MqEventLog.LogInformation("APlusB_Curr returning " + calc.ToString(cultureLoc));
                return calc.ToString(cultureLoc);

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                return ("0");
            }
        }

        [AllowAnonymous]
        public string ATimesB_Curr()
        {
            try
            {
                decimal val = 0;

                // The quantity is read as an integer through IfNullL and is not parsed with the
                // culture.
                int qty = MqCenUtils.IfNullL(Request.QueryString.Get("Q"));
                string varVal = MqCenUtils.IfNull(Request.QueryString.Get("V"));
                string locale = MqCenUtils.IfNull(Request.QueryString.Get("L"));

                MqEventLog.LogInformation("ATimesB_Curr: qty=" + qty + "; val=" + varVal + "; locale=" + locale);
                CultureInfo cultureLoc = new CultureInfo(locale);

                MqEventLog.LogInformation("ATimesB_Curr: cultureLoc=" + cultureLoc.DisplayName);

                //Parse the currency value based on the locale
                if (varVal != "")
                {
                    val = decimal.Parse(varVal, System.Globalization.NumberStyles.Currency, cultureLoc);
                }

                // Example with "en-US": Q 3 and V "$2.50" give 7.50, returned as "7.50".
                decimal calc = qty * val;

                MqEventLog.LogInformation("ATimesB_Curr returning " + calc.ToString(cultureLoc));
                return calc.ToString(cultureLoc);

            }
            catch (Exception e)
            {
                MqEventLog.LogError(e);
                return ("0");
            }

        }
        #endregion

        #endregion
    }
}
