/*
 * An object that takes part in attachment relations exposes them as a list of AttachAssociation
 * entries.
 */
using System.Text.Json.Serialization;
using System.Text.Json;
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    /* 
     * 附着关系，适用于属于建筑构建触发的，Wall与面、Door与孔、Furniture与面 等
     * 在应用附着集合时，在开启附着，KnowFromId就是Id, 集合至Mapping
     * 跨视图关系
     *  Key为从构件的KnowFromId, Value就是Mapping中的Id
     */
    public interface IAttach
    {
        ListEx<AttachAssociation> AttachAssociations { get; }
    }
}
