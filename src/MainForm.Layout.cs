/*
 * Shared UI helpers and the main window's layout. Every dialog takes its fonts from CreateFont and
 * its rounded buttons from ApplyRoundedButtons; each rounded button is tracked in
 * _roundedButtonRadii, so its corners follow it when its size changes. The main window keeps the
 * bounds and fonts of its controls as laid out at the default size and, on every resize outside
 * compact mode, sets them again in proportion to the new client size, with the result label
 * centred above the status row. The start button and the compact-mode title show the start key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace RandomNamePicker
{
    public partial class MainForm : Form
    {
        /// <summary>按钮宽度 - 小型</summary>
        private const int BUTTON_WIDTH_SMALL = 60;
        /// <summary>按钮高度</summary>
        private const int BUTTON_HEIGHT = 30;
        /// <summary>常规字体大小</summary>
        private const int FONT_SIZE_NORMAL = 10;
        /// <summary>名单管理窗口高度</summary>
        private const int NAME_MANAGER_HEIGHT = 600;
        /// <summary>手动分组窗口宽度</summary>
        private const int MANUAL_GROUP_WIDTH = 800;

        /// <summary>
        /// 创建字体（字号单位为磅）
        /// </summary>
        private Font CreateFont(string familyName, float emSize, FontStyle style = FontStyle.Regular)
        {
            // The caller owns each returned font; SetControlFont and ApplyMainFormScaling dispose
            // the font they replace through DisposeFontSafely.
            return new Font(familyName, emSize, style);
        }

        /// <summary>
        /// 设置控件字体并释放旧字体。主窗体控件同时记为缩放基准字号，
        /// 窗体已缩放时按当前比例显示。
        /// </summary>
        private void SetControlFont(Control control, string familyName, float emSize, FontStyle style)
        {
            // Only a control recorded in _mainFormBaseLayouts has emSize stored as its new
            // unscaled base and is shown at that size times the current font scale. For example, a
            // client area 1.5 times the base in both directions turns 10 points into 15. Any other
            // control gets emSize unchanged.
            float size = emSize;
            if (_mainFormBaseLayouts.TryGetValue(control, out ControlLayoutInfo info))
            {
                info.FontFamily = familyName;
                info.FontSize = emSize;
                info.FontStyle = style;
                info.HasFont = true;
                size = emSize * GetMainFormFontScale();
            }

            // The old font is read before the new one is assigned and disposed only afterwards, so
            // the control never holds a disposed font.
            Font oldFont = control.Font;
            control.Font = CreateFont(familyName, size, style);
            DisposeFontSafely(oldFont);
        }

        /// <summary>
        /// 释放字体；空字体和系统默认字体（未设置字体的控件共用）不释放。
        /// </summary>
        private void DisposeFontSafely(Font font)
        {
            // Control.DefaultFont is shared by every control without its own font, so disposing it
            // would affect all of them. It is matched by reference, not by value.
            if (font == null || ReferenceEquals(font, Control.DefaultFont)) return;
            try
            {
                font.Dispose();
            }
            catch (Exception ex)
            {
                // A failed dispose is only logged, so font cleanup never stops a resize or a
                // dialog.
                Console.WriteLine($"释放字体失败：{ex.Message}");
            }
        }

        /// <summary>
        /// 将结果标签放在状态栏上方区域的正中（简洁模式下标签填满窗体，不处理）
        /// </summary>
        private void CenterResultLabel()
        {
            // A docked label is placed by its Dock style, so it is left as it is.
            if (lblResult.Dock != DockStyle.None) return;
            // Example: a client 800 wide and a label 300 wide give x = 250. A status row at 500
            // and a label 200 high give y = 150. Math.Max keeps a label taller than the space
            // above the status row at the top edge.
            lblResult.Location = new Point(
                (ClientSize.Width - lblResult.Width) / 2,
                Math.Max(0, (lblStatus.Top - lblResult.Height) / 2));
        }

        /// <summary>
        /// 主窗体缩放初始化：设定启动时的窗口尺寸（只执行一次）
        /// </summary>
        private void InitializeMainFormScaling()
        {
            // The flag is set before resizing, so later calls do nothing. ApplyMainFormScaling
            // also refuses to run until it is set.
            if (_mainFormLayoutInitialized) return;
            _mainFormLayoutInitialized = true;

            this.Size = DefaultMainWindowSize;
        }

        /// <summary>
        /// 记录默认尺寸下的窗口大小、客户区大小和各控件的位置、尺寸与字体，作为等比例缩放的基准
        /// </summary>
        private void CaptureDefaultMainFormSize()
        {
            // Clear makes a new capture replace the old base rather than merge with it. Only
            // direct children of the form are recorded, so nested controls move with their parents
            // and are not scaled themselves.
            defaultMainFormSize = this.Size;
            _mainFormBaseClientSize = this.ClientSize;
            _mainFormBaseLayouts.Clear();
            foreach (Control control in this.Controls)
            {
                Font font = control.Font;
                _mainFormBaseLayouts[control] = new ControlLayoutInfo
                {
                    Bounds = control.Bounds,
                    Dock = control.Dock,
                    FontFamily = font.FontFamily.Name,
                    FontSize = font.Size,
                    FontStyle = font.Style,
                    HasFont = true
                };
            }
        }

        /// <summary>
        /// 当前客户区相对默认客户区的字体缩放比例（取宽、高比例中较小者）
        /// </summary>
        private float GetMainFormFontScale()
        {
            if (_mainFormBaseClientSize.Width <= 0 || _mainFormBaseClientSize.Height <= 0) return 1f;
            // The smaller ratio keeps text within the tighter dimension. For example, base 800x600
            // and client 1600x600 give 2 and 1, so fonts stay at 1.
            return Math.Min(ClientSize.Width / (float)_mainFormBaseClientSize.Width,
                ClientSize.Height / (float)_mainFormBaseClientSize.Height);
        }

        /// <summary>
        /// 按当前客户区与默认客户区的比例，从基准布局重新计算各控件的位置、尺寸、字体和勾选框大小
        /// </summary>
        private void ApplyMainFormScaling()
        {
            // The in-progress flag stops nested runs when setting bounds below raises further
            // resize work. Compact mode is skipped, so its layout is not overwritten.
            if (!_mainFormLayoutInitialized || _mainFormScalingInProgress || isCompactMode) return;
            if (defaultMainFormSize.IsEmpty || _mainFormBaseLayouts.Count == 0) return;
            // 最小化时客户区为 0，不缩放
            if (WindowState == FormWindowState.Minimized || ClientSize.Width <= 0 || ClientSize.Height <= 0) return;

            // The flag and SuspendLayout are both undone in the finally block, so an exception
            // cannot leave scaling locked or layout suspended.
            _mainFormScalingInProgress = true;
            this.SuspendLayout();
            try
            {
                // Bounds use separate X and Y factors, unlike fonts. For example, base 800x600 and
                // client 1000x600 give scaleX 1.25, so a control at X 80 and 200 wide moves to X
                // 100 and becomes 250 wide.
                float scaleX = ClientSize.Width / (float)_mainFormBaseClientSize.Width;
                float scaleY = ClientSize.Height / (float)_mainFormBaseClientSize.Height;
                float fontScale = GetMainFormFontScale();

                foreach (KeyValuePair<Control, ControlLayoutInfo> pair in _mainFormBaseLayouts)
                {
                    Control control = pair.Key;
                    ControlLayoutInfo info = pair.Value;
                    Rectangle baseBounds = info.Bounds;
                    // The recorded Dock is restored before the bounds are set, so a docking change
                    // made elsewhere is undone.
                    control.Dock = info.Dock;
                    // The bounds are always computed from the base bounds, not the current ones,
                    // so rounding errors do not add up over many resizes.
                    control.Bounds = new Rectangle(
                        (int)Math.Round(baseBounds.X * scaleX), (int)Math.Round(baseBounds.Y * scaleY),
                        (int)Math.Round(baseBounds.Width * scaleX), (int)Math.Round(baseBounds.Height * scaleY));

                    if (info.HasFont)
                    {
                        // The font is floored at 1 point. It is rebuilt only if the size differs
                        // by more than 0.1 or the style changed, which avoids new fonts on tiny
                        // resizes.
                        float size = Math.Max(1f, info.FontSize * fontScale);
                        if (Math.Abs(control.Font.Size - size) > 0.1f || control.Font.Style != info.FontStyle)
                        {
                            Font oldFont = control.Font;
                            control.Font = CreateFont(info.FontFamily, size, info.FontStyle);
                            DisposeFontSafely(oldFont);
                        }
                    }

                    if (control is ScalableCheckBox checkBox)
                    {
                        checkBox.GlyphScale = fontScale;
                    }
                }

                // The label is centred last, because its position depends on its final size and on
                // lblStatus.Top.
                CenterResultLabel();
            }
            finally
            {
                this.ResumeLayout();
                _mainFormScalingInProgress = false;
            }
        }

        /// <summary>
        /// 为容器内（含子容器）的所有按钮应用圆角
        /// </summary>
        private void ApplyRoundedButtons(Control parent, int radius = 8)
        {
            // The method recurses into every child that has children, so buttons in nested panels
            // are rounded too.
            foreach (Control control in parent.Controls)
            {
                if (control is Button button)
                {
                    ApplyRoundedButtonStyle(button, radius);
                }
                if (control.HasChildren)
                {
                    ApplyRoundedButtons(control, radius);
                }
            }
        }

        /// <summary>
        /// 为按钮裁出圆角区域；按钮尺寸变化（停靠、缩放）时按记录的半径重新裁剪
        /// </summary>
        private void ApplyRoundedButtonStyle(Button button, int radius)
        {
            // Handlers are attached only the first time a button is seen. A later call with a new
            // radius just updates the stored radius without adding duplicate handlers.
            if (!_roundedButtonRadii.ContainsKey(button))
            {
                button.SizeChanged += (s, e) =>
                {
                    // The radius is looked up on each resize, so the most recently applied radius
                    // is used.
                    if (_roundedButtonRadii.TryGetValue(button, out int r)) SetRoundedRegion(button, r);
                };
                // Removing the entry on dispose stops the dictionary from keeping disposed
                // buttons.
                button.Disposed += (s, e) => _roundedButtonRadii.Remove(button);
            }
            _roundedButtonRadii[button] = radius;
            SetRoundedRegion(button, radius);
        }

        private void SetRoundedRegion(Button button, int radius)
        {
            int w = button.Width, h = button.Height;
            // A zero-size button is skipped, and SizeChanged clips it once it gets a size.
            if (w <= 0 || h <= 0) return;
            // The diameter is capped by the shorter side. For example, radius 8 on 100x30 gives d
            // = 16, while on 20x10 it gives d = 10 and fully round ends.
            int d = Math.Min(radius * 2, Math.Min(w, h));

            using (GraphicsPath path = new GraphicsPath())
            {
                // Four quarter arcs run clockwise from the top-left corner. CloseFigure joins them
                // with straight edges.
                path.AddArc(0, 0, d, d, 180, 90);
                path.AddArc(w - d, 0, d, d, 270, 90);
                path.AddArc(w - d, h - d, d, d, 0, 90);
                path.AddArc(0, h - d, d, d, 90, 90);
                path.CloseFigure();
                // The old region is disposed only after the new one is assigned.
                Region oldRegion = button.Region;
                button.Region = new Region(path);
                oldRegion?.Dispose();
            }
        }

        /// <summary>
        /// 开始按钮显示点名快捷键（按钮宽 100，写成“开始 (键)”才放得下；
        /// 80 宽的倒计时按钮放不下键名，保持原文字）
        /// </summary>
        private void UpdateButtonTexts()
        {
            // The text is not bound to state, so it must be called again whenever isPicking or
            // startPickingKey changes.
            btnStart.Text = $"{(isPicking ? "停止" : "开始")} ({GetKeyDisplayName(startPickingKey)})";
        }

        private void UpdateMainWindowTitle()
        {
            this.Text = "点名软件（www.picker.example）QQ10000000 V8.6.2";
        }

        private void UpdateCompactModeTitle()
        {
            this.Text = $"点名软件(简洁模式) - 双击或按ESC返回，{GetKeyDisplayName(startPickingKey)}键点名";
        }

        /// <summary>
        /// 简洁模式下记录窗口大小和位置，随配置保存，下次进入简洁模式时恢复
        /// </summary>
        private void RememberCompactModeBounds(object sender, EventArgs e)
        {
            // Only the Normal window state is recorded, so a maximized size never becomes the
            // compact size.
            if (!isCompactMode || WindowState != FormWindowState.Normal) return;
            compactModeSize = this.Size;
            compactModeLocation = this.Location;
            hasCompactModeLocation = true;
            // The config is written on each call, so every move or resize in compact mode saves
            // it.
            SaveUserConfig();
        }
    }
}
