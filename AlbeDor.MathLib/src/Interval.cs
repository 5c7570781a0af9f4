using System;

namespace AlbeDor.MathLib
{
    /// <summary>
    /// 区间
    /// </summary>
    public struct Interval
    {
        private double _t0;
        private double _t1;

        /// <summary>
        /// 区间的最小值（起始参数）
        /// </summary>
        public double T0
        {
            get => _t0;
            set => _t0 = value;
        }

        /// <summary>
        /// 区间的最大值（终止参数）
        /// </summary>
        public double T1
        {
            get => _t1;
            set => _t1 = value;
        }

        /// <summary>
        /// 获取区间的最小值
        /// </summary>
        public double Min => Math.Min(_t0, _t1);

        /// <summary>
        /// 获取区间的最大值
        /// </summary>
        public double Max => Math.Max(_t0, _t1);

        /// <summary>
        /// 获取区间长度
        /// </summary>
        public double Length => Math.Abs(_t1 - _t0);

        /// <summary>
        /// 获取区间是否increasing（T1 > T0）
        /// </summary>
        public bool IsIncreasing => _t1 > _t0;

        /// <summary>
        /// 获取区间是否decreasing（T1 < T0）
        /// </summary>
        public bool IsDecreasing => _t1 < _t0;

        /// <summary>
        /// 获取区间是否singleton（起止参数相等）
        /// </summary>
        public bool IsSingleton => _t0 == _t1;

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="t0">起始参数值</param>
        /// <param name="t1">终止参数值</param>
        public Interval(double t0, double t1)
        {
            _t0 = t0;
            _t1 = t1;
        }

        /// <summary>
        /// 将参数值归一化到[0,1]区间
        /// </summary>
        /// <param name="t">原始参数值</param>
        /// <returns>归一化后的参数值</returns>
        public double NormalizedParameterAt(double t)
        {
            // A singleton interval maps every t to 0, which avoids dividing by zero.
            if (IsSingleton)
                return 0.0;
            // The result is not clamped. For example, (0,4) at t=6 gives 1.5, and a decreasing
            // interval (4,0) at t=1 gives 0.75.
            return (t - _t0) / (_t1 - _t0);
        }

        /// <summary>
        /// 参数化区间（将[0,1]区间映射到当前区间）
        /// </summary>
        /// <param name="normalized">归一化参数值</param>
        /// <returns>映射后的实际参数值</returns>
        public double ParameterAt(double normalized)
        {
            return _t0 + normalized * (_t1 - _t0);
        }

        /// <summary>
        /// 检查参数值是否在区间内
        /// </summary>
        /// <param name="t">参数值</param>
        /// <returns>如果在区间内返回true</returns>
        public bool Contains(double t)
        {
            // Both ends are included, and Min and Max are used, so the direction of the interval
            // does not matter.
            return t >= Min && t <= Max;
        }

        /// <summary>
        /// 限制参数值在区间内
        /// </summary>
        /// <param name="t">原始参数值</param>
        /// <returns>限制后的参数值</returns>
        public double Clamp(double t)
        {
            if (t < Min)
                return Min;
            if (t > Max)
                return Max;
            return t;
        }

        /// <summary>
        /// 获取区间的中点
        /// </summary>
        public double Mid => (_t0 + _t1) / 2.0;

        /// <summary>
        /// 计算线性插值中的参数
        /// </summary>
        /// <param name="t">插值系数</param>
        /// <param name="reverse">是否反转参数计算方向</param>
        /// <returns>插值参数</returns>
        public double RemapParameter(double t, bool reverse = false)
        {
            if (reverse)
            {
                // Reversing mirrors t inside the interval. For example, (2,6) with t=3 gives 5.
                return _t1 - t + _t0;
            }
            return t;
        }

        /// <summary>
        /// 区间字符串表示
        /// </summary>
        public override string ToString()
        {
            return $"({_t0}, {_t1})";
        }
    }
}
