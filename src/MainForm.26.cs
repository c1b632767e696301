/*
 * SCAFFOLD: data files and grouping (issue 6) -- to be replaced by the real members.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RandomNamePicker
{
    public partial class MainForm : Form
    {
        private const string GroupLayoutCountKey = "__count__";
        private const string GroupLayoutMemberPrefix = "__member[";
        private const string GroupLayoutOrderPrefix = "__order[";
        private const string ManualGroupingUngroupedListTag = "__ungrouped__";
        private string BuildEscapedKeyValueLine(string key, string value) { throw new NotImplementedException(); }
        private bool TryParseEscapedKeyValueLine(string line, out string key, out string value) { throw new NotImplementedException(); }
        private bool TryParseEscapedKeyValueLineFromLastSeparator(string line, out string key, out string value) { throw new NotImplementedException(); }
    }
}
