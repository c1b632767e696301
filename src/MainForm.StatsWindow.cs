/*
 * Builds and shows the modal statistics window, in which every student is a label in a near-square
 * grid with a filter strip above and a shared control panel beside it. ShowScoreStatsForm resets
 * the shared selection and view state, has CreateScoreTabContent fill the grid, and sets the
 * filter to today in single-day mode. It then pins two status labels near the bottom, wires the
 * keyboard shortcuts and blocks in ShowDialog. CreateScoreTabContent orders students by score or
 * name, places them row by row and preselects the first label through selectedStudents,
 * lastSelectedStudent and gridPanel.Tag. The shortcuts act only while scoreTabPage.Tag is
 * "current", and each one ends by calling RecreateScoreTabPageWithFilter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using OfficeOpenXml;
using System.Linq;

namespace RandomNamePicker
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Assembles the window, resets shared state before any content is built, and does not
        /// return until the dialog closes.
        /// </summary>
        private void ShowScoreStatsForm()
        {
            using Form statsForm = new Form();
            // Kept in a field so other methods can reach the open window; the FormClosed handler
            // sets it back to null.
            currentStatsForm = statsForm;
            statsForm.Text = "统计窗口";
            statsForm.Size = new Size(STATS_WINDOW_WIDTH, 600);
            statsForm.MinimumSize = new Size(800, 400);
            statsForm.StartPosition = FormStartPosition.CenterParent;
            statsForm.FormBorderStyle = FormBorderStyle.Sizable;
            statsForm.MaximizeBox = true;
            statsForm.MinimizeBox = true;
            // KeyPreview lets the form see key presses before the focused child does, so the
            // shortcuts work whichever label has focus.
            statsForm.KeyPreview = true;
            statsForm.BackColor = Color.White;

            // If the icon is missing or fails to load, the exception is swallowed and the window
            // keeps the default icon.
            try
            {
                string iconPath = Path.Combine(Application.StartupPath, "favicon.ico");
                if (File.Exists(iconPath))
                {
                    statsForm.Icon = new Icon(iconPath);
                }
            }
            catch { }

            // DoubleBuffered is a protected property, so it is set through reflection to cut
            // flicker while the window repaints and resizes.
            typeof(Control).InvokeMember("DoubleBuffered", 
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.SetProperty, 
                null, statsForm, new object[] { true });

            Panel inlineFilterPanel = new Panel();
            inlineFilterPanel.Dock = DockStyle.Top;
            inlineFilterPanel.Height = 40;
            inlineFilterPanel.BackColor = Color.White;
            inlineFilterPanel.Padding = new Padding(10, 2, 10, 2);

            TabControl tabControl = new TabControl();
            tabControl.Dock = DockStyle.Fill;
            tabControl.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);

            // FlatButtons, a one-pixel ItemSize and Fixed sizing together hide the tab strip, so
            // only the page area shows.
            tabControl.Appearance = TabAppearance.FlatButtons;
            tabControl.ItemSize = new Size(0, 1);
            tabControl.SizeMode = TabSizeMode.Fixed;

            TabPage scoreTabPage = new TabPage();
            scoreTabPage.Name = "ScoreTabPage";
            scoreTabPage.BackColor = Color.White;
            // Stored so code outside this method can find the page that holds the grid.
            currentScoreTabPage = scoreTabPage;
            // Marks the page the window's shortcuts act on.
            scoreTabPage.Tag = "current";

            // The view type, display option and selection are reset before the filter panel and
            // grid are created, because building them reads this state.
            currentScoreViewType = ScoreViewType.Total;
            currentStatsDisplayOption = null;
            selectedStudents.Clear();
            lastSelectedStudent = "";

            Panel scoreInlineFilterPanel = CreateScoreInlineFilterPanel(scoreTabPage);
            // The filter panel gets a fixed position and size inside the 40-pixel strip instead of
            // being docked.
            scoreInlineFilterPanel.Location = new Point(10, 5);
            scoreInlineFilterPanel.Size = new Size(860, 30);
            inlineFilterPanel.Controls.Add(scoreInlineFilterPanel);
            tabControl.TabPages.Add(scoreTabPage);
            tabControl.SelectedIndex = 0;

            Panel scoreContainer = new Panel();
            scoreContainer.Dock = DockStyle.Fill;
            scoreContainer.Padding = new Padding(PADDING_STANDARD);
            scoreContainer.BackColor = Color.White;

            CreateScoreTabContent(scoreTabPage);

            Panel controlPanel = CreateSharedControlPanel(statsForm, scoreTabPage);

            // The Fill control is added first. WinForms docks from the back of the z-order, so the
            // filter strip and control panel claim their edges before the tab control takes what
            // is left.
            scoreContainer.Controls.Add(tabControl);
            scoreContainer.Controls.Add(inlineFilterPanel);
            scoreContainer.Controls.Add(controlPanel);

            tabControl.Margin = new Padding(0, 0, 0, 150);

            statsForm.Controls.Add(scoreContainer);
            statsForm.KeyPreview = true;
            statsForm.TabStop = true;
            
            // The filter always opens on today's date in single-day mode, and the scores shown are
            // computed for that day before the status text is built.
            currentFilter.IsActive = true;
            currentFilter.Mode = FilterMode.SingleDay;
            currentFilter.SelectedDate = DateTime.Now.Date;
            // The description shows the selected date in yyyy-MM-dd form inside the parentheses.
            currentFilter.Description = string.Format("单日模式 ({0:yyyy-MM-dd})", currentFilter.SelectedDate);
            currentFilter.FilteredScores = CalculateFilteredDisplayValues(0, currentFilter.SelectedDate, currentFilter.StartDate, currentFilter.EndDate);

            // The status labels are positioned by hand in updateStatusLabelsLayout, not docked.
            // They sit on the form itself, above the docked container.
            Label statusLabel = new Label();
            statusLabel.Name = "StatusLabel";
            statusLabel.Text = currentFilter.Description + " - 可编辑";
            statusLabel.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);
            statusLabel.ForeColor = Color.FromArgb(40, 167, 69);
            statusLabel.AutoSize = true;
            statusLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            statsForm.Controls.Add(statusLabel);

            Label multiSelectHintLabel = new Label();
            multiSelectHintLabel.Name = "MultiSelectHintLabel";
            multiSelectHintLabel.Text = "多选提示: Ctrl+点击间隔多选 | Shift+点击连续多选 | 支持多选加减分";
            multiSelectHintLabel.Font = CreateFont("微软雅黑", 8F, FontStyle.Regular);
            multiSelectHintLabel.ForeColor = Color.FromArgb(108, 117, 125);
            multiSelectHintLabel.AutoSize = true;
            multiSelectHintLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            statsForm.Controls.Add(multiSelectHintLabel);

            // Places the hint label 15 pixels above the bottom and the status label 10 pixels
            // above it. For example, with a client height of 600, a hint height of 17 and a status
            // height of 20, the hint goes at y 568 and the status at y 538, ending at 558.
            Action updateStatusLabelsLayout = delegate
            {
                statusLabel.Location = new Point(PADDING_STANDARD, 
                    statsForm.ClientSize.Height - multiSelectHintLabel.Height - statusLabel.Height - 25);
                multiSelectHintLabel.Location = new Point(PADDING_STANDARD, statsForm.ClientSize.Height - multiSelectHintLabel.Height - 15);
            };
            
            // AutoSize labels change height when their text or font changes, so the layout runs
            // again on those changes as well as on window resizes.
            statsForm.SizeChanged += (s, e) => updateStatusLabelsLayout();
            statusLabel.SizeChanged += (s, e) => updateStatusLabelsLayout();
            multiSelectHintLabel.SizeChanged += (s, e) => updateStatusLabelsLayout();
            updateStatusLabelsLayout();
            // Runs only after the status label has been added to the form.
            UpdateFilterStatus();
            
            // Called after every control has been added, so the rounding reaches all of the
            // window's buttons.
            ApplyRoundedButtons(statsForm, 8);
            statsForm.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Ctrl+Shift+O clears every label's highlight and selects the first label again,
                // then rebuilds the page.
                if (e.Control && e.Shift && e.KeyCode == Keys.O)
                {
                    if (scoreTabPage.Tag != null && scoreTabPage.Tag.ToString() == "current")
                    {
                        foreach (Control control in scoreTabPage.Controls)
                        {
                            if (control is Panel)
                            {
                                Panel panel = control as Panel;
                                foreach (Control panelControl in panel.Controls)
                                {
                                    if (panelControl is TableLayoutPanel)
                                    {
                                        TableLayoutPanel gridPanel = panelControl as TableLayoutPanel;
                                        // OfType keeps the Controls order, which is the order
                                        // CreateScoreTabContent added the labels in, so the first
                                        // label is the top-left student.
                                        List<Label> labels = gridPanel.Controls.OfType<Label>().ToList();
                                        
                                        foreach (Label label in labels)
                                        {
                                            label.BackColor = Color.White;
                                            label.ForeColor = Color.Black;
                                        }
                                        
                                        selectedStudents.Clear();
                                        lastSelectedStudent = "";
                                        
                                        if (labels.Count > 0)
                                        {
                                            Label firstLabel = labels.First();
                                            firstLabel.BackColor = Color.FromArgb(40, 167, 69);
                                            firstLabel.ForeColor = Color.White;
                                            // A label with no Tag stays highlighted but is not
                                            // added to the selection.
                                            string firstStudentName = firstLabel.Tag?.ToString();
                                            if (firstStudentName != null)
                                            {
                                                selectedStudents.Add(firstStudentName);
                                                lastSelectedStudent = firstStudentName;
                                                gridPanel.Tag = firstStudentName;
                                            }
                                        }
                                        
                                        // The selection state is written before the rebuild so the
                                        // rebuild starts from it.
                                        RecreateScoreTabPageWithFilter();
                                        break;
                                    }
                                }
                                // The search stops after the first Panel on the page, whether or
                                // not a grid was found inside it.
                                break;
                            }
                        }
                    }
                }
                else if (e.Control && e.Shift && e.KeyCode == Keys.X)
                {
                    // Ctrl+Shift+X repaints only the labels that are currently selected, then
                    // clears the selection and the grid's Tag before rebuilding.
                    if (scoreTabPage.Tag != null && scoreTabPage.Tag.ToString() == "current")
                    {
                        foreach (Control control in scoreTabPage.Controls)
                        {
                            if (control is Panel)
                            {
                                Panel panel = control as Panel;
                                foreach (Control panelControl in panel.Controls)
                                {
                                    if (panelControl is TableLayoutPanel)
                                    {
                                        TableLayoutPanel gridPanel = panelControl as TableLayoutPanel;
                                        foreach (Control gridControl in gridPanel.Controls)
                                        {
                                            if (gridControl is Label)
                                            {
                                                Label label = gridControl as Label;
                                                string name = label.Tag?.ToString();
                                                if (name != null && selectedStudents.Contains(name))
                                                {
                                                    label.BackColor = Color.White;
                                                    label.ForeColor = Color.Black;
                                                }
                                            }
                                        }
                                        selectedStudents.Clear();
                                        lastSelectedStudent = "";
                                        gridPanel.Tag = null;
                                        RecreateScoreTabPageWithFilter();
                                        break;
                                    }
                                }
                                break;
                            }
                        }
                    }
                }
                else if (e.KeyCode == Keys.F5 || (e.Control && e.KeyCode == Keys.R))
                {
                    // F5 or Ctrl+R rebuilds the page without touching the selection here.
                    if (scoreTabPage.Tag != null && scoreTabPage.Tag.ToString() == "current")
                    {
                        RecreateScoreTabPageWithFilter();
                    }
                }
                else if (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.Left || e.KeyCode == Keys.Right ||
                         e.KeyCode == addScoreKey || e.KeyCode == subScoreKey)
                {
                    // The arrows move the selection; the add and subtract keys change the selected
                    // students' points for the day chosen in the filter bar. Handled keeps the
                    // focused combo or picker from acting on the same key.
                    TableLayoutPanel gridPanel = scoreTabPage.Controls.OfType<Panel>().FirstOrDefault()?.Controls.OfType<TableLayoutPanel>().FirstOrDefault();
                    if (gridPanel == null) return;
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                    if (e.KeyCode != addScoreKey && e.KeyCode != subScoreKey)
                    {
                        HandleArrowKeyNavigation(gridPanel, e.KeyCode);
                    }
                    else if (selectedStudents.Count > 1)
                    {
                        HandleMultipleStudentsScoreChange(e.KeyCode, selectedStudents.ToArray(), gridPanel, currentFilter.SelectedDate);
                    }
                    else if (!currentFilter.CanEdit)
                    {
                        // Same refusal as the batch method: only a single day can be edited.
                        UpdateFilterStatus();
                    }
                    else if (selectedStudents.Count == 1)
                    {
                        HandleScoreKeyPressForDate(e.KeyCode, selectedStudents.First(), gridPanel, currentFilter.SelectedDate);
                    }
                }
            };
            // On Load the window fills the desktop working area, which overrides the 600-pixel
            // height and the CenterParent position set above.
            statsForm.Load += delegate
            {
                statsForm.Activate();
                statsForm.Focus();
                statsForm.SetDesktopLocation(SystemInformation.WorkingArea.Left, SystemInformation.WorkingArea.Top);
                statsForm.Size = SystemInformation.WorkingArea.Size;
            };
            
            // Entered before the dialog opens; ExitModalScope is called both in the FormClosed
            // handler and in the finally block.
            EnterModalScope();
            statsForm.FormClosed += delegate
            {
                // Clears the shared references and the selection so nothing points at the closed
                // window.
                currentStatsForm = null;
                currentScoreTabPage = null;
                selectedStudents.Clear();
                lastSelectedStudent = "";
                ExitModalScope();
            };
            
            try
            {
                // ShowDialog blocks until the window closes, and the finally block runs even if
                // showing the dialog throws.
                statsForm.ShowDialog(this);
            }
            finally
            {
                ExitModalScope();
            }
        }

        /// <summary>
        /// Fills the page with a grid of student labels for the current values and sort mode, and
        /// leaves the first label selected.
        /// </summary>
        private void CreateScoreTabContent(TabPage scoreTabPage)
        {
            Panel gridContainer = new Panel();
            gridContainer.Dock = DockStyle.Fill;
            gridContainer.BackColor = Color.Transparent;

            TableLayoutPanel gridPanel = new TableLayoutPanel();
            gridPanel.Dock = DockStyle.Fill;
            gridPanel.AutoScroll = true;
            gridPanel.CellBorderStyle = TableLayoutPanelCellBorderStyle.Single;
            gridPanel.BackColor = Color.FromArgb(222, 226, 230);
            gridPanel.Margin = new Padding(0, 0, 5, 50);

            typeof(Control).InvokeMember("DoubleBuffered", 
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.SetProperty, 
                null, gridPanel, new object[] { true });

            // A student with no entry in the returned values is shown with 0.
            Dictionary<string, int> activeScores = GetCurrentDisplayValues();

            var scoredStudents = names.Select(name => new
            {
                Name = name,
                Score = activeScores.ContainsKey(name) ? activeScores[name] : 0
            });

            // OrderByDescending is a stable sort, so students with equal scores keep their order
            // from names. Name mode uses the default string comparer.
            var studentsToDisplay = 
                currentSortMode == SortMode.Score 
                    ? scoredStudents.OrderByDescending(x => x.Score).ToList()
                    : scoredStudents.OrderBy(x => x.Name).ToList();

            int total = studentsToDisplay.Count;
            // The column count is the square root of the total, rounded up, and the rows are just
            // enough to hold everyone. For example, 30 students give 6 columns and 5 rows. With no
            // students the grid has 1 column, no rows and no row styles.
            int cols = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(total)));
            int rows = (int)Math.Ceiling(total / (double)cols);

            gridPanel.ColumnCount = cols;
            gridPanel.RowCount = rows;

            // Equal percentage styles split the grid evenly, so cells grow and shrink with the
            // window.
            double cellWidthPercent = 100.0 / cols;
            double cellHeightPercent = 100.0 / rows;

            for (int i = 0; i < cols; i++)
            {
                gridPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, (float)cellWidthPercent));
            }

            for (int i = 0; i < rows; i++)
            {
                gridPanel.RowStyles.Add(new RowStyle(SizeType.Percent, (float)cellHeightPercent));
            }

            for (int index = 0; index < studentsToDisplay.Count; index++)
            {
                var student = studentsToDisplay[index];
                // Students are placed row by row; with 6 columns, index 13 lands in row 2, column
                // 1.
                int row = index / cols;
                int col = index % cols;

                bool isAttendance = IsAttendanceDisplay();
                string unit = GetCurrentDisplayUnit();

                Label studentLabel = CreateStudentLabel(student.Name, student.Score, unit, false, isAttendance);

                studentLabel.Click += (s, e) =>
                {
                    // The name comes from the label's Tag, and a click on a label with an empty
                    // Tag is ignored.
                    string clickedStudent = studentLabel.Tag?.ToString();
                    if (!string.IsNullOrEmpty(clickedStudent))
                    {
                        SelectStudent(gridPanel, studentLabel, clickedStudent);
                    }
                };

                // Each label gets its own context menu, bound to that student's name.
                AttachScoreConsumeContextMenu(gridPanel, studentLabel, student.Name);

                gridPanel.Controls.Add(studentLabel, col, row);
            }

            // The font is recalculated on every resize and once the handle exists, because the
            // grid has no real size before its handle is created.
            gridPanel.Resize += (s, e) => AdjustGridFontSizeDynamic(gridPanel);
            gridPanel.HandleCreated += (s, e) => AdjustGridFontSizeDynamic(gridPanel);

            // The selection is cleared here as well, so every rebuild starts with only the first
            // student selected.
            selectedStudents.Clear();
            lastSelectedStudent = "";

            if (studentsToDisplay.Count > 0)
            {
                // The first label in Controls is the one at index 0: the highest score in score
                // mode, or the first name in name mode.
                Label firstLabel = gridPanel.Controls.OfType<Label>().FirstOrDefault();
                if (firstLabel != null)
                {
                    firstLabel.BackColor = Color.FromArgb(40, 167, 69);
                    firstLabel.ForeColor = Color.White;
                    string firstStudentName = firstLabel.Tag?.ToString();
                    if (!string.IsNullOrEmpty(firstStudentName))
                    {
                        selectedStudents.Add(firstStudentName);
                        lastSelectedStudent = firstStudentName;
                        gridPanel.Tag = firstStudentName;
                    }
                }
            }

            // The grid is added to the page only after it has been filled and its first label
            // selected.
            gridContainer.Controls.Add(gridPanel);
            scoreTabPage.Controls.Add(gridContainer);
        }
    }
}
