/*
 * Fills a spreadsheet report with one row per review note, starting either from a new workbook or
 * from a template whose first sheet holds a single data row of placeholder cells. Write copies the
 * template into a temporary file beside the target and finds the placeholders. It clones their row
 * once per note, pushes the rows and cell-anchored pictures below it down to make room, and places
 * each note's screenshot in the screenshot column. The helpers convert column letters to indexes
 * and back, read cell text, and rewrite cell references when rows move. The target is replaced
 * only after the finished file reopens with a sheet list; on any failure or cancellation the
 * temporary file is deleted instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Globalization;
using Alrato.CAD.Kit.Review.Annotations.Models;
using DocumentFormat.OpenXml.Spreadsheet; using DocumentFormat.OpenXml.Packaging;
using DW=DocumentFormat.OpenXml.Drawing.Spreadsheet;
namespace Alrato.CAD.Kit.Review.Annotations.Calculation;
public static partial class NoteWorkbookWriter{
 /// <summary>
 /// Drawing coordinates are in English Metric Units, 9525 of which make one pixel at 96 DPI.
 /// </summary>
 const long EmusPerPixel=9525L;
 const double ScreenshotWidth=400d, ScreenshotHeight=240d;
 /// <summary>
 /// Each placeholder must occur exactly once in the template, and all four must sit in one row;
 /// cell text is trimmed before it is compared.
 /// </summary>
 static readonly string[] Required={"<序号>","<类型>","<内容>","<截图>"};
 public static void Write(string path,IReadOnlyList<NoteReportRow> rows,string? template=null,CancellationToken token=default){
  // Numbers must run 1, 2, 3 in list order because each note's sheet row is derived from its
  // number; a list numbered 1, 3 is rejected.
  if(rows.Count==0) throw new ArgumentException("没有可导出的批注。"); if(rows.Where((r,i)=>r.Number!=i+1).Any()) throw new ArgumentException("批注序号必须按导出顺序从 1 连续编号。"); token.ThrowIfCancellationRequested();
  string target=Path.GetFullPath(path),folder=Path.GetDirectoryName(target)!; if(!Directory.Exists(folder)) throw new DirectoryNotFoundException("输出目录不存在。");
  if(template!=null&&string.Equals(Path.GetFullPath(template),target,StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("导出不能覆盖所选模板。");
  // The temporary file sits in the target's folder because File.Replace needs both files on the
  // same volume; CreateNew with a random name cannot overwrite an existing file.
  string temp=Path.Combine(folder,"."+Path.GetFileName(target)+"."+Guid.NewGuid().ToString("N")+".tmp"); bool complete=false;
  // Rewinding after the copy lets the SDK read the copied package from its start.
  try{ using(FileStream fs=new(temp,FileMode.CreateNew,FileAccess.ReadWrite,FileShare.None)){ if(template!=null){ using var src=File.OpenRead(template); src.CopyTo(fs); fs.Position=0; }
   using var doc=template==null?SpreadsheetDocument.Create(fs,DocumentFormat.OpenXml.SpreadsheetDocumentType.Workbook):SpreadsheetDocument.Open(fs,true);
   if(template==null) Initialize(doc);
   WorkbookPart wb=doc.WorkbookPart??throw new InvalidDataException("模板没有工作簿。"); Workbook workbook=wb.Workbook??throw new InvalidDataException("模板工作簿不完整。");
   Sheet sheet=workbook.Sheets?.Elements<Sheet>().FirstOrDefault()??throw new InvalidDataException("模板没有工作表。"); WorksheetPart part=(WorksheetPart)wb.GetPartById(sheet.Id!); Worksheet ws=part.Worksheet??throw new InvalidDataException("模板工作表不完整。");
   SheetData data=ws.GetFirstChild<SheetData>()??throw new InvalidDataException("模板没有数据区域。"); (Cell Cell,string Text)[] tokens=data.Descendants<Cell>().Select(c=>(c,Text(wb,c).Trim())).Where(x=>Required.Contains(x.Item2)).ToArray();
   if(Required.Any(t=>tokens.Count(x=>x.Text==t)!=1)) throw new InvalidDataException("模板须恰有一组 <序号>、<类型>、<内容>、<截图>。"); uint[] r=tokens.Select(t=>((Row)t.Cell.Parent!).RowIndex!.Value).Distinct().ToArray(); if(r.Length!=1) throw new InvalidDataException("模板四个占位符必须位于同一数据行。"); uint start=r[0];
   // The prototype is cloned here because the template row is removed further down.
   Row proto=(Row)data.Elements<Row>().Single(r=>r.RowIndex!.Value==start).CloneNode(true); if(part.TableDefinitionParts.Any()||data.Descendants<CellFormula>().Any()) throw new NotSupportedException("首版模板不支持公式或 Excel 表格，请使用静态标题和单行数据模板。");
   // A merged range ending at or below the data row would stop matching its cells once the rows
   // below are renumbered.
   MergeCells? mc=ws.GetFirstChild<MergeCells>(); if(mc!=null&&mc.Elements<MergeCell>().Any(m=>RangeEndRow(m.Reference!)>=start)) throw new NotSupportedException("模板的数据行及以下不能有合并单元格，请将合并标题放在数据行上方。");
   var col=tokens.ToDictionary(t=>t.Text,t=>Column(t.Cell.CellReference!)); var optional=proto.Elements<Cell>().Select(c=>(Cell:c,Text:Text(wb,c).Trim())).Where(x=>x.Text is "<空间>"or"<标识>").ToDictionary(x=>x.Text,x=>Column(x.Cell.CellReference!));
   // For example, with start 5 and 3 notes, row 6 becomes row 8 and the notes fill rows 5 to 7;
   // rows are renumbered from the bottom up.
   foreach(Row old in data.Elements<Row>().Where(r=>r.RowIndex!.Value>start).Reverse().ToArray()) SetRow(old,old.RowIndex!.Value+(uint)rows.Count-1U);
   // pid is one past the largest drawing object id already present, so each new picture gets an
   // unused id.
   ShiftTemplatePictures(part,start,rows.Count-1); data.Elements<Row>().Single(r=>r.RowIndex!.Value==start).Remove(); DrawingsPart drawingsPart=GetDrawing(part); DW.WorksheetDrawing drawing=drawingsPart.WorksheetDrawing??throw new InvalidDataException("模板图片区域不完整。"); uint pid=drawing.Descendants<DW.NonVisualDrawingProperties>().Select(x=>x.Id?.Value??0U).DefaultIfEmpty(0U).Max()+1U;
   // Every note row is at least 190 points tall, and taller when the prototype row is taller.
   foreach(NoteReportRow note in rows){ token.ThrowIfCancellationRequested(); uint row=start+(uint)(note.Number-1); Row line=(Row)proto.CloneNode(true); SetRow(line,row); line.Height=Math.Max(proto.Height?.Value??15,190);line.CustomHeight=true;
    SetCell(line,col["<序号>"],note.Number.ToString(CultureInfo.InvariantCulture)); SetCell(line,col["<类型>"],note.Type); SetCell(line,col["<内容>"],note.Text); SetCell(line,col["<截图>"],"");
    if(optional.TryGetValue("<空间>",out int lc))                                SetCell(line,lc,note.Layout);
    if(optional.TryGetValue("<标识>",out int hc))                                 SetCell(line,hc,note.Handle);
    // Inserting before the first row with a higher index keeps SheetData in ascending row order.
    Row? next=data.Elements<Row>().FirstOrDefault(r=>r.RowIndex!.Value>row); if(next==null)data.Append(line);else data.InsertBefore(line,next);
    // The row has already been inserted at this point, but the finally block deletes the whole
    // temporary file, so no partial report is kept.
    if(note.Screenshot.Length==0) throw new InvalidDataException("批注 "+note.Handle+" 缺少截图，停止导出而不生成残缺报表。");
    AddPicture(drawingsPart,note.Screenshot,"image/png",col["<截图>"],row,pid++);
   }
   drawing.Save();ws.Save();AddAttachments(wb,rows,token);workbook.Save();
  } token.ThrowIfCancellationRequested();using(SpreadsheetDocument v=SpreadsheetDocument.Open(temp,false)) if(v.WorkbookPart?.Workbook?.Sheets==null) throw new InvalidDataException("输出工作簿校验失败。"); token.ThrowIfCancellationRequested();
  if(File.Exists(target))File.Replace(temp,target,null);else File.Move(temp,target);complete=true;} finally{if(!complete&&File.Exists(temp))File.Delete(temp);}
 }
 /// <summary>
 /// AddChild places the new Drawing reference at its schema position within the worksheet.
 /// </summary>
 static DrawingsPart GetDrawing(WorksheetPart part){if(part.DrawingsPart!=null)return part.DrawingsPart;var dp=part.AddNewPart<DrawingsPart>();dp.WorksheetDrawing=new DW.WorksheetDrawing();(part.Worksheet??throw new InvalidDataException("工作表不存在。")).AddChild(new Drawing{Id=part.GetIdOfPart(dp)},true);return dp;}
 /// <summary>
 /// RowId values are zero-based, so dataRow-1 is the template row. Anchors lying wholly below it
 /// move down; anchors touching or spanning it throw; anchors above it stay put. With data row 5,
 /// an anchor on rows 5 to 7 moves, one on rows 3 to 4 throws, and one on rows 1 to 2 is left
 /// alone.
 /// </summary>
 static void ShiftTemplatePictures(WorksheetPart part,uint dataRow,int addedRows){ if(addedRows==0||part.DrawingsPart?.WorksheetDrawing is not {} drawing) return; foreach(DocumentFormat.OpenXml.OpenXmlElement anchor in drawing.ChildElements){ var rows=anchor.Descendants<DW.RowId>().ToArray(); if(rows.Length==0) throw new NotSupportedException("模板固定坐标图片无法随数据行移动，请改用单元格锚定的页眉或页脚图片。"); var indexes=rows.Select(r=>uint.Parse(r.Text,CultureInfo.InvariantCulture)).ToArray(); if(indexes.All(r=>r>=dataRow)) foreach(var r in rows) r.Text=(uint.Parse(r.Text,CultureInfo.InvariantCulture)+addedRows).ToString(CultureInfo.InvariantCulture); else if(indexes.Any(r=>r>=dataRow-1U)) throw new NotSupportedException("模板图片不能占用或跨越批注数据行，请放在静态页眉或页脚中。"); } }
 /// <summary>
 /// Checks the leading signature bytes for the given media type. It reads big-endian PNG header
 /// dimensions, BMP header fields with the height made positive, or scans JPEG segments until a
 /// start-of-frame marker gives height and then width; anything else throws.
 /// </summary>
 static (double Width, double Height) ImageSize(byte[] b,string media){int I(int o)=>b[o]<<24|b[o+1]<<16|b[o+2]<<8|b[o+3];if(media=="image/png"&&b.Length>=24&&b[0]==137&&b[1]==80){int w=I(16),h=I(20);if(w>0&&h>0)return(w,h);}if(media=="image/bmp"&&b.Length>=26&&b[0]==66&&b[1]==77){int w=BitConverter.ToInt32(b,18),h=Math.Abs(BitConverter.ToInt32(b,22));if(w>0&&h>0)return(w,h);}if(media=="image/jpeg"&&b.Length>=4&&b[0]==255&&b[1]==216)for(int i=2;i+8<b.Length;){if(b[i++]!=255)continue;byte m=b[i++];if(m is 0xd8 or 0xd9 or 0xff)continue;int len=b[i]*256+b[i+1];if(len<2||len>b.Length-i)break;if(m is >=0xc0 and <=0xc3 or >=0xc5 and <=0xc7 or >=0xc9 and <=0xcb or >=0xcd and <=0xcf){int h=b[i+3]*256+b[i+4],w=b[i+5]*256+b[i+6];if(w>0&&h>0)return(w,h);}i+=len;}throw new InvalidDataException("无法读取报表图片尺寸。");}
 /// <summary>
 /// Shared-string cells resolve through the workbook table. Other cells yield their inline text,
 /// else their raw value, else an empty string.
 /// </summary>
 static string Text(WorkbookPart wb,Cell c){var t=c.DataType?.Value;if(t!=CellValues.SharedString){var inline=c.InlineString?.InnerText;return inline??c.CellValue?.Text??"";}var table=wb.SharedStringTablePart?.SharedStringTable??throw new InvalidDataException("模板共享字符串表缺失。");if(!int.TryParse(c.CellValue?.Text,out int i)||i<0)throw new InvalidDataException("模板共享字符串索引无效。");return table.Elements<SharedStringItem>().ElementAtOrDefault(i)?.InnerText??throw new InvalidDataException("模板共享字符串索引越界。");}
 /// <summary>
 /// Returns a zero-based index: "AB12" gives 1*26+2=28, minus 1, so 27.
 /// </summary>
 static int Column(string reference){int n=0;foreach(char ch in reference.TakeWhile(char.IsLetter))n=n*26+char.ToUpperInvariant(ch)-'A'+1;return n-1;}
 /// <summary>
 /// Inverse of Column: 27 gives "AB".
 /// </summary>
 static string Letters(int column){string s="";for(int n=column+1;n>0;n=(n-1)/26){char ch=(char)('A'+(n-1)%26);s=ch+s;}return s;}
 /// <summary>
 /// Takes the digits of the last corner, so "A1:C3" gives 3 and "B2" gives 2.
 /// </summary>
 static uint RangeEndRow(string range)=>uint.Parse(new string(range.Split(':').Last().Where(char.IsDigit).ToArray()),CultureInfo.InvariantCulture);
 static void SetRow(Row row,uint index){row.RowIndex=index;foreach(Cell c in row.Elements<Cell>())c.CellReference=Letters(Column(c.CellReference!))+index;}
 /// <summary>
 /// A missing cell is inserted before the first cell with a higher column, which keeps the cells in
 /// column order.
 /// </summary>
 static void SetCell(Row row,int column,string text){string reference=Letters(column)+row.RowIndex!.Value;var cell=row.Elements<Cell>().FirstOrDefault(c=>c.CellReference==reference);
  if(cell==null){cell=new Cell{CellReference=reference};var next=row.Elements<Cell>().FirstOrDefault(c=>Column(c.CellReference!)>column);if(next==null)row.Append(cell);else row.InsertBefore(cell,next);}
  // Only child elements are removed, so the cell keeps the prototype's style attributes.
  cell.RemoveAllChildren();cell.DataType=CellValues.InlineString;cell.Append(new InlineString(new DocumentFormat.OpenXml.Spreadsheet.Text(text){Space=DocumentFormat.OpenXml.SpaceProcessingModeValues.Preserve}));}
}
