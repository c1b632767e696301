/*
 * Exports student score statistics from the form's shared state (names, studentGroups,
 * studentScores, dailyScores, scoreUnit, currentFilter) to .xlsx, .csv or .txt files. ExportData
 * takes its mode and dates from currentFilter, or uses today as a single day, and picks the format
 * from the chosen path's extension. For .xlsx it calls ExportToExcel, which builds a three-sheet
 * EPPlus workbook through sheet writers that share one ExcelExportContext. ExportFilteredData
 * takes an explicit mode and dates instead and passes them to ExportFilteredToExcel or
 * ExportFilteredToTextFormat, which sum dailyScores entries keyed by yyyy-MM-dd. Every successful
 * export ends in ShowExportSuccessDialog, and each owned dialog is bracketed by
 * EnterModalScope/ExitModalScope with the exit in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Path = System.IO.Path;
using Application = System.Windows.Forms.Application;
using Font = System.Drawing.Font;
using FontStyle = System.Drawing.FontStyle;
using OfficeOpenXml;

namespace RandomNamePicker
{
    public partial class MainForm : Form
    {
        #region 导出数据功能
        
        /// <summary>
        /// Main export entry point. It reads the filter, proposes a file name, asks for a path and
        /// routes by extension. Any exception, including one thrown from ExportToExcel, is caught
        /// at the end and shown as a message box, so nothing propagates to the caller.
        /// </summary>
        private void ExportData()
        {
            try
            {
                // 创建导出格式选择对话框
                SaveFileDialog saveDialog = new SaveFileDialog();
                // The format is decided later from the returned file name's suffix, not from the
                // selected filter index.
                saveDialog.Filter = "Excel文件(*.xlsx)|*.xlsx|CSV文件|*.csv|文本文件|*.txt";
                saveDialog.Title = "导出统计数据";

                // 根据统计模式获取参数
                int mode = currentFilter.IsActive ? (int)currentFilter.Mode : (int)FilterMode.SingleDay;
                // With no active filter the mode falls back to single day and all three dates
                // become today, so the start and end values are only placeholders in that case.
                DateTime singleDate = currentFilter.IsActive ? currentFilter.SelectedDate : DateTime.Now.Date;
                DateTime startDate = currentFilter.IsActive ? currentFilter.StartDate : DateTime.Now.Date;
                DateTime endDate = currentFilter.IsActive ? currentFilter.EndDate : DateTime.Now.Date;

                // 确保开始日期不晚于结束日期
                if (mode != (int)FilterMode.SingleDay && startDate.Date > endDate.Date)
                {
                    // Swaps reversed range bounds, so a filter from the 10th back to the 3rd is
                    // exported as the 3rd to the 10th. Single-day mode skips this because it never
                    // reads start or end.
                    DateTime temp = startDate;
                    startDate = endDate;
                    endDate = temp;
                }

                // 生成基于统计条件的文件名
                string modeText = (mode == (int)FilterMode.SingleDay) ? "单日模式" : "时间段模式";
                // Single-day names carry one date, and range names carry both dates joined by 至,
                // all in year-month-day form without zero padding.
                string timeText = (mode == (int)FilterMode.SingleDay) ?
                    singleDate.ToString("yyyy年M月d日") :
                    $"{startDate:yyyy年M月d日}至{endDate:yyyy年M月d日}";
                // The appended yyyyMMddHHmmss stamp has 14 digits and resolves to the second, so
                // exports in different seconds propose distinct names.
                string fileName = $"统计数据_{modeText}_{timeText}_{DateTime.Now:yyyyMMddHHmmss}";

                // 设置默认文件名
                saveDialog.FileName = fileName + ".xlsx";

                // 临时离开置顶，避免文件对话框被遮挡
                EnterModalScope();
                // Declared outside the try so the result is still readable after the finally block
                // has restored the window state.
                DialogResult result;
                // EnterModalScope is called before the try and ExitModalScope in the finally, so
                // the pair stays balanced even if ShowDialog throws.
                try
                {
                    result = saveDialog.ShowDialog(this);
                }
                finally
                {
                    ExitModalScope();
                }
                if (result == DialogResult.OK)
                {
                    // Only an .xlsx suffix goes to the EPPlus workbook. Every other path is built
                    // here as plain lines.
                    if (saveDialog.FileName.EndsWith(".xlsx"))
                    {
                        // Excel导出
                        ExportToExcel(saveDialog.FileName);
                    }
                    else
                    {
                        // All lines are collected first and written in one call at the end, so an
                        // exception while building them leaves no partial file.
                        List<string> exportLines = new List<string>();

                        // Only .csv gets the comma layout; any other suffix falls through to the
                        // padded text report.
                        if (saveDialog.FileName.EndsWith(".csv"))
                        {
                            // CSV格式
                            exportLines.Add("姓名,分组,得分,单位");
                            var dataSource = GetActiveScoreValues();
                            // A name is exported if the active score source has it, or, only while
                            // no filter is active, if studentScores has it. Names not in `names`
                            // never appear. The score prefers the active source and falls back to
                            // studentScores.
                            var exportData = names.Where(name => dataSource.ContainsKey(name) ||
                                (!currentFilter.IsActive && studentScores.ContainsKey(name)))
                                .Select(name => new
                                {
                                    Name = name,
                                    Group = studentGroups.ContainsKey(name) ? studentGroups[name] : "未分组",
                                    Score = dataSource.ContainsKey(name) ? dataSource[name] :
                                           studentScores.ContainsKey(name) ? studentScores[name] : 0,
                                    Unit = scoreUnit
                                });

                            // In score mode rows go highest first, and ties are ordered by name.
                            // For example, A=5, B=5, C=8 gives C, A, B. Any other sort mode orders
                            // by name only.
                            var sortedData = currentSortMode == SortMode.Score ?
                                exportData.OrderByDescending(x => x.Score).ThenBy(x => x.Name) :
                                exportData.OrderBy(x => x.Name);

                            foreach (var student in sortedData)
                            {
                                // Fields are joined with commas, one row per student, in the header's
                                // column order; text fields are quoted where CSV needs it.
                                exportLines.Add($"{CsvField(student.Name)},{CsvField(student.Group)},{student.Score},{CsvField(student.Unit)}");
                            }
                        }
                        else
                        {
                            // 文本格式
                            exportLines.Add($"学生数据报告 - {DateTime.Now:yyyy年MM月dd日 HH:mm:ss}");
                            // "".PadRight(n, c) yields a rule of exactly n copies of c.
                            exportLines.Add("".PadRight(80, '='));
                            // A negative alignment left-aligns each caption in a fixed field of
                            // 15, 12, 8 and 8 characters, with single spaces between fields.
                            exportLines.Add($"{"姓名",-15} {"分组",-12} {"得分",-8} {"单位",-8}");
                            exportLines.Add("".PadRight(60, '-'));

                            // Uses the same inclusion, fallback and ordering rules as the CSV
                            // branch; only the row formatting differs.
                            var dataSource = GetActiveScoreValues();
                            var exportData = names.Where(name => dataSource.ContainsKey(name) ||
                                (!currentFilter.IsActive && studentScores.ContainsKey(name)))
                                .Select(name => new
                                {
                                    Name = name,
                                    Group = studentGroups.ContainsKey(name) ? studentGroups[name] : "未分组",
                                    Score = dataSource.ContainsKey(name) ? dataSource[name] :
                                           studentScores.ContainsKey(name) ? studentScores[name] : 0,
                                    Unit = scoreUnit
                                });

                            var sortedData = currentSortMode == SortMode.Score ?
                                exportData.OrderByDescending(x => x.Score).ThenBy(x => x.Name) :
                                exportData.OrderBy(x => x.Name);

                            foreach (var student in sortedData)
                            {
                                // Uses the same field widths as the header line, so rows line up
                                // under the captions by character count.
                                exportLines.Add($"{student.Name,-15} {student.Group,-12} {student.Score,-8} {student.Unit,-8}");
                            }
                        }

                        // 写入文件
                        // UTF8Encoding(true) writes a byte-order mark, which lets spreadsheet
                        // programs detect the Chinese text as UTF-8. The success dialog is reached
                        // only after the write returns.
                        File.WriteAllLines(saveDialog.FileName, exportLines, new UTF8Encoding(true));
                        ShowExportSuccessDialog(saveDialog.FileName);
                    }
                }
            }
            catch (Exception ex)
            {
                // Shows only ex.Message. The failing step is not identified.
                MessageBox.Show("导出失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Builds and saves the workbook. It has no catch of its own around the export, so failures
        /// propagate to ExportData's handler and the success dialog is skipped. Sheets are added in
        /// call order: total, consumed, attendance.
        /// </summary>
        private void ExportToExcel(string filePath)
        {
            // 设置EPPlus许可证上下文
            try
            {
                // EPPlus 5.x 及之前
                var licenseProperty = typeof(OfficeOpenXml.ExcelPackage).GetProperty("LicenseContext");
                // Looks up a static LicenseContext property by reflection. If the loaded EPPlus
                // has no such property, the lookup returns null and nothing is set.
                if (licenseProperty != null)
                {
                    var licenseType = licenseProperty.PropertyType;
                    // Parses the member name against the property's own enum type, so no
                    // compile-time reference to that enum is needed. Any failure here falls into
                    // the empty catch and the export continues.
                    var nonCommercial = Enum.Parse(licenseType, "NonCommercial");
                    licenseProperty.SetValue(null, nonCommercial);
                }
            }
            catch
            {
                // 忽略设置失败，不影响导出功能
            }

            // The package is owned by the context, and the using on context.package disposes it
            // after saving or when a sheet writer throws.
            var context = new ExcelExportContext { package = new OfficeOpenXml.ExcelPackage() };
            using (context.package)
            {
                // 获取当前筛选参数
                int mode = currentFilter.IsActive ? (int)currentFilter.Mode : (int)FilterMode.SingleDay;
                // Re-reads the same filter fallbacks as ExportData rather than receiving them as
                // parameters.
                DateTime singleDate = currentFilter.IsActive ? currentFilter.SelectedDate : DateTime.Now.Date;
                DateTime startDate = currentFilter.IsActive ? currentFilter.StartDate : DateTime.Now.Date;
                DateTime endDate = currentFilter.IsActive ? currentFilter.EndDate : DateTime.Now.Date;

                // 第一个工作表：总得分
                var totalScores = CalculateFilteredScores(mode, singleDate, startDate, endDate, ScoreViewType.Total);
                // The context is passed by ref, so any change a writer makes to the context
                // variable itself is seen by the next writer and by the save step.
                WriteScoreSheet("总得分", totalScores, "总得分", scoreUnit, ref context);

                // 第二个工作表：消耗分
                var consumedScores = CalculateFilteredScores(mode, singleDate, startDate, endDate, ScoreViewType.Consumed);
                // Remaining scores are computed together with consumed scores because the
                // consumption sheet takes both dictionaries.
                var remainingScores = CalculateFilteredScores(mode, singleDate, startDate, endDate, ScoreViewType.Remaining);
                WriteConsumptionSheet("消耗分", consumedScores, remainingScores, scoreUnit, ref context);

                // 第三个工作表：出勤
                WriteAttendanceSheet("出勤", attendanceTypes, (FilterMode)mode, singleDate, startDate, endDate, ref context);

                // 保存文件
                // Saving happens inside the using block, while the package is still open.
                context.package.SaveAs(new FileInfo(filePath));
            }

            // Called after the using block, so the package has been disposed and the file closed
            // before the user can open it.
            ShowExportSuccessDialog(filePath);
        }
        
        /// <summary>
        /// CSV 字段：含逗号、引号或换行时加引号，内部引号写两次
        /// </summary>
        private static string CsvField(string value)
        {
            if (value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0)
                return value;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Builds a modal confirmation dialog in code, with fixed pixel layout, an optional icon,
        /// an open-file button and, for non-Excel files, a formatting-help button.
        /// </summary>
        private void ShowExportSuccessDialog(string filePath)
        {
            // 创建自定义的成功对话框
            using Form dialog = new Form();
            dialog.Text = "导出成功";
            dialog.ClientSize = new Size(450, 180);
            dialog.StartPosition = FormStartPosition.CenterParent;
            // Copies the main form's TopMost setting so the dialog is not hidden behind an
            // always-on-top owner.
            dialog.TopMost = this.TopMost;
            dialog.ShowInTaskbar = false;
            dialog.Owner = this;
            dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
            dialog.MaximizeBox = false;
            dialog.MinimizeBox = false;
            dialog.BackColor = Color.White;

            // 设置对话框图标
            try
            {
                // The icon is optional. It is loaded only if favicon.ico sits beside the
                // executable, and any load error is ignored so the default icon stays.
                string iconPath = Path.Combine(System.Windows.Forms.Application.StartupPath, "favicon.ico");
                if (File.Exists(iconPath))
                {
                    dialog.Icon = new Icon(iconPath);
                }
            }
            catch { }

            // 添加成功图标
            Label iconLabel = new Label();
            iconLabel.Text = "✓";
            iconLabel.Font = CreateFont("微软雅黑", FONT_SIZE_ICON, FontStyle.Bold);
            iconLabel.ForeColor = Color.FromArgb(40, 167, 69);
            iconLabel.Location = new Point(PADDING_STANDARD, PADDING_STANDARD);
            iconLabel.Size = new Size(40, 40);
            iconLabel.TextAlign = ContentAlignment.MiddleCenter;
            
            // 添加成功信息
            Label infoLabel = new Label();
            // Only .xlsx files get the note that formatting was already applied. Other files get a
            // manual-formatting hint instead.
            string successText = "学生数据已导出到：\n" + filePath;
            
            // 添加格式化提示
            if (filePath.EndsWith(".xlsx"))
            {
                successText += "\n\n✓ Excel文件已自动设置居中对齐和边框格式";
            }
            else
            {
                successText += "\n\n提示：在Excel中打开后，可选择所有数据设置居中对齐和边框";
            }
            
            infoLabel.Text = successText;
            infoLabel.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);
            infoLabel.Location = new Point(70, 15);
            infoLabel.AutoSize = true;
            
            // 根据窗体宽度改变文字换行宽度 - 固定边距为20
            int infoLabelPadding = PADDING_STANDARD;
            // 450 − 40 (icon) − 30 − 20 leaves 360 pixels. A MaximumSize height of 0 means no
            // height limit, so the auto-sized label wraps at 360 pixels and grows downward.
            int labelWidth = dialog.ClientSize.Width - iconLabel.Width - 30 - infoLabelPadding;
            infoLabel.MaximumSize = new Size(labelWidth, 0);
            infoLabel.TextAlign = ContentAlignment.TopLeft;

            // 添加按钮
            Button closeButton = new Button();
            closeButton.Text = "确定";
            closeButton.Size = new Size(BUTTON_WIDTH_LARGE, 35);
            closeButton.BackColor = Color.FromArgb(108, 117, 125);
            closeButton.ForeColor = Color.White;
            closeButton.FlatStyle = FlatStyle.Flat;
            closeButton.FlatAppearance.BorderSize = 0;
            closeButton.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);
            closeButton.Cursor = Cursors.Hand;
            closeButton.Click += (s, e) => dialog.Close();
            
            // 添加按钮
            Button openButton = new Button();
            openButton.Text = "打开文件";
            openButton.Size = new Size(BUTTON_WIDTH_MEDIUM, 35);
            openButton.BackColor = Color.FromArgb(40, 167, 69);
            openButton.ForeColor = Color.White;
            openButton.FlatStyle = FlatStyle.Flat;
            openButton.FlatAppearance.BorderSize = 0;
            openButton.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);
            openButton.Cursor = Cursors.Hand;
            
            // 如果不是Excel文件，添加格式化说明按钮
            Button formatButton = null;
            // The button stays null for .xlsx files. Later null checks skip positioning and adding
            // it.
            if (!filePath.EndsWith(".xlsx"))
            {
                formatButton = new Button();
                formatButton.Text = "格式化说明";
                formatButton.Size = new Size(90, 35);
                formatButton.BackColor = Color.FromArgb(23, 162, 184);
                formatButton.ForeColor = Color.White;
                formatButton.FlatStyle = FlatStyle.Flat;
                formatButton.FlatAppearance.BorderSize = 0;
                formatButton.Font = CreateFont("微软雅黑", 9F, FontStyle.Regular);
                formatButton.Cursor = Cursors.Hand;
                formatButton.Click += (s, e) => {
                    MessageBox.Show(
                        "Excel格式化步骤：\n\n" +
                        "1. 在Excel中打开导出的文件\n" +
                        "2. 选择所有数据（Ctrl+A）\n" +
                        "3. 右键 → 设置单元格格式\n" +
                        "4. 对齐标签页：\n" +
                        "   - 水平对齐：居中\n" +
                        "   - 垂直对齐：居中\n" +
                        "5. 边框标签页：\n" +
                        "   - 选择\"所有边框\"预设\n" +
                        "6. 点击确定完成格式化",
                        "格式化说明",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information
                    );
                };
            }
            
            openButton.Click += (s, e) => {
                try
                {
                    // UseShellExecute opens the document in its associated application rather than
                    // running it as a program.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = filePath,
                        UseShellExecute = true
                    });
                    // The dialog closes only when the launch succeeds. On failure the error box
                    // appears and the dialog stays open.
                    dialog.Close();
                }
                catch (Exception ex)
                {
                    MessageBox.Show("无法打开文件：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };

            // 设置位置
            int buttonY = Math.Max(iconLabel.Bottom, infoLabel.Bottom) + 10 + 64;
            int rightPadding = PADDING_STANDARD; // 固定边距为20
            closeButton.Location = new Point(dialog.ClientSize.Width - rightPadding - closeButton.Width, buttonY);
            openButton.Location = new Point(closeButton.Left - 10 - openButton.Width, buttonY);
            
            if (formatButton != null)
            {
                formatButton.Location = new Point(openButton.Left - 10 - formatButton.Width, buttonY);
            }

            // 调整对话框高度
            dialog.ClientSize = new Size(dialog.ClientSize.Width, buttonY + closeButton.Height + 25);

            // 添加控件
            var controlsToAdd = new List<Control> { iconLabel, infoLabel, openButton };
            if (formatButton != null)
            {
                controlsToAdd.Add(formatButton);
            }
            controlsToAdd.Add(closeButton);
            // Adds all controls in one batch. The format-help button is included only when it was
            // created.
            dialog.Controls.AddRange(controlsToAdd.ToArray());
            
            // 应用圆角按钮
            ApplyRoundedButtons(dialog, 8);

            // Both Enter and Esc trigger the close button.
            dialog.AcceptButton = closeButton;
            dialog.CancelButton = closeButton;

            // 临时离开置顶，显示成功信息对话框
            EnterModalScope();
            // ShowDialog blocks until the dialog closes, and ExitModalScope runs in the finally
            // block even if showing throws.
            try
            {
                dialog.ShowDialog(this);
            }
            finally
            {
                ExitModalScope();
            }
        }

        /// <summary>
        /// Alternative export driven by explicit arguments, where mode 0 means single day. It
        /// suggests a name stamped only with HHmmss and routes .xlsx to the EPPlus writer.
        /// Everything else goes to the text writer, which itself chooses between CSV and plain
        /// text. Exceptions from either writer are caught and shown here.
        /// </summary>
        private void ExportFilteredData(int mode, DateTime singleDate, DateTime startDate, DateTime endDate, string attendanceType, bool isScoreData)
        {
            try
            {
                // 创建导出格式选择对话框
                SaveFileDialog saveDialog = new SaveFileDialog();
                saveDialog.Filter = "Excel文件(*.xlsx)|*.xlsx|CSV文件|*.csv|文本文件|*.txt";

                // Uses zero-padded yyyy-MM-dd dates, the same format as the dailyScores keys.
                string timeInfo = mode == 0 ?
                    singleDate.ToString("yyyy-MM-dd") :
                    $"{startDate:yyyy-MM-dd}至{endDate:yyyy-MM-dd}";
                    
                string dataType = "得分数据";
                
                saveDialog.Title = $"导出{dataType}";
                saveDialog.FileName = $"{dataType}_{timeInfo}_{DateTime.Now:HHmmss}.xlsx";

                if (saveDialog.ShowDialog() == DialogResult.OK)
                {
                    if (saveDialog.FileName.EndsWith(".xlsx"))
                    {
                        // Excel导出
                        ExportFilteredToExcel(saveDialog.FileName, mode, singleDate, startDate, endDate, attendanceType, true);
                    }
                    else
                    {
                        // 文本导出
                        ExportFilteredToTextFormat(saveDialog.FileName, mode, singleDate, startDate, endDate, attendanceType, true);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("导出失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Writes one sheet with columns for name, group, score, unit and time range. Single-day
        /// data is a copy of that day's dictionary, so every entry is kept, including zero scores
        /// and names outside `names`. Range data sums each name in `names` across the inclusive
        /// range.
        /// </summary>
        private void ExportFilteredToExcel(string filePath, int mode, DateTime singleDate, DateTime startDate, DateTime endDate, string attendanceType, bool isScoreData)
        {
            using (var package = new ExcelPackage())
            {
                string worksheetName = "得分数据";
                var worksheet = package.Workbook.Worksheets.Add(worksheetName);
                
                Dictionary<string, int> exportData;
                
                if (mode == 0) // 单日模式
                {
                    string dateKey = singleDate.ToString("yyyy-MM-dd");
                    if (dailyScores.ContainsKey(dateKey))
                    {
                        // Copying means the sort and write below never touch dailyScores itself. A
                        // day with no key exports an empty sheet with only the header.
                        exportData = new Dictionary<string, int>(dailyScores[dateKey]);
                    }
                    else
                    {
                        exportData = new Dictionary<string, int>();
                    }
                }
                else // 时间段模式
                {
                    exportData = new Dictionary<string, int>();
                    foreach (string name in names)
                    {
                        int score = 0;
                        // The loop is inclusive of both ends. If startDate is after endDate the
                        // body never runs, and every total stays 0.
                        for (DateTime date = startDate.Date; date <= endDate.Date; date = date.AddDays(1))
                        {
                            string dateKey = date.ToString("yyyy-MM-dd");
                            if (dailyScores.ContainsKey(dateKey) && 
                                dailyScores[dateKey].ContainsKey(name))
                            {
                                score += dailyScores[dateKey][name];
                            }
                        }
                        // Students whose range total is 0 are left out. For example, +3 on one day
                        // and −3 on the next yields 0 and no row.
                        if (score != 0)
                        {
                            exportData[name] = score;
                        }
                    }
                }

                // 创建标题行
                worksheet.Cells[1, 1].Value = "姓名";
                worksheet.Cells[1, 2].Value = "分组";
                worksheet.Cells[1, 3].Value = "得分";
                worksheet.Cells[1, 4].Value = "单位";
                worksheet.Cells[1, 5].Value = "时间范围";

                // 设置表头样式
                using (var headerRange = worksheet.Cells[1, 1, 1, 5])
                {
                    headerRange.Style.Font.Bold = true;
                    headerRange.Style.Fill.PatternType = OfficeOpenXml.Style.ExcelFillStyle.Solid;
                    headerRange.Style.Fill.BackgroundColor.SetColor(Color.FromArgb(79, 129, 189));
                    headerRange.Style.Font.Color.SetColor(Color.White);
                    headerRange.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                    headerRange.Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
                }

                // 按得分排序
                var sortedData = exportData.ToList();
                // Sorts highest score first. LINQ ordering is stable, so equal scores keep the
                // order the dictionary enumerated them in.
                sortedData = sortedData.OrderByDescending(x => x.Value).ToList();

                // 填充数据
                string timeRange = mode == 0 ? 
                    singleDate.ToString("yyyy-MM-dd") : 
                    $"{startDate:yyyy-MM-dd}至{endDate:yyyy-MM-dd}";

                for (int i = 0; i < sortedData.Count; i++)
                {
                    // Data starts at row 2 because row 1 holds the header.
                    int row = i + 2;
                    var item = sortedData[i];
                    
                    worksheet.Cells[row, 1].Value = item.Key;
                    worksheet.Cells[row, 2].Value = studentGroups.ContainsKey(item.Key) ? studentGroups[item.Key] : "未分组";
                    worksheet.Cells[row, 3].Value = item.Value;
                    worksheet.Cells[row, 4].Value = scoreUnit;
                    worksheet.Cells[row, 5].Value = timeRange;
                }

                // 设置格式
                int totalRows = worksheet.Dimension?.Rows ?? 1;
                int totalColumns = worksheet.Dimension?.Columns ?? 1;

                // 数据行居中对齐
                if (totalRows > 1)
                {
                    using (var dataRange = worksheet.Cells[2, 1, totalRows, totalColumns])
                    {
                        dataRange.Style.HorizontalAlignment = OfficeOpenXml.Style.ExcelHorizontalAlignment.Center;
                        dataRange.Style.VerticalAlignment = OfficeOpenXml.Style.ExcelVerticalAlignment.Center;
                    }
                }

                // 设置边框
                using (var usedRange = worksheet.Cells[1, 1, totalRows, totalColumns])
                {
                    usedRange.Style.Border.Top.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                    usedRange.Style.Border.Left.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                    usedRange.Style.Border.Right.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                    usedRange.Style.Border.Bottom.Style = OfficeOpenXml.Style.ExcelBorderStyle.Thin;
                }

                // 自动调整列宽
                worksheet.Cells.AutoFitColumns();

                // 保存文件
                package.SaveAs(new FileInfo(filePath));
            }
            
            // Shown after the using block, so the file is closed when the user chooses to open it.
            ShowExportSuccessDialog(filePath);
        }

        /// <summary>
        /// Writes the same data as ExportFilteredToExcel, with the same single-day copy, inclusive
        /// range sum and dropping of zero totals, as CSV or padded text. Every row repeats the time
        /// range string.
        /// </summary>
        private void ExportFilteredToTextFormat(string filePath, int mode, DateTime singleDate, DateTime startDate, DateTime endDate, string attendanceType, bool isScoreData)
        {
            List<string> exportLines = new List<string>();
            string timeRange = mode == 0 ?
                singleDate.ToString("yyyy-MM-dd") :
                $"{startDate:yyyy-MM-dd}至{endDate:yyyy-MM-dd}";

            if (filePath.EndsWith(".csv"))
            {
                // CSV格式
                exportLines.Add("姓名,分组,得分,单位,时间范围");

                // 获取导出数据
                Dictionary<string, int> exportData = new Dictionary<string, int>();
                // With mode 0 and no entry for that day, exportData stays empty and only the
                // header line is written.
                if (mode == 0) // 单日模式
                {
                    string dateKey = singleDate.ToString("yyyy-MM-dd");
                    if (dailyScores.ContainsKey(dateKey))
                    {
                        exportData = new Dictionary<string, int>(dailyScores[dateKey]);
                    }
                }
                else // 时间段模式
                {
                    foreach (string name in names)
                    {
                        int score = 0;
                        // Both ends are inclusive. A start later than the end runs no iterations,
                        // so every total stays 0.
                        for (DateTime date = startDate.Date; date <= endDate.Date; date = date.AddDays(1))
                        {
                            string dateKey = date.ToString("yyyy-MM-dd");
                            if (dailyScores.ContainsKey(dateKey) && dailyScores[dateKey].ContainsKey(name))
                            {
                                score += dailyScores[dateKey][name];
                            }
                        }
                        // Zero range totals are skipped, matching the Excel export.
                        if (score != 0)
                        {
                            exportData[name] = score;
                        }
                    }
                }

                // Highest score first. Ties keep dictionary enumeration order because the sort is
                // stable.
                var sortedData = exportData.OrderByDescending(x => x.Value);
                foreach (var item in sortedData)
                {
                    string group = studentGroups.ContainsKey(item.Key) ? studentGroups[item.Key] : "未分组";
                    exportLines.Add($"{CsvField(item.Key)},{CsvField(group)},{item.Value},{CsvField(scoreUnit)},{timeRange}");
                }
            }
            else
            {
                // 文本格式
                string dataType = "得分数据";
                
                // The title shows the exported time range, not the moment of export as in
                // ExportData's text report.
                exportLines.Add($"{dataType}报告 - {timeRange}");
                exportLines.Add("".PadRight(80, '='));
                exportLines.Add($"{"姓名",-15} {"分组",-12} {"得分",-8} {"单位",-8} {"时间范围",-15}");
                // Both rules here are 80 characters long.
                exportLines.Add("".PadRight(80, '-'));

                // 获取导出数据
                Dictionary<string, int> exportData = new Dictionary<string, int>();
                if (mode == 0) // 单日模式
                {
                    string dateKey = singleDate.ToString("yyyy-MM-dd");
                    if (dailyScores.ContainsKey(dateKey))
                    {
                        exportData = new Dictionary<string, int>(dailyScores[dateKey]);
                    }
                }
                else // 时间段模式
                {
                    foreach (string name in names)
                    {
                        int score = 0;
                        for (DateTime date = startDate.Date; date <= endDate.Date; date = date.AddDays(1))
                        {
                            string dateKey = date.ToString("yyyy-MM-dd");
                            if (dailyScores.ContainsKey(dateKey) && dailyScores[dateKey].ContainsKey(name))
                            {
                                score += dailyScores[dateKey][name];
                            }
                        }
                        if (score != 0)
                        {
                            exportData[name] = score;
                        }
                    }
                }

                var sortedData = exportData.OrderByDescending(x => x.Value);
                foreach (var item in sortedData)
                {
                    string group = studentGroups.ContainsKey(item.Key) ? studentGroups[item.Key] : "未分组";
                    // Uses the header's widths of 15, 12, 8, 8 and 15 so columns line up by
                    // character count.
                    exportLines.Add($"{item.Key,-15} {group,-12} {item.Value,-8} {scoreUnit,-8} {timeRange,-15}");
                }
            }

            // 写入文件
            // Writes a UTF-8 byte-order mark and replaces the whole file, then shows the success
            // dialog only after the write returns.
            File.WriteAllLines(filePath, exportLines, new UTF8Encoding(true));
            ShowExportSuccessDialog(filePath);
        }
        #endregion


        /// <summary>
        /// Schedules a one-shot grid refresh 100 ms later on the UI thread through a Windows Forms
        /// timer. Each call creates its own timer, so several calls inside 100 ms each trigger
        /// their own refresh.
        /// </summary>
        private void DelayedRefreshScoreGrid(TabPage scoreTabPage)
        {
            // 使用Timer延迟刷新，确保所有UI状态都已稳定
            Timer refreshTimer = new Timer();
            refreshTimer.Interval = 100; // 100毫秒延迟
            refreshTimer.Tick += (sender, args) =>
            {
                try
                {
                    // Stopping at the start of the first tick makes the timer fire only once. The
                    // finally block disposes it even if the refresh throws. The filtered values are
                    // computed again, so the grid shows the scores as they are now.
                    refreshTimer.Stop();
                    RefreshScoreGridWithCurrentFilter();
                }
                finally
                {
                    refreshTimer.Dispose();
                }
            };
            refreshTimer.Start();
        }
    }
}
