/*
 * Merges meshes into one flat position array and one triangle index array, in world space when a
 * mesh has a world matrix. Each mesh's vertices are appended as xyz triples, and its triangle
 * indices are shifted by the number of vertices already in the output so they keep pointing at
 * their own vertices.
 */
using System;
using System.Collections.Generic;
using AlbeDor.MathLib;

namespace ThreeJs4Net.bvh;

public class StaticGeometryGenerator {

	public static (double[] positions, int[] index) Generate(IList<Mesh> meshes)
	{
		var positions = new List<double>();
		var index = new List<int>();
		
		foreach (var mesh in meshes) {
			// Taken before this mesh's vertices are added: if the first mesh had 4 vertices, the
			// second mesh's vertex 0 becomes 4.
			var vCount = positions.Count / 3;
			var geom = mesh.getGeometry();
			var triCount = GeometryUtils.GetTriCount(geom);
			var matrixWorld = mesh.matrixWorld;

            var pos = geom.attributes.position;
            var vertexCountMesh = pos.count;

            // 提取顶点
            for (int i = 0; i < vertexCountMesh; i++)
            {
                // Positions are read as tightly packed triples, three values per vertex.
                var x = pos.array[i * 3];
                var y = pos.array[i * 3 + 1];
                var z = pos.array[i * 3 + 2];
                // 应用世界矩阵
                if (matrixWorld is not null)
                {
                    var worldPos = new Vector3(x, y, z).ApplyMatrix4(matrixWorld);
                    x = worldPos.X;
                    y = worldPos.Y;
                    z = worldPos.Z;
                }

                positions.Add(x);
                positions.Add(y);
                positions.Add(z);
            }

            var hasIndex = geom.index != null;

            for (var i = 0; i < triCount; i++) {
                int i0, i1, i2;

                // Without an index, each run of three consecutive vertices forms one triangle.
                if (hasIndex)
                {
                    // 索引模式
                    i0 = geom.index.intArray[i * 3];
                    i1 = geom.index.intArray[i * 3 + 1];
                    i2 = geom.index.intArray[i * 3 + 2];
                }
                else
                {
                    // 非索引模式
                    i0 = i * 3;
                    i1 = i * 3 + 1;
                    i2 = i * 3 + 2;
                }

                // 添加全局索引（偏移由 vCount 控制）
                index.Add(vCount + i0);
                index.Add(vCount + i1);
                index.Add(vCount + i2);
            }
		}

		var result = (positions.ToArray(), index.ToArray());
    
		return result;
	}

	public struct MeshGeometry {
		public Matrix4 MatrixWorld;
		public double[] Positions;
		public int[] Index;
	}

}
