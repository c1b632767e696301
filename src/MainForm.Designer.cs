using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace RandomNamePicker
{
    partial class MainForm
    {
        /// <summary>
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows 窗体设计器生成的代码

        /// <summary>
        /// 设计器支持所需的方法 - 不要修改
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.btnStart = new System.Windows.Forms.Button();
            this.btnReset = new System.Windows.Forms.Button();
            this.btnExit = new System.Windows.Forms.Button();
            this.cbAllowDuplicate = new System.Windows.Forms.CheckBox();
            this.cbTopMost = new System.Windows.Forms.CheckBox();
            this.cbColorful = new System.Windows.Forms.CheckBox();
            this.lblResult = new System.Windows.Forms.Label();
            this.lblStatus = new System.Windows.Forms.Label();
            this.lblRound = new System.Windows.Forms.Label();
            this.lblRemaining = new System.Windows.Forms.Label();
            this.lblTotal = new System.Windows.Forms.Label();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.cbCompactMode = new System.Windows.Forms.CheckBox();
            this.cbRecordLog = new System.Windows.Forms.CheckBox();
            this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.menuItemStart = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemCompact = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemReset = new System.Windows.Forms.ToolStripMenuItem();
            this.menuItemExit = new System.Windows.Forms.ToolStripMenuItem();
            this.contextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            // 
            // btnStart
            // 
            this.btnStart.BackColor = System.Drawing.Color.FromArgb(0, 122, 204);
            this.btnStart.FlatAppearance.BorderSize = 0;
            this.btnStart.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnStart.Font = new System.Drawing.Font("微软雅黑", 12F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.btnStart.ForeColor = System.Drawing.Color.White;
            this.btnStart.Location = new System.Drawing.Point(30, 300);
            this.btnStart.Name = "btnStart";
            this.btnStart.Size = new System.Drawing.Size(150, 40);
            this.btnStart.TabIndex = 0;
            this.btnStart.TabStop = false;
            this.btnStart.Text = "开始点名 (Space)";
            this.btnStart.UseVisualStyleBackColor = false;
            this.btnStart.Click += new System.EventHandler(this.btnStart_Click);
            // 
            // btnReset
            // 
            this.btnReset.BackColor = System.Drawing.Color.FromArgb(92, 184, 92);
            this.btnReset.FlatAppearance.BorderSize = 0;
            this.btnReset.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnReset.Font = new System.Drawing.Font("微软雅黑", 12F);
            this.btnReset.ForeColor = System.Drawing.Color.White;
            this.btnReset.Location = new System.Drawing.Point(200, 300);
            this.btnReset.Name = "btnReset";
            this.btnReset.Size = new System.Drawing.Size(100, 40);
            this.btnReset.TabIndex = 1;
            this.btnReset.TabStop = false;
            this.btnReset.Text = "重置";
            this.btnReset.UseVisualStyleBackColor = false;
            this.btnReset.Click += new System.EventHandler(this.btnReset_Click);
            // 
            // btnExit
            // 
            this.btnExit.BackColor = System.Drawing.Color.FromArgb(217, 83, 79);
            this.btnExit.FlatAppearance.BorderSize = 0;
            this.btnExit.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.btnExit.Font = new System.Drawing.Font("微软雅黑", 12F);
            this.btnExit.ForeColor = System.Drawing.Color.White;
            this.btnExit.Location = new System.Drawing.Point(320, 300);
            this.btnExit.Name = "btnExit";
            this.btnExit.Size = new System.Drawing.Size(100, 40);
            this.btnExit.TabIndex = 2;
            this.btnExit.TabStop = false;
            this.btnExit.Text = "退出";
            this.btnExit.UseVisualStyleBackColor = false;
            this.btnExit.Click += new System.EventHandler(this.btnExit_Click);
            // 
            // cbAllowDuplicate
            // 
            this.cbAllowDuplicate.AutoSize = true;
            this.cbAllowDuplicate.Font = new System.Drawing.Font("微软雅黑", 10F);
            this.cbAllowDuplicate.Location = new System.Drawing.Point(30, 230);
            this.cbAllowDuplicate.Name = "cbAllowDuplicate";
            this.cbAllowDuplicate.Size = new System.Drawing.Size(96, 21);
            this.cbAllowDuplicate.TabIndex = 4;
            this.cbAllowDuplicate.Text = "允许重复抽选";
            this.cbAllowDuplicate.UseVisualStyleBackColor = true;
            // 
            // cbTopMost
            // 
            this.cbTopMost.AutoSize = true;
            this.cbTopMost.Font = new System.Drawing.Font("微软雅黑", 10F);
            this.cbTopMost.Location = new System.Drawing.Point(190, 230);
            this.cbTopMost.Name = "cbTopMost";
            this.cbTopMost.Size = new System.Drawing.Size(72, 21);
            this.cbTopMost.TabIndex = 5;
            this.cbTopMost.Text = "窗口置顶";
            this.cbTopMost.UseVisualStyleBackColor = true;
            this.cbTopMost.CheckedChanged += new System.EventHandler(this.cbTopMost_CheckedChanged);
            // 
            // cbColorful
            // 
            this.cbColorful.AutoSize = true;
            this.cbColorful.Font = new System.Drawing.Font("微软雅黑", 10F);
            this.cbColorful.Location = new System.Drawing.Point(350, 230);
            this.cbColorful.Name = "cbColorful";
            this.cbColorful.Size = new System.Drawing.Size(72, 21);
            this.cbColorful.TabIndex = 6;
            this.cbColorful.Text = "彩色显示";
            this.cbColorful.UseVisualStyleBackColor = true;
            this.cbColorful.CheckedChanged += new System.EventHandler(this.CbColorful_CheckedChanged);
            // 
            // lblResult
            // 
            this.lblResult.Anchor = System.Windows.Forms.AnchorStyles.Top;
            this.lblResult.Font = new System.Drawing.Font("微软雅黑", 96F, System.Drawing.FontStyle.Bold);
            this.lblResult.Location = new System.Drawing.Point(37, 20);
            this.lblResult.Name = "lblResult";
            this.lblResult.Size = new System.Drawing.Size(400, 150);
            this.lblResult.TabIndex = 6;
            this.lblResult.Text = "就绪";
            this.lblResult.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblResult.MouseClick += new System.Windows.Forms.MouseEventHandler(this.lblResult_MouseClick);
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Font = new System.Drawing.Font("微软雅黑", 10F);
            this.lblStatus.Location = new System.Drawing.Point(30, 200);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(92, 27);
            this.lblStatus.TabIndex = 7;
            this.lblStatus.Text = "公布栏：";
            // 
            // lblRound
            // 
            this.lblRound.AutoSize = true;
            this.lblRound.Font = new System.Drawing.Font("微软雅黑", 10F);
            this.lblRound.Location = new System.Drawing.Point(100, 200);
            this.lblRound.Name = "lblRound";
            this.lblRound.Size = new System.Drawing.Size(144, 27);
            this.lblRound.TabIndex = 8;
            this.lblRound.Text = "已进行轮次：0";
            // 
            // lblRemaining
            // 
            this.lblRemaining.AutoSize = true;
            this.lblRemaining.Font = new System.Drawing.Font("微软雅黑", 10F);
            this.lblRemaining.Location = new System.Drawing.Point(220, 200);
            this.lblRemaining.Name = "lblRemaining";
            this.lblRemaining.Size = new System.Drawing.Size(124, 27);
            this.lblRemaining.TabIndex = 9;
            this.lblRemaining.Text = "剩余人数：0";
            // 
            // lblTotal
            // 
            this.lblTotal.AutoSize = true;
            this.lblTotal.Font = new System.Drawing.Font("微软雅黑", 10F);
            this.lblTotal.Location = new System.Drawing.Point(340, 200);
            this.lblTotal.Name = "lblTotal";
            this.lblTotal.Size = new System.Drawing.Size(104, 27);
            this.lblTotal.TabIndex = 10;
            this.lblTotal.Text = "总人数：0";
            // 
            // timer1
            // 
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // cbCompactMode
            // 
            this.cbCompactMode.AutoSize = true;
            this.cbCompactMode.Font = new System.Drawing.Font("微软雅黑", 10F);
            this.cbCompactMode.Location = new System.Drawing.Point(30, 260);
            this.cbCompactMode.Name = "cbCompactMode";
            this.cbCompactMode.Size = new System.Drawing.Size(72, 21);
            this.cbCompactMode.TabIndex = 7;
            this.cbCompactMode.Text = "简洁模式";
            this.cbCompactMode.UseVisualStyleBackColor = true;
            this.cbCompactMode.CheckedChanged += new System.EventHandler(this.cbCompactMode_CheckedChanged);
            // 
            // cbRecordLog
            // 
            this.cbRecordLog.AutoSize = true;
            this.cbRecordLog.Checked = true;
            this.cbRecordLog.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cbRecordLog.Font = new System.Drawing.Font("微软雅黑", 10F);
            this.cbRecordLog.Location = new System.Drawing.Point(190, 260);
            this.cbRecordLog.Name = "cbRecordLog";
            this.cbRecordLog.Size = new System.Drawing.Size(72, 21);
            this.cbRecordLog.TabIndex = 8;
            this.cbRecordLog.Text = "点名记录";
            this.cbRecordLog.UseVisualStyleBackColor = true;
            // 
            // contextMenuStrip1
            // 
            this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.menuItemStart,
            this.menuItemCompact,
            this.menuItemReset,
            this.menuItemExit});
            this.contextMenuStrip1.Name = "contextMenuStrip1";
            this.contextMenuStrip1.Size = new System.Drawing.Size(101, 92);
            // 
            // menuItemStart
            // 
            this.menuItemStart.Name = "menuItemStart";
            this.menuItemStart.Size = new System.Drawing.Size(100, 22);
            this.menuItemStart.Text = "开始点名";
            this.menuItemStart.Click += new System.EventHandler(this.menuItemStart_Click);
            // 
            // menuItemCompact
            // 
            this.menuItemCompact.Name = "menuItemCompact";
            this.menuItemCompact.Size = new System.Drawing.Size(100, 22);
            this.menuItemCompact.Text = "简洁模式";
            this.menuItemCompact.Click += new System.EventHandler(this.menuItemCompact_Click);
            // 
            // menuItemReset
            // 
            this.menuItemReset.Name = "menuItemReset";
            this.menuItemReset.Size = new System.Drawing.Size(100, 22);
            this.menuItemReset.Text = "重置";
            this.menuItemReset.Click += new System.EventHandler(this.menuItemReset_Click);
            // 
            // menuItemExit
            // 
            this.menuItemExit.Name = "menuItemExit";
            this.menuItemExit.Size = new System.Drawing.Size(100, 22);
            this.menuItemExit.Text = "退出";
            this.menuItemExit.Click += new System.EventHandler(this.menuItemExit_Click);
            // 
            // MainForm
            // 
            this.ClientSize = new System.Drawing.Size(474, 367);
            this.Controls.Add(this.cbRecordLog);
            this.Controls.Add(this.cbCompactMode);
            this.Controls.Add(this.lblTotal);
            this.Controls.Add(this.lblRemaining);
            this.Controls.Add(this.lblRound);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.lblResult);
            this.Controls.Add(this.cbColorful);
            this.Controls.Add(this.cbTopMost);
            this.Controls.Add(this.cbAllowDuplicate);
            this.Controls.Add(this.btnExit);
            this.Controls.Add(this.btnReset);
            this.Controls.Add(this.btnStart);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.Text = "点名神器（www.rollcall.example）QQ10000000";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.MainForm_KeyDown);
            this.contextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        // 定义控件
        private Button btnStart;
        private Button btnReset;
        private Button btnExit;
        private CheckBox cbAllowDuplicate;
        private CheckBox cbTopMost;
        private CheckBox cbColorful;
        private Label lblResult;
        private Label lblStatus;
        private Label lblRound;
        private Label lblRemaining;
        private Label lblTotal;
        private Timer timer1;
        private CheckBox cbCompactMode;
        private CheckBox cbRecordLog;  // 新增记录日志复选框
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem menuItemStart;
        private ToolStripMenuItem menuItemCompact;
        private ToolStripMenuItem menuItemReset;
        private ToolStripMenuItem menuItemExit;
    }
}
