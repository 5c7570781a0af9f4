/*
 * Holds connection settings for three servers (core, app and file) together with the current
 * user's identity. It hands out one ApiCall per server, built lazily from that server's address
 * and the shared Token.
 */
namespace AlbeDor.WebCore
{
    public class AcsSvrInfo
    {
        /// <summary>
        /// Cached clients behind the three ApiCall properties; each stays null until its address is
        /// non-empty at the first read.
        /// </summary>
        private ApiCall coreApiCall = null;
        private ApiCall appApiCall = null;
        private ApiCall fileApiCall = null;

        public string CoreSvrAddress { get; set; }

        public string AppSvrAddress { get; set; }

        public string Token { get; set; }

        public string FileSvrAddress { get; set; }

        //协同账号的公司ID
        public string CompanyId { get; set; }
        
        public bool FromAcs { get; set; }

        public string UserLocalPath { get; set; }

        public bool IsFensaTraApp
        {
            get {
                // AppSvrAddress must be set before this is read; the address is lower-cased and
                // then tested against a fixed prefix, so the match ignores case.
                if (AppSvrAddress.ToLower().StartsWith("https://yunjinapp"))
                {
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// 当前登录的用户Id
        /// </summary>
        public string UserId { get; set; }

        /// <summary>
        /// 当前登录用户姓名
        /// </summary>
        public string UserName { get; set; }

        /// <summary>
        /// 当前登录用户账户
        /// </summary>
        public string AccountId { get; set; }

        /// <summary>
        /// 是否为测试平台
        /// </summary>
        public bool IsTest { get; set; }

        public ApiCall CoreApiCall
        {
            get
            {
                // Built once, so later changes to CoreSvrAddress or Token do not reach the cached
                // instance; an empty address returns null without caching, so a later read tries
                // again.
                if (coreApiCall == null)
                {
                    if (string.IsNullOrEmpty(CoreSvrAddress)) return null;
                    coreApiCall = new ApiCall(CoreSvrAddress, Token);
                }
                return coreApiCall;
            }
        }

        public ApiCall AppApiCall
        { 
            get
            {
                if (appApiCall == null)
                {
                    if (string.IsNullOrEmpty(AppSvrAddress)) return null;
                    appApiCall = new ApiCall(AppSvrAddress, Token);
                }
                return appApiCall;
            }
        }

        public ApiCall FileApiCall
        {
            get
            {
                if (fileApiCall == null)
                {
                    if (string.IsNullOrEmpty(FileSvrAddress)) return null;
                    fileApiCall = new ApiCall(FileSvrAddress, Token);
                }
                return fileApiCall;
            }
        }
    }
}
