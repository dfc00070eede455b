/*
 * Reports a tax classification code table version to the back-end: Do hands the data to a new
 * thread, which posts it as JSON to the autoupdate/bmbbh endpoint under the configured base URL
 * and only logs the outcome.
 */
using Newtonsoft.Json;
using System;
using System.Threading;
using peldavik.windows.dzfp.Common.Helpers;
using peldavik.windows.dzfp.Net.Rest;

namespace peldavik.windows.dzfp.BillingAssistant
{
    struct TBSSFLBM_DATA
    {
        [JsonProperty("corpId")]
        public string corpId { get; set; }

        [JsonProperty("tax_mech_code")]
        public string tax_mech_code { get; set; }

        [JsonProperty("bmbbh")]
        public string bmbbh { get; set; }

        [JsonProperty("nsrsbh")]
        public string nsrsbh { get; set; }

        [JsonProperty("orgCode")]
        public string orgCode { get; set; }
    }

    class TBSSFLBM
    {
        public void Do(TBSSFLBM_DATA data)
        {
            // Do returns at once with no result, so the caller learns nothing of success or
            // failure.
            Thread t = new Thread(() => { _Do(data); });
            t.Start();
        }

        private void _Do(TBSSFLBM_DATA data)
        {
            try
            {
                string url = $"{AppConfigHelper.GetInstance().GetBaseUrl()}" +
                             "/bd/privateapi/taxmech/autoupdate/bmbbh";
                string json = JsonConvert.SerializeObject(data);

                CommonResponse<object> res = NetHelper.HttpWebRequestByPost<object>(url, json);
                // The response message is written with TraceError even when the call succeeds, so
                // every report leaves a log entry.
                System.Diagnostics.Trace.TraceError($"TBSSFLBM.Do: Data:{json} Msg:{res.Msg}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.TraceError("TBSSFLBM.Do:" + ex.Message + " StackTrace:" + ex.StackTrace
                                                    + " InnerException:" + ex.InnerException);
            }
        }
    }
}
