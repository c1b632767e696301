/*
 * The student tiles of the statistics grid and the small pieces around them. A tile is a label
 * whose Tag holds the student's name and whose text is the name over the value and its unit. A
 * score tile is coloured by colorCondition and colorThreshold, an attendance tile stays white, and
 * a selected tile is green. RecreateScoreTabPageWithFilter rebuilds the page under currentFilter,
 * and RecordScoreChange writes one line to the day's log. The constants name the per-day record
 * files in DailyData and the all-types entry of the attendance view.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RandomNamePicker
{
    public partial class MainForm : Form
    {
        // 出勤"全部"选项的内部键和显示文字
        private const string ATTENDANCE_ALL_KEY = "__ALL__";
        private const string ATTENDANCE_ALL_LABEL = "全部";
        // 按日记录文件后缀（DailyData 下 yyyy-MM-dd + 后缀）
        private const string SCORE_CHANGE_FILE_SUFFIX = "_score_change.log";
        private const string SCORE_CONSUME_FILE_SUFFIX = "_score_consumption.log";
        private const string ATTENDANCE_CHANGE_FILE_SUFFIX = "_attendance_change.log";

        // 创建学生标签（统计窗口网格）
        private Label CreateStudentLabel(string studentName, int value, string unit, bool isSelected, bool isAttendance)
        {
            Label studentLabel = new Label();
            studentLabel.Text = $"{studentName}\n{value} {unit}";
            studentLabel.TextAlign = ContentAlignment.MiddleCenter;
            studentLabel.Dock = DockStyle.Fill;
            studentLabel.BorderStyle = BorderStyle.None;
            studentLabel.Font = CreateFont("微软雅黑", 12, FontStyle.Regular);
            // The Tag holds the name that the selection, range and key code read back.
            studentLabel.Tag = studentName;
            studentLabel.Cursor = Cursors.Hand;
            studentLabel.Margin = new Padding(0);
            studentLabel.Padding = new Padding(0);

            if (isSelected)
            {
                SetStudentLabelSelected(studentLabel);
            }
            else if (isAttendance)
            {
                RestoreAttendanceBackColor(studentLabel);
            }
            else
            {
                studentLabel.BackColor = GetBackgroundColorForScore(value);
                studentLabel.ForeColor = GetContrastColor(studentLabel.BackColor);
            }
            return studentLabel;
        }

        // 按当前显示模式重设学生标签的文字和颜色（选中时为绿色）
        private void ApplyStudentLabelDisplay(Label label, string studentName, int value, bool isSelected)
        {
            label.Text = $"{studentName}\n{value} {GetCurrentDisplayUnit()}";
            if (isSelected)
            {
                SetStudentLabelSelected(label);
            }
            else if (IsAttendanceDisplay())
            {
                RestoreAttendanceBackColor(label);
            }
            else
            {
                label.BackColor = GetBackgroundColorForScore(value);
                label.ForeColor = GetContrastColor(label.BackColor);
            }
        }

        // 按当前筛选重建得分页
        private void RecreateScoreTabPageWithFilter()
        {
            RefreshScoreGridWithCurrentFilter();
        }

        // 记录得分变化日志（单个学生或整组）
        private void RecordScoreChange(string studentName, int scoreDelta, bool isGroup = false, int memberCount = 0)
        {
            string change = scoreDelta > 0 ? "+" + scoreDelta : scoreDelta.ToString();
            if (isGroup)
            {
                Logger.Info($"分组得分变化: {studentName} ({memberCount}人) {change}");
            }
            else
            {
                Logger.Info($"得分变化: {studentName} {change}");
            }
        }
    }
}
