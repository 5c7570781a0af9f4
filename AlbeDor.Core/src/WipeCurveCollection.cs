/*
 * Clears the host component's cache after each insertion, removal or replacement of a curve, then
 * runs the base handling. Hosts that are not an IComponentInstance are skipped.
 */
using AlbeDor.MathLib;

namespace AlbeDor.Core {
	/// <summary>
	/// 擦除曲线集合。
	/// </summary>
	public class WipeCurveCollection : LcList<Curve2d> {

		protected override void OnInsertItemAfter(int idx, Curve2d item) {
			(Host as IComponentInstance)?.ResetCache();
			base.OnInsertItemAfter(idx, item);
		}

		protected override void OnRemoveItemAfter(int idx, Curve2d item) {
			(Host as IComponentInstance)?.ResetCache();
			base.OnRemoveItemAfter(idx, item);
		}

		protected override void OnSetItemAfter(int index, Curve2d item) {
			(Host as IComponentInstance)?.ResetCache();
			base.OnSetItemAfter(index, item);
		}
	}
}
