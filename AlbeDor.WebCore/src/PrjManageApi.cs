/*
 * Sends project and phase queries and a phase extension-text update to the app server, returning
 * the raw CallResult. One shared instance is exposed as Current, and its client is taken from
 * Acs.AppApiCall once, when that instance is built.
 */
using Newtonsoft.Json.Linq;
using System;

namespace AlbeDor.WebCore
{
    public class PrjManageApi: IPrjManageApi
    {
        public static PrjManageApi Current;
        static PrjManageApi() 
        {
            Current = new PrjManageApi();
        }

        private ApiCall apiCall = Acs.AppApiCall;

        public CallResult ReadProject(string id)
        {
            return apiCall.Get<CallResult>("/api/prjmaint/ReadProject", new { id = id });
        }

        public CallResult ReadPhase(String id)
        {
            return apiCall.Get<CallResult>("/api/prjmaint/GetPhaseById", new { id = id });
        }

        public CallResult GetPrjPhaseByCompanyId(String companyId)
        {
            return apiCall.Get<CallResult>("/api/prjmaint/GetPrjPhaseByCompanyId", new { companyId = companyId });
        }

        public CallResult UpdatePhaseExtText(string phaseId, string extJsonText)
        {
            // The body carries phaseId and extJsonText as two string fields, so extJsonText is
            // sent as text, not as parsed JSON.
            JObject obj = new JObject();
            obj.Add("phaseId", phaseId);
            obj.Add("extJsonText", extJsonText);
            return apiCall.Post<CallResult>("/api/prjmaint/UpdatePhaseExtText", null, obj);
        }

        public CallResult IsPrjManager(String companyId)
        {
            String arg = "companyId=" + companyId;
            return apiCall.Get<CallResult>("/api/prjmaint/IsPrjManager", arg);
        }
    }
}
