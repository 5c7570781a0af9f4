/*
 * Component selection window contract. Events report selection, source type, category, search and
 * visibility toggles, along with init, destroy, load, edit, confirm and cancel requests. The
 * current choice is read through GetCurrSelectedDefinition and GetLcComponentSymbol. LockCategory
 * takes a category with a subcategory name, and UnLockCategory releases it.
 */
using AlbeDor.Core;
using System;
using System.Collections.Generic;

namespace AlbeDor.Runtime
{
    public interface IComponentSelectWindow:IWindow
    {
        event Action<LcComponentDefinition> SelectChanged;
        event Action<FromType> FromTypeChanged;
        event Action<LcCategory,string> CategoryChanged;
        event Action OnInit;
        event Action OnDestory;
        event Action LoadDef;
        event Action EditDef;
        event Action Confirm;
        event Action Cancel;
        event Action<string> Search;
        event Action<bool> ShowUnEditCom;
        /// <summary>
        /// 提出联动造型事件
        /// </summary>
        event Action AssociativeStyle;
        FromType CurrFromType { get; }
        (LcCategory, string) CurrCategory { get; }
        LcComponentDefinition GetCurrSelectedDefinition();
        LcComponentSymbol GetLcComponentSymbol();
        void ReLoadDefs(List<LcComponentDefinition> defs);
        void LockCategory(LcCategory cate,string subCategory);
        void UnLockCategory ();
        void LoadCategory(CategoryCollection cates);
        string Title { get; set; }
        void InitDocument(LcDocument doc);
    }
}
