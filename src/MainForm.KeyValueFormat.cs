/*
 * The one key=value line format of the scores, groups, group layout and per-day score files, and
 * the keys of the group layout file. A line splits at its first '=' that no backslash escapes;
 * the writer escapes '\', '=', line breaks and carriage returns in both the key and the value, so
 * a name holding '=' or a line break loads back as it was. Old lines written without escaping
 * ("a=b=5" for the name "a=b") are read again from the last separator by the score loaders.
 */
using System;
using System.Text;
using System.Windows.Forms;

namespace RandomNamePicker
{
    public partial class MainForm : Form
    {
        // 分组布局文件的键：总组数、第 i 个组名（前缀 + i + "]"）、组内第 i 个成员（前缀 + 组名 + "][" + i + "]"）
        private const string GroupLayoutCountKey = "__GroupCount";
        private const string GroupLayoutOrderPrefix = "__GroupOrder[";
        private const string GroupLayoutMemberPrefix = "__GroupMember[";

        // 手动分组窗口中"未分组"列表的 Tag（其余列表的 Tag 是组名）
        private const string ManualGroupingUngroupedListTag = "__未分组__";

        /// <summary>
        /// 生成转义后的 key=value 行
        /// </summary>
        private string BuildEscapedKeyValueLine(string key, string value)
        {
            return EscapeKeyValuePart(key) + "=" + EscapeKeyValuePart(value);
        }

        /// <summary>
        /// 按第一个未转义的 '=' 拆分一行
        /// </summary>
        private bool TryParseEscapedKeyValueLine(string line, out string key, out string value)
        {
            return TrySplitEscapedKeyValueLine(line, false, out key, out value);
        }

        /// <summary>
        /// 按最后一个未转义的 '=' 拆分一行（兼容姓名中含未转义 '=' 的旧文件）
        /// </summary>
        private bool TryParseEscapedKeyValueLineFromLastSeparator(string line, out string key, out string value)
        {
            return TrySplitEscapedKeyValueLine(line, true, out key, out value);
        }

        private bool TrySplitEscapedKeyValueLine(string line, bool fromLast, out string key, out string value)
        {
            key = "";
            value = "";
            if (line == null)
                return false;

            int separatorIndex = -1;
            for (int i = 0; i < line.Length; i++)
            {
                if (line[i] == '\\')
                {
                    i++;
                    continue;
                }

                if (line[i] == '=')
                {
                    separatorIndex = i;
                    if (!fromLast)
                        break;
                }
            }

            if (separatorIndex < 0)
                return false;

            key = UnescapeKeyValuePart(line.Substring(0, separatorIndex));
            value = UnescapeKeyValuePart(line.Substring(separatorIndex + 1));
            return true;
        }

        private static string EscapeKeyValuePart(string text)
        {
            var sb = new StringBuilder();
            foreach (char c in text ?? "")
            {
                if (c == '\\') sb.Append("\\\\");
                else if (c == '=') sb.Append("\\=");
                else if (c == '\n') sb.Append("\\n");
                else if (c == '\r') sb.Append("\\r");
                else sb.Append(c);
            }
            return sb.ToString();
        }

        private static string UnescapeKeyValuePart(string text)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                // 末尾孤立的反斜杠原样保留
                if (text[i] != '\\' || i + 1 >= text.Length)
                {
                    sb.Append(text[i]);
                    continue;
                }

                char next = text[++i];
                if (next == 'n') sb.Append('\n');
                else if (next == 'r') sb.Append('\r');
                else sb.Append(next);
            }
            return sb.ToString();
        }
    }
}
