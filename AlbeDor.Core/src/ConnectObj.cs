/*
 * Declares the connector contracts: an object exposes its connectors and the associations running
 * from it and to it, and refreshes them through UpdateConnectors. The extended interface adds
 * internal connection routes.
 */
using AlbeDor.MathLib;

namespace AlbeDor.Core
{
    /*  Connectors
     *  连接器或者连接点，都属于连接头。
     *  依赖属性：假设Wall1用来墙面作为水管的供水竖井，一端连接竖井，一端连接其它水管，则该竖井总是跟随 投影平面/坐标平面/水管, 就应该考虑使用依赖属性
     *  连接线: Connector可能需要依附另外的连接线，这样只能连接到该连接线上,对应 AssociationCollection<BimAssociation>. 则此时的X,Y,Z相对于Associations的原点 
     */
    public interface IConnect
    {
        ListEx<Connector> Connectors { get; }
        ListEx<ConnectAssociation> FromAssociations { get; }
        ListEx<ConnectAssociation> ToAssociations { get; }
        IConnect UpdateConnectors();
    }

    public interface IConnectWithInternal : IConnect
    {
        ListEx<ConnectRoad> InternalConnects { get; }
        ListEx<ConnectRoad> LibInternalConnects { get; }
    }
}
