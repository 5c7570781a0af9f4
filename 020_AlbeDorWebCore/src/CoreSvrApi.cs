using AlbeDor;
using Newtonsoft.Json.Linq;
using System.Net.Http;

namespace AlbeDor.WebCore
{
    /// <summary>
    /// Thin client over the core backend service: every method sends one request through the shared
    /// core ApiCall and hands the CallResult back unchanged, so error handling is left to callers.
    /// </summary>
    public class CoreSvrApi
    {
        /// <summary>
        /// Shared instance; it is created once, on first use of the type, and keeps the ApiCall it
        /// captured then.
        /// </summary>
        public static CoreSvrApi Current = new CoreSvrApi();

        /// <summary>
        /// Taken from Acs.CoreApiCall when the instance is built, so a later change to that
        /// property does not reach existing instances.
        /// </summary>
        ApiCall apiCall = Acs.CoreApiCall;


        public CoreSvrApi()
        {
        }

        public CallResult GetModuleByKey(string key)
        {
            // The key is joined into the query string as given, with no escaping, so characters
            // such as '&' or '=' in it would change the query.
            CallResult result = apiCall.Get<CallResult>("/api/moduleDefine/QueryByKey", "key=" + key);
            return result;
        }

        public CallResult DoModuleTrial(JObject obj)
        {
            CallResult result = apiCall.Post<CallResult>("/api/moduleTrial/Create", null, obj);
            return result;
        }
        #region company
        public CallResult RegisterCompany(JObject obj)
        {
            CallResult result = apiCall.Post<CallResult>("/api/company/RegisterByUser", null, obj);
            return result;
        }

        public CallResult QueryMyCompanys(JObject obj)
        {
            CallResult result = apiCall.Post<CallResult>("/api/company/QueryMyCompanys", null, obj);
            return result;
        }
        #endregion

        public CallResult GetMyModuleAuthBlacklist()
        {
            // An empty query string means no parameters are sent; the list is scoped by the
            // caller's session.
            var result = apiCall.Get<CallResult>("/api/authBlacklist/QueryMyList", string.Empty);
            return result;
        }

        public CallResult GetUserBuildLibraryTree()
        {
            var result = apiCall.Get<CallResult>("/api/buildLibrary/GetUserBuildLibraryTree", string.Empty);
            return result;
        }

        public CallResult GetUserBuildFiles()
        {
            var result = apiCall.Get<CallResult>("/api/buildLibrary/GetUserBuildFiles", string.Empty);
            return result;
        }

        public CallResult GetComponentCatalogTree(string sourceType = null, string catalogId = null, string companyId = null, string userId = null, string accountId = null)
        {
            // Parameters go as an anonymous object, so every property is handed to ApiCall,
            // including those left null.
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

        /// <summary>
        /// All filters are optional; catalogId, folderId and the identity fields together narrow
        /// the item query.
        /// </summary>
        public CallResult QueryComponentItems(string catalogId = null, string folderId = null, string sourceType = null,
            string majorCode = null, string keyword = null, string companyId = null, string userId = null, string accountId = null)
        {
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
            // GetBinary is used in place of Get<CallResult> because the response is a package
            // file, not JSON.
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

        /// <summary>
        /// The "Manage" queries back the administration screens, separate from the browsing queries
        /// above.
        /// </summary>
        public CallResult QueryManageComponentCatalogs(string sourceType = null)
        {
            var result = apiCall.Get<CallResult>("/api/componentCatalog/QueryManageCatalogs", new
            {
                sourceType
            });
            return result;
        }

        public CallResult AddComponentCatalog(JObject obj)
        {
            // Catalog, folder, item, version, policy and entitlement edits all post the caller's
            // JObject as the body and send no query string.
            var result = apiCall.Post<CallResult>("/api/componentCatalog/AddCatalog", null, obj);
            return result;
        }

        public CallResult UpdateComponentCatalog(JObject obj)
        {
            var result = apiCall.Post<CallResult>("/api/componentCatalog/UpdateCatalog", null, obj);
            return result;
        }

        public CallResult DeleteComponentCatalog(JObject obj)
        {
            var result = apiCall.Post<CallResult>("/api/componentCatalog/DeleteCatalog", null, obj);
            return result;
        }

        public CallResult QueryComponentFolders(string catalogId)
        {
            var result = apiCall.Get<CallResult>("/api/componentCatalog/QueryFolders", new
            {
                catalogId
            });
            return result;
        }

        public CallResult AddComponentFolder(JObject obj)
        {
            var result = apiCall.Post<CallResult>("/api/componentCatalog/AddFolder", null, obj);
            return result;
        }

        public CallResult UpdateComponentFolder(JObject obj)
        {
            var result = apiCall.Post<CallResult>("/api/componentCatalog/UpdateFolder", null, obj);
            return result;
        }

        public CallResult DeleteComponentFolder(JObject obj)
        {
            var result = apiCall.Post<CallResult>("/api/componentCatalog/DeleteFolder", null, obj);
            return result;
        }

        /// <summary>
        /// catalogId has no default, so callers must always name the catalog whose items are
        /// listed.
        /// </summary>
        public CallResult QueryManageComponentItems(string catalogId, string folderId = null, string majorCode = null,
            string keyword = null, string status = null)
        {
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
            var result = apiCall.Post<CallResult>("/api/componentCatalog/AddItem", null, obj);
            return result;
        }

        public CallResult UpdateComponentItem(JObject obj)
        {
            var result = apiCall.Post<CallResult>("/api/componentCatalog/UpdateItem", null, obj);
            return result;
        }

        public CallResult DeleteComponentItem(JObject obj)
        {
            var result = apiCall.Post<CallResult>("/api/componentCatalog/DeleteItem", null, obj);
            return result;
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
            var result = apiCall.Post<CallResult>("/api/componentCatalog/AddVersion", null, obj);
            return result;
        }

        public CallResult UpdateComponentVersion(JObject obj)
        {
            var result = apiCall.Post<CallResult>("/api/componentCatalog/UpdateVersion", null, obj);
            return result;
        }

        public CallResult DeleteComponentVersion(JObject obj)
        {
            var result = apiCall.Post<CallResult>("/api/componentCatalog/DeleteVersion", null, obj);
            return result;
        }

        /// <summary>
        /// Any mix of catalogId, componentItemId and permission may be left null to widen the
        /// query.
        /// </summary>
        public CallResult QueryComponentPolicies(string catalogId = null, string componentItemId = null, string permission = null)
        {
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
            var result = apiCall.Post<CallResult>("/api/componentCatalog/AddPolicy", null, obj);
            return result;
        }

        public CallResult UpdateComponentPolicy(JObject obj)
        {
            var result = apiCall.Post<CallResult>("/api/componentCatalog/UpdatePolicy", null, obj);
            return result;
        }

        public CallResult DeleteComponentPolicy(JObject obj)
        {
            var result = apiCall.Post<CallResult>("/api/componentCatalog/DeletePolicy", null, obj);
            return result;
        }

        /// <summary>
        /// componentItemId is required; the identity fields select whose entitlements are returned.
        /// </summary>
        public CallResult QueryComponentEntitlements(string componentItemId, string companyId = null, string userId = null, string accountId = null)
        {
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
            var result = apiCall.Post<CallResult>("/api/componentCatalog/AddEntitlement", null, obj);
            return result;
        }

        public CallResult UpdateComponentEntitlement(JObject obj)
        {
            var result = apiCall.Post<CallResult>("/api/componentCatalog/UpdateEntitlement", null, obj);
            return result;
        }

        public CallResult DeleteComponentEntitlement(JObject obj)
        {
            var result = apiCall.Post<CallResult>("/api/componentCatalog/DeleteEntitlement", null, obj);
            return result;
        }
        
        public CallResult DownloadFile(string sysStoreId)
        {
            // Unlike every other route here, this path has no leading slash.
            CallResult result = apiCall.GetBinary("api/download/DownloadFile", new { sysStoreId });
            return result;
        }
    }
}
