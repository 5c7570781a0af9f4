/*
 * Makes a committed batch of new viewports visible by switching the host to the result's layout in
 * paper space and turning on any viewport that is off. Everything is validated before the host is
 * touched: active document, database, a live non-model layout, and every viewport live and owned
 * by that layout's block. The host state is then captured so that a failure can return the user to
 * where they were; on success the result layout stays active.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Alrato.CAD.Kit.Layouts.Viewports.Services;

namespace Alrato.CAD.Kit.Layouts.Viewports.Interaction;

public static class ViewportLayoutDisplay
{
    public static void ShowCreated(Document document, ViewportCreationResult result)
    {
        ViewportHostState.RequireDocument(document);
        Database database = document.Database;
        ViewportCad.RequireDatabase(database, true);
        if (result == null || !ViewportCad.Live(database, result.LayoutId))
        {
            throw new ArgumentException("已提交布局不属于当前图纸或已失效。");
        }

        string name;
        using (Transaction transaction = database.TransactionManager.StartTransaction())
        {
            var layout = (Layout)transaction.GetObject(result.LayoutId, OpenMode.ForRead);
            if (layout.ModelType)
            {
                throw new ArgumentException("不能激活模型布局作为视口结果。");
            }

            foreach (ObjectId id in result.Viewports)
            {
                // Ownership is checked against the layout's block table record, so a viewport
                // moved to another layout is rejected.
                if (!ViewportCad.Live(database, id)
                    || ((Entity)transaction.GetObject(id, OpenMode.ForRead)).OwnerId != layout.BlockTableRecordId)
                {
                    throw new ArgumentException("本批视口已删除、移动或不属于结果布局。");
                }
            }
            name = layout.LayoutName;
        }

        ViewportHostState host = ViewportHostState.Capture(document);
        try
        {
            ViewportHostState.Paper(document, name);
            using Transaction transaction = database.TransactionManager.StartTransaction();
            foreach (ObjectId id in result.Viewports)
            {
                var viewport = (Viewport)transaction.GetObject(id, OpenMode.ForRead);
                if (!viewport.On)
                {
                    viewport.UpgradeOpen();
                    viewport.On = true;
                }
                // Checked again after setting, so a viewport the host still reports as off fails
                // the batch.
                if (!viewport.On)
                {
                    throw new InvalidOperationException("宿主未能启用本批视口显示。");
                }
            }
            transaction.Commit();
        }
        catch (Exception failure)
        {
            try
            {
                // The saved view is only written back when the entry point was model space or
                // paper space (CVPORT 1); from a floating viewport only the space and UCS come
                // back.
                host.Restore(document, host.TileMode || host.ViewportNumber == 1);
            }
            catch (Exception restoreFailure)
            {
                // Both the original failure and the restore failure are kept; when restoring
                // succeeds, the plain throw rethrows the original exception with its stack.
                throw new AggregateException("创建结果已提交，但显示激活及入口恢复失败。",
                    failure, restoreFailure);
            }
            throw;
        }
    }
}
