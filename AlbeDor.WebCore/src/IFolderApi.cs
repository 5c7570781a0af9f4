/*
 * Declares how to read a phase's folder tree and how to create a folder.
 */
namespace AlbeDor.WebCore
{
	public interface IFolderApi
    {
		// 获取此阶段文件夹树
		public CallResult QueryListByPhaseId(string phaseId, string verType);

		public CallResult CreateFolder(object obj);
    }

}
