using AcsModel.System;
using Dapper;
using Xunit;

namespace AlbeDor.WebCore.Tests
{
    public sealed class FileTransferTests : IDisposable
    {
        private readonly string root = Path.Combine(Path.GetTempPath(), "webcore-tests-" + Guid.NewGuid().ToString("N"));
        private readonly AppServer server;
        private readonly ApiCall appApi;
        private readonly byte[] content = new byte[600000];

        public FileTransferTests()
        {
            Directory.CreateDirectory(root);
            new Random(7).NextBytes(content);
            server = new AppServer(Path.Combine(root, "oss"), "u1");
            appApi = new ApiCall(server.Site, "token");
            Acs.User = new AcsUser { LocalPath = Path.Combine(root, "user"), Model = new SysUser { id = "u1" }, Token = "token" };
            Acs.CurAcsSvrInfo = new AcsSvrInfo { AppSvrAddress = server.Site, CompanyId = "c1", UserId = "u1", UserName = "User" };
        }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(root, true);
        }

        private static StateChangeEventArgs Wait(Action<TransferStateChangeEventHandler> run, Func<string> errorInfo)
        {
            var done = new TaskCompletionSource<StateChangeEventArgs>();
            run((sender, transferEvent, args) =>
            {
                if (transferEvent == TransferEvent.Complete)
                    done.TrySetResult(args as StateChangeEventArgs ?? new StateChangeEventArgs());
                else if (transferEvent == TransferEvent.Fault)
                    done.TrySetException(new Exception(errorInfo()));
            });
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(60)), "the transfer did not end");
            return done.Task.Result;
        }

        private FileStore Upload()
        {
            string local = Path.Combine(root, "plan.bin");
            File.WriteAllBytes(local, content);
            var task = new FileUploadTask(appApi, appApi, local, new FileStore { fileName = "plan.bin", size = content.Length, storePath = "p1", logicId = "L1" }, UploadOrBackup.Upload, false);
            Wait(handler => new FileUploadService(false).UploadAtOnce(task, handler), () => task.ErrorInfo);
            return task.UploadedInfo;
        }

        private StateChangeEventArgs Download(string storeId, string folder, FileCoworkState state)
        {
            var task = new FileDownloadTask(appApi, appApi, storeId, folder, "plan", state, false);
            return Wait(handler => new FileDownloadService().DownloadAtOnce(task, handler), () => task.ErrorInfo);
        }

        [Fact]
        public void Chunked_upload_and_download_round_trip_a_file_through_oss()
        {
            FileStore uploaded = Upload();
            Assert.Equal(RalnonoFileUtil.GetHashCode(Path.Combine(root, "plan.bin")), uploaded.hashCode);

            string folder = Path.Combine(root, "down");
            var result = Download(uploaded.id, folder, FileCoworkState.None);

            Assert.Equal(FileDownloadException.Complete, result.fileDownloadException);
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(folder, "plan.bin")));
        }

        [Fact]
        public void A_queued_download_paused_at_its_first_block_finishes_after_resume()
        {
            FileStore uploaded = Upload();
            string folder = Path.Combine(root, "down");
            var service = new FileDownloadService();
            var task = new FileDownloadTask(appApi, appApi, uploaded.id, folder, "plan", FileCoworkState.None, false);
            var stopped = new ManualResetEventSlim();
            int progress = 0;
            var done = new TaskCompletionSource<bool>();
            service.TransferStateChange += (sender, transferEvent, args) =>
            {
                if (transferEvent == TransferEvent.Progress && Interlocked.Increment(ref progress) == 1) service.Pause();
                else if (transferEvent == TransferEvent.Stopped) stopped.Set();
                else if (transferEvent == TransferEvent.Complete) done.TrySetResult(true);
                else if (transferEvent == TransferEvent.Fault) done.TrySetException(new Exception(task.ErrorInfo));
            };
            service.AddTasks(task);
            service.Start();
            Assert.True(stopped.Wait(TimeSpan.FromSeconds(60)), "the download did not stop");
            SpinWait.SpinUntil(() => task.EndTime != DateTime.MinValue, 5000);

            service.Resume();

            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(30)), "the resumed download did not end");
            service.Dispose();
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(folder, "plan.bin")));
        }

        [Fact]
        public void A_local_file_whose_hash_differs_is_not_taken_as_the_server_copy()
        {
            FileStore uploaded = Upload();
            string folder = Path.Combine(root, "work");
            Directory.CreateDirectory(folder);
            byte[] edited = { 1, 2, 3 };
            File.WriteAllBytes(Path.Combine(folder, "plan.bin"), edited);

            var result = Download(uploaded.id, folder, FileCoworkState.ForEdit);

            Assert.Equal(FileDownloadException.FileConflict, result.fileDownloadException);
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(folder, "plan.bin")));
            using (var db = new DbContext("default"))
            {
                var conflict = db.SelectRecord<ConflictFile>(new { logicId = "L1" });
                Assert.Equal(edited, File.ReadAllBytes(conflict.conflictFile));
            }
        }

        [Fact]
        public void The_write_time_recorded_at_download_tells_whether_the_local_copy_was_edited()
        {
            FileStore uploaded = Upload();
            string folder = Path.Combine(root, "work");
            Download(uploaded.id, folder, FileCoworkState.ForEdit);

            Assert.Equal(FileDownloadException.Complete, Download(uploaded.id, folder, FileCoworkState.ForEdit).fileDownloadException);

            File.SetLastWriteTime(Path.Combine(folder, "plan.bin"), DateTime.Now.AddMinutes(1));
            Assert.Equal(FileDownloadException.FileConflict, Download(uploaded.id, folder, FileCoworkState.ForEdit).fileDownloadException);
        }
    }
}
