namespace AlbeDor.Drawing
{
    /// <summary>
    /// 图纸布局的纸张控件（PaperRuntime.Control）。
    /// </summary>
    public interface IPaperControl
    {
    }
}
