/*
 * Runs the main roll-call window as a partial class: the constructor builds the controls, checks
 * the password, loads settings and saved data, and then wires the handlers, debounce timers and
 * hotkeys in a set order. Clicks on the result label, the buttons, the context-menu items and the
 * configurable keys all lead into the same shared actions, such as TogglePicking,
 * ToggleGroupPicking, the countdown actions and ApplyGlobalScoreDelta. Those actions share
 * form-level state: isPicking, isCompactMode, currentDisplayedName, the key fields and the per-day
 * score and attendance dictionaries. The order of setup matters, because later steps read controls
 * and fields that earlier steps create or fill.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Drawing;
using System.Security.Cryptography;
using System.Drawing.Drawing2D;
using OfficeOpenXml;
using OfficeOpenXml.Style;
using System.Media;
using System.Drawing.Text;

namespace RandomNamePicker
{
    public partial class MainForm : Form
    {
        // ========== UI常量集中定义 ==========
        /// <summary>图标/菜单项字体大小</summary>
        private const int FONT_SIZE_ICON = 24;
        /// <summary>得分统计窗口宽度</summary>
        private const int STATS_WINDOW_WIDTH = 1000;
        /// <summary>标准内边距（DPI 100 基准）</summary>
        private const int PADDING_STANDARD = 20;
        /// <summary>按钮宽度 - 中型</summary>
        private const int BUTTON_WIDTH_MEDIUM = 80;
        /// <summary>按钮宽度 - 大型</summary>
        private const int BUTTON_WIDTH_LARGE = 100;

        // 控件声明
        private Button btnStart, btnReset, btnCountdown, btnScoreStats, btnNameManager;
        /// <summary>
        /// Each of these three boxes gets SaveUserConfig attached in the constructor after
        /// LoadUserConfig, so ticking any of them rewrites the user settings.
        /// </summary>
        private ScalableCheckBox cbAllowDuplicate, cbTopMost, cbColorful;
        private Label lblResult, lblStatus, lblRound, lblRemaining, lblTotal;
        private System.Windows.Forms.Timer timer1;
        private ScalableCheckBox cbCompactMode;
        private ScalableCheckBox cbRecordLog;
        private ScalableCheckBox cbSequentialPicking;
        private ContextMenuStrip contextMenuStrip1;
        private ToolStripMenuItem menuItemStart, menuItemCompact, menuItemReset, menuItemCountdown;

        // 数据存储
        private List<string> names = new List<string>();          // 全部学生姓名（含未参与班级）
        private List<string> remainingNames = new List<string>();
        /// <summary>
        /// One generator is created with the form and reused for every random pick during the
        /// form's lifetime.
        /// </summary>
        private RandomNumberGenerator rng = RandomNumberGenerator.Create();
        /// <summary>
        /// CbColorful_CheckedChanged reads this flag to decide whether turning colour on should
        /// repaint the result text at once.
        /// </summary>
        private bool isPicking = false;
        private int totalRounds = 0;          // 点名轮次统计
        private int totalGroupPickRounds = 0; // 分组点名轮次统计

        // 简洁模式相关变量
        private bool isCompactMode = false;
        private Size defaultMainFormSize = Size.Empty;
        /// <summary>
        /// Default compact-window size is 300 by 150 pixels.
        /// </summary>
        private Size compactModeSize = new Size(300, 150);
        private Point compactModeLocation = Point.Empty;
        /// <summary>
        /// A separate flag is kept because Point.Empty is (0,0), which is itself a valid screen
        /// position and so cannot mark "no location saved".
        /// </summary>
        private bool hasCompactModeLocation = false;
        private int currentIndex = 0;

        // 按顺序点名功能相关变量
        private Dictionary<string, int> namePickCount = new Dictionary<string, int>();

        // 分组点名功能相关变量
        private Dictionary<string, int> groupPickCount = new Dictionary<string, int>(); // 分组点名计数，键为班级名称

        // 配置文件路径
        private string configPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini");
        /// <summary>
        /// Stored in the application base directory next to config.ini, so the program folder must
        /// be writable for records to be kept.
        /// </summary>
        private string pickRecordPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "点名记录.txt"); // 点名记录文件路径

        // 密码功能相关变量
        // 密码配置文件路径
        private string passwordConfigPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "password.ini");
        private bool passwordEnabled = false; // 密码功能是否启用
        private string password = ""; // 明文密码（解密后）
        private int maxRetryCount = 3; // 最大重试次数
        private int freezeMinutes = 5; // 冻结时间（分钟）
        private DateTime freezeEndTime = DateTime.MinValue; // 冻结结束时间，初始为最小值表示未冻结

        // 学生得分相关变量
        private Dictionary<string, int> studentScores = new Dictionary<string, int>();
        private string scoreUnit = "星";          // 得分单位
        private string scoresPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "scores.ini");

        // 数字键输入得分相关变量
        private bool isInputtingNumber = false;
        private string numberInput = "";
        /// <summary>
        /// The constructor copies numberInputTimeout into Interval once, so a later change to
        /// numberInputTimeout has no effect until Interval is assigned again.
        /// </summary>
        private Timer numberInputTimer = new Timer();

        // 音效相关变量
        private bool soundEnabled = true;
        private string addScoreSoundPath = "";
        private string subScoreSoundPath = "";
        private System.Windows.Media.MediaPlayer addScoreMediaPlayer = null;
        private System.Windows.Media.MediaPlayer subScoreMediaPlayer = null;
        private System.Windows.Media.MediaPlayer attendanceMediaPlayer = null;

        // ========== 抽选模式互斥同步相关变量 ==========
        // 点名记录复选框互斥同步（点击文字与按钮点击）
        private bool recordLogTextClick = false;      // 点击文字标志
        private bool recordLogCheckedSnapshot = false; // 中键按下前的复选框状态快照

        // ========== 刷新防抖 ==========
        private Timer refreshDebounceTimer = new Timer();

        // ========== 延迟保存定时器 ==========
        private Timer saveDebounceTimer = new Timer();

        // ========== 无变化跳过保存标志 ==========
        private bool needSaveScores = false;
        /// <summary>
        /// Together with needSaveScores, these flags let the debounced save skip writing a file
        /// whose data has not changed.
        /// </summary>
        private bool needSaveConfig = false;

        // 全局热键开关
        private bool globalHotkeysEnabled = true;

        // 得分栏闪烁定时器（加1红，减1蓝，加减闪绿）
        private Timer scoreFlashTimer = null;
        private Timer scoreRestoreTimer = null;

        // ========== 当前展示名字变量 ==========
        /// <summary>最近一次成功展示的学生姓名，用于加减分按钮的目标定位</summary>
        private string currentDisplayedName = "";

        // ========== 倒计时相关字段 ==========
        private int countdownMinutes = 5;
        private int countdownSeconds = 0;
        private int _modalDepth = 0;
        private HashSet<string> selectedStudents = new HashSet<string>(); // 存储选定的学生姓名
        private string lastSelectedStudent = ""; // 为Shift+点击存储上一次选择的学生

        // ========== 模态对话框保护置顶状态 ==========
        /// <summary>
        /// 模态对话框打开前的置顶状态快照。
        /// 用于在模态对话框打开/关闭期间临时解除主窗体置顶，
        /// 确保子对话框能正常获得焦点和交互操作。
        /// </summary>
        private bool _wasTopMostBeforeModal = false;

        // ========== 主窗体自动缩放相关字段 ==========
        /// <summary>
        /// 主窗体是否已完成初始化布局。
        /// 防止 Form.Load 或 Designer 事件重复执行初始化逻辑。
        /// </summary>
        private bool _mainFormLayoutInitialized = false;
        /// <summary>
        /// 主窗体缩放是否正在进行中。
        /// 防止 Resize 事件重复触发缩放造成迭代误差。
        /// </summary>
        private bool _mainFormScalingInProgress = false;
        /// <summary>
        /// 主窗体默认配置时的客户端区域尺寸。
        /// 用于基准友好模式下的等比例换算，不依赖控件当前运行期缩放值。
        /// </summary>
        private Size _mainFormBaseClientSize = Size.Empty;
        /// <summary>
        /// 主窗体基础布局记录。
        /// 第一次进入缩放逻辑时，从配置好的默认布局捕获并保存。
        /// 缓存中只记录需要等比例换算的坐标和尺寸。
        /// </summary>
        private readonly Dictionary<Control, ControlLayoutInfo> _mainFormBaseLayouts =
            new Dictionary<Control, ControlLayoutInfo>();

        // 颜色动态显示核心配置（全局变量）
        private string colorCondition = "大于等于"; // 得分条件
        private int colorThreshold = 3;            // 得分阈值
        private Color customBackColor = Color.FromArgb(170, 158, 224); // 自定义主色背景
        private bool useCustomColor = true;        // 是否启用主色（固定开启）
        
        // 全局热键配置（显式初始化，防止重置时清空导致按键无响应）
        private Keys addScoreKey = Keys.Add;
        /// <summary>
        /// MainForm_KeyDown compares these fields against KeyCode in a fixed order, so if two of
        /// them hold the same key, only the branch checked first ever runs.
        /// </summary>
        private Keys subScoreKey = Keys.Subtract;
        private Keys startPickingKey = Keys.Decimal;
        private Keys groupPickingKey = Keys.Divide;
        private Keys countdownKey = Keys.Multiply;
        private Keys countdownStartKey = Keys.S;
        private Keys countdownPauseKey = Keys.D;
        private Keys countdownStopKey = Keys.F;

        // 按顺序点名配置
        private bool isSequentialPicking = false; // 是否按顺序点名
        /// <summary>
        /// The position in the name order used by sequential picking.
        /// </summary>
        private int sequentialIndex = 0; // 当前点名索引

        // 数字键输入配置
        private int numberInputTimeout = 500; // 数字键输入超时时间（毫秒）默认500，与数字键设置界面默认值一致

        // 得分闪烁持续时间配置
        private int scoreEffectDuration = 1000; // 得分闪烁持续时间（毫秒）

        // 分组相关数据存储
        private Dictionary<string, string> studentGroups = new Dictionary<string, string>(); // 存储学生与班级的对应关系
        private string groupsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "groups.ini");
        // 分组界面名单框顺序缓存文件路径
        private string groupLayoutPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "groups.layout.ini");
        // 分组界面班级展示顺序（独立于全局名单和 studentGroups.Values 枚举顺序）
        private List<string> groupDisplayOrder = new List<string>();
        // 分组界面各班级成员展示顺序缓存：key=班级名，value=按展示顺序排列的成员列表
        private Dictionary<string, List<string>> groupMemberOrder = new Dictionary<string, List<string>>();
        private int currentGroupCount = 0; // 分组个数（从配置文件或名单管理界面获取）
        /// <summary>
        /// Chooses between picking single students and picking whole classes.
        /// </summary>
        private bool isGroupPickingMode = false; // 是否为按班级点名模式

        // 分组点名列表
        private List<string> remainingGroups = new List<string>(); // 剩余的班级列表
        private List<string> pickableGroups = new List<string>(); // 有学生的班级列表（剩余班级从中补满）

        // ========================================
        // 每日数据存储系统
        // ========================================
        private Dictionary<string, Dictionary<string, int>> dailyScores = new Dictionary<string, Dictionary<string, int>>();
        // ========== 考勤类型管理 ==========
        private Dictionary<string, Dictionary<string, Dictionary<string, int>>> dailyAttendance = new Dictionary<string, Dictionary<string, Dictionary<string, int>>>(); // 每日考勤，结构：date -> student -> type -> 1
        // 主程序目录下 DailyData 文件夹路径（恒定，不受用户切换影响）
        private string dailyDataPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DailyData");
        private System.Windows.Forms.Timer midnightTimer = new System.Windows.Forms.Timer();

        // ========== 考勤类型管理 ==========
        private List<string> attendanceTypes = new List<string>(); // 考勤类型列表
        /// <summary>
        /// The ignore-case comparer makes "Late" and "late" the same key, so a type's sound cannot
        /// be registered twice under different casing.
        /// </summary>
        private Dictionary<string, string> attendanceTypeSoundPaths = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // 考勤类型/事由与音效映射
        /// <summary>
        /// This map uses the same ignore-case comparer as the sound map, so a type's score delta
        /// and its sound are found under matching keys.
        /// </summary>
        private Dictionary<string, int> attendanceTypeScoreDeltas = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); // 考勤类型/事由与关联得分映射
        private string attendanceTypesPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "attendance_types.ini");

        // ========================================
        // 得分统计窗口筛选状态
        // ========================================
        private FilterState currentFilter = new FilterState();
        /// <summary>
        /// Starts sorted by score with the total view; the stats window reads and changes these
        /// values while it is open.
        /// </summary>
        private SortMode currentSortMode = SortMode.ByScore;
        private ScoreViewType currentScoreViewType = ScoreViewType.Total;
        private StatsDisplayOption currentStatsDisplayOption = null;
        private ComboBox statsScoreTypeCombo = null;
        private Form currentStatsForm = null;
        private TabPage currentScoreTabPage = null;
        private Form countdownForm = null;
        private Action countdownStartAction = null;
        private Action countdownPauseAction = null;
        private Action countdownEndAction = null;

        // ========================================
        // 得分变化总记录存储（累计所有加减分历史）
        // ========================================
        private List<ScoreConsumeRecord> scoreConsumeRecords = new List<ScoreConsumeRecord>();
        private List<ScoreChangeRecord> scoreChangeRecords = new List<ScoreChangeRecord>();
        
        // ========================================
        // 考勤变化总记录存储（累计所有考勤历史）
        // ========================================
        private List<AttendanceChangeRecord> attendanceChangeRecords = new List<AttendanceChangeRecord>();
        
        // 历史兼容：旧版得分变化日志路径（仅用于迁移加载，不再写入）
        private string scoreConsumeLegacyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "score_consumption.log");

        /// <summary>
        /// Holds timer1 and contextMenuStrip1, which InitializeComponent creates with this
        /// container as their owner.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        // 实例级圆角按钮跟踪（用于动态创建的按钮）
        private readonly Dictionary<Button, int> _roundedButtonRadii = new Dictionary<Button, int>();

        /// <summary>
        /// Setup runs in a required order: controls, then scaling and the password check, then the
        /// checkboxes are cleared and user settings loaded, then daily, attendance, score,
        /// change-record and group data, then handlers and timers, and only after that names,
        /// status, font and hotkeys.
        /// </summary>
        public MainForm()
        {
            // Must run first, because every later line reads or changes controls that it creates.
            InitializeComponent();

            // Sets the same window title that InitializeComponent assigns.
            this.Text = "点名软件（www.picker.example）QQ10000000 V8.6.2";

            // ===== 主窗体自动缩放初始化 =====
            InitializeMainFormScaling();

            // 捕获控件默认尺寸
            CaptureDefaultMainFormSize();

            // 设置窗口背景色
            this.BackColor = Color.White;

            // 应用圆角遍历
            ApplyRoundedButtons(this, 8);

        // 加载密码配置
        LoadPasswordConfig();

        // 如果启用了密码功能，验证密码
        if (passwordEnabled)
        {
            // When the dialog returns false, Application.Exit is requested, the form is disposed
            // so that Program does not run it, and the constructor returns at once, so none of
            // the config, data, handler or hotkey setup below runs.
            if (!ShowPasswordDialog())
            {
                Application.Exit();
                Dispose();
                return;
            }
        }

            // 初始化按钮文本
            UpdateButtonTexts();

            // 初始化时不加载config，保持默认状态
            cbAllowDuplicate.Checked = false;
            // These assignments run before the SaveUserConfig handlers are attached, so they do
            // not write config; cbRecordLog's designer default of true is overridden here.
            // cbColorful's designer-attached handler sets black text if the box changes state.
            cbTopMost.Checked = false;
            cbColorful.Checked = false; // 将默认值设置为false
            cbCompactMode.Checked = false;
            cbRecordLog.Checked = false;
            cbSequentialPicking.Checked = false;

            // 加载用户配置
            LoadUserConfig();
            // 按钮文本显示配置中保存的快捷键
            UpdateButtonTexts();

            // 初始化按顺序点名状态
            if (isSequentialPicking)
            {
                // Sequential picking takes names in order, so the allow-duplicate option does not
                // apply and is greyed out.
                cbAllowDuplicate.Enabled = false;
            }

            // 初始化每日数据系统
            InitializeDailyDataSystem();

            // 加载考勤类型
            LoadAttendanceTypes();

            // 加载每日数据
            LoadTodayScoresData();

            // 加载得分消费记录
            LoadScoreConsumeRecords();
            
            // 加载得分变化记录
            LoadScoreChangeRecords();
            
            // 加载考勤变化记录
            LoadAttendanceChangeRecords();

            // 加载分组数据
            LoadGroupsData();

            // 添加复选框事件处理
            cbAllowDuplicate.CheckedChanged += new EventHandler(SaveUserConfig);
            // Attached after LoadUserConfig, so restoring the saved check states does not fire a
            // save straight back to disk.
            cbTopMost.CheckedChanged += new EventHandler(SaveUserConfig);
            cbColorful.CheckedChanged += new EventHandler(SaveUserConfig);
            cbRecordLog.CheckedChanged += new EventHandler(SaveUserConfig);
            // Mouse-down and mouse-up are handled apart from CheckedChanged, using the snapshot
            // and text-click fields declared above.
            cbRecordLog.MouseDown += CbRecordLog_MouseDown;
            cbRecordLog.MouseUp += CbRecordLog_MouseUp;
            cbCompactMode.CheckedChanged += new EventHandler(SaveUserConfig);
            // Sequential picking has its own handler instead of SaveUserConfig, because it also
            // has to enable or disable cbAllowDuplicate.
            cbSequentialPicking.CheckedChanged += new EventHandler(cbSequentialPicking_CheckedChanged);

            // 初始化数字键输入超时控件
            numberInputTimer.Interval = numberInputTimeout;
            // Runs after a digit key, so a pause of numberInputTimeout milliseconds (500 by
            // default) closes the number being typed.
            numberInputTimer.Tick += new EventHandler(NumberInputTimer_Tick);

            // 初始化刷新防抖定时器
            refreshDebounceTimer.Interval = 50; // 50ms合并窗口
            // Refresh requests within 50 ms are merged into a single Tick.
            refreshDebounceTimer.Tick += new EventHandler(RefreshDebounceTimer_Tick);

            // 初始化延迟保存定时器：1000ms内多次操作合并为一次写盘
            saveDebounceTimer.Interval = 1000;
            // Each new request restarts the 1000 ms wait, so five score changes within one second
            // produce one disk write.
            saveDebounceTimer.Tick += new EventHandler(SaveDebounceTimer_Tick);

            // 从文件加载名单（必须在属性初始化之后）
            LoadNamesFromFile();

            // 同步数据读取
            UpdateStatus();

            // 设置结果标签字体
            SetControlFont(lblResult, "微软雅黑", FONT_SIZE_DEFAULT, FontStyle.Bold);
            
            // 将结果标签垂直居中
            CenterResultLabel();
            
            // 设置结果标签背景色为白色
            lblResult.BackColor = Color.White;


            // 开启窗体按键捕获
            this.KeyPreview = true;
            // MainForm_KeyDown is also attached in InitializeComponent, so it runs twice for each
            // key press; because every branch checks and sets e.Handled, the second run does
            // nothing.
            this.KeyDown += new KeyEventHandler(MainForm_KeyDown);
            this.FormClosed += MainForm_FormClosed;
            
            // 注册全局热键
            if (globalHotkeysEnabled)
            {
                // If hotkey registration fails, the error is logged and setup goes on; only the
                // in-window KeyDown handling stays available.
                try
                {
                    RegisterGlobalHotkeys();
                }
                catch (Exception ex)
                {
                    // 记录热键注册失败异常
    Logger.Error("初始化全局热键失败", ex);
                }
            }

            // 防止按钮获取焦点消耗快捷键
            btnStart.TabStop = false;
            btnReset.TabStop = false;
            btnCountdown.TabStop = false;
            btnScoreStats.TabStop = false;
            btnNameManager.TabStop = false;

            // 根据彩色开关设置字体颜色
            lblResult.ForeColor = cbColorful.Checked ? GenerateRandomColor() : Color.Black;

            // 窗口尺寸变化时重新缩放主窗体布局
            this.Resize += (s, e) =>
            {
                // In compact mode the window size is managed separately, so resizing it must not
                // re-run the full-layout scaling.
                if (!isCompactMode)
                {
                    ApplyMainFormScaling();
                }
            };

            // 创建右键菜单
            lblResult.ContextMenuStrip = new ContextMenuStrip();

            var menuItemShowPicker = new ToolStripMenuItem("开始/停止点名");
            // The right-click menu calls the same TogglePicking as the start button, the label
            // click and the start hotkey.
            menuItemShowPicker.Click += (s, e) => TogglePicking();

            var menuItemCompactMode = new ToolStripMenuItem("切换简洁模式");
            // Flipping Checked fires cbCompactMode_CheckedChanged and SaveUserConfig, so the menu
            // item behaves exactly like clicking the box.
            menuItemCompactMode.Click += (s, e) => cbCompactMode.Checked = !cbCompactMode.Checked;

            var menuItemReset = new ToolStripMenuItem("重置");
            // The menu item is passed on as the sender, so btnReset_Click receives a
            // ToolStripMenuItem rather than a Button.
            menuItemReset.Click += (s, e) => btnReset_Click(s, e);

            var menuItemCountdown = new ToolStripMenuItem("倒计时");
            // The item opens the countdown through the countdown button's handler.
            menuItemCountdown.Click += (s, e) => btnCountdown_Click(s, e);
            lblResult.ContextMenuStrip.Items.AddRange(new ToolStripItem[] { menuItemShowPicker, menuItemCompactMode, menuItemReset, menuItemCountdown });
        }

        /// <summary>
        /// Places every control at fixed pixel positions on a 574 by 367 client area: the result
        /// label at the top, the status row at y=200, checkbox rows at y=230 and y=260, and the
        /// button row at y=300; SuspendLayout and ResumeLayout wrap the changes so layout runs once
        /// at the end.
        /// </summary>
        private void InitializeComponent()
        {
    components = new System.ComponentModel.Container();
    System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
    this.btnStart = new System.Windows.Forms.Button();
    this.btnReset = new System.Windows.Forms.Button();
    this.btnCountdown = new System.Windows.Forms.Button();
    this.btnScoreStats = new System.Windows.Forms.Button();
    this.btnNameManager = new System.Windows.Forms.Button();
    this.cbAllowDuplicate = new ScalableCheckBox();
    this.cbTopMost = new ScalableCheckBox();
    this.cbColorful = new ScalableCheckBox();
    this.lblResult = new System.Windows.Forms.Label();
    this.lblStatus = new System.Windows.Forms.Label();
    this.lblRound = new System.Windows.Forms.Label();
    this.lblRemaining = new System.Windows.Forms.Label();
    this.lblTotal = new System.Windows.Forms.Label();
    this.timer1 = new System.Windows.Forms.Timer(this.components);
    this.cbCompactMode = new ScalableCheckBox();
    this.cbRecordLog = new ScalableCheckBox();
    this.cbSequentialPicking = new ScalableCheckBox();
    this.contextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
    this.menuItemStart = new System.Windows.Forms.ToolStripMenuItem();
    this.menuItemCompact = new System.Windows.Forms.ToolStripMenuItem();
    this.menuItemReset = new System.Windows.Forms.ToolStripMenuItem();
    this.menuItemCountdown = new System.Windows.Forms.ToolStripMenuItem();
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
    this.btnStart.Size = new System.Drawing.Size(100, 40);
    this.btnStart.TabIndex = 0;
    this.btnStart.TabStop = false;
    this.btnStart.Text = "开始点名";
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
    this.btnReset.Location = new System.Drawing.Point(140, 300);
    this.btnReset.Name = "btnReset";
    this.btnReset.Size = new System.Drawing.Size(80, 40);
    this.btnReset.TabIndex = 1;
    this.btnReset.TabStop = false;
    this.btnReset.Text = "重置";
    this.btnReset.UseVisualStyleBackColor = false;
    this.btnReset.Click += new System.EventHandler(this.btnReset_Click);
    // 
    // btnCountdown
    // 
    this.btnCountdown.BackColor = System.Drawing.Color.FromArgb(23, 162, 184);
    this.btnCountdown.FlatAppearance.BorderSize = 0;
    this.btnCountdown.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
    this.btnCountdown.Font = new System.Drawing.Font("微软雅黑", 12F);
    this.btnCountdown.ForeColor = System.Drawing.Color.White;
    this.btnCountdown.Location = new System.Drawing.Point(450, 300);
    this.btnCountdown.Name = "btnCountdown";
    this.btnCountdown.Size = new System.Drawing.Size(80, 40);
    this.btnCountdown.TabIndex = 2;
    this.btnCountdown.TabStop = false;
    this.btnCountdown.Text = "倒计时";
    this.btnCountdown.UseVisualStyleBackColor = false;
    this.btnCountdown.Click += new System.EventHandler(this.btnCountdown_Click);
    // 
    // btnScoreStats
    // 
    this.btnScoreStats.BackColor = System.Drawing.Color.FromArgb(255, 193, 7);
    this.btnScoreStats.FlatAppearance.BorderSize = 0;
    this.btnScoreStats.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
    this.btnScoreStats.Font = new System.Drawing.Font("微软雅黑", 12F);
    this.btnScoreStats.ForeColor = System.Drawing.Color.White;
    this.btnScoreStats.Location = new System.Drawing.Point(340, 300);
    this.btnScoreStats.Name = "btnScoreStats";
    this.btnScoreStats.Size = new System.Drawing.Size(100, 40);
    this.btnScoreStats.TabIndex = 3;
    this.btnScoreStats.TabStop = false;
    this.btnScoreStats.Text = "得分统计";
    this.btnScoreStats.UseVisualStyleBackColor = false;
    this.btnScoreStats.Click += new System.EventHandler(this.btnScoreStats_Click);
    // 
    // btnNameManager
    // 
    this.btnNameManager.BackColor = System.Drawing.Color.FromArgb(147, 129, 183);
    this.btnNameManager.FlatAppearance.BorderSize = 0;
    this.btnNameManager.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
    this.btnNameManager.Font = new System.Drawing.Font("微软雅黑", 12F);
    this.btnNameManager.ForeColor = System.Drawing.Color.White;
    this.btnNameManager.Location = new System.Drawing.Point(230, 300);
    this.btnNameManager.Name = "btnNameManager";
    this.btnNameManager.Size = new System.Drawing.Size(100, 40);
    this.btnNameManager.TabIndex = 11;
    this.btnNameManager.TabStop = false;
    this.btnNameManager.Text = "名单管理";
    this.btnNameManager.UseVisualStyleBackColor = false;
    this.btnNameManager.Click += new System.EventHandler(this.btnNameManager_Click);
    // 
    // cbAllowDuplicate
    // 
    this.cbAllowDuplicate.AutoSize = false;
    this.cbAllowDuplicate.Font = new System.Drawing.Font("微软雅黑", 12F);
    this.cbAllowDuplicate.Location = new System.Drawing.Point(30, 230);
    this.cbAllowDuplicate.Name = "cbAllowDuplicate";
    this.cbAllowDuplicate.Size = new System.Drawing.Size(134, 27);
    this.cbAllowDuplicate.TabIndex = 4;
    this.cbAllowDuplicate.Text = "允许重复抽选";
    this.cbAllowDuplicate.UseVisualStyleBackColor = true;
    // 
    // cbTopMost
    // 
    this.cbTopMost.AutoSize = false;
    this.cbTopMost.Font = new System.Drawing.Font("微软雅黑", 12F);
    this.cbTopMost.Location = new System.Drawing.Point(190, 230);
    this.cbTopMost.Name = "cbTopMost";
    this.cbTopMost.Size = new System.Drawing.Size(100, 27);
    this.cbTopMost.TabIndex = 5;
    this.cbTopMost.Text = "窗口置顶";
    this.cbTopMost.UseVisualStyleBackColor = true;
    this.cbTopMost.CheckedChanged += new System.EventHandler(this.cbTopMost_CheckedChanged);
    // 
    // cbColorful
    // 
    this.cbColorful.AutoSize = false;
    this.cbColorful.Font = new System.Drawing.Font("微软雅黑", 12F);
    this.cbColorful.Location = new System.Drawing.Point(350, 230);
    this.cbColorful.Name = "cbColorful";
    this.cbColorful.Size = new System.Drawing.Size(100, 27);
    this.cbColorful.TabIndex = 6;
    this.cbColorful.Text = "彩色显示";
    this.cbColorful.UseVisualStyleBackColor = true;
    this.cbColorful.CheckedChanged += new System.EventHandler(this.CbColorful_CheckedChanged);
    // 
    // lblResult
    // 
    this.lblResult.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
    this.lblResult.Font = new System.Drawing.Font("微软雅黑", 120F, System.Drawing.FontStyle.Bold);
    this.lblResult.Location = new System.Drawing.Point(5, 5);
    this.lblResult.Name = "lblResult";
    this.lblResult.Size = new System.Drawing.Size(564, 185);
    this.lblResult.TabIndex = 6;
    this.lblResult.Text = "就绪";
    this.lblResult.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
    this.lblResult.MouseClick += new System.Windows.Forms.MouseEventHandler(this.lblResult_MouseClick);
    // 双击时 MouseClick 不带 Clicks == 2，双击由 MouseDoubleClick 送到同一处理方法
    this.lblResult.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.lblResult_MouseClick);
    // 
    // lblStatus
    // 
    this.lblStatus.AutoSize = true;
    this.lblStatus.Font = new System.Drawing.Font("微软雅黑", 12F);
    this.lblStatus.Location = new System.Drawing.Point(30, 200);
    this.lblStatus.Name = "lblStatus";
    this.lblStatus.Size = new System.Drawing.Size(78, 23);
    this.lblStatus.TabIndex = 7;
    this.lblStatus.Text = "公布栏：";
    // 
    // lblRound
    // 
    this.lblRound.AutoSize = false;
    this.lblRound.Font = new System.Drawing.Font("微软雅黑", 12F);
    this.lblRound.Location = new System.Drawing.Point(100, 200);
    this.lblRound.Name = "lblRound";
    this.lblRound.Size = new System.Drawing.Size(150, 23);
    this.lblRound.TabIndex = 8;
    this.lblRound.Text = "已进行轮次：0";
    // 
    // lblRemaining
    // 
    this.lblRemaining.AutoSize = false;
    this.lblRemaining.Font = new System.Drawing.Font("微软雅黑", 12F);
    this.lblRemaining.Location = new System.Drawing.Point(245, 200);
    this.lblRemaining.Name = "lblRemaining";
    this.lblRemaining.Size = new System.Drawing.Size(160, 23);
    this.lblRemaining.TabIndex = 9;
    this.lblRemaining.Text = "剩余人数：0";
    // 
    // lblTotal
    // 
    this.lblTotal.AutoSize = true;
    this.lblTotal.Font = new System.Drawing.Font("微软雅黑", 12F);
    this.lblTotal.Location = new System.Drawing.Point(365, 200);
    this.lblTotal.Name = "lblTotal";
    this.lblTotal.Size = new System.Drawing.Size(88, 23);
    this.lblTotal.TabIndex = 10;
    this.lblTotal.Text = "总人数：0";
    // 
    // timer1
    // 
    this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
    // 
    // cbCompactMode
    // 
    this.cbCompactMode.AutoSize = false;
    this.cbCompactMode.Font = new System.Drawing.Font("微软雅黑", 12F);
    this.cbCompactMode.Location = new System.Drawing.Point(30, 260);
    this.cbCompactMode.Name = "cbCompactMode";
    this.cbCompactMode.Size = new System.Drawing.Size(100, 27);
    this.cbCompactMode.TabIndex = 7;
    this.cbCompactMode.Text = "简洁模式";
    this.cbCompactMode.UseVisualStyleBackColor = true;
    this.cbCompactMode.CheckedChanged += new System.EventHandler(this.cbCompactMode_CheckedChanged);
    // 
    // cbRecordLog
    // 
    this.cbRecordLog.AutoSize = false;
    this.cbRecordLog.Checked = true;
    this.cbRecordLog.CheckState = System.Windows.Forms.CheckState.Checked;
    this.cbRecordLog.Font = new System.Drawing.Font("微软雅黑", 12F);
    this.cbRecordLog.Location = new System.Drawing.Point(190, 260);
    this.cbRecordLog.Name = "cbRecordLog";
    this.cbRecordLog.Size = new System.Drawing.Size(100, 27);
    this.cbRecordLog.TabIndex = 8;
    this.cbRecordLog.Text = "点名记录";
    this.cbRecordLog.UseVisualStyleBackColor = true;
    // 
    // cbSequentialPicking
    // 
    this.cbSequentialPicking.AutoSize = false;
    this.cbSequentialPicking.Font = new System.Drawing.Font("微软雅黑", 12F);
    this.cbSequentialPicking.Location = new System.Drawing.Point(350, 260);
    this.cbSequentialPicking.Name = "cbSequentialPicking";
    this.cbSequentialPicking.Size = new System.Drawing.Size(117, 27);
    this.cbSequentialPicking.TabIndex = 9;
    this.cbSequentialPicking.Text = "按顺序点名";
    this.cbSequentialPicking.UseVisualStyleBackColor = true;
    // 
    // contextMenuStrip1
    // 
    this.contextMenuStrip1.ImageScalingSize = new System.Drawing.Size(20, 20);
    this.contextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
    this.menuItemStart,
    this.menuItemCompact,
    this.menuItemReset,
    this.menuItemCountdown});
    this.contextMenuStrip1.Name = "contextMenuStrip1";
    this.contextMenuStrip1.Size = new System.Drawing.Size(139, 100);
    // 
    // menuItemStart
    // 
    this.menuItemStart.Name = "menuItemStart";
    this.menuItemStart.Size = new System.Drawing.Size(138, 24);
    this.menuItemStart.Text = "开始点名";
    this.menuItemStart.Click += new System.EventHandler(this.menuItemStart_Click);
    // 
    // menuItemCompact
    // 
    this.menuItemCompact.Name = "menuItemCompact";
    this.menuItemCompact.Size = new System.Drawing.Size(138, 24);
    this.menuItemCompact.Text = "简洁模式";
    this.menuItemCompact.Click += new System.EventHandler(this.menuItemCompact_Click);
    // 
    // menuItemReset
    // 
    this.menuItemReset.Name = "menuItemReset";
    this.menuItemReset.Size = new System.Drawing.Size(138, 24);
    this.menuItemReset.Text = "重置";
    this.menuItemReset.Click += new System.EventHandler(this.menuItemReset_Click);
    // 
    // menuItemCountdown
    // 
    this.menuItemCountdown.Name = "menuItemCountdown";
    this.menuItemCountdown.Size = new System.Drawing.Size(138, 24);
    this.menuItemCountdown.Text = "倒计时";
    this.menuItemCountdown.Click += new System.EventHandler(this.menuItemCountdown_Click);
    // 
    // MainForm
    // 
    this.ClientSize = new System.Drawing.Size(574, 367);
    this.Controls.Add(this.cbSequentialPicking);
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
    this.Controls.Add(this.btnNameManager);
    this.Controls.Add(this.btnScoreStats);
    this.Controls.Add(this.btnCountdown);
    this.Controls.Add(this.btnReset);
    this.Controls.Add(this.btnStart);
    this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
    this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
    this.MaximizeBox = true;
    this.Name = "MainForm";
    this.Text = "点名软件（www.picker.example）QQ10000000 V8.6.2";
    this.Load += new System.EventHandler(this.MainForm_Load);
    this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.MainForm_KeyDown);
    this.contextMenuStrip1.ResumeLayout(false);
    this.ResumeLayout(false);
    this.PerformLayout();

        }

        /// <summary>
        /// Unticking resets the text to black at once; ticking recolours the text only while a pick
        /// is running, otherwise the colour changes on the next pick.
        /// </summary>
        private void CbColorful_CheckedChanged(object sender, EventArgs e)
        {
            if (!cbColorful.Checked)
            {
                lblResult.ForeColor = Color.Black;
            }
            else
            {
                if (isPicking)
                {
                    lblResult.ForeColor = GenerateRandomColor();
                }
            }
        }

        /// <summary>
        /// An open countdown window is kept at the same topmost state, so it cannot fall behind a
        /// topmost main window; a disposed window is skipped.
        /// </summary>
        private void cbTopMost_CheckedChanged(object sender, EventArgs e)
        {
            this.TopMost = cbTopMost.Checked;

            // 同步倒计时窗口的置顶状态
            if (countdownForm != null && !countdownForm.IsDisposed)
            {
                countdownForm.TopMost = cbTopMost.Checked;
            }
        }


        private void lblResult_MouseClick(object sender, MouseEventArgs e)
        {
            // This runs on every left click except the double-click (Clicks == 2, sent by
            // MouseDoubleClick) that leaves compact mode, which toggles no picking.
            if (e.Button == MouseButtons.Left && !(e.Clicks == 2 && isCompactMode)) TogglePicking();

            // 仅在简洁模式下左键双击恢复
            if (e.Button == MouseButtons.Left && e.Clicks == 2 && isCompactMode)
            {
                cbCompactMode.Checked = false; // 退出简洁模式
            }
        }

        /// <summary>
        /// KeyCode carries no modifier bits, so most branches ignore Shift and Ctrl. For example,
        /// Shift+S matches countdownStartKey (Keys.S) and starts the countdown. Branches are tried
        /// in the order pick, group pick, countdown start, pause, stop, countdown window, Ctrl+M,
        /// Esc, score, then digits.
        /// </summary>
        private void MainForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == startPickingKey && !e.Handled) // 开始和停止点名
            {
                e.Handled = true; // 拦截事件，防止事件传播
                TogglePicking();
                return;
            }
            
            if (e.KeyCode == groupPickingKey && !e.Handled) // 分组点名
            {
                e.Handled = true; // 拦截事件，防止事件传播
                ToggleGroupPicking();
                return;
            }

            if (e.KeyCode == countdownStartKey && !e.Handled) // 倒计时功能键
            {
                e.Handled = true; // 拦截事件，防止事件传播
                TriggerCountdownStart();
                return;
            }

            if (e.KeyCode == countdownPauseKey && !e.Handled) // 倒计时功能键
            {
                e.Handled = true; // 拦截事件，防止事件传播
                ToggleCountdownPause();
                return;
            }

            if (e.KeyCode == countdownStopKey && !e.Handled) // 倒计时功能键
            {
                e.Handled = true; // 拦截事件，防止事件传播
                StopCountdownViaHotkey();
                return;
            }

            if (e.KeyCode == countdownKey && !e.Handled) // 倒计时
            {
                e.Handled = true; // 拦截事件，防止事件传播
                ShowCountdownWindow();
                return;
            }

            // Ctrl+M toggles compact mode by flipping the checkbox, so the mode change and the
            // config save follow the checkbox's own handlers.
            if (e.Control && e.KeyCode == Keys.M && !e.Handled)
            {
                e.Handled = true; // 拦截事件，防止事件传播
                cbCompactMode.Checked = !cbCompactMode.Checked;
                return;
            }

            // Esc is taken only in compact mode; otherwise it falls through unhandled.
            if (e.KeyCode == Keys.Escape && isCompactMode && !e.Handled) // ESC 退出简洁模式
            {
                e.Handled = true; // 拦截事件，防止事件传播
                cbCompactMode.Checked = false;
                return;
            }

            // 得分加减功能
           if (e.KeyCode == addScoreKey && !e.Alt && !e.Handled) // 为当前学生加分
            {
                e.Handled = true; // 拦截事件，防止事件传播
                // Alt is excluded here, so Alt combined with the add key is left unhandled; the
                // score change goes through ApplyGlobalScoreDelta.
                ApplyGlobalScoreDelta(1);
                return;
            }
            if (e.KeyCode == subScoreKey && !e.Alt && !e.Handled) // 为当前学生减分
            {
                e.Handled = true; // 拦截事件，防止事件传播
                ApplyGlobalScoreDelta(-1);
                return;
            }

            // 数字键输入得分功能 - 两套数字键系统
            
            // 小键盘数字键 (96-105)
            if ((e.KeyCode >= Keys.NumPad0 && e.KeyCode <= Keys.NumPad9) && !e.Handled)
            {
                e.Handled = true; // 拦截事件，防止事件传播
                // Keypad codes run 96 to 105, so NumPad7 (103) minus NumPad0 (96) gives 7;
                // modifiers are not checked on this path.
                HandleNumberInput(e.KeyCode - Keys.NumPad0);
                return;
            }
            
            // 大键盘数字键 (48-57)
            if ((e.KeyCode >= Keys.D0 && e.KeyCode <= Keys.D9) && !e.Control && !e.Alt && !e.Handled)
            {
                // Ctrl and Alt are excluded so those combinations pass through, and
                // countdownPauseKey's default Keys.D (68) lies outside D0 to D9 (48 to 57), so it
                // is not taken as a digit.
                e.Handled = true; // 拦截事件，防止事件传播
                // Keys.D5 (53) minus Keys.D0 (48) passes 5 to HandleNumberInput.
                HandleNumberInput(e.KeyCode - Keys.D0);
                return;
            }
        }

        private void btnStart_Click(object sender, EventArgs e)
        {
            // The button shares TogglePicking with the hotkey, the label click and the context
            // menu, so one call both starts and stops picking.
            TogglePicking();
        }
    }
}
