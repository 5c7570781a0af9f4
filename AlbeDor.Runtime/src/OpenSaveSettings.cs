namespace AlbeDor.Runtime
{
    // 打开和保存设置 (另存为的文件类型过滤器)
    public class OpenSaveSettings
    {
        /// <summary>
        /// The save-as dialog filter; empty means the built-in one (see DocumentRuntime.ol).
        /// Raises the change event on every set, with old then new value.
        /// </summary>
        public string SaveAsType
        {
            get => saveAsType;
            set
            {
                var tmp = saveAsType;
                saveAsType = value;
                SaveAsTypeChangedEvent?.Invoke(tmp, saveAsType);
            }
        }
        public static event System.Action<string, string> SaveAsTypeChangedEvent;
        private string saveAsType = string.Empty;
    }
}
