/*
 * Rebuilds a table of student tiles from a sorted list whose items expose Name and Score, or shows
 * a single centered notice when the list is empty. Selections naming students no longer in the
 * list are dropped first. The previous last selection is restored only if nothing else survived,
 * and otherwise the first student is selected. Each tile gets a click handler and a context menu,
 * and the final selection is written to the panel's Tag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Windows.Forms;
using System.Media;
using System.Runtime;

namespace RandomNamePicker
{
    public partial class MainForm : Form
    {
        private void RebuildScoreGrid(TableLayoutPanel gridPanel, dynamic sortedStudents)
        {
            // Clearing controls and styles first means later layout and the first-label lookup see
            // only the tiles added here.
            ClearGridTiles(gridPanel);
            gridPanel.ColumnStyles.Clear();
            gridPanel.RowStyles.Clear();

            if (sortedStudents.Count == 0)
            {
                Label emptyLabel = new Label();
                emptyLabel.Text = "没有数据";
                emptyLabel.TextAlign = ContentAlignment.MiddleCenter;
                emptyLabel.Dock = DockStyle.Fill;
                emptyLabel.Font = new Font("微软雅黑", 14f, FontStyle.Regular);
                emptyLabel.ForeColor = Color.FromArgb(108, 117, 125);
                gridPanel.Controls.Add(emptyLabel);
                return;
            }

            HashSet<string> availableNames = new HashSet<string>();
            foreach (dynamic student in sortedStudents) { availableNames.Add(student.Name); }

            if (selectedStudents.Count > 0)
            {
                // Drops selections naming students missing from this list, so the stored selection
                // never points at an absent tile.
                selectedStudents.RemoveWhere(name => !availableNames.Contains(name));
            }

            // The last selection comes back only when no other selection survived.
            if (selectedStudents.Count == 0 && !string.IsNullOrEmpty(lastSelectedStudent) && availableNames.Contains(lastSelectedStudent))
            {
                selectedStudents.Add(lastSelectedStudent);
            }

            HashSet<string> selectedSet = new HashSet<string>(selectedStudents);

            int total = (int)sortedStudents.Count;
            // A near-square layout: 10 students gives sqrt 3.16, so 4 columns and ceil(10 / 4) = 3
            // rows.
            int cols = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(total)));
            int rows = (int)Math.Ceiling((double)total / cols);

            gridPanel.ColumnCount = cols;
            gridPanel.RowCount = rows;

            for (int c = 0; c < cols; c++) { gridPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / cols)); }
            for (int r = 0; r < rows; r++) { gridPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / rows)); }

            for (int i = 0; i < sortedStudents.Count; i++)
            {
                dynamic student = sortedStudents[i];
                int row = i / cols;
                int col = i % cols;

                bool isSelected = selectedSet.Contains(student.Name);
                string displayUnit = GetCurrentDisplayUnit();
                bool isAttendance = IsAttendanceDisplay();

                Label studentLabel = CreateStudentLabel(student.Name, student.Score, displayUnit, isSelected, isAttendance);
                // The student and the label are declared inside the loop, so each handler captures
                // its own tile.
                studentLabel.Click += (s, e) => SelectStudent(gridPanel, studentLabel, student.Name);
                AttachScoreConsumeContextMenu(gridPanel, studentLabel, student.Name);
                gridPanel.Controls.Add(studentLabel, col, row);
            }

            if (selectedSet.Count == 0 && sortedStudents.Count > 0)
            {
                // Controls were cleared and filled in list order, so the first label found is the
                // first student's tile.
                var firstLabel = gridPanel.Controls.OfType<Label>().FirstOrDefault();
                if (firstLabel != null)
                {
                    selectedStudents.Add(sortedStudents[0].Name);
                    lastSelectedStudent = sortedStudents[0].Name;
                    SetStudentLabelSelected(firstLabel);
                }
            }

            gridPanel.Tag = string.Join(",", selectedStudents);
            UpdateMultiSelectionStatus();
            AdjustGridFontSizeDynamic(gridPanel);
        }

        /// <summary>
        /// 清空网格，并释放移除的学生标签、各自的字体和右键菜单。菜单可能正处在它自己的点击
        /// 处理中（消耗分数后会重建网格），所以留到当前消息处理完再释放。
        /// </summary>
        private void ClearGridTiles(TableLayoutPanel gridPanel)
        {
            foreach (Control oldTile in gridPanel.Controls.Cast<Control>().ToList())
            {
                Font oldFont = oldTile.Font;
                if (oldTile.ContextMenuStrip != null)
                    BeginInvoke(new Action(oldTile.ContextMenuStrip.Dispose));
                oldTile.Dispose();
                DisposeFontSafely(oldFont);
            }
            gridPanel.Controls.Clear();
        }
    }
}
