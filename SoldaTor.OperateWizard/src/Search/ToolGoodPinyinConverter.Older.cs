using ToolGood.Words.Pinyin;

namespace SoldaTor.OperateWizard.Search;

/// <summary>
/// 使用 ToolGood.Words.Pinyin 生成搜索用的拼音文本。
/// </summary>
public sealed class ToolGoodPinyinConverter : IOperateWizardPinyinConverter
{
    /// <summary>生成不带声调的无分隔全拼。</summary>
    public string GetFullPinyin(string value) => WordsHelper.GetPinyin(value, false);

    /// <summary>生成首字母前缀。</summary>
    public string GetFirstPinyin(string value) => WordsHelper.GetFirstPinyin(value);
}
