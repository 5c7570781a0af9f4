/*
 * Configures and runs an offset of a chain of 2D region curves by delegating to an
 * OffsetEdgeChain. The offset distance, side and tolerance go to the chain when it is constructed.
 * The continuation angle, extension type and orientation flag are held here and passed in only
 * when Run builds the offset. Curves are added with AddCurve before Run, and afterwards the result
 * is read per component index through the getters, with GetComponentsNum giving the count.
 */
using System.Collections.Generic;
using AlbeDor.MathLib.Hatch;

namespace AlbeDor.MathLib.Offset
{
    /// <summary>
    /// 曲线链偏移构建器
    /// </summary>
    internal class CurveChainOffsetBuilder2d
    {
        private OffsetEdgeChain _chain;
        private double _offsetDist;
        private bool _isPosDirLeft;
        private CommonTol _tol;
        private uint _resCompNum;
        private double _minAngle;
        private bool _firstRun;
        private bool _needEvalOrientation;
        private OffsetCrvExtType _crvExtType;
        
        /// <summary>
        /// 构造函数
        /// </summary>
        public CurveChainOffsetBuilder2d(double offsetDist, bool isPosDirLeft = true, CommonTol tol = null)
        {
            _offsetDist = offsetDist;
            _isPosDirLeft = isPosDirLeft;
            // A null tolerance falls back to the global default.
            _tol = tol ?? CommonTol.GTol;
            _minAngle = 1e-5;
            _firstRun = true;
            _needEvalOrientation = true;
            _crvExtType = OffsetCrvExtType.Extend;
            
            // The chain receives distance, side and tolerance now, and no setter changes them
            // later.
            _chain = new OffsetEdgeChain(offsetDist, isPosDirLeft, _tol);
        }
        
        /// <summary>
        /// Sets a limit on the internal angle (in radians) that must be exceeded
        /// before a built-in offset trimmer will consider generating a continuation entity.
        /// By default this is set to 0.00001.
        /// </summary>
        public void SetMinAngleForContinuation(double minAngleForContinuation = 1e-5)
        {
            // Read only by the first Run, so a change after that has no effect.
            _minAngle = minAngleForContinuation;
        }
        
        /// <summary>
        /// 设置曲线延伸类型
        /// </summary>
        public void SetCurveExtType(OffsetCrvExtType type = OffsetCrvExtType.Extend)
        {
            // Like the angle, this is read only when the first Run builds the offset.
            _crvExtType = type;
        }
        
        /// <summary>
        /// 设置是否需要计算定向
        /// </summary>
        public void SetNeedEvalOrientation(bool needEvalOrientation = true)
        {
            _needEvalOrientation = needEvalOrientation;
        }
        
        /// <summary>
        /// 添加曲线
        /// </summary>
        public bool AddCurve(RegionCurve baseCurve, InterRange range, bool reversed = false)
        {
            // Passes the curve, its parameter range and its direction flag straight to the chain
            // and returns the chain's result.
            return _chain.AddOffsetEdge(baseCurve, range, reversed);
        }
        
        /// <summary>
        /// 执行偏移
        /// </summary>
        public bool Run()
        {
            return RunInternal();
        }
        
        /// <summary>
        /// 获取结果组件数量
        /// </summary>
        public uint GetComponentsNum()
        {
            // Stays zero until Run has built the offset.
            return _resCompNum;
        }
        
        /// <summary>
        /// 获取组件曲线
        /// </summary>
        public List<RegionCurve> GetCompCurves(uint compIdx)
        {
            return _chain.GetCompCurves(compIdx);
        }
        
        /// <summary>
        /// 获取区间列表
        /// </summary>
        public List<RegionInterval> GetIntervals(uint compIdx)
        {
            return _chain.GetIntervals(compIdx);
        }
        
        /// <summary>
        /// 获取反向标志列表
        /// </summary>
        public List<bool> GetReverseFlags(uint compIdx)
        {
            return _chain.GetReverseFlags(compIdx);
        }
        
        /// <summary>
        /// 获取输入数据
        /// </summary>
        public void GetInputData(
            out List<RegionCurve> curves,
            out List<RegionInterval> intervals,
            out List<bool> reverseFlags)
        {
            _chain.GetInputData(out curves, out intervals, out reverseFlags);
        }
        
        /// <summary>
        /// 内部运行方法
        /// </summary>
        private bool RunInternal()
        {
            // Only the first call builds; any later call returns false without rebuilding, even
            // after a successful first run. A build counts as successful when at least one
            // component results.
            if (_firstRun)
            {
                _firstRun = false;
                _resCompNum = _chain.BuildOffset(_crvExtType, _minAngle, _needEvalOrientation);
                return _resCompNum > 0;
            }
            return false;
        }
    }
}
