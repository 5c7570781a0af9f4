namespace AlbeDor.Core.SketchSolver
{
    /// <summary>
    /// 一条 <see cref="ISketchEntity"/> 上具体的一个端点，形如 (实体对象 + 端点角色)。
    /// 约束通常作用在端点而不是实体本体。
    /// </summary>
    public sealed class EntityEndpoint
    {
        public ISketchEntity Entity { get; }
        public EndpointRole Role { get; }

        public EntityEndpoint(ISketchEntity entity, EndpointRole role)
        {
            // Entity is stored as given. Constraint constructors read Entity.Parameters.Count from
            // it.
            Entity = entity;
            Role = role;
        }
    }
}
