/*
 * Converts text to pinyin strings, full or first form, for search.
 */
namespace SoldaTor.OperateWizard.Search;

public interface IOperateWizardPinyinConverter
{
    string GetFullPinyin(string value);

    string GetFirstPinyin(string value);
}
