/*
 * Wraps application web endpoints for design files (binding, backup, tree and version queries,
 * deletion, locking and real-time sync state) and for creating shared light-model links. DesignApi
 * reads its ApiCall from Acs.AppApiCall and is reached through its static Current.
 * RalnonoAlbedorToLightWeightApi instead takes the ApiCall in its constructor. Each method builds
 * a query or body and returns the CallResult unchanged.
 */
using RalnonoModel.DesignFile;
using AlbeDor;
using Newtonsoft.Json.Linq;

namespace AlbeDor.WebCore
{
    /// <summary>
    /// 对接WebAPI
    /// </summary>
    public class DesignApi : IDesignApi
    {
        /// <summary>
        /// Shared instance; it captures Acs.AppApiCall when the type is first used.
        /// </summary>
        public static DesignApi Current = new DesignApi();

        /// <summary>
        /// Each instance reads Acs.AppApiCall when constructed, so an instance made after that
        /// property changes uses the new value.
        /// </summary>
        ApiCall apiCall = Acs.AppApiCall;

        public CallResult BindDesignFile(object obj)
        {
            return apiCall.Post<CallResult>("/api/designfile/BindDesignFile", null, obj);
        }

        /// <summary>
        /// 备份设计文件到服务器已绑定的设计文件上
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public CallResult BackupDesignFile(object obj)
        {
            return apiCall.Post<CallResult>("/api/designfile/BackupDesignFile", null, obj);
        }

        public CallResult QueryTree(string folderId, string phaseId, string majorCode, string verType)
        {
            // The four filters travel as query parameters named after the anonymous object's
            // properties.
            return apiCall.Get<CallResult>("/api/designfile/QueryTree", new { folderId, phaseId, majorCode, verType });
        }

        public CallResult GetFileVerList(string logicId)
        {
            return apiCall.Get<CallResult>("/api/designfile/GetFileVerList", new { logicId });
        }
        /// <summary>
        /// 删除设计文件
        /// </summary>
        /// <param name="design"></param>
        /// <returns></returns>
        public CallResult DeleteDesign(DesignFile design)
        {
            // The DesignFile object itself is the body; no fields are picked out here.
            return apiCall.Post<CallResult>("/api/designfile/DeleteDesign", null, design);
        }

        /// <summary>
        /// 更改设计文件锁定状态
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public CallResult ChangeLock(object obj)
        {
            return apiCall.Post<CallResult>("/api/designfile/ChangeLock", null, obj);
        }

        /// <summary>
        /// 设置实时同步状态
        /// </summary>
        /// <param name="designId"></param>
        /// <param name="isRealTime"></param>
        /// <returns></returns>
        public CallResult SetRealTimeMode(string designId, bool isRealTime)
        {
            // Both values go in the query with an empty body; isRealTime interpolates as True or
            // False, and designId is inserted unescaped.
            string qs = $"designId={designId}&isRealTime={isRealTime}";
            return apiCall.Post<CallResult>("/api/designfile/SetRealTimeMode", qs, null);
        }

        /// <summary>
        /// 获取实时同步状态
        /// </summary>
        /// <param name="designId"></param>
        /// <returns></returns>
        public CallResult GetRealTimeState(string designId)
        {
            string qs = $"designId={designId}";
            return apiCall.Get<CallResult>("/api/designfile/GetRealTimeState", qs);
        }

        public CallResult ShareLightModelForm(string StoreId)
        {
            JObject form = new JObject();
            form.Add("StoreId", StoreId);
            // This overload always sends PrjId as an empty string.
            form.Add("PrjId", "");
            return apiCall.Post<CallResult>("/api/sharelightmodel/CreateShareLightModel", null, form);
        }
    }

    /// <summary>
    /// 对接WebAPI
    /// </summary>
    public class RalnonoAlbedorToLightWeightApi
    {
        public static RalnonoAlbedorToLightWeightApi Current;

        /// <summary>
        /// The initializer runs first and the constructor then replaces the value with the passed
        /// ApiCall, so Acs.AppApiCall is read but not kept.
        /// </summary>
        ApiCall apiCall = Acs.AppApiCall;
        public RalnonoAlbedorToLightWeightApi(ApiCall apiCall)
        {
            this.apiCall = apiCall;
        }

        public CallResult ShareLightModelForm(string StoreId)
        {
            JObject form = new JObject();
            form.Add("StoreId", StoreId);
            form.Add("PrjId", "");
            return apiCall.Post<CallResult>("/api/sharelightmodel/CreateShareLightModel", null, form);
        }

        public CallResult ShareLightModelForm2(string StoreId, string prjId, string prjName, string UserId, string UserName, string logicId = "")
        {
            JObject form = new JObject();
            form.Add("StoreId", StoreId);
            // These keys differ in case from the PrjId used by ShareLightModelForm, and they go to
            // a different endpoint, CreateShareLightModel2.
            form.Add("prjId", prjId);
            form.Add("prjName", prjName);
            form.Add("UserId", UserId);
            form.Add("UserName", UserName);
            // A null logicId is sent as an empty string; the other arguments are added as given.
            form.Add("logicId", logicId ?? string.Empty);
            return apiCall.Post<CallResult>("/api/sharelightmodel/CreateShareLightModel2", null, form);
        }
    }
}
