/*
 * Declares the operations on design files: binding and backing up cloud files, filtering a tree by
 * folder, phase, major code and version type, listing a file's history versions, deleting a design
 * and changing its lock.
 */
using RalnonoModel;
using RalnonoModel.DesignFile;
using Dapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace AlbeDor.WebCore
{
	// 用于操作文件图元
	public interface IDesignApi
	{
		/// <summary>
		/// 绑定云文件
		/// </summary>
		public CallResult BindDesignFile(object obj);

		/// <summary>
		/// 备份云文件
		/// </summary>
		public CallResult BackupDesignFile(object obj);

		/// <summary>
		/// 粗粒度过滤图元
		/// </summary>
		public CallResult QueryTree(string folderId, string phaseId,string majorCode,string verType);

		// 获取文件的历史版本列表
		public CallResult GetFileVerList(string logicId);

		public CallResult DeleteDesign(DesignFile design);

        public CallResult ChangeLock(object obj);
    }
}
