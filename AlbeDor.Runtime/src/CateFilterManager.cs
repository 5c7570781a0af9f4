/*
 * Keeps a default category list, passes it to a category filter control and reads the control's
 * current selection back on request. ModelLocator only pairs a selected model with a look
 * direction.
 */
using AlbeDor.MathLib;

namespace AlbeDor.Runtime
{
    public class CateFilterManager
    {
        public ICateFilter Control;

        public ListEx<string> Cates;


        public CateFilterManager(ListEx<string> cates = null)
        {
            Cates = cates;
        }

        public ListEx<string> GetCates()
        {
            return Control.GetCates();
        }

        /// <summary>
        /// Control must be assigned first. A null Cates is passed to the control unchanged.
        /// </summary>
        public void InitDef()
        {
            Control.SetCates(Cates);  
        }
    }

    public class ModelLocator
    {
        /// <summary>
        /// 选中的模型
        /// </summary>
        public AlbeDor.Core.ModelObject ModelObject { get; set; }

        /// <summary>
        /// 看向方法
        /// </summary>
        public AlbeDor.MathLib.Vector3 LookDirection { get; set; }
    }
}
