/*
 * Hosted-component contract that keeps per-node host managers in a string-keyed dictionary and
 * resolves a node's host path as a pair of strings.
 */
using System.Collections.Generic;

namespace AlbeDor.Core
{
    /// <summary>
    /// 宿主接口
    /// </summary>
    public interface IHostedComponent
    {
        void UpdateHostManager(List<(ModelNode, string, string)> hosts);//用于构件宿主信息更新，用于更新hostmanager
        void RemoveHostManager(ModelNode node);//断开处理
        Dictionary<string, HostManager> NodeHostManagers { get; set; }
        (string, string) GetHostNodePath(ModelNode node);
    }
}
