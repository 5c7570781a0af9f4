/*
 * Defines the request and response shapes of the CAD control protocol. Each carries the protocol
 * version and a request id so that a reply can be paired with its request. A response may also
 * carry a host description, a drawing context and a command list, and Create builds a bare reply
 * for a given request.
 */
using System.Collections.Generic;

namespace SoldaTor.Infrastructure.CadInterop
{
    public sealed class McpControlRequest
    {
        public int ProtocolVersion { get; set; } = McpControlProtocol.Version;
        /// <summary>
        /// Defaults to a new "N"-format GUID, the only form McpControlProtocol.Validate accepts.
        /// </summary>
        public string RequestId { get; set; } = System.Guid.NewGuid().ToString("N");
        public string Method { get; set; } = string.Empty;
        public string HostSessionId { get; set; }
        public string DocumentId { get; set; }
        public string CommandId { get; set; }
    }

    public sealed class McpHostDescriptor
    {
        public string SessionId { get; set; } = string.Empty;
        public int ProcessId { get; set; }
        public System.DateTimeOffset ProcessStartedAtUtc { get; set; }
        public string ExecutablePath { get; set; }
        public string Platform { get; set; } = string.Empty;
        public string PluginVersion { get; set; }
    }

    public sealed class McpDrawingContext
    {
        public string DocumentId { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string SavedPath { get; set; }
        public bool CanActivateCommand { get; set; }
        public string UnavailableReason { get; set; }
    }

    public sealed class McpCommandDescriptor
    {
        public string Id { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        /// <summary>
        /// A command needs user interaction unless the host clears this flag.
        /// </summary>
        public bool RequiresUserInteraction { get; set; } = true;
    }

    public sealed class McpControlResponse
    {
        public int ProtocolVersion { get; set; } = McpControlProtocol.Version;
        public string RequestId { get; set; } = string.Empty;
        /// <summary>
        /// A response counts as failed until its status is set explicitly.
        /// </summary>
        public string Status { get; set; } = "failed";
        public string Message { get; set; }
        public McpHostDescriptor Host { get; set; }
        public McpDrawingContext Context { get; set; }
        public IReadOnlyList<McpCommandDescriptor> Commands { get; set; }

        /// <summary>
        /// Copies only RequestId from the request, so the reply pairs with it; Host, Context and
        /// Commands stay null for the caller to fill.
        /// </summary>
        public static McpControlResponse Create(McpControlRequest request, string status, string message = null)
            => new McpControlResponse { RequestId = request.RequestId, Status = status, Message = message };
    }
}
