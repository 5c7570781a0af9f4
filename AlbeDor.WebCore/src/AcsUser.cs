/*
 * Describes the signed-in user. Identity fields are read from Model with empty-string fallbacks,
 * and role and permission lists are kept in Data. A local working folder is stored, and fixed
 * subfolders for temp files, uploads, logs, the local database, conflicts and backups are derived
 * from it.
 */
using System;
using System.Collections.Generic;
using System.Net.Http.Headers;

namespace AlbeDor.WebCore
{
    public class AcsUser
    {
        public UserData Data { get; set; }
        public AcsModel.System.SysUser Model { get; set; }
        public string Id { get => Model?.id ?? String.Empty; }
        public string Name { get => Model?.userName ?? String.Empty; }
        public string Mobile { get => Model?.mobile ?? String.Empty; }
        public string Token { get; set; }
        public string CompanyId { get; set; }
        public string CompanyCode { get; set; }
        /// <summary>
        /// 本地工作路径
        /// </summary>
        public string _LocalPath;
        public string LocalPath { 
            get 
            {
                // Checks the global Acs.User rather than this instance, so reading LocalPath, or
                // any path built on it, throws while no user is set in Acs.
                if (Acs.User == null)
                {
                    throw new Exception("获取用户信息异常，请重新登录协同！");
                }
                return _LocalPath;
            } 
            set
            {
                // Null or empty input is replaced by the system temp folder, so a value set
                // through LocalPath is never empty.
                if (StringExtension.IsEmpty(value))
                {
                    value = System.IO.Path.GetTempPath();
                }
                _LocalPath = value;
            } 
        }
        /// <summary>
        /// 本地临时路径
        /// </summary>
        public string TempPath { get =>System.IO.Path.Combine(LocalPath, "_Temp"); }
        public string UploadTempPath { get => System.IO.Path.Combine(LocalPath, "_UploadTemp"); }

        /// <summary>
        /// 本地日志路径
        /// </summary>
        public string LogPath
        {
            get => System.IO.Path.Combine(LocalPath, "_Log");
        }

        /// <summary>
        /// 本地数据库路径
        /// </summary>
        public string DbPath {
            get => System.IO.Path.Combine(LocalPath, "_LocalDb");
        }

        /// <summary>
        /// 冲突文档的路径
        /// </summary>
        public string ConflictPath { 
            get => System.IO.Path.Combine(LocalPath, "_Conflict");  
        }

        /// <summary>
        /// 删除备份路径
        /// </summary>
        public string BackupPath
        {
            get => System.IO.Path.Combine(LocalPath, "_Backup");
        }

        public class UserData
        {
            public List<String> Roles { get; set; }
            public List<String> Auths { get; set; }
            public List<String> AccountAuths { get; set; }
            public List<String> ModuleAuths { get; set; }
            public AcsModel.System.SysAccountUser AccountUser { get; set; }
            public List<String> AccountRoles { get; set; }
            //用户所属的部门
            public List<AcsModel.System.SysCompanyDeptUser> CompanyDepts { get; set; }
        }
    }
}
