using System.IO.Pipes;
using System.Text.Json;
using AlbeDor.Diagnostics.Contracts;
using AlbeDor.Diagnostics.Facade;
using AlbeDor.Diagnostics.Runtime;
using AlbeDor.Diagnostics.Transport;
using Xunit;

namespace AlbeDor.Diagnostics.Tests;

public class LauncherPipeTests
{
    [Fact]
    public async Task Runtime_RegistersSessionWithLauncherAndSendsHeartbeat()
    {
        string pipeName = "albedor-diag-test-" + Guid.NewGuid().ToString("N");
        using var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        var connected = server.WaitForConnectionAsync();
        var session = DiagnosticSessionFactory.CreateAndSetCurrent(pipeName);
        try
        {
            using (new AppDiagnosticsRuntime(session, AppDiagnosticsFeatures.CreateDefault()))
            {
                Assert.Same(connected, await Task.WhenAny(connected, Task.Delay(5000)));
                using var reader = new StreamReader(server);
                var register = JsonSerializer.Deserialize<LauncherMessage>(reader.ReadLine()!)!;
                var heartbeat = JsonSerializer.Deserialize<LauncherMessage>(reader.ReadLine()!)!;

                Assert.Equal(LauncherMessageType.AppSessionRegister, register.Type);
                Assert.Equal(session.SessionPath, JsonDocument.Parse(register.PayloadJson!).RootElement.GetProperty("SessionPath").GetString());
                Assert.Equal(LauncherMessageType.Heartbeat, heartbeat.Type);
                Assert.Equal(session.Info.SessionId, heartbeat.SessionId);
                Assert.Equal(session.Info.ProcessId, heartbeat.ProcessId);
            }
        }
        finally
        {
            Directory.Delete(session.SessionPath, true);
        }
    }

    [Fact]
    public void Client_WithNoLauncherListening_StaysDisconnected()
    {
        using var client = new LauncherClient("albedor-diag-absent-" + Guid.NewGuid().ToString("N"));
        client.Connect(100);
        client.Send(LauncherMessage.Create(LauncherMessageType.Heartbeat, "s", 1), 100);

        Assert.False(client.IsConnected);
    }
}
