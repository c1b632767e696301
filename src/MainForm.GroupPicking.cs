/*
 * The main window's picking switches, group picking and score keys. Group picking shares timer1
 * and isPicking with TogglePicking: isGroupPickingMode tells timer1_Tick to roll the remaining
 * groups (remainingGroups) instead of the remaining students, and pickableGroups keeps the groups
 * the remaining list was filled from, so other groups (a grouping with another count) refill it. A
 * picked group shows as its name (第N组), which IsGroupPickName recognises, so the add and subtract
 * keys score the whole group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace RandomNamePicker
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// 按顺序点名开关：按顺序点名时不会重复，允许重复抽选置灰
        /// </summary>
        private void cbSequentialPicking_CheckedChanged(object sender, EventArgs e)
        {
            isSequentialPicking = cbSequentialPicking.Checked;
            if (isSequentialPicking)
            {
                cbAllowDuplicate.Checked = false;
            }
            cbAllowDuplicate.Enabled = !isSequentialPicking;
            UpdateStatus();
            SaveUserConfig(sender, e);
        }

        /// <summary>
        /// 切换分组点名状态（开始/停止按班级点名）
        /// </summary>
        private void ToggleGroupPicking()
        {
            if (!isPicking)
            {
                if (SyncGroupList().Count == 0)
                {
                    MessageBox.Show("还没有分组，请先在名单管理中分组！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                StopScoreEffect(); // 加减分动效结束时会把上一个名字写回
                isGroupPickingMode = true;
                isPicking = true;
                UpdateButtonTexts();
                timer1.Interval = 100; // 100毫秒滚动
                timer1_Tick(this, EventArgs.Empty); // 立即显示一个班级，停止时总有班级可取
                timer1.Start();
            }
            else if (isGroupPickingMode)
            {
                // 停止分组点名：显示的班级即为结果
                isPicking = false;
                isGroupPickingMode = false;
                UpdateButtonTexts();
                timer1.Stop();

                string groupName = lblResult.Text;
                currentDisplayedName = groupName;
                groupPickCount[groupName] = (groupPickCount.TryGetValue(groupName, out int count) ? count : 0) + 1;

                if (!cbAllowDuplicate.Checked)
                {
                    remainingGroups.Remove(groupName);
                    if (remainingGroups.Count == 0)
                    {
                        // 所有班级抽完后重新开始一轮
                        remainingGroups = new List<string>(pickableGroups);
                    }
                }

                RecordPickingResult();
                totalGroupPickRounds++;
                UpdateStatus();
            }
        }

        /// <summary>
        /// 取有学生的班级（顺序与分组界面一致）；分组变化后重新填满剩余班级
        /// </summary>
        private List<string> SyncGroupList()
        {
            List<string> currentGroups = groupDisplayOrder.Where(g => GetStudentsInGroup(g).Count > 0).ToList();
            if (!currentGroups.SequenceEqual(pickableGroups))
            {
                pickableGroups = currentGroups;
                remainingGroups = new List<string>(currentGroups);
            }
            return currentGroups;
        }

        /// <summary>
        /// 是否为分组点名结果（形如“第N组”的组名）
        /// </summary>
        private bool IsGroupPickName(string name)
        {
            return !string.IsNullOrEmpty(name) && name.Length > 2 && name.StartsWith("第") && name.EndsWith("组");
        }

        /// <summary>
        /// 加减分键：给当前显示的学生或分组加减分
        /// </summary>
        private void ApplyGlobalScoreDelta(int delta)
        {
            // 刚输入的编号先完成点名，不等输入超时；编号无效时不加减分
            if (!CommitPendingNumberInputSelection(out bool hadPendingInput) && hadPendingInput)
            {
                return;
            }

            if (IsGroupPickName(currentDisplayedName))
            {
                AddScoreToGroup(currentDisplayedName, delta);
            }
            else
            {
                AddScore(currentDisplayedName, delta);
            }
        }

        private void btnScoreStats_Click(object sender, EventArgs e)
        {
            ShowScoreStatsForm();
        }

        private void btnNameManager_Click(object sender, EventArgs e)
        {
            ShowNameManagerForm();
        }
    }
}
