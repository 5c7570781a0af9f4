namespace AlbeDor.Core
{
    /// <summary>
    /// 从程序集导入提供者
    /// </summary>
    public interface IDllProviderImporter
    {
        (ShapeProviderCollection, SolidProviderCollection) GetImportProviders();
    }
}
