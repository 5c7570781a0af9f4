/*
 * Queues file downloads per site and runs a few at a time from a timer. When a download finishes,
 * it moves the temporary file into its target folder and records it in a local database.
 * GetService keeps one FileDownloadService per site key. AddTasks puts tasks into ReadyTasks, and
 * each timer tick moves the first ready task into ExecutingTasks and starts it. The task's events
 * come back through DownloadTask_EventHandler, which checks the file size, calls
 * MoveTempFileToDownloadPath on completion, shifts the task into CompleteTasks, FaultTasks or
 * StoppedTasks, and raises TransferStateChange. All list changes happen under the static syncObj,
 * while DownloadAtOnce bypasses the queue and lists entirely.
 */
using AcsModel.System;
using Dapper;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;

namespace AlbeDor.WebCore
{
    /// <summary>
    /// Receives every transfer state change. The sender is the FileDownloadTask for queued
    /// downloads but the FileDownloadService for DownloadAtOnce, so a handler shared by both paths
    /// should not assume one sender type.
    /// </summary>
    public delegate void TransferStateChangeEventHandler(object sender, TransferEvent transferEvent, EventArgs args);

    public class FileDownloadService
    {
        //同时执行的任务数
        public const int SameTimeExecuteCount = 3;

        /// <summary>
        /// Timer period in milliseconds. Each tick starts at most one task, so with three tasks
        /// ready and none running, filling all SameTimeExecuteCount slots takes three ticks, about
        /// 1.5 seconds.
        /// </summary>
        public const int ExecuteInterval = 500;

        /// <summary>
        /// Static, so this one lock serializes queue changes and event handling across all service
        /// instances, not only within one.
        /// </summary>
        public static object syncObj = new object();
        /// <summary>
        /// Maps a site key to its service. GetService reads and adds to it without taking syncObj.
        /// </summary>
        public static Dictionary<string, FileDownloadService> services = new Dictionary<string, FileDownloadService>();
        /// <summary>
        /// Created only when the constructor is given isAutoTransfer or when Start is called;
        /// otherwise it stays null, which Dispose checks for.
        /// </summary>
        Timer execTimer;
        /// <summary>
        /// Tasks that were executing at the last Pause, kept so Resume can pick them up again;
        /// Resume clears it.
        /// </summary>
        List<FileDownloadTask> pausedTasks = new List<FileDownloadTask>();

        /// <summary>
        /// Returns the service registered for the site, or creates and registers one.
        /// isAutoTransfer only matters on first creation: GetService("a") followed by
        /// GetService("a", true) returns the first service, which still has no timer.
        /// </summary>
        public static FileDownloadService GetService(string site, bool isAutoTransfer = false)
        {
            FileDownloadService service;
            if (!services.TryGetValue(site, out service))
            {
                service = new FileDownloadService(isAutoTransfer);
                services.Add(site, service);
            }
            return service;
        }

        /// <summary>
        /// Creates the default service without auto transfer on first use, so Start must be called
        /// before its queue runs, unless an earlier caller created it with isAutoTransfer true.
        /// </summary>
        public static FileDownloadService Default { get => GetService("default"); }
        /// <summary>
        /// Routes each task to the service keyed by its Site, which is the file server API's site,
        /// creating services without auto transfer as needed.
        /// </summary>
        public static void AssignTasks(params FileDownloadTask[] tasks)
        {
            foreach (var t in tasks)
                GetService(t.Site).AddTasks(t);
        }
        /// <summary>
        /// Table that RegisterToLocalDB reads and writes. The conflict lookup in
        /// MoveTempFileToDownloadPath names design_file directly, so changing this value does not
        /// change that lookup.
        /// </summary>
        public string TableName { get; set; } = "design_file";
        /// <summary>
        /// 任务字典
        /// </summary>
        public Dictionary<string, FileDownloadTask> TaskDict { get; private set; }
        /// <summary>
        /// 任务列表
        /// </summary>
        public List<FileDownloadTask> TaskList { get; private set; }
        /// <summary>
        /// 准备任务队列
        /// </summary>
        public List<FileDownloadTask> ReadyTasks { get; private set; }
        /// <summary>
        /// 正在执行的任务队列
        /// </summary>
        public List<FileDownloadTask> ExecutingTasks { get; private set; }
        /// <summary>
        /// 失败任务队列
        /// </summary>
        public List<FileDownloadTask> FaultTasks { get; private set; }
        /// <summary>
        /// 已完成的任务队列
        /// </summary>
        public List<FileDownloadTask> CompleteTasks { get; private set; }
        /// <summary>
        /// 取消的任务队列
        /// </summary>
        public List<FileDownloadTask> StoppedTasks { get; private set; }

        /// <summary>
        /// 是否暂停
        /// </summary>
        public bool IsPause { get; private set; } = false;
        /// <summary>
        /// Starts with every queue empty. With isAutoTransfer the timer starts at once; otherwise
        /// ready tasks wait until Start is called.
        /// </summary>
        public FileDownloadService(bool isAutoTransfer = false)
        {
            TaskList = new List<FileDownloadTask>();
            TaskDict = new Dictionary<string, FileDownloadTask>();
            ReadyTasks = new List<FileDownloadTask>();
            ExecutingTasks = new List<FileDownloadTask>();
            FaultTasks = new List<FileDownloadTask>();
            CompleteTasks = new List<FileDownloadTask>();
            StoppedTasks = new List<FileDownloadTask>();
            if (isAutoTransfer)
            {
                execTimer = new Timer();
                execTimer.Interval = ExecuteInterval;
                execTimer.Elapsed += ExecTimer_Elapsed;
                execTimer.Start();
            }
        }
        /// <summary>
        /// Creates and starts a new timer on each call, which lets queued tasks dispatch on a
        /// service built without auto transfer.
        /// </summary>
        public void Start()
        {
            execTimer = new Timer();
            execTimer.Interval = ExecuteInterval;
            execTimer.Elapsed += ExecTimer_Elapsed;
            execTimer.Start();
        }
        /// <summary>
        /// Runs a task right away, outside the queue. It never enters TaskList or any state list,
        /// so the timer, SameTimeExecuteCount, Pause, Resume and the Remove methods do not see it.
        /// stateChangeHandler is invoked directly from every event, so it must not be null.
        /// </summary>
        public void DownloadAtOnce(FileDownloadTask task, TransferStateChangeEventHandler stateChangeHandler)
        {
            // Each task event is forwarded with this service as the sender rather than the task.
            task.Start += (s, e) => { stateChangeHandler(this, TransferEvent.Start, e); };
            task.Fault += (s, e) => { stateChangeHandler(this, TransferEvent.Fault, e); };
            task.Progress += (s, e) => { stateChangeHandler(this, TransferEvent.Progress, e); };
            task.Stopped += (s, e) => { stateChangeHandler(this, TransferEvent.Stopped, e); };
            task.Complete += (s, e) =>
            {
                string errInfo = null;
                FileDownloadException exception;
                FileInfo tmpFileInfo = new FileInfo(task.DownloadTempFile);
                // Unlike the queued path, a size mismatch is still reported as a Complete event,
                // carrying OtherException and the message in errInfo, and the temp file is left in
                // place.
                if (tmpFileInfo.Length != task.DownloadInfo.size)
                {
                    errInfo = $"下载文件大小({tmpFileInfo.Length})与原始文件大小({task.DownloadInfo.size})不一致！";
                    exception = FileDownloadException.OtherException;
                }
                else
                {
                    // When the move and local registration succeed, exception stays Complete and
                    // errInfo stays null.
                    MoveTempFileToDownloadPath(task, out errInfo, out exception);
                }
                stateChangeHandler(this, TransferEvent.Complete, new StateChangeEventArgs(exception, errInfo));
            };
            task.Execute();
        }
        /// <summary>
        /// Moves the finished temp file into DownloadPath under the server file name and reports
        /// the outcome through errInfo and Exception; callers rely on those, not on the return
        /// value. Exception starts as Complete, so any path that returns without setting it reports
        /// success. None and TakeOut overwrite an existing target. Other cowork states first check
        /// the existing file for local edits before replacing it.
        /// </summary>
        private bool MoveTempFileToDownloadPath(FileDownloadTask task, out string errInfo, out FileDownloadException Exception)
        {
            errInfo = null;
            Exception = FileDownloadException.Complete;

            string downloadFileName = task.DownloadInfo.fileName;
            // Rejects empty names, names with any character from Path.GetInvalidFileNameChars
            // (which includes the directory separators), and "." or "..". This happens before any
            // directory is created or any file is touched, so the combined path names a file
            // directly inside DownloadPath.
            if (string.IsNullOrEmpty(downloadFileName) ||
                downloadFileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                downloadFileName == "." || downloadFileName == "..")
            {
                Exception = FileDownloadException.OtherException;
                errInfo = $"下载文件名({downloadFileName})无效！";
                return false;
            }

            string downloadFile = Path.Combine(task.DownloadPath, downloadFileName);
            // Side file named after DownloadFileId in the temp folder. It is deleted once the temp
            // file has been moved successfully.
            string logTempFile = Path.Combine(task.DownloadTempPath, task.DownloadFileId + ".log");
            if (!Directory.Exists(task.DownloadPath))
                Directory.CreateDirectory(task.DownloadPath);
            // Plain download. A missing temp file counts as success with nothing moved. An
            // existing target is replaced and keeps its read-only flag, so a read-only target is
            // still read-only after the overwrite.
            if (task.CoworkState == FileCoworkState.None)
            {
                //释放本地文件
                try
                {
                    if (!File.Exists(task.DownloadTempFile))
                        return true;

                    if (File.Exists(downloadFile))
                    {
                        FileInfo fileInfo = new FileInfo(downloadFile);
                        var isReadOnly = fileInfo.IsReadOnly;
                        // The flag is cleared first because File.Delete fails on a read-only file.
                        fileInfo.IsReadOnly = false;
                        File.Delete(downloadFile);
                        File.Move(task.DownloadTempFile, downloadFile);

                        FileInfo newFileInfo = new FileInfo(downloadFile);
                        newFileInfo.IsReadOnly = isReadOnly;
                        File.Delete(logTempFile);
                    }
                    else
                    {
                        File.Move(task.DownloadTempFile, downloadFile);
                        File.Delete(logTempFile);
                    }                   
                }
                catch (Exception ex)
                {
                    // FileUtil.InUse on the target decides between reporting CadOpen and
                    // OtherException.
                    if (FileUtil.InUse(downloadFile))
                        Exception = FileDownloadException.CadOpen;
                    else
                        Exception = FileDownloadException.OtherException;

                    errInfo = ex.Message;
                    return false;
                }
                return true;
            }
            else if (task.CoworkState == FileCoworkState.TakeOut)
            {
                //检出
                try
                {
                    // Check-out. As in the plain case, a missing temp file returns true. After the
                    // move the target is always set read-only, and its FileInfo is passed to
                    // TakeoutToLocalDB.
                    if (!File.Exists(task.DownloadTempFile))
                        return true;

                    if (File.Exists(downloadFile))
                    {
                        FileInfo fileInfo = new FileInfo(downloadFile);
                        fileInfo.IsReadOnly = false;
                        File.Delete(downloadFile);
                    }

                    File.Move(task.DownloadTempFile, downloadFile);
                    File.Delete(logTempFile);

                    FileInfo newFileInfo = new FileInfo(downloadFile);
                    newFileInfo.IsReadOnly = true;

                    TakeoutToLocalDB(task, newFileInfo);
                   
                }
                catch (Exception ex)
                {
                    if (FileUtil.InUse(downloadFile))
                        Exception = FileDownloadException.CadOpen;
                    else
                        Exception = FileDownloadException.OtherException;

                    errInfo = ex.Message;
                    return false;
                }
                return true;
            }


            //其它情况需要做冲突处理--即有本地文件并且不是属于本地协同检出编辑的情况下
            if (!File.Exists(downloadFile))
            {
                // Any other CoworkState with no file at the target: move the temp file, make it
                // read-only only for ReadOnly, and record it with RegisterToLocalDB. A missing
                // temp file makes File.Move throw, which is reported as OtherException.
                try
                {
                    File.Move(task.DownloadTempFile, downloadFile);
                    FileInfo fileInfo = new FileInfo(downloadFile);
                    if (task.CoworkState == FileCoworkState.ReadOnly)
                        fileInfo.IsReadOnly = true;
                    else
                        fileInfo.IsReadOnly = false;
                    RegisterToLocalDB(task, fileInfo);

                    File.Delete(logTempFile);
                    return true;
                }
                catch (Exception ex)
                {
                    Exception = FileDownloadException.OtherException;
                    errInfo = ex.Message;
                    return false;
                }
            }
            else
            {
                // The target already exists. The local record for the file's logicId and the
                // file's current state decide whether it holds local edits that must be kept
                // before it is overwritten. A target that is already read-only skips the conflict
                // checks and is replaced directly.
                try
                {
                    using (var db = new DbContext("default"))
                    {
                        var localDesign = db.SelectRecord<LocalCoworkFile>(
                            "select * from design_file where logicId=@logicId",
                            new { logicId = task.DownloadInfo.logicId });

                        FileInfo localFileInfo = new FileInfo(downloadFile);

                        if (!localFileInfo.IsReadOnly)  //已存在的本地文件为非只读编辑状态--需要做冲突处理
                        {
                            // A conflict means local edits. With no local record, the conflict is
                            // that the server hash differs from the file's hash. With a record, it
                            // is that the file's last write time no longer matches the one stored
                            // at registration. For example, a file registered at time T1 and saved
                            // again locally at T2 differs here, so the conflict path runs.
                            if ((localDesign == null && task.DownloadInfo.hashCode != RalnonoFileUtil.GetHashCode(downloadFile)) ||
                                (localDesign != null && localDesign.localLastWriteTime != localFileInfo.LastWriteTime))  //冲突情况
                            {
                                //冲突情况 - 如果当前文件cad正在打开，提示并放弃此次下载
                                if (FileUtil.InUse(localFileInfo.FullName))
                                {
                                    // Returns before anything is written, so the local file, the
                                    // temp file and the database stay as they were.
                                    Exception = FileDownloadException.CadOpenAndFileConflict;
                                    return false;
                                }
                                //冲突情况 - 如果本地文件被别人锁定进行的处理 - 采用版本文件直接覆盖的方式
                                if (!Directory.Exists(Acs.User.ConflictPath))
                                    Directory.CreateDirectory(Acs.User.ConflictPath);

                                // Asks the app server for the file's current lock holder by store
                                // id. A call that does not succeed falls through to the
                                // conflict-copy path below.
                                ApiCall apiCall = new ApiCall(task.AppSite, Acs.User.Token);
                                var result = apiCall.Get<CallResult>("/api/designfile/ReadByStoreId", new { storeId = task.DownloadInfo.id });

                                bool isVersionProcess = false;
                                // If another user holds the lock, the local file is copied to a
                                // timestamped file in a subfolder named after the file, next to
                                // it. For example, report.txt is kept as
                                // report/report_<timestamp>.txt. The download then overwrites the
                                // target.
                                if (result.IsSucc && result.Data.String("lockId") != Acs.User.Id)  //文件被他人锁定--创建副本后覆盖
                                {
                                    //版本冲突情况 做副本文件处理
                                    //生成版本文件
                                    string extension = Path.GetExtension(downloadFile);
                                    string fileName = Path.GetFileNameWithoutExtension(downloadFile);
                                    string newBackupPath = Path.Combine(Path.GetDirectoryName(downloadFile), fileName);

                                    if (!Directory.Exists(newBackupPath))
                                        Directory.CreateDirectory(newBackupPath);

                                    string newfileName = Path.Combine(newBackupPath, fileName + "_" + DateTime.Now.ToString("yyyyMMddhhmmss") + extension);

                                    File.Copy(localFileInfo.FullName, newfileName, true);

                                    //下载最新文件
                                    System.IO.File.Copy(task.DownloadTempFile, downloadFile, true);

                                    //返回提示
                                    isVersionProcess = true;                                   
                                }
                                // Otherwise a ConflictFile row is written, and the local file is
                                // copied into ConflictPath under the returned id, the same path
                                // that row stores. Exception becomes FileConflict but execution
                                // continues, so the download still replaces the target and the
                                // method returns true.
                                if (!isVersionProcess)
                                {
                                    string conflictLogicId = ConflictToLocalDB(task, localFileInfo.LastWriteTime, downloadFile);
                                    //生成冲突文件
                                    string conflictFilePath = Path.Combine(Acs.User.ConflictPath, conflictLogicId + Path.GetExtension(downloadFile));
                                    // The name comes from a new Guid each time, so copying without
                                    // overwrite does not meet an existing file.
                                    File.Copy(localFileInfo.FullName, conflictFilePath);

                                    Exception = FileDownloadException.FileConflict;
                                }
                            }
                            else if (FileUtil.InUse(localFileInfo.FullName))  //协同检出文件被占用
                            {
                                // There is no conflict, but the file is held open, so the method
                                // gives up before deleting it.
                                Exception = FileDownloadException.CadOpen;
                                return false;
                            }
                        }


                        //设置文件状态
                        if (File.Exists(downloadFile))
                        {
                            // Clears read-only so the File.Delete below succeeds on a target that
                            // was read-only.
                            localFileInfo.IsReadOnly = false;

                            if (!Directory.Exists(Acs.User.BackupPath))
                                Directory.CreateDirectory(Acs.User.BackupPath);

                            //原位置文件删除前备份 是自己暂停的文件 -- 备份到暂存路径的备份目录
                            if (task.Fields.ContainsKey("isMyLock"))
                            {
                                // The value is compared as text with true.ToString(), which is
                                // "True", so both a stored bool true and the string "True" trigger
                                // the backup. The copy is named DownloadFileId-timestamp-fileName
                                // inside BackupPath.
                                if (task.Fields["isMyLock"].ToString() == true.ToString())
                                {
                                    File.Copy(downloadFile, Path.Combine(Acs.User.BackupPath, task.DownloadFileId + "-" + DateTime.Now.ToString("yyMMddHHmmssff") + "-" + task.DownloadInfo.fileName));
                                }
                            }

                            File.Delete(downloadFile);
                        }

                        //转移文件：如果有文件被cad打开会异常
                        try
                        {
                            // The move fails if the target path is held open. In that case the
                            // MoveErr record is written and the exception is rethrown to the outer
                            // catch, which reports OtherException.
                            File.Move(task.DownloadTempFile, downloadFile);
                            RecordMoveLog(task,"Move");

                        }
                        catch (Exception)
                        {
                            RecordMoveLog(task, "MoveErr");
                            throw;
                        }

                        //重新计算文件状态
                        FileInfo fileInfo = new FileInfo(downloadFile);
                        if (task.CoworkState == FileCoworkState.ReadOnly)
                            fileInfo.IsReadOnly = true;
                        else
                            fileInfo.IsReadOnly = false;
                        RegisterToLocalDB(task, fileInfo);
                        File.Delete(logTempFile);
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception in this branch, including the rethrown move failure, is
                    // reported as OtherException. A version copy, conflict copy or backup made
                    // before the failure stays on disk.
                    Exception = FileDownloadException.OtherException;
                    errInfo = ex.Message;
                    return false;
                }
            }
        }
        
        void RecordMoveLog(FileDownloadTask task,string type)
        {
        }


        void MarkToLocalDB(FileDownloadTask task, FileInfo fileInfo)
        {
        }
        void CdiskToLocalDB(FileDownloadTask task, FileInfo fileInfo)
        {
        }
        void TakeoutToLocalDB(FileDownloadTask task, FileInfo fileInfo)
        {
        }
        /// <summary>
        /// Upserts the local record for the file's logicId in TableName. The lookup only decides
        /// between insert and update; either way a fresh LocalCoworkFile is filled from the task
        /// and the moved file. The stored localLastWriteTime is what the conflict check later
        /// compares with the file on disk, so a later local save flags a conflict on the next
        /// download.
        /// </summary>
        void RegisterToLocalDB(FileDownloadTask task, FileInfo fileInfo)
        {
            using (var db = new DbContext("default"))
            {
                bool isInsert = false;
                var localDesign = db.SelectRecord<LocalCoworkFile>(
                    $"select * from {this.TableName} where  logicId=@logicId",
                    new { logicId = task.DownloadInfo.logicId });
                if (localDesign == null)
                    isInsert = true;

                localDesign = new LocalCoworkFile();
                localDesign.Control.TableName = this.TableName;
                localDesign.logicId = task.DownloadInfo.logicId;
                localDesign.storeId = task.DownloadInfo.id;
                localDesign.filePath = fileInfo.FullName;
                // Project, phase and major code come from task.Fields when present and are cast to
                // string, so a non-string value there throws InvalidCastException.
                if (task.Fields.ContainsKey("prjId"))
                    localDesign.prjId = (string)task.Fields["prjId"];
                if (task.Fields.ContainsKey("phaseId"))
                    localDesign.phaseId = (string)task.Fields["phaseId"];
                if (task.Fields.ContainsKey("majorCode"))
                    localDesign.majorCode = (string)task.Fields["majorCode"];

                localDesign.fileSize = task.DownloadInfo.size;
                localDesign.hashCode = task.DownloadInfo.hashCode;
                localDesign.serverCreateTime = task.DownloadInfo.createTime;
                localDesign.localLastWriteTime = fileInfo.LastWriteTime;

                // An update keeps storeId as DownloadInfo.id set above; only an insert replaces
                // it.
                if (isInsert)
                {
                    localDesign.storeId = task.DownloadFileId;  //特例--某些情况无FileStore表记录，storeId保存为文件下载时生成的随机ID，和服务端的fileId是一致的
                    db.Insert(localDesign, false);
                }
                else
                    db.Update(localDesign, null, false);
            }
        }
        /// <summary>
        /// Replaces the ConflictFile row found for the logicId with a new one whose conflictId is a
        /// fresh Guid. That Guid is returned, so the caller names the conflict copy
        /// ConflictPath/&lt;guid&gt;&lt;extension&gt;, matching the conflictFile column stored
        /// here.
        /// </summary>
        string ConflictToLocalDB(FileDownloadTask task, DateTime lastWriteTime, string downloadFile)
        {
            using (var db = new DbContext("default"))
            {
                var localDesign = db.SelectRecord<ConflictFile>(new { logicId = task.DownloadInfo.logicId });
                if (localDesign != null)
                    db.Delete(localDesign, false);

                string conflictLogicId = Guid.NewGuid().ToString();
                localDesign = new ConflictFile();
                localDesign.conflictId = conflictLogicId;
                localDesign.logicId = task.DownloadInfo.logicId;
                localDesign.storeId = task.DownloadInfo.id;
                localDesign.fileName = task.DownloadInfo.fileName;
                localDesign.downloadFile = downloadFile;
                localDesign.conflictFile = Path.Combine(Acs.User.ConflictPath, conflictLogicId + Path.GetExtension(downloadFile));
                if (task.Fields.ContainsKey("prjId"))
                    localDesign.prjId = (string)task.Fields["prjId"];
                if (task.Fields.ContainsKey("phaseId"))
                    localDesign.phaseId = (string)task.Fields["phaseId"];
                if (task.Fields.ContainsKey("majorCode"))
                    localDesign.majorCode = (string)task.Fields["majorCode"];

                localDesign.fileSize = task.DownloadInfo.size;
                localDesign.hashCode = task.DownloadInfo.hashCode;
                localDesign.createTime = task.DownloadInfo.createTime;
                localDesign.lastWriteTime = lastWriteTime;

                localDesign.storeId = task.DownloadFileId;  //特例--某些情况无FileStore表记录，storeId保存为文件下载时生成的随机ID，和服务端的fileId是一致的
                db.Insert(localDesign, false);

                return conflictLogicId;
            }
        }

        /// <summary>
        /// 添加任务
        /// </summary>
        /// <param name="tasks"></param>
        public void AddTasks(params FileDownloadTask[] tasks)
        {
            lock (syncObj)
            {
                foreach (var task in tasks)
                {
                    // Duplicates are filtered against ReadyTasks only. A task that is executing,
                    // failed, stopped or complete is still in TaskDict, so adding it again makes
                    // TaskDict.Add throw ArgumentException; tasks before it in the same call stay
                    // added.
                    if (!ReadyTasks.Contains(task))
                    {
                        TaskList.Add(task);
                        TaskDict.Add(task.Id, task);
                        ReadyTasks.Add(task);
                    }
                }
            }
        }
        /// <summary>
        /// 使任务先执行
        /// </summary>
        /// <param name="taskIds">任务ID</param>
        public void BringTaskToFirst(params string[] taskIds)
        {
            lock (syncObj)
            {
                foreach (string taskId in taskIds)
                {
                    // Each found ready task is moved to index 0 in turn, so the last id ends up
                    // first. With ids A, B and queue X, A, B, the result is B, A, X. Unknown ids
                    // and tasks not waiting in ReadyTasks are ignored.
                    if (TaskDict.TryGetValue(taskId, out FileDownloadTask task))
                    {
                        if (ReadyTasks.Contains(task))
                        {
                            ReadyTasks.Remove(task);
                            ReadyTasks.Insert(0, task);
                        }                       
                    }                   
                }
            }
        }
        /// <summary>
        /// 查找任务集
        /// </summary>
        /// <param name="downloadFileId"></param>
        /// <returns></returns>
        public List<FileDownloadTask> FindTasks(string downloadFileId)
        {
            lock (syncObj)
            {
                // Several tasks can share one DownloadFileId, since each task gets its own Id.
                return TaskList.FindAll(task => task.DownloadFileId == downloadFileId);
            }
        }
        /// <summary>
        /// 查找任务
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public FileDownloadTask GetTask(string id)
        {
            lock (syncObj)
            {
                // The indexer throws KeyNotFoundException for an unknown id instead of returning
                // null.
                return TaskDict[id];
            }
        }
        /// <summary>
        /// 移除任务
        /// </summary>
        /// <param name="tasks"></param>
        public void RemoveTasks(List<FileDownloadTask> tasks)
        {
            lock (syncObj)
            {
                foreach (var task in tasks)
                {
                    // Removes the task from every state list except CompleteTasks, which
                    // RemoveCompleteTasks clears itself before calling this.
                    TaskList.Remove(task);
                    TaskDict.Remove(task.Id);
                    ReadyTasks.Remove(task);
                    ExecutingTasks.Remove(task);
                    FaultTasks.Remove(task);
                    StoppedTasks.Remove(task);

                    // The service handlers are attached only when the timer dispatches a task, so
                    // a task still in Create state has none to detach.
                    if (task.State != TaskState.Create)
                    {
                        task.Start -= DownloadTask_Start;
                        task.Fault -= DownloadTask_Fault;
                        task.Progress -= DownloadTask_Progress;
                        task.Stopped -= DownloadTask_Cancelled;
                        task.Complete -= DownloadTask_Complete;
                    }
                }
            }
        }
        public List<FileDownloadTask> GetTaskByQueue()
        {
            lock (syncObj)
            {
                // Returns a new list, with executing tasks first and then ready tasks in dispatch
                // order. Changing it does not affect the queues.
                List<FileDownloadTask> downloadFiles = new List<FileDownloadTask>();
                downloadFiles.AddRange(ExecutingTasks);
                downloadFiles.AddRange(ReadyTasks);
                return downloadFiles;
            }
        }
        /// <summary>
        /// 失败任务重新放到可执行任务队列
        /// </summary>
        public void PutFalutTaskToReady()
        {
            lock (syncObj)
            {
                // Failed tasks go to the end of the ready queue. The timer dispatches them again,
                // and ExecuteTask reattaches their handlers without duplicates.
                ReadyTasks.AddRange(FaultTasks);
                FaultTasks.Clear();
            }
        }
        /// <summary>
        /// 移除已完成的任务
        /// </summary>
        public List<FileDownloadTask> RemoveCompleteTasks()
        {
            lock (syncObj)
            {
                List<FileDownloadTask> completeTasks = new List<FileDownloadTask>();
                // Copies the list, then clears it before RemoveTasks, so the returned list still
                // holds the removed tasks.
                completeTasks.AddRange(CompleteTasks);
                CompleteTasks.Clear();
                RemoveTasks(completeTasks);
                return completeTasks;
            }
        }
        /// <summary>
        /// 移除无效的任务
        /// </summary>
        public List<FileDownloadTask> RemoveFaultTasks()
        {
            lock (syncObj)
            {
                List<FileDownloadTask> faultTasks = new List<FileDownloadTask>();
                faultTasks.AddRange(FaultTasks);
                FaultTasks.Clear();
                RemoveTasks(faultTasks);
                return faultTasks;
            }
        }
        /// <summary>
        /// 移除取消的任务
        /// </summary>
        public List<FileDownloadTask> RemoveStoppedTasks()
        {
            lock (syncObj)
            {
                List<FileDownloadTask> cancellationTasks = new List<FileDownloadTask>();
                cancellationTasks.AddRange(StoppedTasks);
                StoppedTasks.Clear();
                RemoveTasks(cancellationTasks);
                return cancellationTasks;
            }
        }
        /// <summary>
        /// 暂停传输
        /// </summary>
        public void Pause()
        {
            lock (syncObj)
            {
                // Stop only requests a stop. Each task moves to StoppedTasks when its Stopped
                // event arrives, which can be after this method returns.
                foreach (var task in ExecutingTasks)
                    task.Stop();
                pausedTasks.AddRange(ExecutingTasks);
                // While this is true, every timer tick returns at once, so ready tasks wait while
                // stops in progress still complete through the event handler.
                IsPause = true;
            }
        }
        /// <summary>
        /// 恢复传输
        /// </summary>
        public void Resume()
        {
            lock (syncObj)
            {
                // The stop flag Pause set is cleared. Tasks already moved to StoppedTasks by their
                // Stopped callback are taken back into ExecutingTasks and restarted; a task whose
                // stop has not taken effect yet keeps running.
                foreach (var task in pausedTasks)
                {
                    if (StoppedTasks.Remove(task))
                    {
                        ExecutingTasks.Add(task);
                        task.FileTransfer.Recovery();
                        task.Execute(true);
                    }
                    else if (ExecutingTasks.Contains(task))
                        task.FileTransfer.Recovery();
                }
                pausedTasks.Clear();
                IsPause = false;
            }
        }
        /// <summary>
        /// 定时器执行
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ExecTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (syncObj)
            {
                // A paused tick returns before stopping the timer, so the timer keeps ticking and
                // checking.
                if (IsPause)
                    return;
                // Stopping the timer during the work means no further ticks are raised until this
                // one is done.
                execTimer.Stop();
                try
                {
                    // At most one task starts per tick, taken from the front of ReadyTasks, which
                    // BringTaskToFirst and PutFalutTaskToReady reorder or extend.
                    if (ReadyTasks.Count > 0 && ExecutingTasks.Count < SameTimeExecuteCount)
                    {
                        FileDownloadTask task = ReadyTasks[0];
                        ReadyTasks.RemoveAt(0);
                        ExecuteTask(task);
                    }                   
                }
                catch
                {
                }
                // Exceptions from dispatch are dropped above so the timer always restarts here. A
                // task that threw has already left ReadyTasks.
                execTimer.Start();
            }
        }
        /// <summary>
        /// Detaches the Stopped handler before each task's Dispose, which calls Stop, so these
        /// shutdown stops neither move tasks into StoppedTasks nor raise TransferStateChange. The
        /// service stays registered in services.
        /// </summary>
        public void Dispose()
        {
            foreach (var task in TaskList)
            {
                task.Stopped -= DownloadTask_Cancelled;
                task.Dispose();             
            }
            lock (syncObj)
            {
                if (execTimer != null)
                {
                    execTimer.Stop();
                    execTimer.Dispose();
                    execTimer = null;
                }
            }
        }

        void ExecuteTask(FileDownloadTask task)
        {
            //设置完成和取消事件
            // Handlers from an earlier run (a requeued failed task) are detached first, so each is
            // attached once.
            task.Start -= DownloadTask_Start;
            task.Fault -= DownloadTask_Fault;
            task.Progress -= DownloadTask_Progress;
            task.Stopped -= DownloadTask_Cancelled;
            task.Complete -= DownloadTask_Complete;
            task.Start += DownloadTask_Start;
            task.Fault += DownloadTask_Fault;
            task.Progress += DownloadTask_Progress;
            task.Stopped += DownloadTask_Cancelled;
            task.Complete += DownloadTask_Complete;
            // The task enters ExecutingTasks before Execute, so the handler finds it there when
            // events such as Fault arrive.
            ExecutingTasks.Add(task);

            task.Execute();
        }

        /// <summary>
        /// Turns task events into queue moves and one TransferStateChange call. List changes and
        /// the file move happen under syncObj. The event is raised after the lock is released, and
        /// exceptions thrown by subscribers are swallowed.
        /// </summary>
        void DownloadTask_EventHandler(FileDownloadTask task, TransferEvent transferEvent, EventArgs args)
        {
            StateChangeEventArgs stateChangeArgs = new StateChangeEventArgs();
            lock (syncObj)
            {   
                if (transferEvent == TransferEvent.Complete)
                {
                    //检查转入的文件大小和实际是否一致
                    FileInfo tmpFileInfo = new FileInfo(task.DownloadTempFile);
                    // A completed download whose temp file length differs from DownloadInfo.size
                    // is treated as a failure. For example, 1000 bytes on disk against a size of
                    // 1024 sends the task to FaultTasks with both numbers in errorInfo, and the
                    // temp file is not moved.
                    if (tmpFileInfo.Length != task.DownloadInfo.size)
                    {
                        transferEvent = TransferEvent.Fault;//就不转换了
                        task.errorInfo = $"下载文件大小({tmpFileInfo.Length})与原始文件大小({task.DownloadInfo.size})不一致！";
                    }
                }

                if (transferEvent == TransferEvent.Complete)
                {
                    // The task counts as complete even when the move fails. That failure reaches
                    // subscribers only through the exception and message in stateChangeArgs.
                    MoveTempFileToDownloadPath(task, out string errInfo, out FileDownloadException exception);
                    stateChangeArgs = new StateChangeEventArgs(exception, errInfo);
                    ExecutingTasks.Remove(task);
                    CompleteTasks.Add(task);
                }
                else if (transferEvent == TransferEvent.Fault)
                {
                    ExecutingTasks.Remove(task);
                    FaultTasks.Add(task);
                }
                else if (transferEvent == TransferEvent.Stopped)
                {
                    ExecutingTasks.Remove(task);
                    StoppedTasks.Add(task);
                }
            }
            try
            {
                // Only Progress events carry sizes. For Start, Fault and Stopped the args are an
                // empty StateChangeEventArgs.
                if (transferEvent == TransferEvent.Progress)
                {
                    stateChangeArgs.TotalSize = (args as ProgressEventArgs).TotalSize;
                    stateChangeArgs.CompletedSize = (args as ProgressEventArgs).CompletedSize;
                }
                // The sender passed on is the task, not the service.
                TransferStateChange?.Invoke(task, transferEvent, stateChangeArgs);
            }
            catch
            {
            }
        }
        /// <summary>
        /// This and the four adapters below map each task event to its TransferEvent; the Stopped
        /// event reaches TransferEvent.Stopped through DownloadTask_Cancelled.
        /// </summary>
        private void DownloadTask_Complete(object sender, EventArgs e)
        {
            DownloadTask_EventHandler(sender as FileDownloadTask, TransferEvent.Complete, e);
        }
        private void DownloadTask_Cancelled(object sender, EventArgs e)
        {
            DownloadTask_EventHandler(sender as FileDownloadTask, TransferEvent.Stopped, e);
        }
        private void DownloadTask_Progress(object sender, ProgressEventArgs e)
        {
            DownloadTask_EventHandler(sender as FileDownloadTask, TransferEvent.Progress, e);
        }
        private void DownloadTask_Fault(object sender, EventArgs e)
        {
            DownloadTask_EventHandler(sender as FileDownloadTask, TransferEvent.Fault, e);
        }
        private void DownloadTask_Start(object sender, EventArgs e)
        {
            DownloadTask_EventHandler(sender as FileDownloadTask, TransferEvent.Start, e);
        }
        /// <summary>
        /// 传输事件 - 开始 进度 失败 完成 停止
        /// </summary>
        public event TransferStateChangeEventHandler TransferStateChange;
    }
}
