/*
 * Collects solid and edge geometries, each paired by index with a material in a parallel list.
 * AddSolid and AddEdge keep those pairs aligned, and clone copies every geometry and material into
 * a new result.
 */
using AlbeDor.MathLib;

namespace ThreeJs4Net
{
    public class GeometryResult
	{
		public ListEx<BufferGeometry> Solids = new ListEx<BufferGeometry>();
		public ListEx<Material> SolidMaterials = new ListEx<Material>();

		public ListEx<BufferGeometry> Edges = new ListEx<BufferGeometry>();
		public ListEx<Material> EdgeMaterials = new ListEx<Material>();

		public void AddSolid(BufferGeometry geometry, Material material)
		{
			Solids.Add(geometry);
			SolidMaterials.Add(material);
		}

		public void AddEdge(BufferGeometry geometry, Material material)
		{
			Edges.Add(geometry);
			EdgeMaterials.Add(material);
		}

		/// <summary>
		/// Each list is cloned on its own in the same order, so the index pairing carries over
		/// whenever the source lists have matching lengths.
		/// </summary>
		public GeometryResult clone()
		{
			GeometryResult result = new GeometryResult();
			if (this == null)
				return result;
			foreach (var item in Solids)
			{
				result.Solids.Add(item.clone());
			}

			foreach (var item in SolidMaterials)
			{
				result.SolidMaterials.Add(item.clone());
			}

			foreach (var item in Edges)
			{
				result.Edges.Add(item.clone());
			}

			foreach (var item in EdgeMaterials)
			{
				result.EdgeMaterials.Add(item.clone());
			}
			return result;
		}
	}
}
