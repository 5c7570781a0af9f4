/*
 * Defines the states, outcomes and event kinds used to report upload and download tasks in the
 * file transfer station, together with the file cowork states. Only the two exception enums fix
 * their numbers, and these differ: Complete is 0 for uploads but 4 for downloads.
 */
using System;

namespace AlbeDor.WebCore
{
    /// <summary>
    /// 表示当前状态，主要用于文件视图中文件在文件中转站（上传下载）状态的展示
    /// </summary>
    public enum TaskState
    {
        Create,// 刚被文件处理队列创建，等待执行
        Running,// 正在中转站内部执行
        Fault,// 其他异常
        Complete,// 顺利完成，无任何下载、上传异常
        Stop, // 终止某个任务
    }

    public enum FileUploadException
    {
        Complete = 0,

        FileExists = 1,

        FileBindingFailed = 2,

        FloderCreateFailed = 3,

        FileUpgradeFailed = 4
    }

    public enum FileDownloadException
    {
        CadOpen = 0,

        FileConflict = 1,

        CadOpenAndFileConflict = 2,// 如果出现既有上述两种异常，则以该异常为准

        OtherException = 3,

        Complete = 4,
    }

    // 表示当前执行的事件类型
    public enum TransferEvent
    {
        Start,//发起
        Progress,//进度
        Fault,//异常
        Complete,//完成
        Stopped,//结束，注意，主动终止时产生
    }

    /// <summary>
    /// Has no explicit values, so members number from None = 0 in declaration order.
    /// </summary>
    public enum FileCoworkState
    {
        None,
        ReadOnly,
        ForEdit,
        ForceReplace,
        TakeOut,
    }

    /// <summary>
    /// 文件中转站的任务类型
    /// </summary>
    public enum FileTransferType
    {
        Upload,

        Download,
    }

}
