/*
 * Wraps one file upload as a trackable task with state, timing, progress and lifecycle events. The
 * constructor stores the two API clients and builds a FileTransfer set up for upload with the
 * current user's upload temp path. A Service must be assigned before Execute or Execute1 is
 * called. Those methods run the blocking FileTransfer upload on a thread-pool thread, relay its
 * progress through the Progress event, and set State and raise Start, Fault or Complete from the
 * outcome. Stop and Recovery delegate to the same FileTransfer, and Recovery then runs Execute
 * again.
 */
using AcsModel.System;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
namespace AlbeDor.WebCore
{
    /// <summary>
    /// 文件上传任务
    /// </summary>
    public class FileUploadTask
    {
        /// <summary>
        /// Client for the file server; its Site is exposed as Site, and Dispose disposes it.
        /// </summary>
        private ApiCall transferApi;
        /// <summary>
        /// Client for the application server, exposed through AppSite; Dispose does not dispose it.
        /// </summary>
        private ApiCall appApi;
        /// <summary>
        /// This is a plain field rather than an auto-property because FileTransfer.Upload writes it
        /// through an out argument, and C# cannot pass a property as out.
        /// </summary>
        private string errorInfo;
        /// <summary>
        /// 文件传输
        /// </summary>
        public FileTransfer FileTransfer { get; internal set; }
        /// <summary>
        /// 服务
        /// </summary>
        public FileUploadService Service { get;set; }
        /// <summary>
        /// 任务Id
        /// </summary>
        public string Id { get; internal set; }
        /// <summary>
        /// 站点名称。
        /// </summary>
        public string Site => transferApi?.Site;
        /// <summary>
        /// 应用站点名称
        /// </summary>
        public string AppSite => appApi?.Site;
        /// <summary>
        /// 任务创建时间。
        /// </summary>
        public DateTime CreateTime { get; set; }
        /// <summary>
        /// 任务开始时间。
        /// </summary>
        public DateTime StartTime { get; set; }
        /// <summary>
        /// 任务结束时间。
        /// </summary>
        public DateTime EndTime { get; set; }
        /// <summary>
        /// 用于标记上传或者备份状态
        /// </summary>
        public UploadOrBackup UploadOrBackup { get; set; }
        /// <summary>
        /// 文件上传时的信息。
        /// </summary>
        public FileStore UploadInfo { get; private set; }
        /// <summary>
        /// 上传后返回的文件信息。
        /// </summary>
        public FileStore UploadedInfo { get; private set; }
        /// <summary>
        /// 上传文件的本地路径。
        /// </summary>
        public string LocalFile { get; private set; }
        /// <summary>
        /// 任务状态。
        /// </summary>
        public TaskState State { get; private set; }
        /// <summary>
        /// 已传输字节数。
        /// </summary>
        public int TransferredSize { get; private set; }
        /// <summary>
        /// 任务执行过程中发生的错误信息。
        /// </summary>
        public string ErrorInfo => errorInfo;
        /// <summary>
        /// 任务相关的自定义字段。
        /// </summary>
        public Dictionary<string,object> Fields { get; private set; }
        /// <summary>
        /// Read once from Acs.User.UploadTempPath in the constructor, so later reassignment of that
        /// setting does not reach this task or its FileTransfer.
        /// </summary>
        public string UploadTempPath { get; private set; }
        /// <summary>
        /// 任务开始事件，在线程启动阶段触发。
        /// </summary>
        public event EventHandler<EventArgs> Start;
        /// <summary>
        /// 任务进度事件，任务执行过程中触发。
        /// </summary>
        public event EventHandler<ProgressEventArgs> Progress;
        /// <summary>
        /// 任务失败事件，任务失败时触发。
        /// </summary>
        public event EventHandler<EventArgs> Fault;
        /// <summary>
        /// 任务完成事件，任务成功时触发。
        /// </summary>
        public event EventHandler<EventArgs> Complete;
        /// <summary>
        /// 任务中止事件。
        /// </summary>
        public event EventHandler<EventArgs> Stopped;
        /// <summary>
        /// 构造文件上传任务。
        /// </summary>
        /// <param name="transferApi">文件服务器调用对象。</param>
        /// <param name="appApi">应用服务器调用对象。</param>
        /// <param name="localFile">上传文件的本地路径。</param>
        /// <param name="uploadInfo">文件上传需要的信息。</param>
        public FileUploadTask(ApiCall transferApi, ApiCall appApi, string localFile, FileStore uploadInfo, UploadOrBackup uploadOrBackup)
            : this(transferApi, appApi, localFile, uploadInfo, uploadOrBackup, true)
        {
        }
        /// <summary>
        /// 构造文件上传任务。
        /// </summary>
        /// <param name="transferApi">文件服务器调用对象。</param>
        /// <param name="appApi">应用服务器调用对象。</param>
        /// <param name="localFile">上传文件的本地路径。</param>
        /// <param name="uploadInfo">文件上传需要的信息。</param>
        /// <param name="useFileSvr">是否使用文件服务器传输。</param>
        public FileUploadTask(ApiCall transferApi, ApiCall appApi, string localFile, FileStore uploadInfo, UploadOrBackup uploadOrBackup, bool useFileSvr)
        {
            // Every task gets a new GUID as its Id and starts in the Create state.
            Id = Guid.NewGuid().ToString();
            CreateTime = DateTime.Now;
            State = TaskState.Create;
            Fields = new Dictionary<string, object>();
            this.transferApi = transferApi;
            this.appApi = appApi;
            LocalFile = localFile;
            UploadOrBackup = uploadOrBackup;
            UploadInfo = uploadInfo;
            UploadTempPath = Acs.User.UploadTempPath;
            // The FileTransfer is built once here; Execute, Execute1, Stop, Recovery and Dispose
            // all act on this same instance.
            this.FileTransfer = new FileTransfer(this.transferApi, this.appApi, FileTransferType.Upload, localFile, UploadInfo, UploadTempPath, useFileSvr);
        }
        /// <summary>
        /// 任务执行。
        /// </summary>
        public async void Execute(bool isRestart=false)
        {
            // Service is read only by this guard, so assigning any non-null service is what allows
            // execution.
            if (Service == null)
            {
                throw new Exception("can't execute out of service.");
            }
            // A restart clears the byte count, error text and end time left by an earlier run.
            // Without the flag they keep their old values until the new run overwrites them.
            if (isRestart)
            {
                TransferredSize = 0;
                errorInfo = null;
                EndTime = DateTime.MinValue;
            }
            StartTime = DateTime.Now;
            State = TaskState.Running;
            try
            {
                // Start is raised inside the try, so an exception thrown by a Start handler is
                // caught below and puts the task into Fault.
                Start?.Invoke(this, EventArgs.Empty);
                
                // The upload runs on a thread-pool thread, so Progress, and Fault on a reported
                // error, are raised on that thread rather than the caller's.
                UploadedInfo = await Task.Run(()=> { 
                    // Upload reports progress as a (total, transferred) pair and returns error
                    // text through errorInfo; a non-empty errorInfo is the failure signal.
                    var info = FileTransfer.Upload((total, transferred) =>
                    {
                        TransferredSize = transferred;
                        OnProgress(total, transferred);
                    }, out errorInfo);
                    if (!string.IsNullOrEmpty(errorInfo))
                    {
                        State = TaskState.Fault;
                        Fault?.Invoke(this, EventArgs.Empty);
                    }
                    return info;
                });
                // A null result leaves State as it already was: Running, unless the error path or
                // a Stop changed it. EndTime is still recorded.
                if (UploadedInfo != null)
                {
                    State = TaskState.Complete;
                    Complete?.Invoke(this, EventArgs.Empty);
                }
                EndTime = DateTime.Now;
            }
            catch(Exception ex)
            {
                // Any exception from a Start handler, the upload or a Complete handler ends here,
                // and its message becomes ErrorInfo.
                State=TaskState.Fault;
                errorInfo=ex.Message;
                Fault?.Invoke(this, EventArgs.Empty);
                EndTime = DateTime.Now;
            }
  
        }
        /// <summary>
        /// Stop only asks FileTransfer to stop. State becomes Stop and Stopped fires inside the
        /// callback given to FileTransfer.Stop, not when this call returns.
        /// </summary>
        public void Stop()
        {
            FileTransfer.Stop(()=> {
                State = TaskState.Stop;
                Stopped?.Invoke(this, EventArgs.Empty);
            });
        }
        /// <summary>
        /// FileTransfer clears its stop condition first, then Execute runs without isRestart.
        /// TransferredSize, ErrorInfo and EndTime from the earlier run therefore stay until the new
        /// run overwrites them.
        /// </summary>
        public void Recovery()
        {
            FileTransfer.Recovery();
            Execute();
        }
        /// <summary>
        /// Public, so callers can raise Progress directly; the upload callbacks pass through it
        /// with the same (total, transferred) pair.
        /// </summary>
        public void OnProgress(int total,int transferred)
        {
            Progress?.Invoke(this, new ProgressEventArgs() { TotalSize = total, CompletedSize = transferred });
        }
        /// <summary>
        /// Stops the transfer before disposing the file-server client; appApi is not disposed here.
        /// </summary>
        public void Dispose()
        {
            Stop();
            transferApi.Dispose();
        }
        /// <summary>
        /// Same flow as Execute but calls FileTransfer.Upload1. Start is raised before the try, so
        /// an exception from a Start handler does not set State to Fault or fill ErrorInfo.
        /// </summary>
        public async void Execute1(bool isRestart = false)
        {
            if (Service == null)
            {
                throw new Exception("can't execute out of service.");
            }
            if (isRestart)
            {
                TransferredSize = 0;
                errorInfo = null;
                EndTime = DateTime.MinValue;
            }
            StartTime = DateTime.Now;
            State = TaskState.Running;
            Start?.Invoke(this, EventArgs.Empty);
            try
            {
                UploadedInfo = await Task.Run(() =>
                {
                    var info = FileTransfer.Upload1((total, transferred) =>
                    {
                        TransferredSize = transferred;
                        OnProgress(total, transferred);
                    }, out errorInfo);
                    if (!string.IsNullOrEmpty(errorInfo))
                    {
                        State = TaskState.Fault;
                        Fault?.Invoke(this, EventArgs.Empty);
                    }
                    return info;
                });
                if (UploadedInfo != null)
                {
                    State = TaskState.Complete;
                    Complete?.Invoke(this, EventArgs.Empty);
                }
                EndTime = DateTime.Now;
            }
            catch (Exception ex)
            {
                State = TaskState.Fault;
                errorInfo = ex.Message;
                Fault?.Invoke(this, EventArgs.Empty);
                EndTime = DateTime.Now;
            }
        }
    }
}
