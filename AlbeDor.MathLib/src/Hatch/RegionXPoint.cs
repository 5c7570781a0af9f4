/*
 * Records one intersection between two entities, numbered 1 and 2. For each entity it stores a
 * parameter, an index, and a configuration of that entity with respect to the other, plus one
 * shared tolerance. The classification methods compare the configurations against single enum
 * members. isOverlapPoint compares two records by parameters and configurations. switchOrder swaps
 * every per-side field so the record reads from the other entity's point of view.
 */
namespace AlbeDor.MathLib.Hatch
{
    /// <summary>
    /// 区域交点
    /// </summary>
    class RegionXPoint
    {
        /// <summary>
        /// Each member is a distinct power of two, from 1 up to 16384.
        /// </summary>
        public enum EGeXConfig
        {
            kNotDefined = 1,
            kUnknown = 2,

            kLeftRight = 4,
            kRightLeft = 8,
            kLeftLeft = 16,
            kRightRight = 32,
            kPointLeft = 64,
            kPointRight = 128,
            kLeftOverlap = 256,
            kOverlapLeft = 512,
            kRightOverlap = 1024,
            kOverlapRight = 2048,
            kOverlapStart = 4096,
            kOverlapEnd = 8192,
            kOverlapOverlap = 16384
        };

        private double m_Parameter1;
        private double m_Parameter2;
        private int m_Index1;
        private int m_Index2;
        private EGeXConfig m_Config1Wrt2;  // wrt = with respect to
        private EGeXConfig m_Config2Wrt1;

        /// <summary>
        /// Used only to compare parameters in isOverlapPoint. The default constructor leaves it at
        /// 0, because reset does not set it.
        /// </summary>
        double m_Tolerance;

        public RegionXPoint()
        {
            reset();
        }
        public RegionXPoint(double param1, double param2, int index1, int index2, double tol)
        {
            m_Parameter1 = param1;
            m_Parameter2 = param2;
            m_Index1 = index1;
            m_Index2 = index2;
            m_Tolerance = tol;
            m_Config1Wrt2 = EGeXConfig.kNotDefined;
            m_Config2Wrt1 = EGeXConfig.kNotDefined;
        }


        public void reset()
        {
            // -1 marks the parameters and indices as unset; the tolerance is left untouched.
            m_Parameter1 = m_Parameter2 = -1.0;
            m_Index1 = m_Index2 = -1;
            //enum initialization
            m_Config1Wrt2 = m_Config2Wrt1 = EGeXConfig.kNotDefined;
        }

        public void setParameter1(double value)
        {
            m_Parameter1 = value;
        }
        public double parameter1()
        {
            return m_Parameter1;
        }
        public void setParameter2(double value)
        {
            m_Parameter2 = value;
        }
        public double parameter2()
        {
            return m_Parameter2;
        }
        public double parameter(int index)
        {
            // Index 0 selects parameter1; any other value, not only 1, selects parameter2.
            if (index == 0)
                return m_Parameter1;
            else
                return m_Parameter2;
        }
        public void setIndex1(int index)
        {
            m_Index1 = index;
        }
        public int index1()
        {
            return m_Index1;
        }

        public void setIndex2(int index)
        {
            m_Index2 = index;
        }
        public int index2()
        {
            return m_Index2;
        }

        // Tolerance.
        public void setTolerance(double tol)
        {
            m_Tolerance = tol;
        }
        public double tolerance()
        {
            return m_Tolerance;
        }
        public void setConfig1(EGeXConfig config1Wrt2)
        {
            m_Config1Wrt2 = config1Wrt2;
        }
        public void setConfig2(EGeXConfig config2Wrt1)
        {
            m_Config2Wrt1 = config2Wrt1;
        }
        public void getConfigs(ref EGeXConfig config1Wrt2, ref EGeXConfig config2Wrt1)
        {
            config1Wrt2 = m_Config1Wrt2;
            config2Wrt1 = m_Config2Wrt1;
        }


        public bool isNotConfigured()
        {
            // True while either side is still kNotDefined. A newly built record stays in this
            // state until both setConfig1 and setConfig2 are called.
            return (m_Config1Wrt2 == EGeXConfig.kNotDefined ||
                    m_Config2Wrt1 == EGeXConfig.kNotDefined);
        }

        public bool isTransversal()
        {
            // Transversal when either side crosses, left to right or right to left.
            return (m_Config1Wrt2 == EGeXConfig.kRightLeft || m_Config1Wrt2 == EGeXConfig.kLeftRight ||
                    m_Config2Wrt1 == EGeXConfig.kRightLeft || m_Config2Wrt1 == EGeXConfig.kLeftRight);
        }

        public bool isTangential()
        {
            // Tangential when either side touches and stays on one side, left-left or right-right.
            return (m_Config1Wrt2 == EGeXConfig.kLeftLeft || m_Config1Wrt2 == EGeXConfig.kRightRight ||
                    m_Config2Wrt1 == EGeXConfig.kLeftLeft || m_Config2Wrt1 == EGeXConfig.kRightRight);
        }

        public bool isOverlap()
        {
            // Unlike the two checks above, only the 1-with-respect-to-2 side is examined.
            // kPointLeft and kPointRight count as none of the three kinds.
            return (m_Config1Wrt2 == EGeXConfig.kLeftOverlap || m_Config1Wrt2 == EGeXConfig.kOverlapLeft ||
                    m_Config1Wrt2 == EGeXConfig.kRightOverlap || m_Config1Wrt2 == EGeXConfig.kOverlapRight ||
                    m_Config1Wrt2 == EGeXConfig.kOverlapStart || m_Config1Wrt2 == EGeXConfig.kOverlapEnd ||
                    m_Config1Wrt2 == EGeXConfig.kOverlapOverlap);
        }

        public bool isOverlapPoint(RegionXPoint xPoint)
        {
            //获得是否有交集
            if (CommonTol.EqualDouble(m_Parameter1, xPoint.m_Parameter1, m_Tolerance) &&
                CommonTol.EqualDouble(m_Parameter2, xPoint.m_Parameter2, m_Tolerance) &&
                (
                 (m_Config1Wrt2 == EGeXConfig.kOverlapStart && xPoint.m_Config1Wrt2 == EGeXConfig.kOverlapEnd) ||
                 (m_Config2Wrt1 == EGeXConfig.kOverlapStart && xPoint.m_Config2Wrt1 == EGeXConfig.kOverlapEnd) ||
                 (m_Config1Wrt2 == EGeXConfig.kOverlapEnd && xPoint.m_Config1Wrt2 == EGeXConfig.kOverlapStart) ||
                 (m_Config2Wrt1 == EGeXConfig.kOverlapEnd && xPoint.m_Config2Wrt1 == EGeXConfig.kOverlapStart)))
            {
                return true;
            }

            return false;
        }

        public void switchOrder()
        {
            // Parameters, indices and configurations are swapped together so all three stay paired
            // with the same entity. The tolerance is shared and does not change.
            RegionUtil.SWAP(ref m_Parameter1, ref m_Parameter2);
            RegionUtil.SWAP(ref m_Index1, ref m_Index2);
            RegionUtil.SWAP(ref m_Config1Wrt2, ref m_Config2Wrt1);
        }
    }
}
