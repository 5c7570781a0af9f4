/*
 * Reports objects that were skipped during a save or load as one error dialog through the UI
 * system. The ShowLast methods read the latest issue list from SaveManager or LoadManager, so they
 * have to run after that operation. ShowSaveIssues and ShowLoadIssues each supply a fixed
 * operation label. ShowIssues builds the message and passes it to ShowException wrapped in an
 * InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using AlbeDor.Core;

namespace AlbeDor.Runtime
{
    public static class SerializationIssueUiNotifier
    {
        public static void ShowLastSaveIssues(string targetPath)
        {
            ShowSaveIssues(targetPath, SaveManager.LastSerializationIssues);
        }

        public static void ShowLastLoadIssues(string targetPath)
        {
            ShowLoadIssues(targetPath, LoadManager.LastSerializationIssues);
        }

        public static void ShowSaveIssues(string targetPath, IReadOnlyList<SerializationIssue> issues)
        {
            ShowIssues("\u4fdd\u5b58", targetPath, issues);
        }

        public static void ShowLoadIssues(string targetPath, IReadOnlyList<SerializationIssue> issues)
        {
            ShowIssues("\u52a0\u8f7d", targetPath, issues);
        }

        private static void ShowIssues(string operationName, string targetPath, IReadOnlyList<SerializationIssue> issues)
        {
            // A null or empty list, or no UI system, shows nothing.
            if (issues == null || issues.Count == 0 || AppRuntime.UISystem == null)
                return;

            var message = BuildMessage(operationName, targetPath, issues);
            AppRuntime.UISystem.ShowException(new InvalidDataException(message));
        }

        /// <summary>
        /// The header joins the label, a fixed text and the total count. A line with the file name
        /// follows only for a non-blank path, with directories removed by Path.GetFileName. At most
        /// three detail lines follow, each built as section, optional [index], optional object name
        /// and optional message.
        /// </summary>
        private static string BuildMessage(string operationName, string targetPath, IReadOnlyList<SerializationIssue> issues)
        {
            var sb = new StringBuilder();
            sb.Append(operationName);
            sb.Append("\u8fc7\u7a0b\u4e2d\u8df3\u8fc7\u4e86 ");
            sb.Append(issues.Count);
            sb.Append(" \u4e2a\u5f02\u5e38\u5bf9\u8c61\uff0c\u5176\u4f59\u5bf9\u8c61\u5df2\u7ee7\u7eed\u5904\u7406\u3002");

            if (!string.IsNullOrWhiteSpace(targetPath))
            {
                sb.AppendLine();
                sb.Append("\u6587\u4ef6\uff1a");
                sb.Append(Path.GetFileName(targetPath));
            }

            foreach (var issue in issues.Take(3))
            {
                sb.AppendLine();
                sb.Append("- ");
                // A blank section falls back to a fixed label, so every detail line starts with
                // some text.
                sb.Append(string.IsNullOrWhiteSpace(issue.Section) ? "\u672a\u77e5\u533a\u6bb5" : issue.Section);
                if (issue.Index.HasValue)
                {
                    sb.Append("[");
                    sb.Append(issue.Index.Value);
                    sb.Append("]");
                }

                if (!string.IsNullOrWhiteSpace(issue.ObjectName))
                {
                    sb.Append(" ");
                    sb.Append(issue.ObjectName);
                }

                if (!string.IsNullOrWhiteSpace(issue.Message))
                {
                    sb.Append("\uff1a");
                    sb.Append(issue.Message);
                }
            }

            // With 5 issues, the header counts 5, three details are listed and this closing note
            // is added; with exactly 3 the note is omitted.
            if (issues.Count > 3)
            {
                sb.AppendLine();
                sb.Append("\u66f4\u591a\u5f02\u5e38\u5bf9\u8c61\u8bf7\u67e5\u770b\u5e8f\u5217\u5316\u8bca\u65ad\u8bb0\u5f55\u3002");
            }

            return sb.ToString();
        }
    }
}
