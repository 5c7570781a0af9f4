/*
 * Imports view and material configuration from one or more Excel workbooks the user picks. It
 * merges the results into one shared ImportorContext, then saves them all at once. ParseExcel
 * opens each workbook and passes every sheet to ParseSheet. ParseSheet filters rows and turns each
 * kept row into a material entry through AddMat and two or three ViewConfig records. The context
 * starts from the materials already known to MaterialInfo2dManager, so existing materials are
 * updated rather than lost. Save then replaces the manager's whole view-config list with the
 * imported one.
 */
using AlbeDor.Core;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ViewConfig = AlbeDor.Core.ViewConfig;

namespace AlbeDor.Drawing.Actions
{
    public class ImportViewConfigAction : LcAction
    {
        public ImportViewConfigAction(IDocumentEditor docEditor) : base(docEditor)
        {
        }

        public async void ExecImport(string[] args)
        {
            // If the user cancels or picks no file, the method returns before any context exists,
            // so nothing is saved.
            var files = await AppRuntime.UISystem.OpenFileDialog(true, "Excel表格|*.xls");
            if (files == null || files.Length == 0)
                return;
            // All files share one context, so a material named in several files ends up as a
            // single entry. That entry collects every scale it appears with.
            var context = new ImportorContext();
            for (int i = 0; i < files.Length; i++)
            {
                ParseExcel(files[i], context);
            }
            // Save runs once, after every file has been parsed.
            context.Save();
        }

        void ParseExcel(string file, ImportorContext context)
        {
            // The extension is lower-cased, so ".XLSX" and ".Xls" are accepted too. Any other
            // extension returns before a workbook is read.
            string fileExt = Path.GetExtension(file).ToLower();
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                IWorkbook workbook;
                if (fileExt.ToLower() == ".xlsx")
                {
                    // .xlsx is read with XSSFWorkbook and .xls with HSSFWorkbook, the two NPOI
                    // formats.
                    workbook = new XSSFWorkbook(stream, false);
                }
                else if (fileExt.ToLower() == ".xls")
                {
                    workbook = new HSSFWorkbook(stream);
                }
                else
                {
                    return;
                }
                // Sheets are parsed while the stream is still open, inside the using block.
                for (int i = 0; i < workbook.NumberOfSheets; i++)
                {
                    ParseSheet(workbook.GetSheetAt(i));
                }
            }


            // The sheet name must split on "_" into at least three parts: view type, a segment
            // that must equal "A", and an integer scale. For example "X_A_100" gives scale 100. A
            // name with fewer than three parts is skipped; any other malformed name throws out of
            // ParseSheet, because only the row loop is guarded.
            void ParseSheet(ISheet sheet)
            {
                var shName = sheet.SheetName;
                var sheetNameSplit = JsString.split(shName, "_");
                if (sheetNameSplit.Count() < 3)
                    return;
               
                var seg = sheetNameSplit[1];
                if(seg!="A")
                    return;
                string viewType = sheetNameSplit[0];
                // A fixed suffix is removed so the rest can match a ViewType description in
                // GetEnumByDescription.
                viewType = JsString.replace(viewType, "（深度控制）", "");
                int scale = int.Parse(sheetNameSplit[2]);
                int lastRow = sheet.LastRowNum;
                // NPOI's LastRowNum is the zero-based index of the last row, hence <=. Row 0 is
                // never read.
                for (int i = 1; i <= lastRow; i++)
                {
                    try
                    {
                        // A missing row or cell that makes a read throw is swallowed by the catch
                        // below, and only that row is skipped.
                        var row = sheet.GetRow(i);
                        // Rows whose column 14 holds this fixed value are skipped before anything
                        // else is read.
                        if (row.GetCell(14).StringCellValue == "顶部投影")
                            continue;
                        // Of the two checks below, only the second matters for the result: a row
                        // is kept only when column 4 is exactly "A".
                        var major = row.GetCell(4).StringCellValue;
                        if (major == "PC") continue;// 不需要的数据
                        if (major != "A") continue;//不需要的数据
                        // Two fixed prefixes are removed, and one name is widened into two
                        // ';'-joined names. The result is split on ';' further down.
                        var componentTypes = row.GetCell(0).StringCellValue;
                        componentTypes = JsString.replace(componentTypes, "扩展拉伸;", "");
                        componentTypes = JsString.replace(componentTypes, "SU构件;", "");
                        componentTypes = JsString.replace(componentTypes, "线脚", "拉伸体;放样");
                        // The cleaned column-1 text is the material name that AddMat uses as its
                        // key.
                        var widthText = row.GetCell(1).StringCellValue;
                        widthText = JsString.replace(widthText, "TH-", "");

                        var useType = row.GetCell(2)?.StringCellValue ?? string.Empty;
                        // When the marker is present it is stripped from the material name and
                        // added to useType. A ';' goes before it when useType already has text, so
                        // "X" becomes "X;" plus the marker.
                        if(widthText.Contains("(虚线)"))
                        {
                            widthText = JsString.replace(widthText, "(虚线)", "");
                            if(!string.IsNullOrEmpty(useType))
                                useType += ";";
                            useType += "虚线";
                        }
                        var strokeLayer = row.GetCell(5).StringCellValue;
                        var profileHatch = row.GetCell(7)?.StringCellValue ??string.Empty;
                        var profileLayer = row.GetCell(9)?.StringCellValue ?? string.Empty;
                        var hatchType = row.GetCell(10)?.StringCellValue ?? string.Empty;
                        var hatchLayer = row.GetCell(11).StringCellValue;

                        // The compare ignores case. A stroke layer "WALL" becomes "WALL-DASH".
                        if (hatchType.ToUpper() == "DASH")
                        {
                            strokeLayer += "-DASH";
                            hatchLayer += "-DASH";
                        }

                        var matId = context.AddMat(widthText, profileHatch, scale, profileLayer);
                        // ComponentTypes drops empty pieces, so "P;Q;" yields just P and Q.
                        var viewConfig = new ViewConfig
                        {
                            ComponentTypes = JsString.split(componentTypes, ";").Where(ep => !string.IsNullOrEmpty(ep)).ToList(),
                            Major = major,
                            MaterialIds = { matId },
                            LayerName = strokeLayer,
                            UseType = useType,
                            ViewTypes = { viewType.GetEnumByDescription<ViewType>() },
                        };
                        // Both line copies are taken before viewConfig is switched to Hatch below.
                        // They keep the stroke layer.
                        var p = new ViewConfig().Copy(viewConfig);
                        p.ProjectionType = ProjectionType.TopReadLine;
                        var p2 = new ViewConfig().Copy(viewConfig);
                        p2.ProjectionType = ProjectionType.ReadLine;
                        context.ViewConfigs.Add(p);
                        context.ViewConfigs.Add(p2);
                        // A third, hatch record is added only when column 7 names a profile hatch.
                        // It is drawn on the profile layer from column 9.
                        if (!string.IsNullOrEmpty(profileHatch))
                        {
                            viewConfig.ProjectionType = ProjectionType.Hatch;
                            viewConfig.LayerName = profileLayer;
                            context.ViewConfigs.Add(viewConfig);
                        }
                    }
                    catch
                    {

                    }
                }
            }
        }


        /// <summary>
        /// Collects materials and view configs across every parsed sheet and file until Save writes
        /// them.
        /// </summary>
        internal class ImportorContext
        {
            /// <summary>
            /// Materials are keyed by MaterialName. ToDictionary throws if the manager already
            /// holds two materials with the same name.
            /// </summary>
            internal Dictionary<string, MaterialInfo2d> materialHatchMaps = new  Dictionary<string, MaterialInfo2d>();

            internal ListEx<ViewConfig> ViewConfigs = new ListEx<ViewConfig>();
            internal ImportorContext() {
                //初始加载系统中的材质
                materialHatchMaps = MaterialInfo2dManager.MaterialInfo2Ds.ToDictionary(m => m.MaterialName, m => m);

            }
            /// <summary>
            /// The scale is keyed as text. Scale 100 becomes "1:100". A new name gets a fresh GUID
            /// and a single scale entry. For a known name, the entry for that scale is found or
            /// added. Its hatch and layer are overwritten only by non-empty values, so a later row
            /// with blank columns keeps earlier values. The returned Uuid links the ViewConfig to
            /// the material.
            /// </summary>
            internal string  AddMat(string matName, string hatchName,int scale,string layer)
            {
                var scaleText = $"1:{scale}";
                if (!materialHatchMaps.TryGetValue(matName, out MaterialInfo2d material))
                {
                    material = new MaterialInfo2d { Uuid = Guid.NewGuid().ToString(), MaterialName = matName, ScaleHatchInfos = new List<ScaleHatchInfo> { new ScaleHatchInfo { Hatch = hatchName, Scale = scaleText ,Layer = layer} } };
                    materialHatchMaps.Add(matName, material);
                }
                else
                {
                    var sci = material.ScaleHatchInfos.FirstOrDefault(s => s.Scale == scaleText);
                    if (sci == null)
                    {
                        sci = new ScaleHatchInfo { Scale = scaleText };
                        material.ScaleHatchInfos.Add(sci);
                    }
                    if (!string.IsNullOrEmpty(hatchName))
                        sci.Hatch = hatchName;
                    if(!string.IsNullOrEmpty(layer))
                        sci.Layer= layer;
                }
                return material.Uuid;
            }

            internal void Save()
            {
                // The material list is replaced by the dictionary's values. These include the
                // untouched pre-existing materials along with the new and updated ones.
                MaterialInfo2dManager.MaterialInfo2Ds=materialHatchMaps.Values.ToList();
                // View configs are not merged: the existing list is cleared and only the imported
                // records remain.
                MaterialInfo2dManager.ViewConfigs.Clear();
                MaterialInfo2dManager.ViewConfigs.AddRange(ViewConfigs);
                MaterialInfo2dManager.SaveMaterialInfo2d();
                MaterialInfo2dManager.SaveViewConfig();
            }
        }

    }
}
