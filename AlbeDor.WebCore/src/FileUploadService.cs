/*
 * Runs queues of FileUploadTask objects, keeping one FileUploadService per site in a static
 * dictionary. Tasks move between lists under the shared static syncObj. AddTasks puts them in
 * ReadyTasks, and a 500 ms timer or Execute moves them to ExecutingTasks while fewer than three
 * are running. Each task's events then move it to CompleteTasks, FaultTasks or StoppedTasks. Pause
 * calls Stop on running tasks and remembers them for Resume. Non-progress events are raised
 * through TransferStateChange outside the lock.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Remoting.Contexts;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Timers;
using RalnonoModel;
using AcsModel.System;


namespace AlbeDor.WebCore
{
	/// <summary>
	/// Carries either a download or an upload exception value plus error text. FileUploadService
	/// uses it for non-progress events.
	/// </summary>
	public class StateChangeEventArgs : ProgressEventArgs
	{
		public FileDownloadException fileDownloadException { get; set; }
		public FileUploadException fileUploadException { get; set; }
		public string errInfo { get; set; }

		public StateChangeEventArgs()
		{

		}
		public StateChangeEventArgs(FileDownloadException fileDownloadException, string errInfo)
		{
			this.fileDownloadException = fileDownloadException;
			this.errInfo = errInfo;
		}
		public StateChangeEventArgs(FileUploadException fileUploadException, string errInfo)
		{
			this.fileUploadException = fileUploadException;
			this.errInfo = errInfo;
		}
	}

	/// <summary>
	/// 文件上传下载队列
	/// </summary>
	public class FileUploadService
	{

		public const int ExecuteInterval = 500;
		/// <summary>
		/// Maximum number of tasks in ExecutingTasks; further ready tasks wait until one leaves.
		/// </summary>
		public const int SameTimeExecuteCount = 3;

		/// <summary>
		/// Static, so one lock serialises list changes across every service, not just within one
		/// site.
		/// </summary>
		public static object syncObj = new object();
		public static Dictionary<string, FileUploadService> services = new Dictionary<string, FileUploadService>();
		/// <summary>
		/// Static lists of UploadedInfo records, shared by all services.
		/// </summary>
		public static List<FileStore> Completes = new List<FileStore>();
		public static List<FileStore> Faults = new List<FileStore>();
		System.Timers.Timer execTimer;
		private List<FileUploadTask> pausedTasks = new List<FileUploadTask>();
		/// <summary>
		/// 根据服务地址获取队列
		/// </summary>
		/// <param name="site"></param>
		/// <returns></returns>
		public static FileUploadService GetService(string site, bool isAutoTransfer = true)
		{
			FileUploadService service;
			if (!services.TryGetValue(site, out service))
			{
				// isAutoTransfer has an effect only on the first call for a site, when the service
				// is created.
				service = new FileUploadService(isAutoTransfer);
				services.Add(site, service);
			}
			return service;
		}

		public static FileUploadService Default { get { return GetService("default",true); } }
		/// <summary>
		/// 分配传输任务
		/// </summary>
		/// <param name="tasks"></param>
		public static void AssignTasks(params FileUploadTask[] tasks)
		{
			foreach (FileUploadTask task in tasks)
			{
				// Each task goes to the service for its own Site, which is created with auto
				// transfer if it does not exist yet.
				GetService(task.Site, true).AddTasks(task);
			}
		}

		/// <summary>文件传输任务字典表</summary>
		public Dictionary<string, FileUploadTask> TaskDict { get; private set; }
		/// <summary>文件传输任务队列</summary>
		public List<FileUploadTask> TaskList { get; private set; }
		/// <summary>文件传输任务准备执行列表。</summary>
		public List<FileUploadTask> ReadyTasks { get; private set; }
		/// <summary>文件传输执行中列表</summary>
		public List<FileUploadTask> ExecutingTasks { get; private set; }
		/// <summary>文件传输失败任务列表</summary>
		public List<FileUploadTask> FaultTasks { get; private set; }
		/// <summary>文件传输完成任务列表</summary>
		public List<FileUploadTask> CompleteTasks { get; private set; }

		/// <summary>已停止的任务列表</summary>
		public List<FileUploadTask> StoppedTasks { get; private set; }
		/// <summary>所有任务传输事件。</summary>
		public event TransferStateChangeEventHandler TransferStateChange;

		/// <summary>是否暂停所有任务执行</summary>
		public bool IsPause { get; private set; }
		/// <summary>是否自动传输</summary>
		public bool IsAutoTransfer { get; private set; }

		public FileUploadService(bool isAutoTransfer = true)
		{
			TaskList = new List<FileUploadTask>();
			TaskDict = new Dictionary<string, FileUploadTask>();
			ReadyTasks = new List<FileUploadTask>();
			ExecutingTasks = new List<FileUploadTask>();
			FaultTasks = new List<FileUploadTask>();
			CompleteTasks = new List<FileUploadTask>();
			StoppedTasks = new List<FileUploadTask>();
			// Without auto transfer no timer is created, so ready tasks start only when Execute is
			// called.
			if (isAutoTransfer)
			{
				execTimer = new System.Timers.Timer();
				execTimer.Interval = 500;
				execTimer.Elapsed += ExecTimer_Elapsed;
				execTimer.Start();
			}
		}

		/// <summary>
		/// 立即上传任务，独立于各个上传队列
		/// </summary>
		/// <param name="task"></param>
		public void UploadAtOnce(FileUploadTask task, TransferStateChangeEventHandler stateChangeHandler)
		{
			// Bypasses the lists: the service's list handlers are not attached, and the task's
			// events go straight to stateChangeHandler.
			task.Service = this;
			task.Start += (s, e) => { stateChangeHandler.Invoke(this, TransferEvent.Start, e); };
			task.Fault += (s, e) => { stateChangeHandler.Invoke(this, TransferEvent.Fault, e); };
			task.Progress += (s, e) => { stateChangeHandler.Invoke(this, TransferEvent.Progress, e); };
			task.Stopped += (s, e) => { stateChangeHandler.Invoke(this, TransferEvent.Stopped, e); };
			task.Complete += (s, e) => { stateChangeHandler.Invoke(this, TransferEvent.Complete, e); };
			task.Execute(false);
		}

		/// <summary>
		/// 新增传输任务。
		/// </summary>
		/// <param name="tasks"></param>
		public void AddTasks(params FileUploadTask[] tasks)
		{
			lock (syncObj)
			{
				foreach (var task in tasks)
				{
					// Only ReadyTasks is checked, so re-adding a task that is still waiting is
					// ignored. A task that has left ReadyTasks but is still in TaskDict makes
					// Dictionary.Add throw.
					if (!this.ReadyTasks.Contains(task))
					{
						this.TaskList.Add(task);
						this.TaskDict.Add(task.Id, task);
						this.ReadyTasks.Add(task);
					}
				}
			}
		}

		/// <summary>
		/// 把指定上传任务移动到队列首位
		/// </summary>
		/// <param name="taskIds"></param>
		public void BringTaskToFirst(params string[] taskIds)
		{
			lock (syncObj)
			{
				foreach (var taskId in taskIds)
				{
					FileUploadTask task;
					if (TaskDict.TryGetValue(taskId, out task))
					{
						// Only tasks still waiting can be moved; running or finished tasks stay
						// where they are.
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
		/// 根据文件路径，查找对应的传输任务（一般用于取消上传或下载）
		/// </summary>
		/// <param name="localFile"></param>
		/// <returns></returns>
		public List<FileUploadTask> FindTasks(string localFile)
		{
			lock (syncObj)
			{
				return TaskList.FindAll((task) => task.LocalFile == localFile);
			}
		}

		/// <summary>
		/// 根据ID查找相应的任务
		/// </summary>
		/// <param name="id"></param>
		/// <returns></returns>
		public FileUploadTask GetTask(string id)
		{
			lock (syncObj)
			{
				// The indexer throws KeyNotFoundException for an unknown id.
				return TaskDict[id];
			}
		}

		/// <summary>
		/// 清除指定的传输任务
		/// </summary>
		/// <param name="tasks"></param>
		public void RemoveTasks(List<FileUploadTask> tasks)
		{
			lock (syncObj)
			{
				foreach (var task in tasks)
				{
					this.TaskList.Remove(task);
					this.TaskDict.Remove(task.Id);
					this.ReadyTasks.Remove(task);
					this.ExecutingTasks.Remove(task);
					this.FaultTasks.Remove(task);
					this.StoppedTasks.Remove(task);

					// 移出传输事件
					if (task.State != TaskState.Create)
					{
						task.Start -= UploadTask_Start;
						task.Fault -= UploadTask_Fault;
						task.Progress -= UploadTask_Progress;
						task.Stopped -= UploadTask_Cancelled;
						task.Complete -= UploadTask_Complete;
					}
				}
			}
		}

		/// <summary>
		/// 获取所有对象上传任务，按正在执行先，然后准备的顺序
		/// </summary>
		/// <returns></returns>
		public List<FileUploadTask> GetTaskByQueue()
		{
			lock (syncObj)
			{
				var tasks = new List<FileUploadTask>();
				tasks.AddRange(this.ExecutingTasks);
				tasks.AddRange(this.ReadyTasks);
				return tasks;
			}
		}

		/// <summary>
		/// 把失败任务转到准备执行
		/// </summary>
		public void PutFalutTaskToReady()
		{
			lock (syncObj)
			{
				// Failed tasks rejoin the end of the ready queue, in the order they failed.
				this.ReadyTasks.AddRange(this.FaultTasks);
				this.FaultTasks.Clear();
			}
		}

		/// <summary>
		/// 从任务队列中清除已完成的任务，返回清除的完成任务
		/// </summary>
		/// <returns></returns>
		public List<FileUploadTask> RemoveCompleteTasks()
		{
			lock (syncObj)
			{
				var tasks = new List<FileUploadTask>();
				tasks.AddRange(this.CompleteTasks);
				this.CompleteTasks.Clear();

				// RemoveTasks takes syncObj again. C# lock is re-entrant for the same thread, so
				// this does not block.
				this.RemoveTasks(tasks);

				return tasks;
			}
		}

		/// <summary>
		/// 从任务队列中清除失败的任务，返回清除的失败任务
		/// </summary>
		/// <returns></returns>
		public List<FileUploadTask> RemoveFaultTasks()
		{
			lock (syncObj)
			{
				var tasks = new List<FileUploadTask>();
				tasks.AddRange(this.FaultTasks);
				this.FaultTasks.Clear();

				RemoveTasks(tasks);

				return tasks;
			}
		}

		/// <summary>
		/// 从任务队列中清除已停止的任务，返回清除的完成任务
		/// </summary>
		/// <returns></returns>
		public List<FileUploadTask> RemoveStoppedTasks()
		{
			lock (syncObj)
			{
				var tasks = new List<FileUploadTask>();
				tasks.AddRange(this.StoppedTasks);
				this.StoppedTasks.Clear();

				this.RemoveTasks(tasks);

				return tasks;
			}
		}
		/// <summary>
		///  所有传输任务暂停
		/// </summary>
		public void Pause()
		{
			lock (syncObj)
			{
				// 传输执行中停止
				var running = this.ExecutingTasks.ToList();
				this.pausedTasks.AddRange(running);
				foreach (var task in running)
				{
					task.Stop();
				}

				// While set, the timer and Execute schedule nothing until Resume clears it.
				this.IsPause = true;
			}
		}

		/// <summary>
		/// 所有传输任务恢复
		/// </summary>
		public void Resume()
		{
			lock (syncObj)
			{
				foreach (var task in this.pausedTasks)
				{
					// The stop flag Pause set is cleared. Tasks already moved to StoppedTasks are moved
					// back to ExecutingTasks and started again; a task still stopping keeps running.
					if (this.StoppedTasks.Remove(task))
					{
						this.ExecutingTasks.Add(task);
						task.FileTransfer.Recovery();
						task.Execute(true);
					}
					else if (this.ExecutingTasks.Contains(task))
						task.FileTransfer.Recovery();
				}
				this.pausedTasks.Clear();

				this.IsPause = false;
			}
		}


		private void ExecTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
		{
			lock (syncObj)
			{
				// Returns before stopping the timer, so while paused the timer keeps firing and
				// checking.
				if (IsPause) return;
				// The timer is held while a task is started, so ticks do not overlap. At most one
				// task starts per tick, which is about two per second.
				execTimer.Stop();
				try
				{

					if (ReadyTasks.Count > 0 && ExecutingTasks.Count < FileUploadService.SameTimeExecuteCount)
					{
						FileUploadTask task = ReadyTasks[0];
						ReadyTasks.RemoveAt(0);
						ExecuteTask(task);
					}
				}
				catch
				{

				}
				execTimer.Start();
			}

		}
		public void Execute()
		{
			lock (syncObj)
			{
				// Also checked only once here; the background loop below does not re-check
				// IsPause.
				if (IsPause) return;
				try
				{
					Task.Run(() =>
				 {
					 // This loop takes syncObj on each pass and spins while all slots are busy,
					 // until ReadyTasks is empty.
					 while (ReadyTasks.Count > 0)
					 {
						 lock (syncObj)
						 {
							 if (ReadyTasks.Count > 0 && ExecutingTasks.Count < FileUploadService.SameTimeExecuteCount)
							 {
								 FileUploadTask task = ReadyTasks[0];
								 ReadyTasks.RemoveAt(0);
								 ExecuteTask(task);
							 }
						 }
					 }

				 });
				}
				catch
				{

				}
			}
		}
		/// <summary>
		/// The Stopped handler is detached first, so tasks stopped by disposal do not move into
		/// StoppedTasks.
		/// </summary>
		public void Dispose()
		{
			foreach (var task in this.TaskList)
			{
				task.Stopped -= UploadTask_Cancelled;
				task.Dispose();
			}
			if (execTimer != null)
			{
				lock (syncObj)
				{
					execTimer.Stop();
					execTimer.Dispose();
					execTimer = null;
				}
			}
		}
		/// <summary>
		/// 执行任务
		/// </summary>
		/// <param name="task"></param>
		private void ExecuteTask(FileUploadTask task)
		{
			task.Service = this;
			// Handlers are removed before being added, so a task that runs again, for example
			// after PutFalutTaskToReady, is not subscribed twice.
			task.Start -= UploadTask_Start;
			task.Fault -= UploadTask_Fault;
			task.Progress -= UploadTask_Progress;
			task.Stopped -= UploadTask_Cancelled;
			task.Complete -= UploadTask_Complete;
			task.Start += UploadTask_Start;
			task.Fault += UploadTask_Fault;
			task.Progress += UploadTask_Progress;
			task.Stopped += UploadTask_Cancelled;
			task.Complete += UploadTask_Complete;
			// Added to ExecutingTasks before Execute, so an event raised during Execute finds the
			// task in the list.
			this.ExecutingTasks.Add(task);
			task.Execute(false);
		}

		private void UploadTask_EventHandler(FileUploadTask task, TransferEvent transferEvent,EventArgs args)
		{
			// Every non-progress event sends this same args object, with
			// FileUploadException.Complete and no text, whatever the event. Only progress events
			// forward the task's own args.
			StateChangeEventArgs args1 = new StateChangeEventArgs(FileUploadException.Complete, null);
			lock (syncObj)
			{

				if (transferEvent == TransferEvent.Complete)
				{
					this.ExecutingTasks.Remove(task);
					// The task's UploadedInfo also goes into the static list shared by all
					// services.
					FileUploadService.Completes.Add(task.UploadedInfo);
					this.CompleteTasks.Add(task);
				}
				else if (transferEvent == TransferEvent.Fault)
				{
					this.ExecutingTasks.Remove(task);
					this.FaultTasks.Add(task);
					FileUploadService.Faults.Add(task.UploadedInfo);
				}
				else if (transferEvent == TransferEvent.Stopped)
				{
					this.ExecutingTasks.Remove(task);
					this.StoppedTasks.Add(task);
				}
			}

			if (transferEvent != TransferEvent.Progress)
			{
				// 客户事件 不在同步锁中执行（避免死锁）
				this.TransferStateChange?.Invoke(task, transferEvent, args1);
			}
			else
            {
				// Progress events carry the task's own ProgressEventArgs through unchanged.
				this.TransferStateChange?.Invoke(task, transferEvent, args);
			}
		}
		private void UploadTask_Complete(object sender, EventArgs e)
		{
			this.UploadTask_EventHandler(sender as FileUploadTask, TransferEvent.Complete,e);
		}

		private void UploadTask_Cancelled(object sender, EventArgs e)
		{
			this.UploadTask_EventHandler(sender as FileUploadTask, TransferEvent.Stopped,e);
		}

		private void UploadTask_Progress(object sender, ProgressEventArgs e)
		{
			this.UploadTask_EventHandler(sender as FileUploadTask, TransferEvent.Progress, e);
		}

		private void UploadTask_Fault(object sender, EventArgs e)
		{
			this.UploadTask_EventHandler(sender as FileUploadTask, TransferEvent.Fault,e);
		}

		private void UploadTask_Start(object sender, EventArgs e)
		{
			this.UploadTask_EventHandler(sender as FileUploadTask, TransferEvent.Start,e);
		}
	}
	 /// <summary>
	 /// A plain pair of total and completed values; their units depend on the sender.
	 /// </summary>
	 public class ProgressEventArgs : EventArgs
	{
		/// <summary>
		/// 总下载
		/// </summary>
		public int TotalSize { get; set; }
		/// <summary>
		/// 完成下载
		/// </summary>
		public int CompletedSize { get; set; }

		public ProgressEventArgs() { }
		public ProgressEventArgs(int totalSize,int completeSize)
        {
			TotalSize=totalSize;
			CompletedSize=completeSize;
		}
	}
}
