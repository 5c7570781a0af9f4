/*
 * Turns the preview icons of AutoCAD block definitions into frozen WPF images. The name-based
 * overload reads from the active document and keeps results in a static cache shared by every
 * instance. That cache is keyed by block name and emptied whenever the active document's unmanaged
 * pointer changes. The lock guards only the cache; the database read happens outside it, so two
 * callers can read the same block at once and the later write to the cache wins. The database
 * overload skips the cache and validates its input by throwing instead of returning null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcDocument = Autodesk.AutoCAD.ApplicationServices.Document;
using AcDb = Autodesk.AutoCAD.DatabaseServices;

namespace Alrato.UI.CAD.Blocks
{
    /// <summary>
    /// 通过 AutoCAD 公共 API 读取图块定义的 PreviewIcon，并转换为 WPF 图像。
    /// </summary>
    public sealed class CadBlockIconExtractor
    {
        /// <summary>
        /// Names match ignoring case; null values are stored as well, so a block with no preview is
        /// not read again.
        /// </summary>
        private static readonly Dictionary<string, ImageSource> Cache =
            new Dictionary<string, ImageSource>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Pointer of the document whose blocks the cache entries belong to.
        /// </summary>
        private static IntPtr _lastDocumentToken = IntPtr.Zero;
        private static readonly object SyncRoot = new object();

        /// <summary>获取默认实例。实例本身不缓存状态，缓存按 blockName 静态存储。</summary>
        public static CadBlockIconExtractor Default { get; } = new CadBlockIconExtractor();

        /// <summary>
        /// 获取当前活动 AutoCAD 文档中具名块的预览图标。
        /// 只要 BlockTable 中存在该名称的 BlockTableRecord，且 PreviewIcon 非空，
        /// 即返回转换后的 ImageSource，否则返回 null（不抛异常）。
        /// </summary>
        /// <param name="blockName">图块名称；为空白时返回 null。</param>
        public ImageSource GetBlockIcon(string blockName, int width = 64, int height = 64)
        {
            if (string.IsNullOrWhiteSpace(blockName))
                return null;

            try
            {
                AcDocument doc = AcApp.DocumentManager.MdiActiveDocument;
                if (doc == null || doc.Database == null)
                    return null;
                IntPtr documentToken = doc.UnmanagedObject;

                lock (SyncRoot)
                {
                    // Switching documents drops every entry: for example, reading in A, then B,
                    // then A again reads A's blocks anew.
                    if (documentToken != _lastDocumentToken)
                    {
                        Cache.Clear();
                        _lastDocumentToken = documentToken;
                    }

                    // A cached null also counts as a hit.
                    if (Cache.TryGetValue(blockName, out ImageSource cachedIcon))
                        return cachedIcon;
                }

                AcDb.Database db = doc.Database;
                ImageSource resultIcon = null;

                using (AcDb.Transaction trans = db.TransactionManager.StartTransaction())
                {
                    AcDb.BlockTable blockTable = trans.GetObject(db.BlockTableId, AcDb.OpenMode.ForRead) as AcDb.BlockTable;
                    if (blockTable != null && blockTable.Has(blockName))
                    {
                        AcDb.BlockTableRecord blockDef = trans.GetObject(blockTable[blockName], AcDb.OpenMode.ForRead) as AcDb.BlockTableRecord;
                        if (blockDef != null)
                        {
                            resultIcon = ReadIcon(blockDef);
                        }
                    }
                    trans.Commit();
                }

                lock (SyncRoot)
                {
                    // After 256 entries no more are added or updated, but the icon is still
                    // returned.
                    if (Cache.Count < 256)
                    {
                        Cache[blockName] = resultIcon;
                    }
                }
                
                return resultIcon;
            }
            catch (System.Exception ex)
            {
                // Any failure is logged and yields null without being cached, so a later call
                // tries again.
                Debug.WriteLine($"[CadBlockIconExtractor] Failed to load block icon for '{blockName}': {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// 从调用方提供的来源数据库读取指定块定义的预览图标。
        /// 调用方负责该数据库的所有权和锁。
        /// </summary>
        public ImageSource GetBlockIcon(AcDb.Database sourceDatabase, AcDb.ObjectId blockDefinitionId)
        {
            if (sourceDatabase == null)
                throw new System.ArgumentNullException(nameof(sourceDatabase));
            // The id must belong to the given database, compared by unmanaged pointer.
            if (sourceDatabase.IsDisposed || blockDefinitionId.IsNull || !blockDefinitionId.IsValid ||
                blockDefinitionId.IsErased || blockDefinitionId.Database.UnmanagedObject !=
                sourceDatabase.UnmanagedObject)
                throw new System.ArgumentException(
                    "图块定义必须属于有效的来源数据库。", nameof(blockDefinitionId));

            using (AcDb.Transaction trans = sourceDatabase.TransactionManager.StartTransaction())
            {
                var definition = trans.GetObject(blockDefinitionId, AcDb.OpenMode.ForRead)
                    as AcDb.BlockTableRecord;
                if (definition == null)
                    throw new System.ArgumentException("输入必须指向块定义。", nameof(blockDefinitionId));
                return ReadIcon(definition);
            }
        }

        /// <summary>
        /// The bitmap from PreviewIcon is disposed after conversion, also when conversion throws.
        /// </summary>
        private static ImageSource ReadIcon(AcDb.BlockTableRecord block)
        {
            using (System.Drawing.Bitmap bitmap = block.PreviewIcon)
            {
                return bitmap == null ? null : ConvertBitmapToImageSource(bitmap);
            }
        }

        /// <summary>
        /// 清理已缓存的所有图块图标。
        /// </summary>
        public static void ClearCache()
        {
            lock (SyncRoot)
            {
                Cache.Clear();
                // Resetting the token makes the next call adopt whichever document is then active.
                _lastDocumentToken = IntPtr.Zero;
            }
        }

        /// <summary>
        /// 将 System.Drawing.Bitmap 转换为冻结的 WPF ImageSource。
        /// </summary>
        private static ImageSource ConvertBitmapToImageSource(System.Drawing.Bitmap bitmap)
        {
            // GetHbitmap creates a GDI handle that the garbage collector does not free, so the
            // finally block deletes it even when conversion throws.
            IntPtr hBitmap = bitmap.GetHbitmap();
            try
            {
                BitmapSource bs = Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap,
                    IntPtr.Zero,
                    Int32Rect.Empty,
                    BitmapSizeOptions.FromEmptyOptions());
                // Freezing makes the image immutable and usable from any thread, as
                // CadArrowheadItem requires.
                bs.Freeze();
                return bs;
            }
            finally
            {
                DeleteObject(hBitmap);
            }
        }

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);
    }
}
