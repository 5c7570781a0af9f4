namespace AlbeDor.Runtime
{
    /// <summary>
    /// 选项：显示、制图、选择集、打开和保存的设置
    /// </summary>
    public class Preferences
    {
        public DisplaySettings Display { get; } = new DisplaySettings();
        public DraftingSettings Draft { get; } = new DraftingSettings();
        public SelectionSettings Selection { get; } = new SelectionSettings();
        public OpenSaveSettings OpenSave { get; } = new OpenSaveSettings();
    }
}
