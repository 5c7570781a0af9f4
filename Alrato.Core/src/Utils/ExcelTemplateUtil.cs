/*
 * Reads an optional JSON file that gives a start row and start column for an Excel template.
 */
using System.IO;
using System.Text.Json;


namespace Alrato.Core.Utils
{
    public static class ExcelTemplateUtil
    {
        /// <summary>
        /// 返回描述模板的配置，如果返回null，说明没有提供配置文件
        /// </summary>
        /// <param name="templateConfigFile"></param>
        /// <returns></returns>
        public static ExcelTemplateConfigModel? GetTemplateConfig(string templateConfigFile)
        {
            // Null signals that no config file exists; callers must handle it.
            if (!File.Exists(templateConfigFile))
            {
                return null;
            }

            var config= File.ReadAllText(templateConfigFile);
            // Default options are case-sensitive, so keys must be exactly StartRow and StartCol.
            // Missing keys stay 0, malformed JSON throws JsonException, and a literal null returns
            // null.
            return JsonSerializer.Deserialize<ExcelTemplateConfigModel>(config);
        }
        public class ExcelTemplateConfigModel
        {
            public int StartRow { get; set; }

            public int StartCol { get; set; }
        }
    }
}
