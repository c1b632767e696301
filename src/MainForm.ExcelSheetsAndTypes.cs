/*
 * Builds Excel worksheets for score, point-consumption and attendance exports, and holds the small
 * data types and the daily logger used inside the main form. Each sheet writer adds a worksheet to
 * the package carried in the shared export context. It writes a styled header row and gets the row
 * order from SortNames, which follows the form's names list and current sort mode. It fills one
 * row per student with the group looked up in studentGroups, then calls ApplyCellStyles for
 * alignment and borders and auto-fits the columns. Attendance sheets fetch counts per type from
 * CalculateAttendanceCounts using the chosen single-day or range filter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using OfficeOpenXml;
using OfficeOpenXml.Style;

namespace RandomNamePicker
{
    /// <summary>
    /// 主窗体类 - 随机点名程序的核心界面
    /// 功能：学生管理、随机点名、成绩统计、数据导入导出
    /// </summary>
    public partial class MainForm : Form
    {
        // 公共日志类
        private static class Logger
        {
            /// <summary>
            /// The path is computed once, when the class is first used, so every entry in the
            /// process goes to the file named for that day even if the program keeps running past
            /// midnight.
            /// </summary>
            private static readonly string LogPath = Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory,
                "logs",
                $"log_{DateTime.Now:yyyy-MM-dd}.txt"
            );

            public static void Info(string message) => WriteLog("INFO", message);
            /// <summary>
            /// The exception message is appended after a space, and a null exception adds only the
            /// trailing space, so callers may omit it.
            /// </summary>
            public static void Error(string message, Exception ex = null) =>
                WriteLog("ERROR", $"{message} {(ex?.Message ?? "")}");

            private static void WriteLog(string level, string message)
            {
                // Every failure here is caught, so a logging call never throws into the export or
                // UI code that made it.
                try
                {
                    var logDir = Path.GetDirectoryName(LogPath);
                    if (!Directory.Exists(logDir))
                        Directory.CreateDirectory(logDir);

                    // Each entry is one line of local timestamp, level in brackets and message,
                    // appended so earlier entries of the day are kept.
                    File.AppendAllText(LogPath,
                        $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{level}] {message}\n"
                    );
                }
                catch (Exception ex)
                {
                    // When the log file can't be written, the only trace is on the console, which
                    // a Windows Forms app usually doesn't show.
                    Console.WriteLine($"写入日志失败: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// 筛选状态类 - 用于管理当前的筛选条件和筛选结果
        /// </summary>
        private class FilterState
        {
            /// <summary>
            /// Single-day or range dates are only read when this is true; a new instance starts
            /// inactive.
            /// </summary>
            public bool IsActive { get; set; } = false;                    // 是否处于筛选状态
            public FilterMode Mode { get; set; } = FilterMode.SingleDay;   // 筛选模式
            public DateTime SelectedDate { get; set; } = DateTime.Now;     // 选中的日期（单日模式）
            /// <summary>
            /// The defaults read the clock when each instance is built, giving a seven-day range
            /// ending now.
            /// </summary>
            public DateTime StartDate { get; set; } = DateTime.Now.AddDays(-7); // 开始日期（时间段模式）
            public DateTime EndDate { get; set; } = DateTime.Now;          // 结束日期（时间段模式）
            public Dictionary<string, int> FilteredScores { get; set; } = null; // 筛选后的成绩数据
            public string Description { get; set; } = "";                  // 筛选描述文本

            // 计算筛选状态下的临时成绩（用于显示）
            public Dictionary<string, int> GetActiveScores(Dictionary<string, int> defaultScores)
            {
                // Filtered scores are used only when the filter is active and a result has been
                // stored; otherwise the caller's own dictionary is returned as is, not a copy.
                if (IsActive && FilteredScores != null)
                {
                    return FilteredScores;
                }
                return defaultScores;
            }

            // 是否可以编辑（只有单日模式才能编辑）  仅在单日筛选时允许编辑
            public bool CanEdit => IsActive && Mode == FilterMode.SingleDay;
        }

        /// <summary>
        /// Items of this type are placed in list controls, which show ToString, so DisplayText is
        /// what the user sees while Kind and the other fields decide what gets shown.
        /// </summary>
        private class StatsDisplayOption
        {
            public StatsDisplayKind Kind { get; set; }
            public ScoreViewType ScoreViewType { get; set; }
            public string AttendanceType { get; set; }
            public string DisplayText { get; set; }

            public override string ToString()
            {
                return DisplayText;
            }
        }

        // 统一的排序方法
        private List<string> SortNames(Dictionary<string, int> values)
        {
            // Rows come only from the names list, so keys in values with no matching name are
            // never exported, and a name missing from values, or a null values, counts as 0.
            var data = names.Select(name => new
            {
                Name = name,
                Value = (values != null && values.ContainsKey(name)) ? values[name] : 0
            });

            // In score order, ties fall back to the name, e.g. {A:5, B:5, C:8} gives C, A, B; any
            // other mode sorts by name alone with the default string comparison.
            if (currentSortMode == SortMode.ScoreDesc)
            {
                return data.OrderByDescending(x => x.Value).ThenBy(x => x.Name).Select(x => x.Name).ToList();
            }
            else
            {
                return data.OrderBy(x => x.Name).Select(x => x.Name).ToList();
            }
        }

        /// <summary>
        /// The header is row 1 and data starts at row 2, which is the layout ApplyCellStyles
        /// expects; the context is passed by ref but only its package is used.
        /// </summary>
        private void WriteScoreSheet(string sheetName, Dictionary<string, int> values,
            string valueHeader, string unit, ref ExcelExportContext context)
        {
            var sheet = context.package.Workbook.Worksheets.Add(sheetName);
            sheet.Cells[1, 1].Value = "姓名";
            sheet.Cells[1, 2].Value = "分组";
            sheet.Cells[1, 3].Value = valueHeader;
            sheet.Cells[1, 4].Value = "单位";

            // 统一表头样式
            using (var headerRange = sheet.Cells[1, 1, 1, 4])
            {
                ApplyHeaderStyle(headerRange);
            }

            // 根据排序方式排序
            var sortedNames = SortNames(values);
            for (int i = 0; i < sortedNames.Count; i++)
            {
                int row = i + 2;
                string name = sortedNames[i];

                sheet.Cells[row, 1].Value = name;
                // Students with no group entry are written with the ungrouped label, not left
                // blank.
                sheet.Cells[row, 2].Value = studentGroups.ContainsKey(name) ? studentGroups[name] : "未分组";
                sheet.Cells[row, 3].Value = values.ContainsKey(name) ? values[name] : 0;
                sheet.Cells[row, 4].Value = unit; // 使用传入的单位
            }

            ApplyCellStyles(sheet, sortedNames.Count, 4);

            sheet.Cells.AutoFitColumns();
        }

        /// <summary>
        /// Rows is the number of data rows under the header, so rows 3 and columns 4 center A2:D4
        /// and draw borders on A1:D4.
        /// </summary>
        internal static void ApplyCellStyles(ExcelWorksheet sheet, int rows, int columns)
        {
            // With no data rows the method returns at once, so a sheet with only a header gets no
            // borders from here.
            if (rows <= 0 || columns <= 0) return;
            using (var cells = sheet.Cells[2, 1, rows + 1, columns])
            {
                try
                {
                    // The enum value is parsed by name on the runtime type of the current setting,
                    // and any failure is swallowed so the export goes on without centering.
                    cells.Style.HorizontalAlignment = (ExcelHorizontalAlignment)
                        Enum.Parse(cells.Style.HorizontalAlignment.GetType(), "Center");
                    cells.Style.VerticalAlignment = (ExcelVerticalAlignment)
                        Enum.Parse(cells.Style.VerticalAlignment.GetType(), "Center");
                }
                catch { }
            }

            // This range covers the header row and all data rows, so the grid is drawn around the
            // whole table.
            using (var tableRange = sheet.Cells[1, 1, rows + 1, columns])
            {
                try
                {
                    var borderStyleType = tableRange.Style.Border.Top.Style.GetType();
                    var thinBorder = Enum.Parse(borderStyleType, "Thin");

                    tableRange.Style.Border.Top.Style = (ExcelBorderStyle)thinBorder;
                    tableRange.Style.Border.Left.Style = (ExcelBorderStyle)thinBorder;
                    tableRange.Style.Border.Right.Style = (ExcelBorderStyle)thinBorder;
                    tableRange.Style.Border.Bottom.Style = (ExcelBorderStyle)thinBorder;
                }
                catch
                {
                    // If parsing "Thin" fails, the fallback takes the first enum value, in
                    // declaration order, whose name contains "Thin"; if none matches or that also
                    // fails, the cells keep no border.
                    try
                    {
                        var borderStyleType = tableRange.Style.Border.Top.Style.GetType();
                        var allValues = Enum.GetValues(borderStyleType);
                        var candidate = allValues.Cast<object>().FirstOrDefault(v => v.ToString().Contains("Thin"));

                        if (candidate != null)
                        {
                            tableRange.Style.Border.Top.Style = (ExcelBorderStyle)candidate;
                            tableRange.Style.Border.Left.Style = (ExcelBorderStyle)candidate;
                            tableRange.Style.Border.Right.Style = (ExcelBorderStyle)candidate;
                            tableRange.Style.Border.Bottom.Style = (ExcelBorderStyle)candidate;
                        }
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// 导出消耗积分与剩余积分到Excel工作表
        /// </summary>
        /// <param name="sheetName">表名称</param>
        /// <param name="consumedValues">消耗积分</param>
        /// <param name="remainingValues">剩余积分</param>
        /// <param name="unit">单位(分)</param>
        /// <param name="context">Excel导出上下文</param>
        private void WriteConsumptionSheet(string sheetName,
            Dictionary<string, int> consumedValues, Dictionary<string, int> remainingValues,
            string unit, ref ExcelExportContext context)
        {
            // Same layout as the score sheet with one more column: consumed points in column 3 and
            // remaining points in column 4.
            var sheet = context.package.Workbook.Worksheets.Add(sheetName);
            sheet.Cells[1, 1].Value = "姓名";
            sheet.Cells[1, 2].Value = "分组";
            sheet.Cells[1, 3].Value = "消耗分";
            sheet.Cells[1, 4].Value = "剩余分";
            sheet.Cells[1, 5].Value = "单位";

            // 表头样式
            using (var headerRange = sheet.Cells[1, 1, 1, 5])
            {
                ApplyHeaderStyle(headerRange);
            }

            // 根据排序方式排序
            var sortedNames = SortNames(consumedValues);
            for (int i = 0; i < sortedNames.Count; i++)
            {
                int row = i + 2;
                string name = sortedNames[i];

                sheet.Cells[row, 1].Value = name;
                sheet.Cells[row, 2].Value = studentGroups.ContainsKey(name) ? studentGroups[name] : "未分组";
                sheet.Cells[row, 3].Value = consumedValues.ContainsKey(name) ? consumedValues[name] : 0;
                // Remaining points come from a separate dictionary, and a student missing from it
                // is written as 0.
                sheet.Cells[row, 4].Value = remainingValues.ContainsKey(name) ? remainingValues[name] : 0;
                sheet.Cells[row, 5].Value = unit;
            }

            ApplyCellStyles(sheet, sortedNames.Count, 5);

            sheet.Cells.AutoFitColumns();
        }

        /// <summary>
        /// 导出出勤统计到Excel作业表，每种出勤类型单独一列
        /// </summary>
        /// <param name="sheetName">表名称</param>
        /// <param name="types">出勤类型</param>
        /// <param name="filterMode">筛选模式</param>
        /// <param name="filterSingleDate">单日筛选日期</param>
        /// <param name="filterStartDate">开始日期</param>
        /// <param name="filterEndDate">结束日期</param>
        /// <param name="context">Excel导出上下文</param>
        private void WriteAttendanceSheet(string sheetName, IList<string> types, FilterMode filterMode,
            DateTime filterSingleDate, DateTime filterStartDate, DateTime filterEndDate,
            ref ExcelExportContext context)
        {
            var sheet = context.package.Workbook.Worksheets.Add(sheetName);

            //剔除ATTENDANCE_ALL_LABEL选项
            List<string> attendanceTypes = (types ?? new List<string>())
                .Where(type => !string.IsNullOrWhiteSpace(type) && type != ATTENDANCE_ALL_LABEL)
                .Select(type => type.Trim())
                .Distinct()
                .ToList();

            bool noTypes = attendanceTypes.Count == 0;
            // 姓名、分组 + 数据列 + 单位列
            int columnCount = 2 + (noTypes ? 1 : attendanceTypes.Count) + 1;

            sheet.Cells[1, 1].Value = "姓名";
            sheet.Cells[1, 2].Value = "分组";

            if (noTypes)
            {
                // 当没有出勤类型时
                sheet.Cells[1, 3].Value = "出勤次数";
                sheet.Cells[1, 4].Value = "单位";
            }
            else
            {
                // 当有出勤类型时，将每种出勤类型作为一列
                for (int i = 0; i < attendanceTypes.Count; i++)
                {
                    sheet.Cells[1, 3 + i].Value = attendanceTypes[i];
                }
                // 单位列紧跟在最后一个出勤类型列之后
                sheet.Cells[1, 3 + attendanceTypes.Count].Value = "单位";
            }

            using (var headerRange = sheet.Cells[1, 1, 1, columnCount])
            {
                ApplyHeaderStyle(headerRange);
            }

            // 按筛选条件统计总出勤次数
            var totalCounts = CalculateAttendanceCounts((int)filterMode, filterSingleDate, filterStartDate, filterEndDate, "");

            // 为每种类型按筛选条件统计
            var typeCounts = new Dictionary<string, Dictionary<string, int>>();
            if (!noTypes)
            {
                foreach (string attendanceType in attendanceTypes)
                {
                    // One count dictionary is computed per type with the same date filter, so
                    // every column covers the same day or range.
                    typeCounts[attendanceType] = CalculateAttendanceCounts(
                        (int)filterMode, filterSingleDate, filterStartDate, filterEndDate, attendanceType);
                }
            }

            // 根据排序方式排序
            var sortedNames = SortNames(totalCounts);

            for (int i = 0; i < sortedNames.Count; i++)
            {
                int row = i + 2;
                string name = sortedNames[i];

                sheet.Cells[row, 1].Value = name;
                sheet.Cells[row, 2].Value = studentGroups.ContainsKey(name) ? studentGroups[name] : "未分组";

                if (noTypes)
                {
                    // 当没有出勤类型时填充总次数
                    sheet.Cells[row, 3].Value = totalCounts.ContainsKey(name) ? totalCounts[name] : 0;
                    sheet.Cells[row, 4].Value = "次";
                }
                else
                {
                    // 当有出勤类型时填充各类型数据
                    int col = 3;
                    foreach (var type in attendanceTypes)
                    {
                        int typeValue = 0;
                        if (typeCounts.TryGetValue(type, out var counts))
                        {
                            // When the student has no entry for this type, TryGetValue sets
                            // typeValue to 0, so the cell shows 0 rather than staying empty.
                            counts.TryGetValue(name, out typeValue);
                        }
                        sheet.Cells[row, col].Value = typeValue;
                        col++;
                    }
                    // 填充动态单位列
                    sheet.Cells[row, col].Value = "次";
                }
            }

            // columnCount is passed so borders and centering also cover the unit column.
            ApplyCellStyles(sheet, sortedNames.Count, columnCount);
            sheet.Cells.AutoFitColumns();
        }

        /// <summary>
        /// Each change is kept as its own record with an Id and a RelatedId, so one entry can point
        /// to another.
        /// </summary>
        private class ScoreConsumeRecord
        {
            public string Id { get; set; }
            public string StudentName { get; set; }
            public int ScoreDelta { get; set; }
            public DateTime Timestamp { get; set; }
            public ScoreConsumeAction Action { get; set; }
            public string RelatedId { get; set; }
        }

        /// <summary>
        /// Unlike consumption records this has a TargetDate as well as a Timestamp, which keeps the
        /// time of the change apart from the day it applies to.
        /// </summary>
        private class ScoreChangeRecord
        {
            public string Id { get; set; }
            public string StudentName { get; set; }
            public int ScoreDelta { get; set; }
            public DateTime Timestamp { get; set; }
            public ScoreChangeAction Action { get; set; }
            public string RelatedId { get; set; }
            public DateTime TargetDate { get; set; }
        }

        /// <summary>
        /// Adds the attendance type to the fields of a score change, so a record can be counted by
        /// type and by target date.
        /// </summary>
        private class AttendanceChangeRecord
        {
            public string Id { get; set; }
            public string StudentName { get; set; }
            public string AttendanceType { get; set; }
            public int ScoreDelta { get; set; }
            public DateTime Timestamp { get; set; }
            public AttendanceRecordAction Action { get; set; }
            public string RelatedId { get; set; }
            public DateTime TargetDate { get; set; }
        }

        /// <summary>
        /// There is no Equals or GetHashCode override, so two keys with the same Kind and Id are
        /// different objects for dictionary or list lookups.
        /// </summary>
        private class StudentRecordKey
        {
            public StudentRecordKind Kind { get; set; }
            public string Id { get; set; }
        }

        /// <summary>
        /// Stores the bounds, dock and font details of a control; HasFont says whether the three
        /// font fields hold a value.
        /// </summary>
        private class ControlLayoutInfo
        {
            public Rectangle Bounds { get; set; }
            public DockStyle Dock { get; set; }
            public string FontFamily { get; set; }
            public float FontSize { get; set; }
            public FontStyle FontStyle { get; set; }
            public bool HasFont { get; set; }
        }

        // 得分页显示模式：总积分 / 实时 / 已消耗 / 剩余
        private enum ScoreViewType { Total, Realtime, Consumed, Remaining }

        // 统计页展示内容：积分或考勤
        private enum StatsDisplayKind { Score, Attendance }

        // 筛选模式：单日或时间段（数值与旧版 int 模式一致：0 为单日）
        private enum FilterMode { SingleDay, DateRange }

        // 排序方式，与排序下拉框的项顺序一致：0 得分排序，1 名字排序；ByScore、Score、ScoreDesc 是同一项
        private enum SortMode { ScoreDesc, ByName, ByScore = ScoreDesc, Score = ScoreDesc }

        private enum ScoreConsumeAction { Consume, Undo }

        private enum ScoreChangeAction { Change, Undo }

        // 出勤变动：Add 与 Change 是同一项（新增的出勤记录，记录写入 Add，撤销时按 Change 判断）
        private enum AttendanceRecordAction { Add, Change = Add, Undo }

        private enum StudentRecordKind { ScoreConsume, ScoreChange, Attendance }

        // Excel 导出上下文：各工作表写入同一个工作簿
        private struct ExcelExportContext
        {
            public ExcelPackage package;
        }

        /// <summary>
        /// Holds the dragged student's name with the list box it came from.
        /// </summary>
        private sealed class ManualGroupStudentDragInfo
        {
            public string StudentName { get; set; }
            public ListBox SourceListBox { get; set; }
        }
    }
}
