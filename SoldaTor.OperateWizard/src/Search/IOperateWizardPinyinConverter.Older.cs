/*
 * Search helper interface that returns a full and a first pinyin form of a string.
 */
namespace SoldaTor.OperateWizard.Search;

public interface IOperateWizardPinyinConverter
{
    string GetFullPinyin(string value);

    string GetFirstPinyin(string value);
}
