using System;
using System.IO.Pipes;
using System.Runtime.Serialization.Json;

namespace SoldaTor.Infrastructure.CadInterop
{
    public static class CadHostPipeProtocol
    {
        public const int CurrentVersion = 1;
        /// <summary>
        /// 64 KiB; the constant is shared by both ends of the pipe.
        /// </summary>
        public const int MaxPayloadBytes = 64 * 1024;

        public const string DescribeCommand = "describe";
        public const string OpenDrawingCommand = "openDrawing";
        public const string ReadyStatus = "ready";
        public const string OpenedStatus = "opened";
        public const string ActivatedStatus = "activated";
        public const string BusyStatus = "busy";
        public const string RejectedStatus = "rejected";
        public const string FailedStatus = "failed";

        public static string GetPipeName(int processId)
        {
            if (processId <= 0) throw new ArgumentOutOfRangeException(nameof(processId));
            // The protocol version and process ID are part of the name; for example, process 1234
            // gives "SoldaTor.CadHost.v1.1234", so hosts on a different version are never reached.
            return string.Format("SoldaTor.CadHost.v{0}.{1}", CurrentVersion, processId);
        }
    }
}
