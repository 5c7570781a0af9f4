using System;

namespace AlbeDor.Core {
	/// <summary>
	/// 调用记录。
	/// </summary>
	public class InvokeRecord {
		/// <summary>
		/// 输入参数。
		/// </summary>
		public object Input { get; set; }

		/// <summary>
		/// 开始时间。
		/// </summary>
		public DateTime StartTime { get; set; }

		/// <summary>
		/// 调用者。
		/// </summary>
		public IComponentInstance Invoker { get; set; }

		/// <summary>
		/// 结束时间。
		/// </summary>
		public DateTime EndTime { get; set; }

		/// <summary>
		/// 是否成功。
		/// </summary>
		public bool IsSucc { get; set; }

		/// <summary>
		/// 错误消息。
		/// </summary>
		public string Error { get; set; }

		/// <summary>
		/// 返回结果。
		/// </summary>
		public object Output { get; set; }
	}
}
