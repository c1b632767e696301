/*
 * SCAFFOLD: main window: fonts, layout, scaling, titles (issue 3) -- to be replaced by the real members.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RandomNamePicker
{
    public partial class MainForm : Form
    {
        private const int BUTTON_WIDTH_SMALL = 60;
        private const int BUTTON_HEIGHT = 30;
        private const int FONT_SIZE_LARGE = 100;
        private const int FONT_SIZE_NORMAL = 10;
        private const int NAME_MANAGER_HEIGHT = 600;
        private const int MANUAL_GROUP_WIDTH = 800;
        private Font CreateFont(string familyName, float emSize, FontStyle style = FontStyle.Regular) { return new Font(familyName, emSize, style); }
        private void SetControlFont(Control control, string familyName, float emSize, FontStyle style) { control.Font = CreateFont(familyName, emSize, style); }
        private void DisposeFontSafely(Font font) { }
        private void CenterResultLabel() { }
        private void InitializeMainFormScaling() { }
        private void CaptureDefaultMainFormSize() { }
        private void ApplyMainFormScaling() { }
        private void ApplyRoundedButtons(Control parent, int radius = 8) { }
        private void ApplyRoundedButtonStyle(Button button, int radius) { }
        private void UpdateButtonTexts() { }
        private void UpdateMainWindowTitle() { }
        private void UpdateCompactModeTitle() { }
    }
}
