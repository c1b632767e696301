/*
 * SCAFFOLD: statistics window (issue 5) -- to be replaced by the real members.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RandomNamePicker
{
    public partial class MainForm : Form
    {
        private const string ATTENDANCE_ALL_KEY = "__ALL__";
        private const string ATTENDANCE_ALL_LABEL = "全部";
        private const string SCORE_CHANGE_FILE_SUFFIX = "_score_changes.txt";
        private const string SCORE_CONSUME_FILE_SUFFIX = "_score_consume.txt";
        private const string ATTENDANCE_CHANGE_FILE_SUFFIX = "_attendance_changes.txt";
        private Label CreateStudentLabel(string studentName, int value, string unit, bool visible, bool isAttendance) { throw new NotImplementedException(); }
        private void ApplyStudentLabelDisplay(Label label, string studentName, int value, bool isAttendance) { throw new NotImplementedException(); }
        private void RecreateScoreTabPageWithFilter() { throw new NotImplementedException(); }
        private void RecordScoreChange(string studentName, int scoreDelta, bool isGroup = false, int memberCount = 0) { throw new NotImplementedException(); }
    }
}
