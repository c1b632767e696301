/*
 * Shows a modal dialog where the teacher sorts students into groups and reorders both students and
 * groups, then applies and stores the result on save. All editing happens on local copies built
 * from the form's state: a group order list, a member list per group, the ungrouped list, and the
 * hidden members of each group, which are carried through untouched. The list boxes are only views
 * of those lists. Every drop or double-click edits the lists and then rebuilds the boxes. A set of
 * shared closures tracks one green insert-preview bar per drag. Cancel or closing without saving
 * discards everything except a newly chosen group count.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Windows.Forms;
using OfficeOpenXml;

namespace RandomNamePicker
{
    public partial class MainForm : Form
    {
        // 手动分组功能
        private void ShowManualGroupingForm()
        {
            // With no students there is nothing to place, so the dialog never opens.
            if (names.Count == 0)
            {
                MessageBox.Show("没有学生可以分组！", "提示", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The count is written to currentGroupCount before the dialog opens. A count the user
            // just picked stays set even if they then cancel, and a value of zero or less from the
            // prompt aborts with nothing changed.
            int localCurrentGroupCount;
            if (currentGroupCount == 0)
            {
                int groupCount = GetGroupCountFromUser();
                if (groupCount <= 0)
                    return;
                currentGroupCount = groupCount;
                localCurrentGroupCount = groupCount;
            }
            else
            {
                localCurrentGroupCount = currentGroupCount;
            }

            NormalizeGroupLayoutState();

            // Copy the display order so reordering groups in the dialog leaves groupDisplayOrder
            // alone until save. Extra saved names beyond the current count are dropped.
            var localGroupOrder = new List<string>(groupDisplayOrder);
            if (localGroupOrder.Count > localCurrentGroupCount)
            {
                localGroupOrder = localGroupOrder.Take(localCurrentGroupCount).ToList();
            }

            // Pads the order with default names, skipping any already present, until it holds the
            // group count. Example: order ["第2组"] with count 3 adds "第1组" at i=1, skips i=2, and
            // adds "第3组" at i=3, giving ["第2组", "第1组", "第3组"].
            for (int i = 1; localGroupOrder.Count < localCurrentGroupCount; i++)
            {
                string groupName = string.Format("第{0}组", i);
                if (!localGroupOrder.Contains(groupName))
                {
                    localGroupOrder.Add(groupName);
                }
            }

            // hiddenStudentsByGroup holds members that GetStudentsInGroupCore returns but that are
            // not in names. The dialog never shows or edits them and only hands them to
            // ApplyManualGroupingState on save. groupedVisibleStudents collects everyone already
            // shown in some group.
            Dictionary<string, List<string>> hiddenStudentsByGroup = new Dictionary<string, List<string>>();
            Dictionary<string, List<string>> localGroupMembers = new Dictionary<string, List<string>>();
            HashSet<string> groupedVisibleStudents = new HashSet<string>();

            foreach (string groupName in localGroupOrder)
            {
                List<string> visibleMembers = GetStudentsInGroup(groupName);
                // Copy the members so drags change only the local list, not whatever
                // GetStudentsInGroup returned.
                localGroupMembers[groupName] = new List<string>(visibleMembers);
                foreach (string studentName in visibleMembers)
                {
                    groupedVisibleStudents.Add(studentName);
                }

                hiddenStudentsByGroup[groupName] = GetStudentsInGroupCore(groupName, false)
                    .Where(studentName => !names.Contains(studentName))
                    .ToList();
            }

            // Anyone in names who is not shown in any group starts in the ungrouped list, in names
            // order.
            List<string> localUngroupedStudents = names
                .Where(studentName => !groupedVisibleStudents.Contains(studentName))
                .ToList();

            using Form manualGroupForm = new Form();
            manualGroupForm.Text = "手动分组";
            manualGroupForm.Size = new Size(MANUAL_GROUP_WIDTH, 600);
            manualGroupForm.StartPosition = FormStartPosition.CenterParent;
            manualGroupForm.FormBorderStyle = FormBorderStyle.Sizable;
            manualGroupForm.MinimumSize = new Size(800, 500);
            manualGroupForm.BackColor = Color.White;
            manualGroupForm.ShowInTaskbar = false;
            // Match the owner's TopMost so a topmost main window cannot cover the modal dialog.
            manualGroupForm.TopMost = this.TopMost;

            // The icon is optional. A missing file is skipped, and any load failure is swallowed
            // so the dialog still opens.
            try
            {
                string iconPath = Path.Combine(Application.StartupPath, "favicon.ico");
                if (File.Exists(iconPath))
                {
                    manualGroupForm.Icon = new Icon(iconPath);
                }
            }
            catch { }

            Panel mainPanel = new Panel();
            mainPanel.Dock = DockStyle.Fill;
            mainPanel.Padding = new Padding(15);

            Label titleLabel = new Label();
            titleLabel.Text = "手动分组 - 将学生拖拽到对应的组中";
            titleLabel.Font = CreateFont("微软雅黑", 14, FontStyle.Bold);
            titleLabel.ForeColor = Color.FromArgb(52, 58, 64);
            titleLabel.Dock = DockStyle.Top;
            titleLabel.Height = 50;
            titleLabel.TextAlign = ContentAlignment.MiddleLeft;

            Panel contentPanel = new Panel();
            contentPanel.Dock = DockStyle.Fill;
            contentPanel.BackColor = Color.Transparent;

            Panel ungroupedPanel = new Panel();
            ungroupedPanel.Width = 200;
            ungroupedPanel.Dock = DockStyle.Left;
            ungroupedPanel.BackColor = Color.White;
            ungroupedPanel.BorderStyle = BorderStyle.FixedSingle;

            Label ungroupedLabel = new Label();
            ungroupedLabel.Text = "待分组学生";
            ungroupedLabel.Font = CreateFont("微软雅黑", 12, FontStyle.Bold);
            ungroupedLabel.ForeColor = Color.FromArgb(52, 58, 64);
            ungroupedLabel.Dock = DockStyle.Top;
            ungroupedLabel.Height = 30;
            ungroupedLabel.TextAlign = ContentAlignment.MiddleCenter;
            ungroupedLabel.BackColor = Color.FromArgb(233, 236, 239);

            ListBox studentListBox = new ListBox();
            studentListBox.Dock = DockStyle.Fill;
            studentListBox.Font = CreateFont("微软雅黑", 14, FontStyle.Regular);
            studentListBox.BorderStyle = BorderStyle.None;
            studentListBox.BackColor = Color.White;
            studentListBox.SelectionMode = SelectionMode.MultiExtended;
            studentListBox.AllowDrop = true;
            // The Tag names the bucket behind a list box. The ungrouped list uses
            // ManualGroupingUngroupedListTag, and each group list uses its group name.
            // getStudentBucket and the drop handler rely on this mapping.
            studentListBox.Tag = ManualGroupingUngroupedListTag;

            // The Fill list box is added before the Top label. With WinForms docking, the
            // later-added label claims the top strip first and the list fills the rest. The same
            // order is used for group panels and the main layout.
            ungroupedPanel.Controls.Add(studentListBox);
            ungroupedPanel.Controls.Add(ungroupedLabel);

            Panel groupsPanel = new Panel();
            groupsPanel.Dock = DockStyle.Fill;
            groupsPanel.BackColor = Color.Transparent;
            groupsPanel.Padding = new Padding(10, 0, 0, 0);

            TableLayoutPanel groupsContainer = new TableLayoutPanel();
            groupsContainer.Dock = DockStyle.Fill;

            // Columns grow with the square root of the group count, capped at 4, and rows cover
            // the rest. Example: 5 groups give ceil(2.24) = 3 columns and ceil(5/3) = 2 rows. 20
            // groups give min(4, 5) = 4 columns and 5 rows.
            int columns = Math.Min(4, (int)Math.Ceiling(Math.Sqrt(localCurrentGroupCount)));
            int rows = (int)Math.Ceiling((double)localCurrentGroupCount / columns);
            groupsContainer.ColumnCount = columns;
            groupsContainer.RowCount = rows;
            groupsContainer.CellBorderStyle = TableLayoutPanelCellBorderStyle.Single;
            groupsContainer.BackColor = Color.FromArgb(222, 226, 230);

            for (int i = 0; i < columns; i++)
            {
                groupsContainer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
            }

            for (int i = 0; i < rows; i++)
            {
                groupsContainer.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / rows));
            }

            // State shared by every closure below. groupListBoxes and groupPanels are keyed by
            // group name. insertPreviewIndices holds the pending insert index per list box.
            // activePreviewListBox is the one list currently showing a preview.
            Dictionary<string, ListBox> groupListBoxes = new Dictionary<string, ListBox>();
            Dictionary<string, Panel> groupPanels = new Dictionary<string, Panel>();
            var insertPreviewIndices = new Dictionary<ListBox, int>();
            ListBox activePreviewListBox = null;

            // Returns null when the list box is null or has no preview, which tells both paint
            // handlers to draw no bar.
            Func<ListBox, int?> getInsertPreviewIndex = listBox =>
            {
                int previewIndex;
                return listBox != null && insertPreviewIndices.TryGetValue(listBox, out previewIndex)
                    ? previewIndex
                    : (int?)null;
            };

            // Each list box with a preview is invalidated before the map is cleared, so its next
            // repaint erases the bar.
            Action clearAllInsertPreview = delegate
            {
                foreach (ListBox previewListBox in insertPreviewIndices.Keys.ToList())
                {
                    previewListBox.Invalidate();
                }

                insertPreviewIndices.Clear();
                activePreviewListBox = null;
            };

            Action<ListBox> clearInsertPreview = delegate(ListBox listBox)
            {
                if (listBox == null)
                    return;

                // Repaint only if a preview was actually removed, so a DragLeave on a list without
                // one costs nothing.
                bool hadPreview = insertPreviewIndices.Remove(listBox);
                if (activePreviewListBox == listBox)
                {
                    activePreviewListBox = null;
                }

                if (hadPreview)
                {
                    listBox.Invalidate();
                }
            };

            Action<ListBox, int> setInsertPreview = delegate(ListBox listBox, int previewIndex)
            {
                if (listBox == null)
                    return;

                // Only one list may show a preview. Moving a drag into a new list clears the bar
                // in the previous one.
                if (activePreviewListBox != null && activePreviewListBox != listBox)
                {
                    clearInsertPreview(activePreviewListBox);
                }

                activePreviewListBox = listBox;

                int currentPreviewIndex;
                // DragOver fires repeatedly while the mouse moves. The list is invalidated only
                // when the index changes, which avoids constant repainting.
                if (!insertPreviewIndices.TryGetValue(listBox, out currentPreviewIndex) || currentPreviewIndex != previewIndex)
                {
                    insertPreviewIndices[listBox] = previewIndex;
                    listBox.Invalidate();
                }
            };

            Action<ListBox> configureListBoxVisuals = delegate(ListBox listBox)
            {
                // Item height follows the current font: measured text height plus 6, but never
                // below 24. It is rerun on FontChanged so the resize font scaling
                // keeps rows fitted.
                Action syncItemHeight = delegate
                {
                    int itemHeight = TextRenderer.MeasureText("测试", listBox.Font).Height;
                    listBox.ItemHeight = Math.Max(24, itemHeight + 6);
                };

                listBox.DrawMode = DrawMode.OwnerDrawFixed;
                syncItemHeight();
                listBox.FontChanged += delegate { syncItemHeight(); };

                listBox.DrawItem += delegate(object sender, DrawItemEventArgs e)
                {
                    ListBox currentListBox = sender as ListBox;
                    if (currentListBox == null)
                        return;

                    // The background is drawn before the index check, so a call with no valid item
                    // still clears its area.
                    e.DrawBackground();

                    if (e.Index < 0 || e.Index >= currentListBox.Items.Count)
                    {
                        return;
                    }

                    bool isSelected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                    Color backgroundColor = isSelected ? SystemColors.Highlight : currentListBox.BackColor;
                    Color foregroundColor = isSelected ? SystemColors.HighlightText : currentListBox.ForeColor;

                    using (SolidBrush bgBrush = new SolidBrush(backgroundColor))
                    {
                        e.Graphics.FillRectangle(bgBrush, e.Bounds);
                    }

                    // A preview at index i is a 6-pixel green bar across the top of item i,
                    // meaning "insert before this item". Positions with no item beneath them, such
                    // as an empty list or after the last item, are drawn by the Paint handler
                    // instead.
                    int? previewIndex = getInsertPreviewIndex(currentListBox);
                    if (previewIndex.HasValue && previewIndex.Value == e.Index)
                    {
                        Rectangle indicatorRect = new Rectangle(e.Bounds.Left + 1, e.Bounds.Top, Math.Max(0, e.Bounds.Width - 2), 6);
                        using (SolidBrush indicatorBrush = new SolidBrush(Color.FromArgb(40, 167, 69)))
                        {
                            e.Graphics.FillRectangle(indicatorBrush, indicatorRect);
                        }
                    }

                    Rectangle textBounds = new Rectangle(
                        e.Bounds.Left + 4,
                        e.Bounds.Top + 2,
                        Math.Max(0, e.Bounds.Width - 8),
                        Math.Max(0, e.Bounds.Height - 4));

                    TextRenderer.DrawText(
                        e.Graphics,
                        currentListBox.Items[e.Index].ToString(),
                        currentListBox.Font,
                        textBounds,
                        foregroundColor,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);

                    e.DrawFocusRectangle();
                };

                listBox.Paint += delegate(object sender, PaintEventArgs e)
                {
                    ListBox currentListBox = sender as ListBox;
                    if (currentListBox == null)
                        return;

                    int? previewIndex = getInsertPreviewIndex(currentListBox);
                    if (!previewIndex.HasValue)
                        return;

                    int previewInsertIndex = previewIndex.Value;
                    int indicatorTop;

                    // Handles only the two positions DrawItem cannot: index 0 in an empty list,
                    // drawn near the top, and index Count, drawn at the last item's bottom. Any
                    // other index returns here because DrawItem already drew it.
                    if (currentListBox.Items.Count == 0 && previewInsertIndex == 0)
                    {
                        indicatorTop = 2;
                    }
                    else if (currentListBox.Items.Count > 0 && previewInsertIndex == currentListBox.Items.Count)
                    {
                        Rectangle lastItemRect = currentListBox.GetItemRectangle(currentListBox.Items.Count - 1);
                        // The bar sits 3 pixels above the last item's bottom edge but is held at
                        // least 8 pixels above the client bottom, so it stays visible when the
                        // list overflows. Both bounds are floored at 2.
                        indicatorTop = Math.Min(Math.Max(2, currentListBox.ClientSize.Height - 6 - 2), Math.Max(2, lastItemRect.Bottom - 3));
                    }
                    else
                    {
                        return;
                    }

                    Rectangle indicatorRect = new Rectangle(1, indicatorTop, Math.Max(0, currentListBox.ClientSize.Width - 2), 6);
                    using (SolidBrush indicatorBrush = new SolidBrush(Color.FromArgb(40, 167, 69)))
                    {
                        e.Graphics.FillRectangle(indicatorBrush, indicatorRect);
                    }
                };
            };

            // Rebuilds every list box from the local lists, which are the source of truth. Drops
            // and double-clicks only edit the lists and then call this. Group names with no list
            // box are skipped.
            Action refreshStudentLists = delegate
            {
                studentListBox.BeginUpdate();
                studentListBox.Items.Clear();
                foreach (string studentName in localUngroupedStudents)
                {
                    studentListBox.Items.Add(studentName);
                }
                studentListBox.EndUpdate();

                foreach (string groupName in localGroupOrder)
                {
                    ListBox groupListBox;
                    if (!groupListBoxes.TryGetValue(groupName, out groupListBox))
                        continue;

                    groupListBox.BeginUpdate();
                    groupListBox.Items.Clear();
                    foreach (string studentName in localGroupMembers[groupName])
                    {
                        groupListBox.Items.Add(studentName);
                    }
                    groupListBox.EndUpdate();
                }
            };

            // Re-lays the existing group panels in the current localGroupOrder, row by row.
            // Example: with 3 columns, the group at position 5 goes to row 1, column 2. The same
            // panel instances are reused, so their list boxes and handlers survive reordering.
            Action renderGroupPanels = delegate
            {
                groupsContainer.SuspendLayout();
                groupsContainer.Controls.Clear();

                for (int i = 0; i < localGroupOrder.Count; i++)
                {
                    string groupName = localGroupOrder[i];
                    int row = i / columns;
                    int col = i % columns;
                    groupsContainer.Controls.Add(groupPanels[groupName], col, row);
                }

                groupsContainer.ResumeLayout();
            };

            // A tag must be either the ungrouped tag or a key of localGroupMembers. Any other tag
            // makes the dictionary lookup throw.
            Func<string, List<string>> getStudentBucket = delegate(string listTag)
            {
                if (listTag == ManualGroupingUngroupedListTag)
                    return localUngroupedStudents;
                return localGroupMembers[listTag];
            };

            // dragStartPoint and dragStartIndex are captured per call, so each list box tracks its
            // own pending drag.
            Action<ListBox> enableStudentDragDrop = delegate(ListBox listBox)
            {
                Point dragStartPoint = Point.Empty;
                int dragStartIndex = -1;

                listBox.DragEnter += delegate(object sender, DragEventArgs e)
                {
                    // Only student payloads are accepted. Group-header drags carry a Panel and get
                    // no drop effect here.
                    if (e.Data.GetDataPresent(typeof(ManualGroupStudentDragInfo)))
                    {
                        e.Effect = DragDropEffects.Move;
                    }
                };

                listBox.DragOver += delegate(object sender, DragEventArgs e)
                {
                    ListBox targetListBox = sender as ListBox;
                    if (e.Data.GetDataPresent(typeof(ManualGroupStudentDragInfo)) && targetListBox != null)
                    {
                        e.Effect = DragDropEffects.Move;
                        Point pt = targetListBox.PointToClient(new Point(e.X, e.Y));
                        // Uses the same GetListBoxInsertIndex as the drop, so the bar shows where
                        // the student will land.
                        int previewIndex = GetListBoxInsertIndex(targetListBox, pt);
                        setInsertPreview(targetListBox, previewIndex);
                    }
                };

                listBox.DragLeave += delegate(object sender, EventArgs e)
                {
                    clearInsertPreview(sender as ListBox);
                };

                listBox.DragDrop += delegate(object sender, DragEventArgs e)
                {
                    if (!e.Data.GetDataPresent(typeof(ManualGroupStudentDragInfo)))
                        return;

                    ManualGroupStudentDragInfo dragInfo = e.Data.GetData(typeof(ManualGroupStudentDragInfo)) as ManualGroupStudentDragInfo;
                    ListBox targetListBox = sender as ListBox;
                    if (dragInfo == null || targetListBox == null || string.IsNullOrEmpty(dragInfo.StudentName))
                        return;

                    // A missing Tag on either list is treated as the ungrouped list.
                    string targetTag = (targetListBox.Tag != null ? targetListBox.Tag.ToString() : null) ?? ManualGroupingUngroupedListTag;
                    string sourceTag = (dragInfo.SourceListBox != null && dragInfo.SourceListBox.Tag != null ? dragInfo.SourceListBox.Tag.ToString() : null) ?? ManualGroupingUngroupedListTag;
                    List<string> sourceBucket = getStudentBucket(sourceTag);
                    List<string> targetBucket = getStudentBucket(targetTag);

                    // Normally the student is removed from the source bucket at its found index.
                    // If the name is not there, it is removed from every bucket instead, so it can
                    // never appear twice after the insert.
                    int sourceIndex = sourceBucket.IndexOf(dragInfo.StudentName);
                    Point point = targetListBox.PointToClient(new Point(e.X, e.Y));
                    int insertIndex = GetListBoxInsertIndex(targetListBox, point);

                    if (sourceIndex >= 0)
                    {
                        sourceBucket.RemoveAt(sourceIndex);
                    }
                    else
                    {
                        localUngroupedStudents.Remove(dragInfo.StudentName);
                        foreach (List<string> bucket in localGroupMembers.Values)
                        {
                            bucket.Remove(dragInfo.StudentName);
                        }
                    }

                    // A move inside the same list must shift the target down once the student is
                    // removed from above it. Example: [A,B,C,D] with A dropped before D gives
                    // insert index 3. Removing A leaves [B,C,D], index 2 yields [B,C,A,D].
                    if (sourceBucket == targetBucket && sourceIndex >= 0 && sourceIndex < insertIndex)
                    {
                        insertIndex--;
                    }

                    // Clamp to the bucket size after removal, so an index past the end appends.
                    insertIndex = Math.Max(0, Math.Min(insertIndex, targetBucket.Count));
                    targetBucket.Insert(insertIndex, dragInfo.StudentName);

                    clearAllInsertPreview();
                    refreshStudentLists();
                };

                // A left press on an item only records the start point and index. No drag begins
                // until the mouse moves far enough.
                listBox.MouseDown += delegate(object sender, MouseEventArgs e)
                {
                    if (e.Button != MouseButtons.Left)
                        return;

                    ListBox currentListBox = sender as ListBox;
                    if (currentListBox == null)
                        return;

                    int index = currentListBox.IndexFromPoint(e.Location);
                    if (index < 0 || index >= currentListBox.Items.Count)
                        return;

                    currentListBox.SelectedIndex = index;
                    dragStartPoint = e.Location;
                    dragStartIndex = index;
                };

                listBox.MouseMove += delegate(object sender, MouseEventArgs e)
                {
                    // A drag starts only once the mouse leaves the system drag rectangle centred
                    // on the press point, so ordinary clicks and double-clicks still work. The
                    // index is reset first so one press starts at most one drag. DoDragDrop
                    // returns only after the drop ends, and any leftover preview is then cleared.
                    if ((e.Button & MouseButtons.Left) != MouseButtons.Left || dragStartIndex < 0)
                        return;

                    ListBox currentListBox = sender as ListBox;
                    if (currentListBox == null || dragStartIndex >= currentListBox.Items.Count)
                    {
                        dragStartIndex = -1;
                        return;
                    }

                    Size dragSize = SystemInformation.DragSize;
                    Rectangle dragRect = new Rectangle(
                        dragStartPoint.X - dragSize.Width / 2,
                        dragStartPoint.Y - dragSize.Height / 2,
                        dragSize.Width,
                        dragSize.Height);

                    if (dragRect.Contains(e.Location))
                        return;

                    // Only the pressed item is dragged, one student per drag, even though the list
                    // allows multiple selection.
                    string studentName = currentListBox.Items[dragStartIndex].ToString();
                    dragStartIndex = -1;
                    currentListBox.DoDragDrop(
                        new ManualGroupStudentDragInfo { StudentName = studentName, SourceListBox = currentListBox },
                        DragDropEffects.Move);
                    clearAllInsertPreview();
                };

                // Releasing without dragging cancels the pending drag and any preview.
                listBox.MouseUp += delegate
                {
                    dragStartIndex = -1;
                    clearAllInsertPreview();
                };
            };

            for (int index = 0; index < localGroupOrder.Count; index++)
            {
                string groupName = localGroupOrder[index];

                Panel singleGroupPanel = new Panel();
                singleGroupPanel.Dock = DockStyle.Fill;
                singleGroupPanel.BackColor = Color.White;
                singleGroupPanel.Margin = new Padding(2);
                singleGroupPanel.Tag = groupName;

                Label groupLabel = new Label();
                groupLabel.Text = groupName;
                groupLabel.Font = CreateFont("微软雅黑", 11, FontStyle.Bold);
                groupLabel.ForeColor = Color.FromArgb(52, 58, 64);
                groupLabel.Dock = DockStyle.Top;
                groupLabel.Height = 30;
                groupLabel.TextAlign = ContentAlignment.MiddleCenter;
                groupLabel.BackColor = Color.FromArgb(233, 236, 239);
                groupLabel.Cursor = Cursors.SizeAll;
                groupLabel.AllowDrop = true;
                groupLabel.Tag = singleGroupPanel;

                ListBox groupListBox = new ListBox();
                groupListBox.Dock = DockStyle.Fill;
                groupListBox.Font = CreateFont("微软雅黑", 14, FontStyle.Regular);
                groupListBox.BorderStyle = BorderStyle.None;
                groupListBox.BackColor = Color.White;
                groupListBox.SelectionMode = SelectionMode.MultiExtended;
                groupListBox.AllowDrop = true;
                groupListBox.Tag = groupName;
                // Double-clicking the selected student in a group list appends that student to the
                // end of the ungrouped list. The ungrouped list has no such handler.
                groupListBox.DoubleClick += delegate(object sender, EventArgs e)
                {
                    ListBox currentListBox = sender as ListBox;
                    if (currentListBox.SelectedItem != null)
                    {
                        string studentName = currentListBox.SelectedItem.ToString();
                        string parentGroupName = currentListBox.Tag != null ? currentListBox.Tag.ToString() : null;
                        if (!string.IsNullOrEmpty(parentGroupName) && localGroupMembers.ContainsKey(parentGroupName))
                        {
                            localGroupMembers[parentGroupName].Remove(studentName);
                            localUngroupedStudents.Add(studentName);
                            refreshStudentLists();
                        }
                    }
                };

                // Dragging a group header carries its panel as the payload. Only header labels
                // react to that type, so groups are reordered by dropping onto another header.
                groupLabel.MouseDown += delegate(object sender, MouseEventArgs e)
                {
                    if (e.Button == System.Windows.Forms.MouseButtons.Left)
                    {
                        Label label = sender as Label;
                        Panel panel = label.Tag as Panel;
                        label.DoDragDrop(panel, DragDropEffects.Move);
                    }
                };

                // The header is tinted while a group drag hovers over it. DragLeave and DragDrop
                // restore the normal header colour.
                groupLabel.DragEnter += delegate(object sender, DragEventArgs e)
                {
                    if (e.Data.GetDataPresent(typeof(Panel)))
                    {
                        e.Effect = DragDropEffects.Move;
                        Label label = sender as Label;
                        label.BackColor = Color.FromArgb(173, 216, 230);
                    }
                };

                groupLabel.DragLeave += delegate(object sender, EventArgs e)
                {
                    Label label = sender as Label;
                    label.BackColor = Color.FromArgb(233, 236, 239);
                };

                groupLabel.DragDrop += delegate(object sender, DragEventArgs e)
                {
                    Label label = sender as Label;
                    Panel targetPanel = label.Tag as Panel;
                    Panel sourcePanel = e.Data.GetData(typeof(Panel)) as Panel;

                    if (sourcePanel != null && targetPanel != null && sourcePanel != targetPanel)
                    {
                        string sourceGroupName = sourcePanel.Tag != null ? sourcePanel.Tag.ToString() : null;
                        string targetGroupName = targetPanel.Tag != null ? targetPanel.Tag.ToString() : null;

                        // The dragged group is removed and reinserted before the target group.
                        // Example: [G1,G2,G3,G4] with G1 dropped on G3 gives source 0 and target
                        // 2. Removal leaves [G2,G3,G4], target becomes 1, and the result is
                        // [G2,G1,G3,G4].
                        int sourceIndex = localGroupOrder.IndexOf(sourceGroupName);
                        int targetIndex = localGroupOrder.IndexOf(targetGroupName);

                        if (sourceIndex >= 0 && targetIndex >= 0)
                        {
                            localGroupOrder.RemoveAt(sourceIndex);
                            if (sourceIndex < targetIndex)
                            {
                                targetIndex--;
                            }
                            localGroupOrder.Insert(targetIndex, sourceGroupName);
                            renderGroupPanels();
                        }
                    }

                    label.BackColor = Color.FromArgb(233, 236, 239);
                };

                // Each group list gets the shared visuals and drag handlers. It is registered by
                // name so refreshStudentLists and renderGroupPanels can find it.
                configureListBoxVisuals(groupListBox);
                enableStudentDragDrop(groupListBox);
                groupListBoxes[groupName] = groupListBox;
                groupPanels[groupName] = singleGroupPanel;

                singleGroupPanel.Controls.Add(groupListBox);
                singleGroupPanel.Controls.Add(groupLabel);
            }

            // The ungrouped list is wired only after all groups exist, and the first fill and
            // layout run once everything is registered.
            configureListBoxVisuals(studentListBox);
            enableStudentDragDrop(studentListBox);
            refreshStudentLists();
            renderGroupPanels();

            groupsPanel.Controls.Add(groupsContainer);

            // Fonts scale with client height relative to 600 pixels, clamped to 14 to 24 points.
            // Example: 900 pixels gives 1.5 and 21 points, while 500 pixels gives about 11.7,
            // raised to 14. Fonts are replaced only when the size differs by more than 0.2, and
            // the replaced font is disposed.
            Action updateListFonts = delegate
            {
                float scale = manualGroupForm.ClientSize.Height / 600f;
                float studentFontSize = Math.Max(14f, Math.Min(24f, 14f * scale));
                float groupFontSize = Math.Max(14f, Math.Min(24f, 14f * scale));

                if (Math.Abs(studentListBox.Font.Size - studentFontSize) > 0.2f)
                {
                    Font oldFont = studentListBox.Font;
                    studentListBox.Font = CreateFont("微软雅黑", studentFontSize, FontStyle.Regular);
                    DisposeFontSafely(oldFont);
                }

                foreach (ListBox listBox in groupListBoxes.Values)
                {
                    if (Math.Abs(listBox.Font.Size - groupFontSize) > 0.2f)
                    {
                        Font oldFont = listBox.Font;
                        listBox.Font = CreateFont("微软雅黑", groupFontSize, FontStyle.Regular);
                        DisposeFontSafely(oldFont);
                    }
                }
            };

            manualGroupForm.SizeChanged += delegate { updateListFonts(); };
            manualGroupForm.Shown += delegate { updateListFonts(); };
            // Closing by any path drops preview state. Cancel and the close box leave the main
            // form's grouping untouched.
            manualGroupForm.FormClosed += delegate { clearAllInsertPreview(); };

            Panel buttonPanel = new Panel();
            buttonPanel.Height = 60;
            buttonPanel.Dock = DockStyle.Bottom;
            buttonPanel.BackColor = Color.White;

            FlowLayoutPanel actionButtonPanel = new FlowLayoutPanel();
            actionButtonPanel.Dock = DockStyle.Right;
            actionButtonPanel.FlowDirection = FlowDirection.RightToLeft;
            actionButtonPanel.WrapContents = false;
            actionButtonPanel.AutoSize = true;
            actionButtonPanel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            actionButtonPanel.Padding = new Padding(0, 10, PADDING_STANDARD, 10);

            Button saveGroupBtn = new Button();
            saveGroupBtn.Text = "保存分组";
            saveGroupBtn.Size = new Size(BUTTON_WIDTH_LARGE, BUTTON_HEIGHT);
            saveGroupBtn.BackColor = Color.FromArgb(40, 167, 69);
            saveGroupBtn.ForeColor = Color.White;
            saveGroupBtn.FlatStyle = FlatStyle.Flat;
            saveGroupBtn.FlatAppearance.BorderSize = 0;
            saveGroupBtn.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            saveGroupBtn.Cursor = Cursors.Hand;
            saveGroupBtn.Margin = new Padding(10, 6, 0, 0);
            // Save pushes the local order, members and untouched hidden members into the main
            // form's state, writes it with SaveGroupsData, and then closes. Nothing is applied
            // before this click.
            saveGroupBtn.Click += delegate
            {
                ApplyManualGroupingState(localGroupOrder, localGroupMembers, hiddenStudentsByGroup);
                SaveGroupsData();
                MessageBox.Show("分组已保存！", "成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                manualGroupForm.Close();
            };

            Button cancelGroupBtn = new Button();
            cancelGroupBtn.Text = "取消";
            cancelGroupBtn.Size = new Size(BUTTON_WIDTH_MEDIUM, BUTTON_HEIGHT);
            cancelGroupBtn.BackColor = Color.FromArgb(108, 117, 125);
            cancelGroupBtn.ForeColor = Color.White;
            cancelGroupBtn.FlatStyle = FlatStyle.Flat;
            cancelGroupBtn.FlatAppearance.BorderSize = 0;
            cancelGroupBtn.Font = CreateFont("微软雅黑", FONT_SIZE_NORMAL, FontStyle.Regular);
            cancelGroupBtn.Cursor = Cursors.Hand;
            cancelGroupBtn.Margin = new Padding(10, 6, 0, 0);
            cancelGroupBtn.Click += delegate { manualGroupForm.Close(); };

            Label hintLabel = new Label();
            hintLabel.Text = "操作说明：拖拽组标题可按插入方式调整顺序，拖拽姓名可在组内或跨组插入排序，双击组内学生可移回待分组列表";
            hintLabel.Font = CreateFont("微软雅黑", 9, FontStyle.Regular);
            hintLabel.ForeColor = Color.FromArgb(108, 117, 125);
            hintLabel.AutoSize = false;
            hintLabel.Dock = DockStyle.Left;
            hintLabel.Size = new Size(600, 20);
            hintLabel.TextAlign = ContentAlignment.MiddleLeft;
            hintLabel.Padding = new Padding(PADDING_STANDARD, 0, 0, 0);

            actionButtonPanel.Controls.Add(cancelGroupBtn);
            actionButtonPanel.Controls.Add(saveGroupBtn);

            buttonPanel.Controls.Add(actionButtonPanel);
            buttonPanel.Controls.Add(hintLabel);

            contentPanel.Controls.Add(groupsPanel);
            contentPanel.Controls.Add(ungroupedPanel);

            mainPanel.Controls.Add(contentPanel);
            mainPanel.Controls.Add(buttonPanel);
            mainPanel.Controls.Add(titleLabel);

            manualGroupForm.Controls.Add(mainPanel);
            ApplyRoundedButtons(manualGroupForm, 8);
            // Modal and owned by the main form, so this method returns only after the dialog
            // closes.
            manualGroupForm.ShowDialog(this);
        }
    }
}
