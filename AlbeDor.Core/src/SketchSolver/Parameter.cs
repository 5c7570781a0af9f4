namespace AlbeDor.Core.SketchSolver
{
    /// <summary>
    /// 求解器参数 — 求解器的原子数据单元
    /// </summary>
    /// <remarks>
    /// <para>每个实体（点/线/圆弧）展开为多个 Parameter。</para>
    /// <para>仅 Free 类型的参数会被注册到求解器的参数数组中，并参与梯度下降。</para>
    /// <para>Constant 和 Dependent 类型的参数不进入求解器参数数组，求解时不被更新。</para>
    /// </remarks>
    /// <example>
    /// <code>
    /// // 创建一个自由变量
    /// var param = new Parameter(10.0, ParameterKind.Free, "LineP1_X");
    ///
    /// // 注册到求解器上下文
    /// context.RegisterParameter(param);
    /// </code>
    /// </example>
    public sealed class Parameter
    {
        /// <summary>参数的数值（求解过程中 Free 类型会被修改）</summary>
        public double Value { get; set; }

        /// <summary>参数类型：Free=自由变量，Constant=固定约束，Dependent=派生参数</summary>
        public ParameterKind Kind { get; set; }

        /// <summary>参数名称（可选，用于调试和日志）</summary>
        public string Name { get; set; }

        /// <summary>参数在求解器参数数组中的索引（由 SolverContext 管理，外部只读）</summary>
        /// <remarks>值为 -1 表示未注册到求解器上下文，此时约束无法引用该参数。</remarks>
        public int Index { get; internal set; } = -1;

        /// <summary>创建空参数（下标未分配）</summary>
        /// <example>
        /// <code>
        /// // 创建后通过属性设置值和类型
        /// var p = new Parameter { Value = 3.14, Kind = ParameterKind.Free, Name = "Angle" };
        /// </code>
        /// </example>
        public Parameter() { }

        /// <summary>
        /// 使用初始值创建参数
        /// </summary>
        /// <param name="value">参数初始值</param>
        /// <param name="kind">参数类型，默认为 Free</param>
        /// <param name="name">参数名称，可选</param>
        /// <example>
        /// <code>
        /// // 创建固定参数
        /// var anchor = new Parameter(0.0, ParameterKind.Constant, "AnchorX");
        ///
        /// // 创建自由变量（默认）
        /// var free = new Parameter(5.0, name: "EndpointY");
        /// </code>
        /// </example>
        public Parameter(double value, ParameterKind kind = ParameterKind.Free, string name = null)
        {
            // The constructor does not set Index, which stays at −1 until
            // SolverContext.RegisterParameter assigns it.
            Value = value;
            Kind = kind;
            Name = name;
        }

        /// <summary>
        /// 返回参数的显示字符串，格式为 {name}={value:G6}({kind})
        /// </summary>
        /// <example>
        /// <code>
        /// var p = new Parameter(3.14, ParameterKind.Free, "Angle");
        /// Console.WriteLine(p);  // Angle=3.14(Free)
        /// </code>
        /// </example>
        public override string ToString()
        {
            // A null Name prints as "?". G6 rounds the value to six significant digits, so the
            // output is not suitable for round-tripping values.
            return $"{Name ?? "?"}={Value:G6}({Kind})";
        }
    }
}
