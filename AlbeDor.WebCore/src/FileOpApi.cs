/*
 * Wraps an ApiCall with one method per file endpoint on the server. Each method makes a single
 * request and returns the result typed as the caller asks. Get methods pass their arguments as an
 * anonymous object, and Post methods pass null followed by the payload. No method adds checks or
 * error handling of its own.
 */
using AcsModel.System;

namespace AlbeDor.WebCore
{
    public class FileOpApi
    {
        ApiCall apiCall;
        public FileOpApi(ApiCall apiCall)
        {
            this.apiCall = apiCall;
        }
       
        //============================== 文件接口 ==============================
        public CallResult QueryListByIds(string[] ids)
        {
            // The ids array itself is the payload, not wrapped in an object.
            return apiCall.Post<CallResult>("/api/FileOp/QueryListByIds", null, ids);
        }
        public CallResult GetFilePath(string storeId)
        {
            return apiCall.Get<CallResult>("/api/FileOp/GetFilePath", new { storeId = storeId });
        }
        public string GetFolderPath(string folderId)
        {
            // Unlike the other methods, this one reads the response as a plain string rather than
            // a CallResult.
            return apiCall.Get<string>("/api/FileOp/GetFolderPath", new { folderId = folderId });
        }
        public CallResult ReadStoreAndDesignById(string storeId)
        {
            return apiCall.Get<CallResult>("/api/FileOp/ReadStoreAndDesignById", new { storeId = storeId });
        }
        public CallResult CheckExistFileName(object obj)
        {
            return apiCall.Post<CallResult>("/api/fileop/CheckExistFileName", null, obj);
        }
        /// <summary>
        /// 读取存储的文件情况
        /// </summary>
        /// <param name="storeId"></param>
        /// <returns></returns>
        public CallResult ReadStore(string storeId)
        {
            return apiCall.Get<CallResult>("/api/FileOp/ReadStore", new { storeId = storeId });
        }

        //================================= 创建底图
        /// <summary>
        /// 创建文件
        /// </summary>
        /// <param name="store"></param>
        /// <returns></returns>
        public CallResult CreateFile(object store)
        {
            return apiCall.Post<CallResult>("/api/FileOp/CreateFile", null, store);
        }
        public CallResult SaveFileStore(FileStore store)
        {
            return apiCall.Post<CallResult>("/api/FileOp/SaveFileStore", null, store);
        }
        public CallResult SaveUploadFile(FileStore store)
        {
            // Unlike SaveFileStore, this wraps the store in an object with a store property and
            // calls the upload route instead of FileOp.
            return apiCall.Post<CallResult>("/api/upload/SaveUploadFile", null, new { store = store });
        }
        /// <summary>
        /// 读取存储的文件情况
        /// </summary>
        /// <param name="storeIds"></param>
        /// <returns></returns>
        public CallResult ReadStores(string[] storeIds)
        {
            // Like QueryListByIds, this sends the array itself as the payload.
            return apiCall.Post<CallResult>("/api/FileOp/ReadStores", null, storeIds);
        }
    }
}
