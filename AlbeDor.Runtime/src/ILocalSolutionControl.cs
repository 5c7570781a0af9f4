/*
 * Local solution contract: ReturnBuilding returns a JsonObject for a path, and two methods open a
 * solution or project file from wizard data.
 */
namespace AlbeDor.Runtime
{
    /// <summary>
    /// 本地解决方案的接口
    /// </summary>
    public interface ILocalSolutionControl:ISolutionControl
    {
        System.Text.Json.Nodes.JsonObject ReturnBuilding(string path);
        void OpenSolutionByWizard(ProjectWizardEntity prjWizardEntity);
        void OpenProjectFile(ProjectWizardEntity prjWizardEntity);
    }
}
