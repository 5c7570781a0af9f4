/*
 * Holds the host and host-face names for a component, keeping one manager per model node path, and
 * converts them to and from a property dictionary under the keys Host and HostFace.
 */
using AlbeDor.MathLib;
using System.Collections.Generic;
using System.Text;

namespace AlbeDor.Core {
	/// <summary>
	/// 宿主管理器。
	/// </summary>
	public class HostManager : IConvertDictionary {
		/// <summary>
		/// 所有者。
		/// </summary>
		public IHostedComponent Owner { get; set; }

		/// <summary>
		/// 宿主。
		/// </summary>
		[Display("宿主")]
		public string Host { get; set; }

		/// <summary>
		/// 宿主面。
		/// </summary>
		[Display("宿主面")]
		public string HostFace { get; set; }

		public HostManager() { }
		public HostManager(IHostedComponent owner) {
			Owner = owner;
		}

		/// <summary>
		/// 初始化模型节点的宿主管理器。
		/// </summary>
		/// <param name="node">模型节点。</param>
		/// <param name="host">宿主。</param>
		/// <param name="hostFace">宿主面。</param>
		public static void InitNodeManager(ModelNode node, string host, string hostFace) {
			var path = node.GetNodePath();
			if (string.IsNullOrEmpty(path)) {//剖切图层节点不需要管理。
				return;
			}
			// The node's component is expected to implement IHostedComponent. If a manager already
			// exists for this path, it is updated in place and the new one is discarded, so the
			// existing Owner is kept.
			var compInstance = node.Component as IHostedComponent;
			var manager = new HostManager(compInstance);
			manager.Host = host;
			manager.HostFace = hostFace;
			if (!compInstance.NodeHostManagers.ContainsKey(path)) {
				compInstance.NodeHostManagers.Add(path, manager);
			} else {
				manager = compInstance.NodeHostManagers[path];
				manager.Host = host;
				manager.HostFace = hostFace;
			}
		}

		public Dictionary<string, PropertyObject> ToDictionary(Dictionary<string, PropertyObject> dict = null) {
			dict = dict ?? new Dictionary<string, PropertyObject>();
			// Dictionary.Add throws if a passed-in dictionary already holds either key.
			dict.Add("Host", Host);
			dict.Add("HostFace", HostFace);
			return dict;
		}

		public void FromDictionary(Dictionary<string, PropertyObject> props) {
			this.Host = props.GetString("Host");
			this.HostFace = props.GetString("HostFace");
		}
	}
}
