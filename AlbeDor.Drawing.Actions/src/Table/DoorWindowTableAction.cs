/*
 * Inserts door and window tables, and adds door or window codes into rows of an existing table.
 * Initilize registers one shared instance under BuiltinElementType.DoorWindowTable so the document
 * can dispatch to it. ExecCreateDoorWindowTable reads codes, building and level lists from a
 * dialog, asks for an insertion point, and inserts the built table into the active element set.
 * ExecInsertCode works on the first selected element, asks for a row point in a loop with a before
 * or after toggle, and passes the dialog's codes to InsertCode. GetTabButtonGroups adds the button
 * that starts it.
 */
using AlbeDor.Core;
using AlbeDor.Core.Elements;
using AlbeDor.Drawing;
using AlbeDor.MathLib;
using AlbeDor.Runtime;
using AlbeDor.Runtime.Interface;
using System;
using System.Collections.Generic;

namespace AlbeDor.Drawing.Actions.Table
{
    public class DoorWindowTableAction : Action.TableAction
    {
        public DoorWindowTableAction() { }
        public DoorWindowTableAction(IDocumentEditor docEditor) : base(docEditor) 
        {
            Document = this.docRt.Document;
        }
        #region
        /// <summary>
        /// The same instance is stored both in ElementActions.DoorWindowTable and in the
        /// LcDocument.ElementActions map under the DoorWindowTable type.
        /// </summary>
        internal static void Initilize()
        {
            //初始化LcDocument.ElementActions 执行动作
            ElementActions.DoorWindowTable = new DoorWindowTableAction();
            LcDocument.ElementActions.Add(BuiltinElementType.DoorWindowTable, ElementActions.DoorWindowTable);
        }
        #endregion

        #region 插入门窗表
        public async void ExecCreateDoorWindowTable(string[] args)
        {
            await StartCreating();
            IDoorWindowTable tableWin = (IDoorWindowTable)AppRuntime.UISystem.CreateWindow("DoorWindowTableWindow", new object[] { this });
            // Any dialog result other than OK skips point input and goes straight to EndCreating.
            if (AppRuntime.UISystem.ShowDialog(tableWin) == LcDialogResult.OK)
            {
                var PointInputer = new PointInputer(docEditor);
                PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                var r = await PointInputer.Execute("选择插入点");
                // A cancel and an empty point both end through Cancel and return early, so
                // EndCreating below is not reached on those paths.
                if (r.IsCancelled)
                {
                    this.Cancel();
                    return;
                }

                if (r.ValueX == null)
                {
                    this.Cancel();
                    return;
                }
                else
                {
                    var point = (Vector2)r.ValueX;
                    DoorWindowCodeCollection winCodesInsert = tableWin.InsertDoorWindowCodes;//获取插入编号
                    var building = tableWin.Building;//获取建筑实体
                    var levelLists = tableWin.LevelLists;//获取插入的层号
                    LcDoorWindowTable currDoorWindowTable = new LcDoorWindowTable(point,building,winCodesInsert,levelLists,this.docRt.Document);
                    // The table is initialized against the document before it is inserted into the
                    // active element set.
                    currDoorWindowTable.Initilize(this.docRt.Document);
                    vportRt.ActiveElementSet.InsertElement(currDoorWindowTable);
                }
            }
            EndCreating();

        }
        #endregion
        #region 插入门窗编号
        //插入门窗编号  
        public async void ExecInsertCode(string[] args)
        {
            this.Status = "EditRow";
            Boolean isBefore = true;
            // Takes the first selected element as the table; the as cast gives null when that
            // element is not an LcDoorWindowTable.
            auxTable = this.docRt.Action.SelectedElements[0] as LcDoorWindowTable ;
            await StartCreating();
            IDoorWindCodeInsert insertWin = (IDoorWindCodeInsert)AppRuntime.UISystem.CreateWindow("InsertDoorWinCodeWindow", new object[] { this });
            if (AppRuntime.UISystem.ShowDialog(insertWin) == LcDialogResult.OK)
            {
                PointInputer = new PointInputer(docEditor);
                PointInputer.InputSystem.DynamicInput.SetInputCoordinate();
                string strRes = "";
                while (true)
                {
                    // isBefore sets both the prompt wording and the side InsertCode uses. It
                    // starts true, so the first prompt inserts before the picked row, and each A
                    // answer swaps the side.
                    if (isBefore)
                        strRes = "请点取一表行以(在本行之前)插入新行或 [在本行之后插入(A)]<退出>:";
                    else
                        strRes = "请点取一表行以(在本行之后)插入新行或 [在本行之前插入(A)]<退出>:";

                    var r = await PointInputer.Execute(strRes);
                    if (r.IsCancelled)
                    {
                        this.Cancel();
                        return;
                    }
                    
                    // With no point, A flips isBefore and asks again, any other keyword prints a
                    // hint and asks again, and input with neither a point nor a keyword ends
                    // through Cancel.
                    if (r.ValueX == null)
                    {
                        if (r.Option != null)
                        {
                            if (r.Option == "A")
                            {
                                isBefore = !isBefore;
                                continue;
                            }
                            commandCtrl.WriteInfo("需要点或选项关键字。");
                            continue;
                        }
                        this.Cancel();
                        return;
                    }
                    var point = (Vector2)r.ValueX;//插入点为表格行
                    var row = auxTable.GetRow(point);
                    // GetRow returns -1 for a point outside every row, and the loop then asks
                    // again; the first hit inserts the dialog's codes once and leaves the loop.
                    if (row != -1) 
                    {
                        var codes = insertWin.InsertDoorWindowCodes;//获取插入编号
                        (auxTable as LcDoorWindowTable).InsertCode(row, codes, isBefore);//在指定行插入门窗编号方法
                        break;
                    }
                }
                
            }
            // Clears the table and the inputer held on the action, so a later command does not
            // pick up this run's values.
            auxTable = null;
            PointInputer = null;
            EndCreating();
        }
        #endregion
        /// <summary>
        /// Keeps the base groups and appends a DoorWindowTable group whose single InsertCode button
        /// is flagged as a command.
        /// </summary>
        public override List<TabButtonGroup> GetTabButtonGroups()
        {
            var tabButtonGroups = base.GetTabButtonGroups();
            var doorOrWind = new TabButtonGroup()
            {
                Name = "DoorWindowTable",
                Text = "门窗表",
                Buttons = new List<TabButton>
                {
                    new TabButton(){Name ="InsertCode",Text = "插入编号",IsCommand = true }
                }
            };
            tabButtonGroups.Add(doorOrWind);
            return tabButtonGroups;
        }
    }
}
