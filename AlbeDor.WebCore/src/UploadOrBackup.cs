namespace AlbeDor.WebCore
{
    /// <summary>
    /// 描述文件上传备份对象，该类型可直接用于处理文件协同
    /// </summary>
    public enum UploadOrBackup
    {

        /// <summary>
        /// 文件上传
        /// </summary>
        Upload,

        /// <summary>
        /// 文件备份
        /// </summary>
        Backup,

        /// <summary>
        /// 历史文件备份
        /// </summary>
        HistoryBackup
    }

}
