/*
 * Wraps core-server web endpoints as one synchronous method each, covering module lookup and
 * trial, company registration, build library reads, and the component catalog with its catalogs,
 * folders, items, versions, policies and entitlements. Every method hands a path and either a
 * query or a body to the shared apiCall field and returns the CallResult it gets back unchanged,
 * with no checks or retries here. Reads go through Get, writes go through Post with a null query
 * and a JObject body, and the package and file downloads go through GetBinary.
 */
using AlbeDor;
using Newtonsoft.Json.Linq;
using System.Net.Http;

namespace AlbeDor.WebCore
{
    public class CoreSvrApi
    {
        /// <summary>
        /// Built once when the type is first used, so it holds whichever Acs.CoreApiCall existed at
        /// that moment; the field is writable, so callers can replace the instance.
        /// </summary>
        public static CoreSvrApi Current = new CoreSvrApi();

        /// <summary>
        /// Taken from Acs.CoreApiCall when the instance is built, so a later change to that
        /// property does not reach existing instances.
        /// </summary>
        ApiCall apiCall = Acs.CoreApiCall;


        /// <summary>
        /// Takes no arguments; the only setup is the apiCall field initializer, so a new instance
        /// picks up the current Acs.CoreApiCall.
        /// </summary>
        public CoreSvrApi()
        {
        }

        public CallResult GetModuleByKey(string key)
        {
            // The query string is built by plain concatenation, so key is sent exactly as given;
            // for example, key "abc" yields "key=abc".
            CallResult result = apiCall.Get<CallResult>("/api/moduleDefine/QueryByKey", "key=" + key);
            return result;
        }

        public CallResult DoModuleTrial(JObject obj)
        {
            // The second Post argument is the query string and is null here; obj goes as the
            // request body.
            CallResult result = apiCall.Post<CallResult>("/api/moduleTrial/Create", null, obj);
            return result;
        }
        #region company
        public CallResult RegisterCompany(JObject obj)
        {
            // All input travels in the posted obj; nothing is added to it here.
            return apiCall.Post<CallResult>("/api/company/RegisterByUser", null, obj);
        }

        public CallResult QueryMyCompanys(JObject obj)
        {
            return apiCall.Post<CallResult>("/api/company/QueryMyCompanys", null, obj);
        }
        #endregion

        public CallResult GetMyModuleAuthBlacklist()
        {
            // string.Empty picks the string-query overload of Get and sends no parameters.
            var result = apiCall.Get<CallResult>("/api/authBlacklist/QueryMyList", string.Empty);
            return result;
        }

        public CallResult GetUserBuildLibraryTree()
        {
            return apiCall.Get<CallResult>("/api/buildLibrary/GetUserBuildLibraryTree", string.Empty);
        }

        public CallResult GetUserBuildFiles()
        {
            return apiCall.Get<CallResult>("/api/buildLibrary/GetUserBuildFiles", string.Empty);
        }

        public CallResult GetComponentCatalogTree(string sourceType = null, string catalogId = null, string companyId = null, string userId = null, string accountId = null)
        {
            // The anonymous object carries the filters as query parameters named after its
            // properties; every filter is optional, and how null members are sent is left to
            // ApiCall.
            var result = apiCall.Get<CallResult>("/api/componentCatalog/GetCatalogTree", new
            {
                sourceType,
                catalogId,
                companyId,
                userId,
                accountId
            });
            return result;
        }

        public CallResult QueryComponentItems(string catalogId = null, string folderId = null, string sourceType = null,
            string majorCode = null, string keyword = null, string companyId = null, string userId = null, string accountId = null)
        {
            // Follows the same pattern as GetComponentCatalogTree, with eight optional filters
            // that include folderId, majorCode and keyword.
            var result = apiCall.Get<CallResult>("/api/componentCatalog/QueryItems", new
            {
                catalogId,
                folderId,
                sourceType,
                majorCode,
                keyword,
                companyId,
                userId,
                accountId
            });
            return result;
        }

        public CallResult GetComponentDetail(string componentItemId)
        {
            var result = apiCall.Get<CallResult>("/api/componentCatalog/GetComponentDetail", new
            {
                componentItemId
            });
            return result;
        }

        public CallResult GetComponentDownloadInfo(string componentItemId, string componentItemVersionId = null,
            string companyId = null, string userId = null, string accountId = null)
        {
            // Uses the typed Get, unlike DownloadComponentPackage, which takes the same five
            // parameters but calls GetBinary.
            var result = apiCall.Get<CallResult>("/api/componentCatalog/GetDownloadInfo", new
            {
                componentItemId,
                componentItemVersionId,
                companyId,
                userId,
                accountId
            });
            return result;
        }

        public CallResult DownloadComponentPackage(string componentItemId, string componentItemVersionId = null,
            string companyId = null, string userId = null, string accountId = null)
        {
            // GetBinary is used here instead of Get<CallResult>, yet the result is still a
            // CallResult; the optional version and owner identifiers are passed through unchanged.
            var result = apiCall.GetBinary("/api/componentCatalog/DownloadComponentPackage", new
            {
                componentItemId,
                componentItemVersionId,
                companyId,
                userId,
                accountId
            });
            return result;
        }

        public CallResult QueryManageComponentCatalogs(string sourceType = null)
        {
            // This management query takes a single optional filter, sourceType.
            var result = apiCall.Get<CallResult>("/api/componentCatalog/QueryManageCatalogs", new
            {
                sourceType
            });
            return result;
        }

        public CallResult AddComponentCatalog(JObject obj)
        {
            // Catalog, folder, item, version, policy and entitlement writes all follow this form:
            // Post with a null query and the caller's JObject as the body, with no field checks on
            // this side.
            return apiCall.Post<CallResult>("/api/componentCatalog/AddCatalog", null, obj);
        }

        public CallResult UpdateComponentCatalog(JObject obj)
        {
            return apiCall.Post<CallResult>("/api/componentCatalog/UpdateCatalog", null, obj);
        }

        public CallResult DeleteComponentCatalog(JObject obj)
        {
            return apiCall.Post<CallResult>("/api/componentCatalog/DeleteCatalog", null, obj);
        }

        public CallResult QueryComponentFolders(string catalogId)
        {
            // catalogId has no default value here, so every caller names it explicitly.
            var result = apiCall.Get<CallResult>("/api/componentCatalog/QueryFolders", new
            {
                catalogId
            });
            return result;
        }

        public CallResult AddComponentFolder(JObject obj)
        {
            return apiCall.Post<CallResult>("/api/componentCatalog/AddFolder", null, obj);
        }

        public CallResult UpdateComponentFolder(JObject obj)
        {
            return apiCall.Post<CallResult>("/api/componentCatalog/UpdateFolder", null, obj);
        }

        public CallResult DeleteComponentFolder(JObject obj)
        {
            return apiCall.Post<CallResult>("/api/componentCatalog/DeleteFolder", null, obj);
        }

        public CallResult QueryManageComponentItems(string catalogId, string folderId = null, string majorCode = null,
            string keyword = null, string status = null)
        {
            // catalogId is required in the signature, while folderId, majorCode, keyword and
            // status are optional filters.
            var result = apiCall.Get<CallResult>("/api/componentCatalog/QueryManageItems", new
            {
                catalogId,
                folderId,
                majorCode,
                keyword,
                status
            });
            return result;
        }

        public CallResult AddComponentItem(JObject obj)
        {
            return apiCall.Post<CallResult>("/api/componentCatalog/AddItem", null, obj);
        }

        public CallResult UpdateComponentItem(JObject obj)
        {
            return apiCall.Post<CallResult>("/api/componentCatalog/UpdateItem", null, obj);
        }

        public CallResult DeleteComponentItem(JObject obj)
        {
            return apiCall.Post<CallResult>("/api/componentCatalog/DeleteItem", null, obj);
        }

        public CallResult QueryComponentVersions(string componentItemId)
        {
            var result = apiCall.Get<CallResult>("/api/componentCatalog/QueryVersions", new
            {
                componentItemId
            });
            return result;
        }

        public CallResult AddComponentVersion(JObject obj)
        {
            return apiCall.Post<CallResult>("/api/componentCatalog/AddVersion", null, obj);
        }

        public CallResult UpdateComponentVersion(JObject obj)
        {
            return apiCall.Post<CallResult>("/api/componentCatalog/UpdateVersion", null, obj);
        }

        public CallResult DeleteComponentVersion(JObject obj)
        {
            return apiCall.Post<CallResult>("/api/componentCatalog/DeleteVersion", null, obj);
        }

        public CallResult QueryComponentPolicies(string catalogId = null, string componentItemId = null, string permission = null)
        {
            // All three filters are optional, so a call with no arguments passes three null
            // members.
            var result = apiCall.Get<CallResult>("/api/componentCatalog/QueryPolicies", new
            {
                catalogId,
                componentItemId,
                permission
            });
            return result;
        }

        public CallResult AddComponentPolicy(JObject obj)
        {
            return apiCall.Post<CallResult>("/api/componentCatalog/AddPolicy", null, obj);
        }

        public CallResult UpdateComponentPolicy(JObject obj)
        {
            return apiCall.Post<CallResult>("/api/componentCatalog/UpdatePolicy", null, obj);
        }

        public CallResult DeleteComponentPolicy(JObject obj)
        {
            return apiCall.Post<CallResult>("/api/componentCatalog/DeletePolicy", null, obj);
        }

        public CallResult QueryComponentEntitlements(string componentItemId, string companyId = null, string userId = null, string accountId = null)
        {
            // componentItemId is required, while companyId, userId and accountId default to null.
            var result = apiCall.Get<CallResult>("/api/componentCatalog/QueryEntitlements", new
            {
                componentItemId,
                companyId,
                userId,
                accountId
            });
            return result;
        }

        public CallResult AddComponentEntitlement(JObject obj)
        {
            return apiCall.Post<CallResult>("/api/componentCatalog/AddEntitlement", null, obj);
        }

        public CallResult UpdateComponentEntitlement(JObject obj)
        {
            return apiCall.Post<CallResult>("/api/componentCatalog/UpdateEntitlement", null, obj);
        }

        public CallResult DeleteComponentEntitlement(JObject obj)
        {
            return apiCall.Post<CallResult>("/api/componentCatalog/DeleteEntitlement", null, obj);
        }
        
        public CallResult DownloadFile(string sysStoreId)
        {
            // Fetches a stored file by sysStoreId through GetBinary, with that identifier as the
            // only query parameter.
            return apiCall.GetBinary("api/download/DownloadFile", new { sysStoreId });
        }
    }
}
