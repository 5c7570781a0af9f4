/*
 * A schedule row that carries one DoorWindowCode and, when given a custom style, rewrites its code
 * and size cells on door and window style changes.
 */
using AlbeDor.MathLib;

namespace AlbeDor.Core.Elements
{
    public class LcDoorWindowTableRow:LcTableRow
    {
        /// <summary>
        /// Reading Name requires Data to be set.
        /// </summary>
        public string Name => Data.Code;
        public DoorWindowCode Data;
        LcComponentCustomStyle customStyle;


        public LcDoorWindowTableRow(double height) : base(height)
        {
        }

        public LcDoorWindowTableRow(double height , LcComponentCustomStyle customStyle) : this(height)
        {
            if(customStyle != null)
            {
                this.customStyle = customStyle;
                // The handler is attached only for a non-null style.
                customStyle.DoorWindowStyleChanged += Action_DoorWinStyleChanged;
            }
        }
        /// <summary>
        /// 触发样式修改 修改表格统计信息
        /// </summary>
        /// <param name="code"></param>
        private void Action_DoorWinStyleChanged(double width, double height, string code)
        {
            // Data is updated first so Size is read after the new width and height are stored.
            Data.Width = width; Data.Height = height;Data.Code = code;
            Cells[1].SetString(code);
            Cells[2].SetString(Data.Size);
        }
    }
}
