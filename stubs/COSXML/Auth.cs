// Stand-in for Tencent COSXML's credential providers (the COSXML package is not served): they only
// hold the keys, since the local-folder stand-in signs no requests.
namespace COSXML.Auth
{
    public abstract class QCloudCredentialProvider
    {
    }

    public class DefaultQCloudCredentialProvider : QCloudCredentialProvider
    {
        public DefaultQCloudCredentialProvider(string secretId, string secretKey, long keyDurationSecond)
        {
        }
    }

    public class DefaultSessionQCloudCredentialProvider : QCloudCredentialProvider
    {
        public DefaultSessionQCloudCredentialProvider(string tmpSecretId, string tmpSecretKey, long tmpExpiredTime, string sessionToken)
        {
        }
    }
}
