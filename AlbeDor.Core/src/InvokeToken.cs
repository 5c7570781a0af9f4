using System;
using System.Collections.Generic;

namespace AlbeDor.Core {
	/// <summary>
	/// 服务调用句柄。
	/// 用于调度器中根据调用句柄寻找调用记录集合。
	/// </summary>
	public class InvokeToken {
		/// <summary>
		/// 名称。
		/// </summary>
		public string Name { get; set; }

		/// <summary>
		/// 调用记录。
		/// </summary>
		public List<InvokeRecord> Records { get; } = new List<InvokeRecord>();

		/// <summary>
		/// 创建时间。
		/// </summary>
		public DateTime StartTime { get; set; }

		/// <summary>
		/// 服务发起者。
		/// </summary>
		public IComponentInstance Source { get; set; }

		/// <summary>
		/// 结束时间。
		/// </summary>
		public DateTime EndTime { get; set; }
	}
}
