using System.Collections.Generic;
using System.Linq;
using SoldaTor.PublicLibrary.Contracts;

namespace SoldaTor.Infrastructure.CloudLibraries
{
    /// <summary>云端库协议、票据或本机登记不符合约定；消息直接显示给用户。</summary>
    public class CloudLibraryContractException : ResourceContractException
    {
        public CloudLibraryContractException(string message) : base(message) { }
    }

    /// <summary>工作副本含有未上传的本机修改，更新会覆盖它们，因此被拒绝。</summary>
    public sealed class CloudLibraryWorkingCopyDirtyException : CloudLibraryContractException
    {
        public CloudLibraryWorkingCopyDirtyException(IReadOnlyCollection<string> changedPaths)
            : base("此库有未上传的本机修改（" + changedPaths.Count + " 项），请先上传或安全恢复后再更新：" +
                string.Join("、", changedPaths.Take(5)) + (changedPaths.Count > 5 ? " 等" : string.Empty))
        {
        }
    }
}
