/*
 * SCAFFOLD: main window: picking, group picking, score keys, buttons (issue 3) -- to be replaced by the real members.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RandomNamePicker
{
    public partial class MainForm : Form
    {
        private void cbSequentialPicking_CheckedChanged(object sender, EventArgs e) { throw new NotImplementedException(); }
        private void ToggleGroupPicking() { throw new NotImplementedException(); }
        private bool IsGroupPickName(string name) { throw new NotImplementedException(); }
        private void ApplyGlobalScoreDelta(int delta) { throw new NotImplementedException(); }
        private void btnScoreStats_Click(object sender, EventArgs e) { throw new NotImplementedException(); }
        private void btnNameManager_Click(object sender, EventArgs e) { throw new NotImplementedException(); }
    }
}
