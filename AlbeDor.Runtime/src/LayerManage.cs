/*
 * Declares an empty public class with only a parameterless constructor.
 */
namespace AlbeDor.Runtime;

public class LayerManage
{
    public LayerManage()
    {
    }
}
