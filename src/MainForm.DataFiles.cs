/*
 * Persists the picker's class data as UTF-8 text files and rebuilds the in-memory state from them.
 * Group assignments (studentGroups) and the layout (groupDisplayOrder, groupMemberOrder,
 * currentGroupCount) pass through NormalizeGroupLayoutState on every load and save, so the groups
 * file and the layout file may disagree without leaving the layout inconsistent. Daily point
 * totals and attendance counts live in per-date files under dailyDataPath and are held in
 * dailyScores and dailyAttendance, keyed by yyyy-MM-dd strings. A timer set for the next midnight
 * archives the running studentScores under the previous date and then re-arms itself. Spending and
 * change logs are tab-separated per-day files that are deduplicated by Id on load, and an old
 * single spending log is rewritten into per-day files once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace RandomNamePicker
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// 分组数据修改后统一维护显示顺序
        /// 兼容空组保留、空组排序及自动分组
        /// </summary>
        private void NormalizeGroupLayoutState()
        {
            // Rebuilds the order from scratch and assigns it at the end, so the shared fields are
            // only replaced after the new lists are complete. orderedGroups guards every append,
            // so each group name appears once, at its first position.
            var normalizedOrder = new List<string>();
            var orderedGroups = new HashSet<string>();

            // The existing order comes first, so groups the user has arranged, including empty
            // ones, keep their places; blank names are dropped.
            foreach (var groupName in groupDisplayOrder)
            {
                if (string.IsNullOrWhiteSpace(groupName))
                    continue;

                if (orderedGroups.Add(groupName))
                    normalizedOrder.Add(groupName);
            }

            // The group count is raised, never lowered, to cover the largest value
            // GetMaxGroupNumber reports for either the ordered names or the names students are
            // actually in.
            int maxGroupNumber = Math.Max(
                GetMaxGroupNumber(normalizedOrder),
                GetMaxGroupNumber(studentGroups.Values));

            if (currentGroupCount < maxGroupNumber)
                currentGroupCount = maxGroupNumber;

            // Fallback for data with no layout at all. Example: empty order, students {a→X, b→Y,
            // c→X}, count 0, and GetMaxGroupNumber giving 0: the count becomes 2 distinct groups.
            if (currentGroupCount == 0 && normalizedOrder.Count == 0 && studentGroups.Count > 0)
                currentGroupCount = studentGroups.Values.Distinct().Count();

            // Groups with their own (unnumbered) names take slots of the count as well.
            int namedGroupCount = normalizedOrder.Concat(studentGroups.Values)
                .Where(groupName => !string.IsNullOrWhiteSpace(groupName) && !TryGetGroupNumber(groupName, out _))
                .Distinct()
                .Count();

            // Ensures a numbered placeholder group exists for every slot the named groups leave
            // up to the count, so empty groups still show. With X and Y above filling both slots,
            // no placeholder is added.
            for (int i = 1; i <= currentGroupCount - namedGroupCount; i++)
            {
                string placeholderGroup = $"第{i}组";
                if (orderedGroups.Add(placeholderGroup))
                    normalizedOrder.Add(placeholderGroup);
            }

            // Any group a student belongs to but that is still missing from the order is appended
            // last, in studentGroups enumeration order. This means no assigned student can end up
            // in a group that is not displayed.
            foreach (var groupName in studentGroups.Values)
            {
                if (string.IsNullOrWhiteSpace(groupName))
                    continue;

                if (orderedGroups.Add(groupName))
                    normalizedOrder.Add(groupName);
            }

            groupDisplayOrder = normalizedOrder;
            // The count never ends below the number of displayed groups. In the example, the order
            // is X and Y, so the count stays 2.
            if (currentGroupCount < groupDisplayOrder.Count)
                currentGroupCount = groupDisplayOrder.Count;

            // Member lists are rebuilt only for displayed groups, so entries in groupMemberOrder
            // for groups no longer in the order are discarded.
            var normalizedMembers = new Dictionary<string, List<string>>();
            foreach (var groupName in groupDisplayOrder)
            {
                // studentGroups is the authority on membership; the saved member order only
                // decides the sequence.
                var actualMembers = new HashSet<string>(
                    studentGroups
                        .Where(kvp => kvp.Value == groupName)
                        .Select(kvp => kvp.Key));

                var normalizedGroupMembers = new List<string>();
                var addedMembers = new HashSet<string>();

                if (groupMemberOrder.TryGetValue(groupName, out var groupMembers))
                {
                    // Keeps the saved order but skips students who have moved elsewhere or were
                    // removed, and skips repeats. A student listed under two groups survives only
                    // under the group studentGroups names.
                    foreach (var student in groupMembers)
                    {
                        if (!actualMembers.Contains(student))
                            continue;

                        if (addedMembers.Add(student))
                            normalizedGroupMembers.Add(student);
                    }
                }

                // Students who are in the group but absent from the saved order are appended after
                // the ordered ones. An empty group ends with an empty list rather than no entry.
                foreach (var student in studentGroups)
                {
                    if (student.Value != groupName)
                        continue;

                    if (addedMembers.Add(student.Key))
                        normalizedGroupMembers.Add(student.Key);
                }

                normalizedMembers[groupName] = normalizedGroupMembers;
            }

            groupMemberOrder = normalizedMembers;
        }

        private bool TryParseGroupOrderLayoutKey(string key, out int index)
        {
            // Accepts keys of the form prefix + index + "]". Example: with a prefix of length n,
            // the key prefix+"12]" has length n+3, so the substring runs from n for 1 character
            // less than the remainder, giving "12" and index 12.
            index = -1;
            if (string.IsNullOrEmpty(key) || !key.StartsWith(GroupLayoutOrderPrefix) || !key.EndsWith("]"))
                return false;

            string indexText = key.Substring(
                GroupLayoutOrderPrefix.Length,
                key.Length - GroupLayoutOrderPrefix.Length - 1);

            // Non-numeric or negative indices reject the key, and index is then not a usable
            // position.
            return int.TryParse(indexText, out index) && index >= 0;
        }

        /// <summary>
        /// Parses keys of the form prefix + groupName + "][" + index + "]", as written by
        /// SaveGroupLayoutData.
        /// </summary>
        private bool TryParseGroupMemberLayoutKey(string key, out string groupName, out int index)
        {
            groupName = "";
            index = -1;

            if (string.IsNullOrEmpty(key) || !key.StartsWith(GroupLayoutMemberPrefix) || !key.EndsWith("]"))
                return false;

            // The group name ends at the first ']' after the prefix. Example: prefix+"A][3]" puts
            // the separator at n+1, so the group name is "A".
            int separatorIndex = key.IndexOf(']', GroupLayoutMemberPrefix.Length);
            if (separatorIndex < 0)
                return false;

            // There must be a '[' right after the separator and at least one character beyond it;
            // otherwise the key is not a member entry.
            if (separatorIndex + 2 >= key.Length || key[separatorIndex + 1] != '[')
                return false;

            groupName = key.Substring(
                GroupLayoutMemberPrefix.Length,
                separatorIndex - GroupLayoutMemberPrefix.Length);

            // Takes everything between "][" and the closing ']'. In the example the key length is
            // n+5, so the length is (n+5)-(n+1)-3 = 1, giving "3".
            string indexText = key.Substring(
                separatorIndex + 2,
                key.Length - separatorIndex - 3);

            // Blank group names and negative or non-numeric indices are refused, so such lines are
            // ignored by the loader.
            return !string.IsNullOrWhiteSpace(groupName) &&
                   int.TryParse(indexText, out index) &&
                   index >= 0;
        }

        /// <summary>
        /// 保存当前完整分组布局
        /// 使用转义后的 key=value 格式，确保名称中的换行/反斜杠可以稳定恢复
        /// </summary>
        private void SaveGroupLayoutData()
        {
            // The file starts with the count line, then one order line per displayed group with
            // its position, then member lines. Positions are written explicitly, so the loader can
            // rebuild the order even if lines are shuffled.
            var lines = new List<string>
            {
                BuildEscapedKeyValueLine(GroupLayoutCountKey, currentGroupCount.ToString())
            };

            for (int i = 0; i < groupDisplayOrder.Count; i++)
            {
                lines.Add(BuildEscapedKeyValueLine(
                    $"{GroupLayoutOrderPrefix}{i}]",
                    groupDisplayOrder[i]));
            }

            // Member entries are written only for displayed groups that have a member list.
            // NormalizeGroupLayoutState gives every displayed group one, possibly empty, and an
            // empty group writes no member lines.
            foreach (var groupName in groupDisplayOrder)
            {
                if (!groupMemberOrder.TryGetValue(groupName, out var members))
                    continue;

                for (int i = 0; i < members.Count; i++)
                {
                    // The group name is embedded in the key and the member index follows it, which
                    // is the shape TryParseGroupMemberLayoutKey splits at the first ']'.
                    lines.Add(BuildEscapedKeyValueLine(
                        $"{GroupLayoutMemberPrefix}{groupName}][{i}]",
                        members[i]));
                }
            }

            // Overwrites the whole file each time; there is no partial update.
            File.WriteAllLines(groupLayoutPath, lines, Encoding.UTF8);
        }

        /// <summary>
        /// 读取分组布局文件中的总组数、组顺序和组内顺序
        /// </summary>
        private void LoadGroupLayoutData()
        {
            // With no layout file, the existing fields are left untouched; LoadGroupsData has
            // already cleared them.
            if (!File.Exists(groupLayoutPath))
                return;

            // SortedDictionary orders entries by their saved index, whatever order the lines are
            // in. Gaps collapse, so indices 0, 2 and 5 yield a three-item list, and a repeated
            // index keeps the last line read.
            var tempGroupOrder = new SortedDictionary<int, string>();
            var tempMemberOrder = new Dictionary<string, SortedDictionary<int, string>>();

            foreach (var line in File.ReadAllLines(groupLayoutPath, Encoding.UTF8))
            {
                if (string.IsNullOrWhiteSpace(line))
                    continue;

                // Lines that do not parse, and keys matching none of the three forms, are skipped
                // silently.
                if (!TryParseEscapedKeyValueLine(line, out var key, out var value))
                    continue;

                if (key == GroupLayoutCountKey)
                {
                    // A negative or non-numeric count is ignored, so the previous value stays.
                    if (int.TryParse(value, out int savedGroupCount) && savedGroupCount >= 0)
                        currentGroupCount = savedGroupCount;
                    continue;
                }

                if (TryParseGroupOrderLayoutKey(key, out int orderIndex))
                {
                    tempGroupOrder[orderIndex] = value;
                    continue;
                }

                if (TryParseGroupMemberLayoutKey(key, out var groupName, out int memberIndex))
                {
                    if (!tempMemberOrder.ContainsKey(groupName))
                        tempMemberOrder[groupName] = new SortedDictionary<int, string>();

                    tempMemberOrder[groupName][memberIndex] = value;
                }
            }

            // Replaces the display order and member order wholesale. Blank names are filtered here
            // because the key parsers do not check values.
            groupDisplayOrder = tempGroupOrder.Values
                .Where(groupName => !string.IsNullOrWhiteSpace(groupName))
                .ToList();

            groupMemberOrder = tempMemberOrder.ToDictionary(
                kvp => kvp.Key,
                kvp => kvp.Value.Values
                    .Where(studentName => !string.IsNullOrWhiteSpace(studentName))
                    .ToList());
        }

        /// <summary>
        /// 保存分组数据
        /// </summary>
        private void SaveGroupsData()
        {
            // Kept as a separate entry point that currently delegates straight to the immediate
            // save.
            SaveGroupsDataImmediate();
        }

        private void SaveGroupsDataImmediate()
        {
            try
            {
                // Runs first so the written order and the layout file come from the same
                // normalized state.
                NormalizeGroupLayoutState();

                var lines = new List<string>();
                HashSet<string> writtenStudents = new HashSet<string>();
                foreach (var groupName in groupDisplayOrder)
                {
                    // Students are written group by group in display order, and writtenStudents
                    // ensures each student is written once even if GetStudentsInGroupCore returns
                    // them under more than one group.
                    foreach (var student in GetStudentsInGroupCore(groupName, false))
                    {
                        if (writtenStudents.Add(student))
                            lines.Add(BuildEscapedKeyValueLine(student, groupName));
                    }
                }

                // 如果发现内存中有不在已知组顺序里的学生，也补写进去，避免数据丢失
                foreach (var kvp in studentGroups)
                {
                    if (writtenStudents.Add(kvp.Key))
                        lines.Add(BuildEscapedKeyValueLine(kvp.Key, kvp.Value));
                }

                // The groups file is written before the layout. If it throws, the catch below
                // skips the layout save and shows the failure to the user.
                File.WriteAllLines(groupsPath, lines, Encoding.UTF8);
                SaveGroupLayoutData();
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存分组数据失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 加载分组数据
        /// </summary>
        private void LoadGroupsData()
        {
            // Loading always starts from an empty state, so nothing from a previous load survives.
            try
            {
                studentGroups.Clear();
                groupDisplayOrder.Clear();
                groupMemberOrder.Clear();
                currentGroupCount = 0;

                // These record the first-seen order of groups and members in the groups file. They
                // are merged after the layout file, so the layout's ordering wins wherever it
                // covers a name.
                var orderedGroupNames = new List<string>();
                var groupMembers = new Dictionary<string, List<string>>();

                if (File.Exists(groupsPath))
                {
                    string[] lines = File.ReadAllLines(groupsPath, Encoding.UTF8);
                    foreach (string line in lines)
                    {
                        if (string.IsNullOrWhiteSpace(line))
                            continue;

                        if (!TryParseEscapedKeyValueLine(line, out var student, out var group))
                            continue;

                        // Lines with an empty student or group name are dropped.
                        if (string.IsNullOrEmpty(student) || string.IsNullOrEmpty(group))
                            continue;

                        // If a student appears on several lines, the last line decides their
                        // group. groupMembers may still list them under earlier groups, but
                        // NormalizeGroupLayoutState later removes them there because it checks
                        // against studentGroups.
                        studentGroups[student] = group;
                        if (!orderedGroupNames.Contains(group))
                            orderedGroupNames.Add(group);

                        if (!groupMembers.ContainsKey(group))
                            groupMembers[group] = new List<string>();

                        if (!groupMembers[group].Contains(student))
                            groupMembers[group].Add(student);
                    }
                }

                // Replaces groupDisplayOrder, groupMemberOrder and possibly currentGroupCount when
                // the layout file exists.
                LoadGroupLayoutData();

                // Groups found in the groups file but not in the layout are appended after the
                // layout's order.
                foreach (var groupName in orderedGroupNames)
                {
                    if (!groupDisplayOrder.Contains(groupName))
                        groupDisplayOrder.Add(groupName);
                }

                // Members missing from the layout's lists are appended in the groups file's order,
                // and groups absent from the layout get a fresh list.
                foreach (var kvp in groupMembers)
                {
                    if (!groupMemberOrder.ContainsKey(kvp.Key))
                        groupMemberOrder[kvp.Key] = new List<string>();

                    foreach (var student in kvp.Value)
                    {
                        if (!groupMemberOrder[kvp.Key].Contains(student))
                            groupMemberOrder[kvp.Key].Add(student);
                    }
                }

                // Runs only when the layout gave no count or a count of 0. Example: three group
                // names seen in the file give a count of 3.
                if (currentGroupCount == 0)
                    currentGroupCount = Math.Max(orderedGroupNames.Count, studentGroups.Values.Distinct().Count());

                // Final pass that adds placeholder groups, drops stale members and aligns the
                // count with the order.
                NormalizeGroupLayoutState();
            }
            catch (Exception ex)
            {
                Console.WriteLine("加载分组数据失败：" + ex.Message);
                // On any failure everything is reset to empty rather than left half-loaded.
                studentGroups.Clear();
                groupDisplayOrder.Clear();
                groupMemberOrder.Clear();
                currentGroupCount = 0;
            }
        }

        /// <summary>
        /// 初始化每日数据系统
        /// </summary>
        private void InitializeDailyDataSystem()
        {
            try
            {
                // 确保每日数据文件夹存在
                if (!Directory.Exists(dailyDataPath))
                {
                    // The directory must exist before LoadDailyDataHistory enumerates it;
                    // otherwise that call's file listing would throw and be caught there.
                    Directory.CreateDirectory(dailyDataPath);
                }

                // 加载历史每日数据
                LoadDailyDataHistory();

                // 设置午夜定时器
                SetupMidnightTimer();
            }
            catch (Exception ex)
            {
                Console.WriteLine("初始化每日数据系统失败：" + ex.Message);
            }
        }

        /// <summary>
        /// 加载今日得分数据（只加载今日的_scores.ini）
        /// </summary>
        private void LoadTodayScoresData()
        {
            try
            {
                // 先获取今天的日期
                string today = DateTime.Now.ToString("yyyy-MM-dd");

                // 加载今日得分文件
                string todayScoresPath = Path.Combine(dailyDataPath, today + "_scores.ini");
                // Cleared before reading, so only today's file, or nothing, determines the running
                // totals.
                studentScores.Clear();

                if (File.Exists(todayScoresPath))
                {
                    // 从今日得分文件加载今日数据
                    Console.WriteLine("加载今日数据文件：" + todayScoresPath);
                    string[] lines = File.ReadAllLines(todayScoresPath, Encoding.UTF8);
                    foreach (string line in lines)
                    {
                        // The "[StudentScores]" header SaveDailyScoreData writes has no '=' and
                        // is skipped by the parse below; a name may itself start with '['.
                        if (string.IsNullOrWhiteSpace(line))
                            continue;

                        if (!TryParseEscapedKeyValueLine(line, out var key, out var value))
                            continue;

                        if (key == "ScoreUnit")
                        {
                            // An empty unit falls back to the default unit rather than being
                            // stored as empty.
                            scoreUnit = string.IsNullOrEmpty(value) ? "星" : value;
                        }
                        else if (!string.IsNullOrEmpty(key))
                        {
                            bool parsed = int.TryParse(value, out int score);

                            // If the value is not an integer, the line is parsed again with
                            // TryParseEscapedKeyValueLineFromLastSeparator. Only when that yields
                            // an integer value does its key replace the first one; otherwise the
                            // line is dropped.
                            if (!parsed && TryParseEscapedKeyValueLineFromLastSeparator(
                                    line,
                                    out var retryKey,
                                    out var retryValue) &&
                                int.TryParse(retryValue, out score))
                            {
                                key = retryKey;
                                parsed = true;
                            }

                            if (parsed)
                                studentScores[key] = score;
                        }
                    }

                    // 更新内存中的当日数据
                    if (!dailyScores.ContainsKey(today))
                    {
                        dailyScores[today] = new Dictionary<string, int>();
                    }
                    foreach (var kvp in studentScores)
                    {
                        dailyScores[today][kvp.Key] = kvp.Value;
                    }
                }
                else
                {
                    // 今天还没有得分数据，初始化为0
                    Console.WriteLine("今日数据文件不存在，初始化所有分数为0");
                    // Without a file for today, studentScores stays empty. Only the ScoreUnit line
                    // of the scores file at scoresPath is used, and reading stops at the first
                    // such line.
                    if (File.Exists(scoresPath))
                    {
                        string[] lines = File.ReadAllLines(scoresPath, Encoding.UTF8);
                        foreach (string line in lines)
                        {
                            if (!TryParseEscapedKeyValueLine(line, out var key, out var value))
                                continue;

                            if (key == "ScoreUnit")
                            {
                                scoreUnit = string.IsNullOrEmpty(value) ? "星" : value;
                                break;
                            }
                        }
                    }

                    // 初始化今日数据为空
                    if (!dailyScores.ContainsKey(today))
                    {
                        dailyScores[today] = new Dictionary<string, int>();
                    }
                }

                // 保存合并后的数据
                SaveScoresData();
            }
            catch (Exception ex)
            {
                Console.WriteLine("加载今日得分数据失败：" + ex.Message);
                studentScores.Clear();
                // On failure the totals are empty and the unit is reset to its default.
                scoreUnit = "星";
            }
        }

        /// <summary>
        /// 加载历史每日数据
        /// </summary>
        private void LoadDailyDataHistory()
        {
            try
            {
                // 读取得分数据文件
                string[] files = Directory.GetFiles(dailyDataPath, "*_scores.ini");
                // Each daily file adds to any existing entry for its date, so a second load merges
                // rather than replaces.
                foreach (string file in files)
                {
                    string fileName = Path.GetFileNameWithoutExtension(file);
                    // The date key is the file name with "_scores" removed. Example:
                    // "X_scores.ini" becomes "X_scores" without the extension, and then "X".
                    string date = fileName.Replace("_scores", "");

                    if (!dailyScores.ContainsKey(date))
                    {
                        dailyScores[date] = new Dictionary<string, int>();
                    }

                    string[] lines = File.ReadAllLines(file, Encoding.UTF8);
                    foreach (string line in lines)
                    {
                        // Unlike the loader for today, the unit line is skipped by its prefix
                        // here, because only student totals belong in dailyScores.
                        if (string.IsNullOrWhiteSpace(line) || line.StartsWith("ScoreUnit="))
                            continue;

                        if (!TryParseEscapedKeyValueLine(line, out var key, out var value))
                            continue;

                        bool parsed = int.TryParse(value, out int score);

                        // Same retry as for today's file: only an integer value from
                        // TryParseEscapedKeyValueLineFromLastSeparator rescues the line.
                        if (!parsed && TryParseEscapedKeyValueLineFromLastSeparator(
                                line,
                                out var historyKey,
                                out var historyValue) &&
                            int.TryParse(historyValue, out score))
                        {
                            key = historyKey;
                            parsed = true;
                        }

                        if (parsed && !string.IsNullOrEmpty(key))
                        {
                            dailyScores[date][key] = score;
                        }
                    }
                }

                // 读取出勤数据文件
                string[] attendanceFiles = Directory.GetFiles(dailyDataPath, "*_attendance.ini");
                foreach (string file in attendanceFiles)
                {
                    // Each attendance file is loaded in its own try, so one unreadable file does
                    // not stop the rest.
                    LoadAttendanceDataFile(file);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("加载历史每日数据失败：" + ex.Message);
            }
        }

        /// <summary>
        /// 加载出勤数据文件
        /// </summary>
        private void LoadAttendanceDataFile(string filePath)
        {
            try
            {
                string fileName = Path.GetFileNameWithoutExtension(filePath);
                // The date key is derived from the file name the same way as for score files.
                string date = fileName.Replace("_attendance", "");

                // The date gets an entry even if none of its lines turn out to be valid.
                if (!dailyAttendance.ContainsKey(date))
                {
                    dailyAttendance[date] = new Dictionary<string, Dictionary<string, int>>();
                }

                string[] lines = File.ReadAllLines(filePath, Encoding.UTF8);
                foreach (string line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#"))
                        continue;

                    // Lines are tab-separated as name, type and count. Fields after the third are
                    // ignored, and lines with fewer than three fields are skipped.
                    string[] parts = line.Split('\t');
                    if (parts.Length < 3)
                        continue;

                    string student = parts[0].Trim();
                    string attendanceType = parts[1].Trim();
                    string countStr = parts[2].Trim();

                    if (string.IsNullOrEmpty(student) || string.IsNullOrEmpty(attendanceType))
                        continue;

                    // Non-integer counts are skipped. If a student and type repeat within the
                    // file, the last line wins.
                    if (int.TryParse(countStr, out int count))
                    {
                        if (!dailyAttendance[date].ContainsKey(student))
                        {
                            dailyAttendance[date][student] = new Dictionary<string, int>();
                        }

                        dailyAttendance[date][student][attendanceType] = count;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("加载出勤数据失败：" + ex.Message);
            }
        }

        /// <summary>
        /// 设置午夜定时器
        /// </summary>
        private void SetupMidnightTimer()
        {
            // 计算到明天0点的毫秒数
            DateTime now = DateTime.Now;
            // Computes the delay from now until the next local midnight. Example: at 23:00:00 the
            // interval is 3,600,000 ms.
            DateTime tomorrow = now.Date.AddDays(1);
            TimeSpan timeUntilMidnight = tomorrow - now;

            // 停止并清除之前的定时器
            midnightTimer.Stop();
            // The handler is removed before it is added, so repeated calls leave exactly one
            // subscription; removing a handler that is not attached does nothing.
            midnightTimer.Tick -= MidnightTimer_Tick;

            // 设置新的定时器到明天0点
            midnightTimer.Interval = (int)timeUntilMidnight.TotalMilliseconds;
            midnightTimer.Tick += MidnightTimer_Tick;
            midnightTimer.Start();
        }

        /// <summary>
        /// 午夜定时器事件处理
        /// </summary>
        private void MidnightTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // 执行每日数据归档
                string yesterday = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd"); // 归档昨天的数据
                // SaveDailyData reads studentScores, so it must run before the clear below;
                // otherwise the archive would be empty.
                SaveDailyData(yesterday);

                // 清空当前每日记录（分数都归零）
                studentScores.Clear();

                // 更新今天的数据文件
                string todayKey = DateTime.Now.ToString("yyyy-MM-dd");
                // The new day gets an empty entry before saving, matching what LoadTodayScoresData
                // does when there is no file for today.
                if (!dailyScores.ContainsKey(todayKey))
                {
                    dailyScores[todayKey] = new Dictionary<string, int>();
                }

                SaveScoresData();

                // 重新设置午夜定时器（下一天的）
                SetupMidnightTimer();
            }
            catch (Exception ex)
            {
                Console.WriteLine("午夜归档失败：" + ex.Message);
            }
        }

        /// <summary>
        /// 保存每日数据
        /// </summary>
        /// <param name="date">日期（YYYY-MM-DD格式）</param>
        private void SaveDailyData(string date)
        {
            try
            {
                // 保存得分数据到文件
                string scoreFile = Path.Combine(dailyDataPath, date + "_scores.ini");
                List<string> lines = new List<string>();
                // The unit is written first. LoadDailyDataHistory skips this line by its prefix,
                // while LoadTodayScoresData reads it as the unit.
                lines.Add(BuildEscapedKeyValueLine("ScoreUnit", scoreUnit));

                foreach (var kvp in studentScores)
                {
                    // Students with a total of 0 are not written, so a zero total and absence mean
                    // the same thing.
                    if (kvp.Value != 0) // 只保存有分数变化的学生
                    {
                        lines.Add(BuildEscapedKeyValueLine(kvp.Key, kvp.Value.ToString()));
                    }
                }

                File.WriteAllLines(scoreFile, lines, Encoding.UTF8);

                // 更新内存中的每日数据
                if (!dailyScores.ContainsKey(date))
                {
                    dailyScores[date] = new Dictionary<string, int>();
                }
                // The in-memory day is replaced rather than merged, holding the same non-zero
                // subset that was written to the file.
                dailyScores[date].Clear();
                foreach (var kvp in studentScores)
                {
                    if (kvp.Value != 0)
                    {
                        dailyScores[date][kvp.Key] = kvp.Value;
                    }
                }

                // 保存出勤数据到文件
                SaveDailyAttendanceData(date);
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存每日数据失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// 获取指定日期的出勤文件路径
        /// </summary>
        private string GetAttendanceFilePath(string dateKey)
        {
            return Path.Combine(dailyDataPath, $"{dateKey}_attendance.ini");
        }

        /// <summary>
        /// 保存出勤数据（按天）
        /// </summary>
        private void SaveDailyAttendanceData(string dateKey)
        {
            try
            {
                // Creates the directory if needed so this save works even when it runs before
                // InitializeDailyDataSystem.
                if (!Directory.Exists(dailyDataPath))
                {
                    Directory.CreateDirectory(dailyDataPath);
                }

                // 确保该日期的数据结构存在
                if (!dailyAttendance.ContainsKey(dateKey))
                {
                    dailyAttendance[dateKey] = new Dictionary<string, Dictionary<string, int>>();
                }

                string attendanceFile = GetAttendanceFilePath(dateKey);
                List<string> lines = new List<string>();
                // Both header lines start with '#', which LoadAttendanceDataFile skips. The
                // escaped \t makes the format line show a literal backslash-t rather than a tab.
                lines.Add("# 出勤记录");
                lines.Add("# 格式: 姓名\\t出勤类型\\t次数");

                foreach (var studentKvp in dailyAttendance[dateKey])
                {
                    string studentName = studentKvp.Key;
                    foreach (var typeKvp in studentKvp.Value)
                    {
                        string attendanceType = typeKvp.Key;
                        int count = typeKvp.Value;
                        // Zero counts are left out, matching how the loader treats missing
                        // entries.
                        if (count != 0)
                        {
                            // Names and types are written as-is between tab separators, which is
                            // exactly the layout LoadAttendanceDataFile splits.
                            lines.Add($"{studentName}\t{attendanceType}\t{count}");
                        }
                    }
                }

                File.WriteAllLines(attendanceFile, lines, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Console.WriteLine("保存出勤数据失败：" + ex.Message);
            }
        }

        /// <summary>
        /// 保存指定日期得分数据到文件
        /// </summary>
        private void SaveDailyScoreData(string dateKey, Dictionary<string, int> scores)
        {
            try
            {
                if (!Directory.Exists(dailyDataPath))
                {
                    Directory.CreateDirectory(dailyDataPath);
                }

                string scoreFile = Path.Combine(dailyDataPath, dateKey + "_scores.ini");
                List<string> lines = new List<string>();
                // The "[StudentScores]" header is skipped by both score loaders because it has no
                // '='. No unit line is written here, and every entry is written, including zeros.
                lines.Add("[StudentScores]");

                foreach (var kvp in scores)
                {
                    lines.Add(BuildEscapedKeyValueLine(kvp.Key, kvp.Value.ToString()));
                }

                File.WriteAllLines(scoreFile, lines, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Unlike the other savers, a failure here is shown to the user in a dialog rather
                // than only logged.
                MessageBox.Show("保存日期数据失败：" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private string GetScoreConsumePath(DateTime date)
        {
            // One file per calendar day: the date is formatted as yyyy-MM-dd and followed by
            // SCORE_CONSUME_FILE_SUFFIX.
            return Path.Combine(dailyDataPath, $"{date:yyyy-MM-dd}{SCORE_CONSUME_FILE_SUFFIX}");
        }

        private void LoadScoreConsumeRecords()
        {
            // Cleared up front, so every return path, including having no files, leaves only
            // freshly loaded records.
            scoreConsumeRecords.Clear();
            try
            {
                var sourceFiles = new List<string>();
                bool hasNewFormatFiles = false;

                if (Directory.Exists(dailyDataPath))
                {
                    var perDayFiles = Directory.GetFiles(dailyDataPath, $"*{SCORE_CONSUME_FILE_SUFFIX}");
                    if (perDayFiles.Length > 0)
                    {
                        // Per-day files are added before the legacy file, so with the Id check
                        // below a record present in both keeps its per-day copy.
                        sourceFiles.AddRange(perDayFiles);
                        hasNewFormatFiles = true;
                    }
                }

                bool hasLegacyFile = File.Exists(scoreConsumeLegacyPath);
                if (hasLegacyFile)
                {
                    sourceFiles.Add(scoreConsumeLegacyPath);
                }

                if (sourceFiles.Count == 0)
                {
                    return;
                }

                // Ids are compared without regard to case, so "a1" and "A1" count as the same
                // record and only the first one seen is kept.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var filePath in sourceFiles)
                {
                    var lines = File.ReadAllLines(filePath, Encoding.UTF8);
                    foreach (var line in lines)
                    {
                        if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#"))
                            continue;

                        var parts = line.Split('\t');
                        // Each line needs Id, name, delta, timestamp and action; the related Id in
                        // the sixth field is optional.
                        if (parts.Length < 5)
                            continue;

                        string id = parts[0].Trim();
                        string name = parts[1].Trim();
                        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(name))
                            continue;
                        // int.TryParse accepts surrounding whitespace here, and DateTime.TryParse
                        // uses the current culture. Lines failing either parse are dropped.
                        if (!int.TryParse(parts[2], out int delta))
                            continue;
                        if (!DateTime.TryParse(parts[3], out DateTime ts))
                            continue;
                        // An unrecognised action falls back to Consume instead of rejecting the
                        // line.
                        if (!Enum.TryParse(parts[4], out ScoreConsumeAction action))
                            action = ScoreConsumeAction.Consume;
                        string related = parts.Length > 5 ? parts[5].Trim() : "";

                        // The Id is recorded only after all validation passes, so a malformed line
                        // never blocks a later valid line with the same Id.
                        if (!seen.Add(id))
                            continue;

                        scoreConsumeRecords.Add(new ScoreConsumeRecord
                        {
                            Id = id,
                            StudentName = name,
                            ScoreDelta = delta,
                            Timestamp = ts,
                            Action = action,
                            RelatedId = related
                        });
                    }
                }

                // Migration runs only when the legacy file is the sole source and yields records.
                // Nothing here deletes the legacy file; on later loads the per-day files exist, so
                // its records are read again but dropped as duplicate Ids.
                if (hasLegacyFile && !hasNewFormatFiles && scoreConsumeRecords.Count > 0)
                {
                    // 将旧版单文件迁移到按日文件。
                    SaveScoreConsumeRecords();
                }
            }
            catch (Exception ex)
            {
                Logger.Error("加载分数消耗记录失败", ex);
                // A failure midway discards everything loaded so far rather than keeping a partial
                // list.
                scoreConsumeRecords.Clear();
            }
        }

        private void SaveScoreConsumeRecords()
        {
            try
            {
                if (!Directory.Exists(dailyDataPath))
                {
                    Directory.CreateDirectory(dailyDataPath);
                }

                // Records are grouped by the calendar date of their timestamp, and each day's file
                // is rewritten in full from the in-memory list.
                var grouped = scoreConsumeRecords
                    .GroupBy(record => record.Timestamp.Date)
                    .ToList();

                foreach (var dayRecords in grouped)
                {
                    var lines = new List<string>
                    {
                        "# 分数消耗记录",
                        "# 格式: Id\\t姓名\\t分数变化\\t时间\\t类型\\t关联记录Id"
                    };

                    // Rows are sorted by time within each file. Timestamps are written to the
                    // second, so sub-second precision is not kept across a save and reload.
                    foreach (var record in dayRecords.OrderBy(record => record.Timestamp))
                    {
                        lines.Add($"{record.Id}\t{record.StudentName}\t{record.ScoreDelta}\t{record.Timestamp:yyyy-MM-dd HH:mm:ss}\t{record.Action}\t{record.RelatedId}");
                    }

                    // Only days that have records are written, so an existing file for a day with
                    // no records is left as it was.
                    File.WriteAllLines(GetScoreConsumePath(dayRecords.Key), lines, Encoding.UTF8);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("保存分数消耗记录失败", ex);
            }
        }

        private string GetScoreChangePath(DateTime date)
        {
            // Per-day path for score change logs, built the same way as the spending log path.
            return Path.Combine(dailyDataPath, $"{date:yyyy-MM-dd}{SCORE_CHANGE_FILE_SUFFIX}");
        }

        private string GetAttendanceChangePath(DateTime date)
        {
            // Per-day path for attendance change logs, using the same date format with
            // ATTENDANCE_CHANGE_FILE_SUFFIX.
            return Path.Combine(dailyDataPath, $"{date:yyyy-MM-dd}{ATTENDANCE_CHANGE_FILE_SUFFIX}");
        }

        private void LoadScoreChangeRecords()
        {
            scoreChangeRecords.Clear();
            try
            {
                // With no directory or no matching files, the list simply stays empty. Unlike
                // spending records, there is no single legacy file to read.
                if (!Directory.Exists(dailyDataPath))
                    return;

                var sourceFiles = Directory.GetFiles(dailyDataPath, $"*{SCORE_CHANGE_FILE_SUFFIX}");
                if (sourceFiles.Length == 0)
                    return;

                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (var filePath in sourceFiles)
                {
                    var lines = File.ReadAllLines(filePath, Encoding.UTF8);
                    foreach (var line in lines)
                    {
                        if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#"))
                            continue;

                        var parts = line.Split('\t');
                        if (parts.Length < 5)
                            continue;

                        string id = parts[0].Trim();
                        string name = parts[1].Trim();
                        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(name))
                            continue;
                        if (!int.TryParse(parts[2], out var delta))
                            continue;
                        if (!DateTime.TryParse(parts[3], out var timestamp))
                            continue;
                        // An unrecognised action falls back to Change.
                        if (!Enum.TryParse(parts[4], out ScoreChangeAction action))
                            action = ScoreChangeAction.Change;

                        string relatedId = parts.Length > 5 ? parts[5].Trim() : "";
                        // The target date defaults to the day of the timestamp. An optional
                        // seventh field overrides it, and only its date part is kept. Example: a
                        // six-field line logged at 08:30 targets that same day.
                        DateTime targetDate = timestamp.Date;
                        if (parts.Length > 6 && DateTime.TryParse(parts[6], out var targetDateValue))
                            targetDate = targetDateValue.Date;

                        // As with spending records, a case-insensitive Id is claimed only after
                        // the line validates, and the first file to contain it wins.
                        if (!seen.Add(id))
                            continue;

                        scoreChangeRecords.Add(new ScoreChangeRecord
                        {
                            Id = id,
                            StudentName = name,
                            ScoreDelta = delta,
                            Timestamp = timestamp,
                            Action = action,
                            RelatedId = relatedId,
                            TargetDate = targetDate
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error("加载得分变动记录失败", ex);
                // A failure discards all loaded change records so that no partial set remains.
                scoreChangeRecords.Clear();
            }
        }
    }
}
