/*
 * Keeps a fixed block of 2048 instance slots on one instanced mesh and hands them out as LightGrip
 * objects that carry their own index. Acquire marks the first free slot and shows the mesh.
 * Release clears that slot's matrix and hides the mesh once no slot is in use. Setting
 * needUpdateMatrix or needUpdateColor makes the next updateMatrixWorld mark the matching instance
 * buffer for upload.
 */
using System.Collections.Generic;

namespace ThreeJs4Net
{
    internal class GripPool : InstancedMesh
    {
        public const int MaxCount = 2048;

        private LinkedList<LightGrip> itemList = new LinkedList<LightGrip>();

        internal int useCount;

        public double Size = 1;

        internal bool needUpdateMatrix;
        internal bool needUpdateColor;

        internal GripPool(BufferGeometry geo)
            : base(geo, null, 1)
        {
            // All 2048 slots are drawn, with 16 doubles per instance matrix and 3 per colour.
            count = MaxCount;
            instanceMatrix = new InstancedBufferAttribute(new double[count * 16], 16, true);
            instanceColor = new InstancedBufferAttribute(new double[instanceMatrix.count * 3], 3, true);
            for (int i = 0; i < count; i++)
            {
                itemList.AddLast(new LightGrip(i, this));
            }
            boundingBox = null;
            boundingSphere = null;
            UpdateMorphTargets();
        }

        public LightGrip Acquire()
        {
            LightGrip grip = null;
            if (useCount < MaxCount)
            {
                // The scan is linear from the head of the list, so one acquire can check up to
                // 2048 grips.
                var node = itemList.First;
                while (node != null)
                {
                    if (!node.Value.IsAcquired)
                    {
                        node.Value.IsAcquired = true;
                        useCount++;
                        this.visible = true;
                        grip = node.Value;
                        break;
                    }
                    node = node.Next;
                }
            }
            return grip;
        }

        internal void Release(int index)
        {
            clearMatrixAt(index);
            useCount--;
            if (useCount == 0)
            {
                this.visible = false;
            }
        }

        public override void updateMatrixWorld(bool force = false)
        {
            base.updateMatrixWorld(force);

            // Each flag is cleared once used, so one request causes one upload.
            if (needUpdateMatrix)
            {
                instanceMatrix.needsUpdate = true;
                needUpdateMatrix = false;
            }

            if (needUpdateColor)
            {
                instanceColor.needsUpdate = true;
                needUpdateColor = false;
            }
        }
    }
}
