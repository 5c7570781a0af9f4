/*
 * Forwards component-catalog requests (tree lookup, download info, package download, entitlement
 * query) to the shared CoreSvrApi.Current instance and returns its CallResult unchanged.
 */
namespace AlbeDor.Runtime
{
    public class ComponentCatalogApiClient
    {
        /// <summary>
        /// Every argument defaults to null and is passed through as given, so callers can leave out
        /// any filter they do not need.
        /// </summary>
        public AlbeDor.WebCore.CallResult GetCatalogTree(string sourceType = null, string catalogId = null, string companyId = null, string userId = null, string accountId = null)
        {
            return AlbeDor.WebCore.CoreSvrApi.Current.GetComponentCatalogTree(
                sourceType,
                catalogId,
                companyId,
                userId,
                accountId);
        }

        /// <summary>
        /// componentItemId is the only required argument; the version and identity arguments are
        /// optional and forwarded as given.
        /// </summary>
        public AlbeDor.WebCore.CallResult GetDownloadInfo(
            string componentItemId,
            string componentItemVersionId = null,
            string companyId = null,
            string userId = null,
            string accountId = null)
        {
            return AlbeDor.WebCore.CoreSvrApi.Current.GetComponentDownloadInfo(
                componentItemId,
                componentItemVersionId,
                companyId,
                userId,
                accountId);
        }

        /// <summary>
        /// Takes the same arguments as GetDownloadInfo but forwards them to the package download
        /// call.
        /// </summary>
        public AlbeDor.WebCore.CallResult DownloadPackage(
            string componentItemId,
            string componentItemVersionId = null,
            string companyId = null,
            string userId = null,
            string accountId = null)
        {
            return AlbeDor.WebCore.CoreSvrApi.Current.DownloadComponentPackage(
                componentItemId,
                componentItemVersionId,
                companyId,
                userId,
                accountId);
        }

        /// <summary>
        /// Unlike the two download methods, this takes no version argument.
        /// </summary>
        public AlbeDor.WebCore.CallResult QueryEntitlements(
            string componentItemId,
            string companyId = null,
            string userId = null,
            string accountId = null)
        {
            return AlbeDor.WebCore.CoreSvrApi.Current.QueryComponentEntitlements(
                componentItemId,
                companyId,
                userId,
                accountId);
        }
    }
}
