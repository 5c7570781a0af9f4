/*
 * Lists the named blocks of the active AutoCAD document that could serve as custom arrowheads,
 * tagged with the document's token. A read-only transaction collects names, skipping layouts,
 * anonymous, external-reference, dependent and standard-named blocks. Annotative and dynamic
 * blocks are kept but marked unavailable. Names are then sorted and given preview icons, with
 * checks before each icon and at the end that the same document is still active. Any exception
 * reaches callers as an InvalidOperationException carrying the original as its inner exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CadDoc = Autodesk.AutoCAD.ApplicationServices.Document;
using CadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using CadDb = Autodesk.AutoCAD.DatabaseServices;

namespace Alrato.UI.CAD.Arrows
{
    public sealed class CadArrowheadSnapshotProvider : ICadArrowheadSnapshotProvider
    {
        /// <summary>
        /// The provider keeps no instance state, so one shared instance serves every caller.
        /// </summary>
        public static CadArrowheadSnapshotProvider Default { get; } = new CadArrowheadSnapshotProvider();

        public IReadOnlyList<CadArrowheadItem> GetCustomArrowheads(IntPtr documentToken)
        {
            // A zero token is refused because items are tagged with it and the picker filters
            // custom items by token.
            if (documentToken == IntPtr.Zero)
                throw new ArgumentException("读取自定义箭头必须指定来源文档。", nameof(documentToken));
            try
            {
                CadDoc doc = CadApp.DocumentManager.MdiActiveDocument;
                // Only the active document can be read, and it must be the document the token
                // names.
                if (!IsTarget(doc, documentToken)) throw new InvalidOperationException("箭头来源文档已失效。");
                var names = new List<(string Name, string UnavailableReason)>();
                using (CadDb.Transaction tr = doc.Database.TransactionManager.StartTransaction())
                {
                    var table = (CadDb.BlockTable)tr.GetObject(doc.Database.BlockTableId, CadDb.OpenMode.ForRead);
                    foreach (CadDb.ObjectId id in table)
                    {
                        var block = (CadDb.BlockTableRecord)tr.GetObject(id, CadDb.OpenMode.ForRead);
                        if (block.IsLayout || block.IsAnonymous || block.IsFromExternalReference || block.IsFromOverlayReference ||
                            block.IsDependent || CadArrowheadCatalog.TryFromCadName(block.Name, out _)) continue;
                        // An annotative block is tested first; a null reason means the block is
                        // selectable.
                        string reason = block.Annotative == CadDb.AnnotativeStates.True ? "注释性块不能用作自定义箭头。" :
                            block.IsDynamicBlock ? "首版只支持普通具名块；动态块暂不可选。" : null;
                        names.Add((block.Name, reason));
                    }
                    tr.Commit();
                }
                var items = new List<CadArrowheadItem>();
                // Icons are read after the transaction closes; the extractor works on whichever
                // document is active, so the target is checked again before each one.
                foreach (var block in names.OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase))
                {
                    if (!IsTarget(doc, documentToken)) throw new InvalidOperationException("读取箭头缩略图前文档已变化。");
                    var icon = Blocks.CadBlockIconExtractor.Default.GetBlockIcon(block.Name);
                    items.Add(new CadArrowheadItem(CadArrowheadValue.CustomBlock(block.Name, documentToken), block.Name,
                        icon, block.UnavailableReason == null, block.UnavailableReason));
                }
                if (!IsTarget(doc, documentToken)) throw new InvalidOperationException("读取箭头目录期间文档已变化。");
                Debug.WriteLine($"[CadArrowhead] snapshot token={documentToken}; items={items.Count}");
                return items.AsReadOnly();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("读取自定义箭头候选失败。", ex);
            }
        }

        /// <summary>
        /// True only when the document is still the active one and its unmanaged pointer equals the
        /// token.
        /// </summary>
        private static bool IsTarget(CadDoc doc, IntPtr documentToken) =>
            doc != null && ReferenceEquals(CadApp.DocumentManager.MdiActiveDocument, doc) && doc.UnmanagedObject == documentToken;
    }
}
