/*
 * Represents one download. The constructor fixes the temp file path from the download id and
 * builds the FileTransfer that does the work. Execute runs that transfer on a worker thread and
 * reports through the Start, Progress, Fault, Complete and Stopped events, updating State,
 * TransferredSize and the time fields as it goes. FileDownloadService subscribes to these events
 * to move the task between its queues, and reads DownloadInfo, DownloadTempFile and errorInfo when
 * the run ends.
 */
using AcsModel.System;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace AlbeDor.WebCore
{
    /// <summary>
    /// 文件下载任务
    /// </summary>
    public class FileDownloadTask
    {
        /// <summary>
        /// Its Site becomes the task's Site, which FileDownloadService.AssignTasks uses as the
        /// service key. Dispose releases it.
        /// </summary>
        private ApiCall fileServerApi;
        /// <summary>
        /// Its Site is AppSite, used for the lock lookup during conflict handling. Dispose does not
        /// release it.
        /// </summary>
        private ApiCall appServerApi;
        /// <summary>
        /// 传输对象
        /// </summary>
        public FileTransfer FileTransfer { get; internal set; }
        /// <summary>
        /// 传输任务
        /// </summary>
        public string Id { get; set; }
        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreateTime { get; set; }
        /// <summary>
        /// 开始时间
        /// </summary>
        public DateTime StartTime { get; set; }
        /// <summary>
        /// 结束时间
        /// </summary>
        public DateTime EndTime { get; set; }
        /// <summary>
        /// 附加名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 下载文件对象
        /// </summary>
        public FileStore DownloadInfo { get; private set; }
        /// <summary>
        /// 下载文件ID
        /// </summary>
        public string DownloadFileId { get; private set; }
        /// <summary>
        /// 下载的路径
        /// </summary>
        public string DownloadPath { get; private set; }
        /// <summary>
        /// 下载临时的路径
        /// </summary>
        public string DownloadTempPath { get; private set; }
        /// <summary>
        /// 下载的临时文件
        /// </summary>
        public string DownloadTempFile { get; private set; }
        /// <summary>
        /// 任务状态
        /// </summary>
        public TaskState State { get; private set; }
        /// <summary>
        /// 已完成文件大小
        /// </summary>
        public int TransferredSize { get; private set; }
        /// <summary>
        /// 错误信息
        /// </summary>
        public string ErrorInfo { get => errorInfo; }
        /// <summary>
        /// 下载站点
        /// </summary>
        public string Site { get => fileServerApi?.Site; }
        public string AppSite { get => appServerApi?.Site; }
        /// <summary>
        /// 是否协同方式下载
        /// </summary>
        public FileCoworkState CoworkState { get; private set; }
        /// <summary>
        /// 附加字段，方便程序缓存
        /// </summary>
        public Dictionary<string, object> Fields { get; private set; }
        /// <summary>
        /// 错误信息
        /// </summary>
        public string errorInfo;

        /// <summary>
        /// 开始事件
        /// </summary>
        public event EventHandler<EventArgs> Start;
        /// <summary>
        /// 进度事件 
        /// </summary>
        public event EventHandler<ProgressEventArgs> Progress;
        /// <summary>
        /// 失败事件
        /// </summary>
        public event EventHandler<EventArgs> Fault;
        /// <summary>
        /// 完成事件
        /// </summary>
        public event EventHandler<EventArgs> Complete;
        /// <summary>
        /// 停止事件
        /// </summary>
        public event EventHandler<EventArgs> Stopped;

        /// <summary>
        /// The shorter constructors default to FileCoworkState.None and useFileSvr true.
        /// </summary>
        public FileDownloadTask(ApiCall fileServerApi, ApiCall appServerApi, string downloadFileId, string downloadPath, string name)
            : this(fileServerApi, appServerApi, downloadFileId, downloadPath, name, FileCoworkState.None)
        {
        }
        public FileDownloadTask(ApiCall fileServerApi, ApiCall appServerApi, string downloadFileId, string downloadPath, string name, FileCoworkState coworkState)
            : this(fileServerApi, appServerApi, downloadFileId, downloadPath, name, coworkState, true)
        {
        }
        public FileDownloadTask(ApiCall fileServerApi, ApiCall appServerApi, string downloadFileId, string downloadPath, string name, bool useFileSvr)
            : this(fileServerApi, appServerApi, downloadFileId, downloadPath, name, FileCoworkState.None, useFileSvr)
        {
        }
        /// <summary>
        /// Every task gets a new Guid Id, so TaskDict keys differ even for two tasks of the same
        /// file. The temp file, however, is TempPath/&lt;downloadFileId&gt;.tmp, so such tasks
        /// share one temp path.
        /// </summary>
        public FileDownloadTask(ApiCall fileServerApi, ApiCall appServerApi, string downloadFileId, string downloadPath, string name, FileCoworkState coworkState, bool useFileSvr)
        {
            this.Id = Guid.NewGuid().ToString();
            this.Name = name;
            this.CreateTime = DateTime.Now;
            this.State = TaskState.Create;
            this.Fields = new Dictionary<string, object>();
            this.fileServerApi = fileServerApi;
            this.appServerApi = appServerApi;
            this.DownloadFileId = downloadFileId;
            this.DownloadPath = downloadPath;
            this.DownloadTempPath = Acs.User.TempPath;
            this.DownloadTempFile = Path.Combine(this.DownloadTempPath, DownloadFileId + ".tmp");
            this.CoworkState = coworkState;
            this.FileTransfer = new FileTransfer(this.fileServerApi, this.appServerApi, FileTransferType.Download, downloadFileId, DownloadTempPath, useFileSvr);
        }
        /// <summary>
        /// 执行下载
        /// </summary>
        /// <param name="isRestart"></param>
        public async void Execute(bool isRestart = false)
        {
            //重启需要先重置状态
            if (isRestart)
            {
                // Only a restart clears the previous run's progress, error and end time; a first
                // run or Recovery keeps them until they are overwritten.
                TransferredSize = 0;
                errorInfo = null;
                EndTime = DateTime.MinValue;
            }
            StartTime = DateTime.Now;
            State = TaskState.Running;
            try  //下载失败异常不被捕获进行的处理--状态重置
            {
                Start?.Invoke(this, EventArgs.Empty);
                // The download runs on the thread pool, so Progress and Fault are raised on that
                // thread and Complete on whichever thread resumes after the await. Subscribers
                // must do their own locking.
                DownloadInfo = await Task.Run(() =>
                {
                   var fInfo= FileTransfer.Download((total, transferred) =>
                    {
                        // TransferredSize is updated before Progress is raised, so handlers read
                        // the new value.
                        TransferredSize = transferred;
                        OnProgress(total, transferred);
                    }, out errorInfo);

                    // A non-empty errorInfo raises Fault from inside the worker. A null result
                    // with no error raises neither Fault nor Complete; only EndTime is set.
                    if (!string.IsNullOrEmpty(errorInfo))
                    {
                        State = TaskState.Fault;
                        Fault?.Invoke(this, EventArgs.Empty);
                    }
                    return fInfo;                   
                });
                // Complete fires whenever a FileStore came back, and the service then checks its
                // size against the temp file.
                if (DownloadInfo != null)
                {
                    State = TaskState.Complete;
                    Complete?.Invoke(this, EventArgs.Empty);
                }
                EndTime = DateTime.Now;
            }
            catch (Exception ex)
            {              
                // Execute is async void, so exceptions are caught here and turned into a Fault,
                // with the message kept in errorInfo.
                State = TaskState.Fault;
                errorInfo = ex.Message;
                Fault?.Invoke(this, EventArgs.Empty);
                EndTime = DateTime.Now;
            }
        }
        /// <summary>
        /// 停止
        /// </summary>
        public void Stop()
        {
            // State and the Stopped event change inside the callback given to FileTransfer.Stop,
            // so they change only when the transfer reports that it has stopped.
            FileTransfer.Stop(()=> {
                State = TaskState.Stop;
                Stopped?.Invoke(this, EventArgs.Empty);
            });
        }
        /// <summary>
        /// 恢复
        /// </summary>
        public void Recovery()
        {            
            // Resumes the transfer and reruns Execute without isRestart, so the earlier
            // TransferredSize and EndTime are kept until the new run updates them.
            FileTransfer.Recovery();
            Execute(); //异常问题 现修改为内部进行恢复操作
        }
        /// <summary>
        /// 进度处理
        /// </summary>
        /// <param name="total"></param>
        /// <param name="transferred"></param>
        public void OnProgress(int total, int transferred)
        {
            Progress?.Invoke(this, new ProgressEventArgs { TotalSize = total, CompletedSize = transferred });
        }
        /// <summary>
        /// 释放资源
        /// </summary>
        public void Dispose()
        {
            // Stop runs first, so Stopped can still reach current subscribers. Only the file
            // server ApiCall is disposed.
            Stop();
            fileServerApi.Dispose();
        }
    }
}
