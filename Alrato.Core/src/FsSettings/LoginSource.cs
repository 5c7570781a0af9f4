/*
 * Login sources. default(LoginSource) is Email, with value 0, not None.
 */
namespace Alrato.Core.FsSettings
{
    /// <summary>
    /// 登录来源。
    /// </summary>
    public enum LoginSource
    {
        Email,
        QQ,
        InternalTrial,
        None,
    }
}
