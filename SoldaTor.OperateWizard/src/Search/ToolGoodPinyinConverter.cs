/*
 * Adapts the ToolGood pinyin helper to the wizard's converter interface, returning the full pinyin
 * or the first-letter pinyin of a string.
 */
using ChineseToPinyin = ToolGood.Words.Pinyin.WordsHelper;

namespace SoldaTor.OperateWizard.Search;

public sealed class ToolGoodPinyinConverter : IOperateWizardPinyinConverter
{
    public string GetFullPinyin(string value) => ChineseToPinyin.GetPinyin(value, false);
    public string GetFirstPinyin(string value) => ChineseToPinyin.GetFirstPinyin(value);
}
