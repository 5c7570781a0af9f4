/*
 * Sends folder queries and folder creation to the application server through a shared instance.
 */
using AcsModel.System;
using System.Net.Http;

namespace AlbeDor.WebCore
{
	public class FolderApi : IFolderApi
	{
        /// <summary>
        /// Current is created in the static constructor and can be reassigned. Each instance takes
        /// Acs.AppApiCall as it is when that instance is constructed.
        /// </summary>
        public static FolderApi Current;
        private ApiCall apiCall=Acs.AppApiCall;

        static FolderApi()
        {
            Current = new FolderApi();
        }

        public CallResult QueryListByPhaseId(string phaseId, string verType)
        {
            return apiCall.Get<CallResult>("/api/folder/QueryListByPhaseId", new { phaseId = phaseId, verType = verType });
        }

        public CallResult CreateFolder(object obj)
        {
            return apiCall.Post<CallResult>("/api/folder/CreateFolder", null, obj);
        } 
    }
}
