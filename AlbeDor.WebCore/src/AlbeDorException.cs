/*
 * Defines the client's user-facing error texts and a small exception hierarchy for reporting
 * failures. AlbeDorExceptionSR holds static message strings, grouped by client area, that callers
 * pass as the message of an AlbeDorException or one of its subclasses. AlbeDorException carries an
 * optional ExtMsg alongside the standard message and inner exception. The fail, program and token
 * subclasses differ only in which of those they fill and, for tokens, in deriving an ErrType code
 * from the exact message text.
 */
using System;

namespace AlbeDor.WebCore
{
    /// <summary>
    /// The fields are static but not readonly, so any code can overwrite a message at runtime and
    /// every later reader sees the new text. This first group covers client loading, messaging,
    /// folder, recycle-area, search and workflow operations.
    /// </summary>
    public static class AlbeDorExceptionSR
    { 
        //AlbeDor客户端异常
        public static string UIStartLoad = "由于网络问题，客户端启动加载数据错误，请稍后再试！";
        public static string WebScoketConERR = "由于网络问题,即时通讯系统异常！";
        public static string BackUpFalure = "备份发生错误，请稍后再试！";
        public static string SubmitChangeFalure = "提交修改发生错误，请稍后再试！";
        public static string AutoUploadFalure = "自动上传发生错误，请稍后再试！";
        public static string DeleteFolderFalure = "删除文件夹发生错误，请稍后再试！";
        public static string AddFolderFalure = "新建文件夹发生错误，请稍后再试！";
        public static string UpdateFolderFalure = "修改文件夹发生错误，请稍后再试！";
        public static string FolderTreeLoad = "文件夹加载数据错误，请稍后再试！";
        public static string ScanXref = " 扫描外参组件出现异常，请打开要上传的CAD文件进行检查，修复";
        public static string RecycleAreaLoad = "回收区加载数据错误，请稍后再试！";
        public static string DestroyFailure = "回收区彻底删除发生错误，请稍后再试！";
        public static string RestoreFailure = "回收区还原发生错误，请稍后再试！";
        public static string SearchFileFailure = "搜索文件发生错误，请稍后再试！";
        public static string PlotFileFlowFailure = "发起出图流程出错，请稍后再试！";
        public static string DesignChangeFlowFailure = "发起设计变更流程出错，请稍后再试！";
        public static string ArchiveFlowFailure = "发起归档审批流程出错，请稍后再试！";

        /// <summary>
        /// Messages for file, tree, CAD and local-database operations. Some entries share the same
        /// text, for example RefreshFileStateError and SetFileStateError, or TreeOpenFileError and
        /// CheckDownloadError. Where the operation must be told apart, go by the field used rather
        /// than the string.
        /// </summary>
        public static string UIFuncError = "UIFunc发生错误";
        public static string Func1Error = "Func1发生错误";
        public static string Func1_1Error = "Func1_1发生错误";
        public static string Func2Error = "Func2发生错误";
        public static string UICADMarkTextLoad = "校审填写意见面板初始化错误";
        public static string DrawingFrameError = "设计图框操作发生错误";
        public static string FileChangeError = "文件切换异常";
        public static string UIFileUploadError = "文件上传出现错误";
        public static string UIFileMoveError = "文件移动出现错误";
        public static string UIFileSubmutMarkError = "提交到校审区错误";
        public static string UIFileSubmutPlotError = "提交到出图区错误";
        public static string UIFileSubmutLbimError = "绑定Lbim区错误";
        public static string UIFileSubmutTakeoutError = "提交到提资区错误";
        public static string UIFileShareError = "文件释放出现错误";
        public static string UIFileDeleteError = "文件删除出现错误";
        public static string UIFileLockError = "文件占用出现错误";
        public static string UIFileOpenError = "文件打开出现错误";
        public static string UIFileOpenTypeError = "文件打开方式管理出现错误";
        public static string UIFileLoadError = "文件加载出现错误";
        public static string UIUserReleaseMachine = "释放机器出现错误";
        public static string UIUserLockMachine = "锁定机器出现错误";
        public static string UIFileDownloadError = "获取文件下载列表出现错误";
        public static string TreeError = "结构树发生错误";
        public static string TreeDownloadFileError = "下载文件发生错误";
        public static string UpdateLocalFileError = "更新本地文件信息错误";
        public static string BackupVersionError = "备份版本错误";
        public static string RefreshFileStateError = "刷新文件状态错误";
        public static string SetFileStateError = "刷新文件状态错误";
        public static string GetXrefCoworkFileError = "获取外参文件错误";
        public static string UpdateLocalSqlLiteDbError = "更新本地数据库发生错误";
        public static string RecordFileOperateLogError = "记录文件操作日志错误";
        public static string CheckExistFileNameError = "检测文件名是否存在错误";
        public static string FileRenameError = "文件重命名错误";
        public static string SortFolderError = "更改文件夹排序错误";
        public static string CreateFolderAndFilesError = "创建路径下的所有文件及文件夹错误";
        public static string TreeOpenFileError = "打开文件发生错误";
        public static string UpdateFileLockError = "修改文件锁定状态错误";
        public static string GetShareFileError = "获取分享文件错误";
        public static string CreateFileError = "新建文件错误";
        public static string SetFloorHeight = "层高调整错误";
        public static string SetFirstFloorElevation = "首层标高设置错误";
        public static string InsertLocalFileError = "插入本地文件数据错误";
        public static string OwnFileError = "占用文件错误";
        public static string UnOwnFileError = "释放占用文件错误";
        public static string CreateFileTreeError = "创建文件树错误";
        public static string GetRelativePathError = "获取相对路径错误";
        public static string GetFolderTreeError = "获取文件夹树错误";
        public static string CheckDownloadError = "打开文件发生错误";
        public static string DrawingDirectoryError = "设计图纸目录发生错误";
        public static string InsertXrefError = "外参操作发生错误";
        public static string CADHandleError = "CAD文件操作发生错误";
        public static string CADPlotError = "打印发生错误";

        //校审发起错误说明
        public static string AcsAddMarkFileOpinionErr = "添加校审意见发生错误";
        public static string AcsLoadMarkDataErr = "加载校审数据发生错误";
        public static string AcsDeleteMarkRecordErr = "删除校审记录发生错误";
        public static string AcsAccomplishMarkErr = "完成校审发生错误";
        public static string AcsAccomplishChangeErr = "完成修改发生错误";
        public static string AcsAccomplishCheckErr = "完成复核发生错误";
        public static string AcsResetCondition = "重置查询条件发生错误";
        public static string AcsConfirmMarkItemErr = "提交校审数据到数据库发生错误";
        public static string AcsRemarkMarkItemErr = "填写备注发生错误";
        public static string AcsReturnMarkItemErr = "打回修改发生错误";
        public static string AcsXrefUpdateErr = "外参修复发生错误";
        public static string AcsSetMarkItemTextErr = "设置校审文字大小发生错误";
        public static string AcsLoadTakeOutRecordErr = "加载提资记录发生错误";
        public static string AcsLoadTakeOutFileErr = "加载提资文件发生错误";
        public static string AcsDeleteTakeOutRecordErr = "删除提资记录发生错误";
        public static string AcsExportTakeOutFileErr = "导出提资文件发生错误";
        public static string AcsBrowseFileErr = "浏览文件发生错误";
        public static string AcsBrowseXrefFileErr = "浏览外参文件发生错误";
        public static string AcsLoadBackupDataErr = "加载备份数据发生错误";
        public static string AcsDeleteBackupRecordErr = "删除校审记录发生错误";
        public static string AcsExportBackupFileErr = "导出备份文件发生错误";

        /// <summary>
        /// Messages for the Lbim module.
        /// </summary>
        public static string LbimInitError = "Lbim加载错误";
        public static string LbimBuildChangeError = "单体切换错误";
    }

    /// <summary>
    /// Base type for the client's own exceptions, so a single catch of this type also catches every
    /// subclass below.
    /// </summary>
    public class AlbeDorException : Exception
    {
        public AlbeDorException() { }
        public AlbeDorException(string message)
            : base(message) { }
        /// <summary>
        /// Wraps a lower-level exception: funcMessage becomes Message and ex becomes
        /// InnerException. extMsg is kept separately in ExtMsg, so extra detail can travel without
        /// changing the main message.
        /// </summary>
        public AlbeDorException(string funcMessage, Exception ex, string extMsg = null)
            : base(funcMessage, ex)
        {
            ExtMsg = extMsg;
        }
        /// <summary>
        /// 扩展错误信息
        /// </summary>
        public string ExtMsg { get; set; }
    }

    /// <summary>
    /// Reports a failure that has no underlying exception: it passes null as the inner exception,
    /// so InnerException is always null here.
    /// </summary>
    public class AlbeDorFailException : AlbeDorException
    {
        public AlbeDorFailException(string message, string extMsg = null)
            : base(message, null, extMsg) { }
    }

    //Token异常
    public class AlbeDorTokenException : AlbeDorException
    {
        /// <summary>
        /// Maps three exact message strings to the ErrType codes TokenError, TokenExpired and
        /// TokenMaccDifError. The comparison is ordinal and whole-string, so any other text, even
        /// the same words with extra spaces, leaves ErrType null. Callers that branch on ErrType
        /// must handle null.
        /// </summary>
        public AlbeDorTokenException(string errMsg)
            : base(errMsg)
        {
            if (errMsg == "登录过期，请重新登录！")
            {
                ErrType = "TokenError";
            }
            else if (errMsg == "用户令牌已过期。")
            {
                ErrType = "TokenExpired";
            }
            else if (errMsg == "账号已在其他计算机登录！")
            {
                ErrType = "TokenMaccDifError";
            }
        }

        /// <summary>
        /// The setter is public, so a handler can also assign or change the code after
        /// construction.
        /// </summary>
        public string ErrType { get; set; }
    }

    /// <summary>
    /// Requires the business message and the inner exception as positional arguments. It adds no
    /// members, so only its type distinguishes it from AlbeDorException.
    /// </summary>
    public class AlbeDorProgException : AlbeDorException
    {
        public AlbeDorProgException(string bizMsg, Exception ex, string extMsg = null)
           : base(bizMsg, ex, extMsg) { }
    }
}
