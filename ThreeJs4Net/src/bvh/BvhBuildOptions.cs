/*
 * Carries the settings for building and casting a BVH. Build reads depth, verbosity, leaf size,
 * strategy and progress through Deconstruct, BuildPackedTree reads Range, and Clone and Copy
 * duplicate the settings property by property.
 */
using System;


namespace ThreeJs4Net.bvh
{
    public class BvhBuildOptions
    {
        /// <summary>
        /// Defaults: depth limit 40, leaf size 10, strategy 0, with warnings and the bounding-box
        /// setting on.
        /// </summary>
        public int Strategy { get; set; }   //默认为0
        public int MaxDepth { get; set; } = 40;  //原40
        public int? MaxLeafSize { get; set; } = 10;  // 原10	
        public int? MaxLeafTris { get; set; }
        public bool UseSharedArrayBuffer { get; set; }
        public bool SetBoundingBox { get; set; } = true;
        public Action<float> OnProgress { get; set; }
        public bool Indirect { get; set; }
        public bool Verbose { get; set; } = true;

        // Either the object space index range or the scene geometry index
        public (int,int)? Range { get; set; }

        public bool SkipGeneration { get; set; }
        // Offset by some percent of the bounding box height when casting
        // shape casts.
        public double? HeightOffset { get; set; }

        /// <summary>
        /// The out order must match the tuple unpacked in BuildTree.Build: maxDepth, verbose,
        /// maxLeafSize, strategy, onProgress.
        /// </summary>
        public void Deconstruct(out int maxDepth,out bool verbose,out int? maxLeafSize,out int strategy,out Action<float> onProgress)
        {
            maxDepth = MaxDepth;
            verbose = Verbose;
            maxLeafSize = MaxLeafSize;
            strategy = Strategy;
            onProgress = OnProgress;
        }

        /// <summary>
        /// Copies every property except MaxLeafTris; the OnProgress delegate is shared, not
        /// duplicated.
        /// </summary>
        public BvhBuildOptions Clone()
        {
            var clone = new BvhBuildOptions
            {
                Strategy = Strategy,
                MaxDepth = MaxDepth,
                MaxLeafSize = MaxLeafSize,
                UseSharedArrayBuffer = UseSharedArrayBuffer,
                SetBoundingBox= SetBoundingBox,
                OnProgress=OnProgress,
                Indirect = Indirect,
                Verbose=Verbose,
                Range=Range,
                SkipGeneration=SkipGeneration,
                HeightOffset=HeightOffset
            };
            return clone;
        }

        /// <summary>
        /// 类似JavaScript的 Object.assign(this, opts);将opts的属性复制给this。实际是浅表拷贝，除非值类型。
        /// </summary>
        /// <param name="opts"></param>
        public void Copy(BvhBuildOptions opts)
        {
            // A null opts leaves this object unchanged; as in Clone, MaxLeafTris is not copied.
            if (opts != null)
            {
                Strategy = opts.Strategy;
                MaxDepth = opts.MaxDepth;
                MaxLeafSize = opts.MaxLeafSize;
                UseSharedArrayBuffer = opts.UseSharedArrayBuffer;
                SetBoundingBox = opts.SetBoundingBox;
                OnProgress = opts.OnProgress;
                Indirect = opts.Indirect;
                Verbose = opts.Verbose;
                Range = opts.Range;
                SkipGeneration = opts.SkipGeneration;
                HeightOffset = opts.HeightOffset;
            }

        }
    }
}
