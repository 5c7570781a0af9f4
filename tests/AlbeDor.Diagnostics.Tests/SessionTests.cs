using System.Text.Json;
using AlbeDor.Diagnostics.Contracts;
using AlbeDor.Diagnostics.Crash;
using AlbeDor.Diagnostics.Facade;
using AlbeDor.Diagnostics.Runtime;
using AlbeDor.Diagnostics.Storage;
using Xunit;

// The session and the features are process-wide, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlbeDor.Diagnostics.Tests;

public class SessionTests
{
    private static T Read<T>(string path) => JsonSerializer.Deserialize<T>(File.ReadAllText(path))!;

    [Fact]
    public void Session_RecordsCommandsAndSavesTraceAndManifest()
    {
        var session = DiagnosticSessionFactory.CreateAndSetCurrent(null);
        try
        {
            AppDiagnostics.RecordCommandExecutionStart("CommandCenter", "line", "LINE", "Normal");
            AppDiagnostics.RecordCommandExecutionResult("CommandCenterResult", "line", "LINE", true, "Normal", null);
            AppDiagnostics.RecordCommandExecutionStart("CommandCenter", "mv", "MOVE", "Normal");
            AppDiagnostics.RecordCommandExecutionResult("CommandCenterResult", "mv", "MOVE", false, "Normal", "nothing selected");
            session.SaveCommandTrace();

            var manifest = Read<CrashReportManifest>(DiagnosticPathProvider.GetManifestPath(session.Info.SessionId));
            Assert.Equal(session.Info.SessionId, manifest.SessionId);
            Assert.Equal(session.SessionPath, manifest.BundlePath);
            var trace = Read<List<CommandExecutionSnapshot>>(Path.Combine(session.SessionPath, manifest.CommandTraceFileName));
            Assert.Equal(new[] { "LINE", "LINE", "MOVE", "MOVE" }, trace.Select(t => t.NormalizedCommand));
            Assert.Equal(new bool?[] { null, true, null, false }, trace.Select(t => t.Success));
            Assert.Equal("nothing selected", trace[3].Details);
        }
        finally
        {
            Directory.Delete(session.SessionPath, true);
        }
    }

    [Fact]
    public void CrashWriter_WritesExceptionSnapshotWherePathProviderSays()
    {
        var session = DiagnosticSessionFactory.CreateAndSetCurrent(null);
        try
        {
            var snapshot = CrashCaptureService.CreateSnapshot(new InvalidOperationException("boom"), "UnhandledException", isTerminating: true);
            CrashArtifactWriter.WriteCrash(session, snapshot);

            var written = Read<ExceptionSnapshot>(DiagnosticPathProvider.GetExceptionPath(session.Info.SessionId));
            Assert.Equal(typeof(InvalidOperationException).FullName, written.ExceptionType);
            Assert.Equal("boom", written.Message);
            Assert.True(written.IsTerminating);
            Assert.Equal("Crash", Read<DiagnosticSessionInfo>(DiagnosticPathProvider.GetSessionInfoPath(session.Info.SessionId)).ExitIntent);
            Assert.Equal(DiagnosticEventType.Crash, Read<CrashReportManifest>(DiagnosticPathProvider.GetManifestPath(session.Info.SessionId)).EventType);
        }
        finally
        {
            Directory.Delete(session.SessionPath, true);
        }
    }

    [Fact]
    public void UpdateDocument_WithNullDirtyFlag_KeepsTheFlag()
    {
        var session = DiagnosticSessionFactory.CreateAndSetCurrent(null);
        try
        {
            AppDiagnostics.UpdateDocument("a.ldwg", true);
            AppDiagnostics.UpdateDocument("b.ldwg", null);

            var info = Read<DiagnosticSessionInfo>(DiagnosticPathProvider.GetSessionInfoPath(session.Info.SessionId));
            Assert.Equal("b.ldwg", info.CurrentDocumentPath);
            Assert.True(info.IsDirtyDocument);
        }
        finally
        {
            Directory.Delete(session.SessionPath, true);
        }
    }
}
