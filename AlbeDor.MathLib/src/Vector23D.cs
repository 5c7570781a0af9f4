namespace AlbeDor.MathLib
{
    /// <summary>
    /// Vector2+z是一个维度，为2.5
    /// </summary>
    public sealed class Vector23D : Vector2
    {
        /// <summary>
        /// Height kept apart from X and Y; defaults to 0.
        /// </summary>
        public double ZValue;

        // 保留 ZValue 字段，但 X, Y 继承自 Vector2

        public Vector23D()
        {
            ZValue = 0;
        }

        public Vector23D(double x, double y) : base(x, y)
        {
            ZValue = 0;
        }

        public Vector23D(Vector2 v2, double z = 0d) : base(v2.X, v2.Y)
        {
            ZValue = z;
        }

        public Vector23D(Vector23D v2) : base(v2.X, v2.Y)
        {
            ZValue = v2.ZValue;
        }

        /// <summary>
        /// Set takes only X and Y; the source Z becomes ZValue.
        /// </summary>
        public Vector23D(Vector3 v3)
        {
            Set(v3.X, v3.Y);
            ZValue = v3.Z;
        }

        public Vector3 ToVector3()
        {
            // Copy takes only X and Y from this vector, so Z must be set afterwards from ZValue.
            var v = new Vector3().Copy(this); // Copy the XY components
            v.Z = ZValue; // Set the original Z
            return v;
        }

        public Vector2 ToVector2()
        {
            // The result is a plain Vector2, so ZValue is dropped.
            return new Vector2().Copy(this);
        }

        // Must override these to ensure ZValue is handled.
        public override Vector2 Clone() { return new Vector23D(this, ZValue); }

        /// <summary>
        /// When the source is a plain Vector2, only X and Y are taken and this instance keeps its
        /// current ZValue.
        /// </summary>
        public override Vector2 Copy(Vector2 v)
        {
            base.Copy(v); // This copies X/Y
            
            if (v is Vector23D v23D)
            {
                ZValue = v23D.ZValue;
            }
            
            return this;
        }
    }
}
