using System;
using Dapper;

namespace AcsModel.System
{
    /// <summary>
    /// A stored file as the file and app servers describe it: id is the store id, logicId the
    /// design file it belongs to, storePath the folder under the storage root and size the length in
    /// bytes.
    /// </summary>
    public class FileStore
    {
        [PrimaryKey(UuidType.u16)]
        public string id { get; set; }
        public string logicId { get; set; }
        public string fileName { get; set; }
        public string storePath { get; set; }
        public string storeFileName { get; set; }
        public string ext { get; set; }
        public int size { get; set; }
        public string hashCode { get; set; }
        public DateTime createTime { get; set; }
        public string creatorId { get; set; }
        public string creatorName { get; set; }
    }

    /// <summary>
    /// The signed-in user's record.
    /// </summary>
    public class SysUser
    {
        public string id { get; set; }
        public string userName { get; set; }
        public string mobile { get; set; }
    }

    /// <summary>
    /// The user's membership of the account.
    /// </summary>
    public class SysAccountUser
    {
    }

    /// <summary>
    /// A department of the company the user belongs to.
    /// </summary>
    public class SysCompanyDeptUser
    {
    }
}
