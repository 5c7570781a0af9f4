/*
 * Reads and sets a document's current view, zooms to given extents, and stores named views in the
 * drawing's view table under a fixed name prefix. Save, restore and delete take a display name and
 * add the prefix to form the record name, while the listing strips it again, so callers only ever
 * see display names. Failures in getting, setting or zooming the view are logged and swallowed,
 * but the view table operations let exceptions propagate.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Serilog;
using System;
using System.Collections.Generic;

namespace SoldaTor.CAD.Kit.Utils
{
    public static class ViewNavigationHelper
    {
        /// <summary>
        /// Marks the views this helper manages; for example, display name "Plan1" is stored as
        /// "LtView_Plan1".
        /// </summary>
        private const string VIEW_PREFIX = "LtView_";

        public static ViewTableRecord GetCurrentView(Document doc)
        {
            try
            {
                return doc.Editor.GetCurrentView();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "获取当前视图失败");
                // Callers such as SaveManualView treat null as failure and stop.
                return null;
            }
        }

        public static void SetCurrentView(Document doc, ViewTableRecord view)
        {
            try
            {
                doc.Editor.SetCurrentView(view);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "恢复视图失败");
            }
        }

        public static void ZoomToExtents(Document doc, Extents3d extents)
        {
            try
            {
                var ed = doc.Editor;
                var v = ed.GetCurrentView();
                var center = new Point3d((extents.MaxPoint.X + extents.MinPoint.X) / 2, (extents.MaxPoint.Y + extents.MinPoint.Y) / 2, (extents.MaxPoint.Z + extents.MinPoint.Z) / 2);
                var height = extents.MaxPoint.Y - extents.MinPoint.Y;
                var width = extents.MaxPoint.X - extents.MinPoint.X;
                v.CenterPoint = new Point2d(center.X, center.Y);
                // Adds a 20% margin: extents from (0,0) to (100,50) give center (50,25), height 60
                // and width 120, and the Z of the center is dropped.
                v.Height = height * 1.2;
                v.Width = width * 1.2;
                ed.SetCurrentView(v);
            }
            catch (Exception ex)
            {
                Log.Error(ex, "缩放至范围失败");
            }
        }

        public static List<string> GetSavedManualViews(Database db)
        {
            var viewNames = new List<string>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var vt = (ViewTable)tr.GetObject(db.ViewTableId, OpenMode.ForRead);
                foreach (ObjectId id in vt)
                {
                    // Erased records can still be enumerated from a symbol table, so they are
                    // skipped.
                    if (id.IsErased) continue;
                    var view = (ViewTableRecord)tr.GetObject(id, OpenMode.ForRead);
                    // Matching ignores case; only prefixed names are listed, and the prefix is
                    // removed.
                    if (view.Name.StartsWith(VIEW_PREFIX, System.StringComparison.OrdinalIgnoreCase))
                    {
                        viewNames.Add(view.Name.Substring(VIEW_PREFIX.Length));
                    }
                }
                tr.Commit();
            }
            return viewNames;
        }

        public static void SaveManualView(Document doc, string displayName)
        {
            string internalName = VIEW_PREFIX + displayName;
            // GetCurrentView returns a new record that is not yet in the database, which is why it
            // can be renamed and added to the table below.
            var view = GetCurrentView(doc);
            if (view == null) return;
            view.Name = internalName;

            using (var tr = doc.TransactionManager.StartTransaction())
            {
                var vt = (ViewTable)tr.GetObject(doc.Database.ViewTableId, OpenMode.ForWrite);
                // Record names in the table must be unique, so an existing view with the same name
                // is erased first and the current view takes its place.
                if (vt.Has(internalName))
                {
                    var existId = vt[internalName];
                    var existObj = tr.GetObject(existId, OpenMode.ForWrite);
                    existObj.Erase();
                }
                vt.Add(view);
                tr.AddNewlyCreatedDBObject(view, true);
                tr.Commit();
            }
        }

        public static void RestoreManualView(Document doc, string displayName)
        {
            string internalName = VIEW_PREFIX + displayName;
            using (var tr = doc.TransactionManager.StartTransaction())
            {
                var vt = (ViewTable)tr.GetObject(doc.Database.ViewTableId, OpenMode.ForRead);
                // An unknown name leaves the view unchanged and raises no error.
                if (vt.Has(internalName))
                {
                    var viewId = vt[internalName];
                    var view = (ViewTableRecord)tr.GetObject(viewId, OpenMode.ForRead);
                    SetCurrentView(doc, view);
                }
                tr.Commit();
            }
        }

        public static void DeleteManualView(Document doc, string displayName)
        {
            string internalName = VIEW_PREFIX + displayName;
            using (var tr = doc.TransactionManager.StartTransaction())
            {
                var vt = (ViewTable)tr.GetObject(doc.Database.ViewTableId, OpenMode.ForWrite);
                // Deleting a name that does not exist does nothing.
                if (vt.Has(internalName))
                {
                    var viewId = vt[internalName];
                    var view = tr.GetObject(viewId, OpenMode.ForWrite);
                    view.Erase();
                }
                tr.Commit();
            }
        }
    }
}
