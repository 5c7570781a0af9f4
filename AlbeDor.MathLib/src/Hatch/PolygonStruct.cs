/*
 * An object identifier with null and valid flags, plus a wrapper pairing one identifier with
 * copies of curves. ObjectID compares by numeric value only; its flags affect isValid but not
 * equality.
 */
using System.Collections.Generic;

namespace AlbeDor.MathLib.Hatch
{
    public class LcObjectWrapper
    {
        public ObjectID ObjectID = new ObjectID();
        public List<Curve2d> Curve = new List<Curve2d>();
        /// <summary>
        /// Each non-null curve is cloned, so later changes to the caller's curves don't reach
        /// Curve. A null array leaves Curve empty, and null entries are skipped.
        /// </summary>
        public LcObjectWrapper(long id, Curve2d[] list)
        {
            this.ObjectID = new ObjectID(id);
            if (list != null)
            {
                for (int i = 0; i < list.Length; i++)
                {
                    if (list[i] != null)
                    {
                        this.Curve.Add(list[i].Clone());
                    }
                }
            }
        }
    };
    public class ObjectID
    {
        private long m_objectid = 0;
        private bool m_isvalid = true;
        private bool m_isnull = true;
        public ObjectID()
        {
        }
        public ObjectID(long id)
        {
            m_isnull = false;
            m_objectid = id;
        }
        public ObjectID(long id, bool isnull)
        {
            m_isnull = isnull;
            m_objectid = id;
        }

        public ObjectID Clone()
        {
            ObjectID ret = new ObjectID();
            ret.m_isvalid = m_isvalid;
            ret.m_isnull = m_isnull;
            ret.m_objectid = m_objectid;
            return ret;
        }

        public bool isNull()
        {
            return m_isnull;
        }

        public void setID(long value)
        {
            m_objectid = value;
        }

        public long getID()
        {
            return m_objectid;
        }

        public void setNull(bool s)
        {
            m_isnull = s;
        }

        public bool isValid()
        {
            // A null identifier is never valid, whatever m_isvalid holds.
            if (m_isnull)
            {
                return false;
            }
            return m_isvalid;
        }

        public static bool operator ==(ObjectID a, ObjectID b)
        {
            if ((object)a == null)
            {
                return ((object)b == null);
            }
            if ((object)b == null)
            {
                return ((object)a == null);
            }
            if ((object)a == (object)b)
                return true;
            // Only m_objectid is compared: ids 5 and 5 are equal even if one is marked null or
            // invalid. Two null references are equal; a null reference and an object are not.
            return (a.m_objectid == b.m_objectid);
        }

        public static bool operator !=(ObjectID a, ObjectID b)
        {
            return !(a == b);
        }

        public void setValid(bool s)
        {
            m_isvalid = s;
        }

        public static ObjectID operator ++(ObjectID b)
        {
            // Returns a new object with id+1 and the same null flag; its valid flag comes from the
            // field default, true.
            return new ObjectID(b.m_objectid + 1, b.m_isnull);
        }
    };
}
