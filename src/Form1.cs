/*
 * Drives a serial-connected tracker from a Windows Forms pad. Buttons and menu items queue command
 * routines as Action delegates in TaskList, and taskEvent.Fire runs them one at a time through
 * TaskHandler. A routine that expects a reply sets Response, clears RX_Index, writes its command
 * and starts busTimer; serialPort1_DataReceived then collects bytes on the UI thread, parses them
 * by Response, stops the timer and fires the next task. A routine with no reply fires the next
 * task itself. Status replies update TrackerStatus, which the mode buttons read to choose their
 * command and which processStatus turns into indicator lights and status text; busTimer expiring
 * counts as a reply timeout.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Data;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;

namespace Guide_Test
{
    /// <summary>
    /// Holds the controls, the serial port, both timers and the command queue on one form, all used
    /// from the UI thread.
    /// </summary>
    public class Form1 : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;
        private GroupBox groupBox2;
        private SerialPort serialPort1;
        private ComboBox comboBox1;
        private GroupBox groupBox1;
        private GroupBox groupBox4;
        private GroupBox groupBox5;
        private GroupBox groupBox6;
        private MenuStrip menuStrip1;
        private ToolStripMenuItem fileToolStripMenuItem;
        private ToolStripMenuItem exitToolStripMenuItem;
        private ToolStripMenuItem helpToolStripMenuItem;
        private ToolStripMenuItem instructionsToolStripMenuItem;

        private CheckBox cbUseTarget;
        private Button btnConnect;
        private Button Up_PB;
        private Button Down_PB;
        private Button Left_PB;
        private Button Right_PB;
        private Button btnPosition;
        private Button btnDisconnect;
        private Button btnELfaster;
        private Button btnELslower;
        private Button btnAZfaster;
        private Button btnAZslower;
        private Button btnStandby;
        private Button btnGuide;
        private Button btnUtilTrack;
        private Button btnGoTo;
        private Label lblUtil;
        private Label lblGuide;
        private Label lblTrack;
        private Label lblELrate;
        private Label lblAZrate;
        private Label lblElGuideRate;
        private Label lblAzGuideRate;
        private Label label2;
        private Label label1;

        private TextBox tbStatus;
        private TextBox tbDec;
        private TextBox tbRA;
        private TextBox tbVersion;
        private TextBox tbScopePosition;

        /// <summary>
        /// Ticks every 300 ms while enabled; GoTo_Click starts it, and processStatus stops it once
        /// the status is no longer 0x10.
        /// </summary>
        private Timer statusTimer;
        /// <summary>
        /// Reply timeout of 1000 ms, started by each routine that awaits a reply and stopped by the
        /// data handler once that reply is complete.
        /// </summary>
        private Timer busTimer;

        /// <summary>
        /// Number of bytes of the current reply held in Rx_Buffer, and so the offset where the next
        /// Read writes.
        /// </summary>
        int RX_Index = 0;

        /// <summary>
        /// Last rates reported by the tracker; 120 matches guideValues[7], the starting index
        /// below.
        /// </summary>
        byte guideRateAZ = 120;
        byte guideRateEL = 120;

        /// <summary>
        /// Upper nibble of the last status byte. It starts at 128, which processStatus treats as
        /// utility mode, so before any status arrives the buttons act as if the tracker were in
        /// utility.
        /// </summary>
        byte TrackerStatus = 128;

        /// <summary>
        /// The twelve selectable guide rates, shown as arc-sec per second; AZindex and ELindex
        /// point into it and the Faster and Slower handlers keep them within 0 to 11.
        /// </summary>
        byte[] guideValues = new byte[] { 10, 20, 30, 40, 50, 60, 90, 120, 150, 180, 210, 240 };

        /// <summary>
        /// Receive buffer for one reply; the longest awaited reply is the 16-byte position report.
        /// </summary>
        byte[] Rx_Buffer = new byte[32];
        /// <summary>
        /// Scratch buffer for binary commands; uploadCoords replaces it with the 18-byte coordinate
        /// array, which still leaves room for the four-byte rate command.
        /// </summary>
        byte[] Tx_Buffer = new byte[32];

        /// <summary>
        /// Coordinate command built by GoTo_Click and written by uploadCoords.
        /// </summary>
        string L99string = string.Empty;
        string[] CommPortNames = new string[32];
        string[] CurrentPorts = new string[32];

        /// <summary>
        /// Index into guideValues of the rate each axis is set to; rate_update resynchronises both
        /// from the tracker's reply.
        /// </summary>
        int AZindex = 7;
        int ELindex = 7;

        /// <summary>
        /// Background colours that make the three mode labels act as indicator lights.
        /// </summary>
        Color LEDon = Color.FromArgb(255, 255, 96, 96);
        Color LEDoff = Color.FromArgb(255, 240, 240, 240);

        /// <summary>
        /// FIFO queue of command routines; TaskHandler removes and runs the front entry each time
        /// taskEvent fires.
        /// </summary>
        private List<Action> TaskList;
        /// <summary>
        /// Most recently started routine, kept so busTimer_Tick can tell which request timed out.
        /// </summary>
        private Action currentTask;
        /// <summary>
        /// Delegate equality compares method and target, so this matches any getVersion entry later
        /// queued and started.
        /// </summary>
        private Action taskGetVersion;

        private TaskEvent taskEvent = new TaskEvent();

        /// <summary>
        /// Selects how serialPort1_DataReceived parses incoming bytes; None means no reply is
        /// awaited, and any arrival is then reported as unexpected.
        /// </summary>
        private enum RespEnum : int
        {
            None,
            Ack,
            Stat,
            Pos,
            Ver,
            Rates
        }        
        /// <summary>
        /// TaskHandler resets this to None before each routine, and a routine that awaits a reply
        /// sets its kind before writing.
        /// </summary>
        RespEnum Response = RespEnum.None;

        public Form1()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) { components.Dispose(); }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(Form1));
            this.Up_PB = new System.Windows.Forms.Button();
            this.Down_PB = new System.Windows.Forms.Button();
            this.Left_PB = new System.Windows.Forms.Button();
            this.Right_PB = new System.Windows.Forms.Button();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.btnStandby = new System.Windows.Forms.Button();
            this.btnGuide = new System.Windows.Forms.Button();
            this.btnUtilTrack = new System.Windows.Forms.Button();
            this.btnGoTo = new System.Windows.Forms.Button();
            this.lblUtil = new System.Windows.Forms.Label();
            this.lblGuide = new System.Windows.Forms.Label();
            this.lblTrack = new System.Windows.Forms.Label();
            this.tbStatus = new System.Windows.Forms.TextBox();
            this.serialPort1 = new System.IO.Ports.SerialPort(this.components);
            this.comboBox1 = new System.Windows.Forms.ComboBox();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.tbScopePosition = new System.Windows.Forms.TextBox();
            this.btnPosition = new System.Windows.Forms.Button();
            this.menuStrip1 = new System.Windows.Forms.MenuStrip();
            this.fileToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.exitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.helpToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.instructionsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.btnConnect = new System.Windows.Forms.Button();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.cbUseTarget = new System.Windows.Forms.CheckBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.tbDec = new System.Windows.Forms.TextBox();
            this.tbRA = new System.Windows.Forms.TextBox();
            this.groupBox5 = new System.Windows.Forms.GroupBox();
            this.tbVersion = new System.Windows.Forms.TextBox();
            this.btnDisconnect = new System.Windows.Forms.Button();
            this.lblElGuideRate = new System.Windows.Forms.Label();
            this.lblAzGuideRate = new System.Windows.Forms.Label();
            this.btnELfaster = new System.Windows.Forms.Button();
            this.btnELslower = new System.Windows.Forms.Button();
            this.btnAZfaster = new System.Windows.Forms.Button();
            this.btnAZslower = new System.Windows.Forms.Button();
            this.lblELrate = new System.Windows.Forms.Label();
            this.lblAZrate = new System.Windows.Forms.Label();
            this.groupBox6 = new System.Windows.Forms.GroupBox();
            this.statusTimer = new System.Windows.Forms.Timer(this.components);
            this.busTimer = new System.Windows.Forms.Timer(this.components);
            this.groupBox2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.menuStrip1.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.groupBox5.SuspendLayout();
            this.groupBox6.SuspendLayout();
            this.SuspendLayout();
            // 
            // Up_PB
            // 
            this.Up_PB.BackColor = System.Drawing.Color.Silver;
            this.Up_PB.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Up_PB.Location = new System.Drawing.Point(143, 87);
            this.Up_PB.Name = "Up_PB";
            this.Up_PB.Size = new System.Drawing.Size(75, 60);
            this.Up_PB.TabIndex = 6;
            this.Up_PB.Text = "UP";
            this.Up_PB.UseVisualStyleBackColor = false;
            this.Up_PB.MouseDown += new System.Windows.Forms.MouseEventHandler(this.Up_PB_MouseDown);
            this.Up_PB.MouseUp += new System.Windows.Forms.MouseEventHandler(this.ArrowBtnRelease);
            // 
            // Down_PB
            // 
            this.Down_PB.BackColor = System.Drawing.Color.Silver;
            this.Down_PB.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Down_PB.Location = new System.Drawing.Point(143, 223);
            this.Down_PB.Name = "Down_PB";
            this.Down_PB.Size = new System.Drawing.Size(75, 60);
            this.Down_PB.TabIndex = 9;
            this.Down_PB.Text = "DOWN";
            this.Down_PB.UseVisualStyleBackColor = false;
            this.Down_PB.MouseDown += new System.Windows.Forms.MouseEventHandler(this.Down_PB_MouseDown);
            this.Down_PB.MouseUp += new System.Windows.Forms.MouseEventHandler(this.ArrowBtnRelease);
            // 
            // Left_PB
            // 
            this.Left_PB.BackColor = System.Drawing.Color.Silver;
            this.Left_PB.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Left_PB.Location = new System.Drawing.Point(60, 154);
            this.Left_PB.Name = "Left_PB";
            this.Left_PB.Size = new System.Drawing.Size(75, 60);
            this.Left_PB.TabIndex = 10;
            this.Left_PB.Text = "LEFT";
            this.Left_PB.UseVisualStyleBackColor = false;
            this.Left_PB.MouseDown += new System.Windows.Forms.MouseEventHandler(this.Left_PB_MouseDown);
            this.Left_PB.MouseUp += new System.Windows.Forms.MouseEventHandler(this.ArrowBtnRelease);
            // 
            // Right_PB
            // 
            this.Right_PB.BackColor = System.Drawing.Color.Silver;
            this.Right_PB.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Right_PB.Location = new System.Drawing.Point(223, 154);
            this.Right_PB.Name = "Right_PB";
            this.Right_PB.Size = new System.Drawing.Size(75, 60);
            this.Right_PB.TabIndex = 11;
            this.Right_PB.Text = "RIGHT";
            this.Right_PB.UseVisualStyleBackColor = false;
            this.Right_PB.MouseDown += new System.Windows.Forms.MouseEventHandler(this.Right_PB_MouseDown);
            this.Right_PB.MouseUp += new System.Windows.Forms.MouseEventHandler(this.ArrowBtnRelease);
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.btnStandby);
            this.groupBox2.Controls.Add(this.btnGuide);
            this.groupBox2.Controls.Add(this.btnUtilTrack);
            this.groupBox2.Controls.Add(this.btnGoTo);
            this.groupBox2.Controls.Add(this.lblUtil);
            this.groupBox2.Controls.Add(this.lblGuide);
            this.groupBox2.Controls.Add(this.lblTrack);
            this.groupBox2.Controls.Add(this.tbStatus);
            this.groupBox2.Controls.Add(this.Right_PB);
            this.groupBox2.Controls.Add(this.Left_PB);
            this.groupBox2.Controls.Add(this.Down_PB);
            this.groupBox2.Controls.Add(this.Up_PB);
            this.groupBox2.Location = new System.Drawing.Point(32, 40);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(366, 525);
            this.groupBox2.TabIndex = 20;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Tracker Pad";
            // 
            // btnStandby
            // 
            this.btnStandby.BackColor = System.Drawing.Color.Silver;
            this.btnStandby.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnStandby.Location = new System.Drawing.Point(210, 385);
            this.btnStandby.Name = "btnStandby";
            this.btnStandby.Size = new System.Drawing.Size(75, 60);
            this.btnStandby.TabIndex = 31;
            this.btnStandby.Text = "STBY";
            this.btnStandby.UseVisualStyleBackColor = false;
            this.btnStandby.Click += new System.EventHandler(this.Standby_Click);
            // 
            // btnGuide
            // 
            this.btnGuide.BackColor = System.Drawing.Color.Silver;
            this.btnGuide.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnGuide.Location = new System.Drawing.Point(75, 385);
            this.btnGuide.Name = "btnGuide";
            this.btnGuide.Size = new System.Drawing.Size(75, 60);
            this.btnGuide.TabIndex = 30;
            this.btnGuide.Text = "GUIDE";
            this.btnGuide.UseVisualStyleBackColor = false;
            this.btnGuide.Click += new System.EventHandler(this.Guide_Click);
            // 
            // btnUtilTrack
            // 
            this.btnUtilTrack.BackColor = System.Drawing.Color.Silver;
            this.btnUtilTrack.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnUtilTrack.Location = new System.Drawing.Point(210, 312);
            this.btnUtilTrack.Name = "btnUtilTrack";
            this.btnUtilTrack.Size = new System.Drawing.Size(75, 60);
            this.btnUtilTrack.TabIndex = 29;
            this.btnUtilTrack.Text = "UTIL /\r\nTRACK";
            this.btnUtilTrack.UseVisualStyleBackColor = false;
            this.btnUtilTrack.Click += new System.EventHandler(this.UtilTrack_Click);
            // 
            // btnGoTo
            // 
            this.btnGoTo.BackColor = System.Drawing.Color.Silver;
            this.btnGoTo.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnGoTo.Location = new System.Drawing.Point(75, 312);
            this.btnGoTo.Name = "btnGoTo";
            this.btnGoTo.Size = new System.Drawing.Size(75, 60);
            this.btnGoTo.TabIndex = 28;
            this.btnGoTo.Text = "GOTO";
            this.btnGoTo.UseVisualStyleBackColor = false;
            this.btnGoTo.Click += new System.EventHandler(this.GoTo_Click);
            // 
            // lblUtil
            // 
            this.lblUtil.AutoSize = true;
            this.lblUtil.BackColor = System.Drawing.Color.LightGray;
            this.lblUtil.Font = new System.Drawing.Font("Verdana", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblUtil.Location = new System.Drawing.Point(243, 41);
            this.lblUtil.Name = "lblUtil";
            this.lblUtil.Size = new System.Drawing.Size(69, 23);
            this.lblUtil.TabIndex = 27;
            this.lblUtil.Text = " UTIL ";
            // 
            // lblGuide
            // 
            this.lblGuide.AutoSize = true;
            this.lblGuide.BackColor = System.Drawing.Color.LightGray;
            this.lblGuide.Font = new System.Drawing.Font("Verdana", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblGuide.Location = new System.Drawing.Point(145, 41);
            this.lblGuide.Name = "lblGuide";
            this.lblGuide.Size = new System.Drawing.Size(74, 23);
            this.lblGuide.TabIndex = 26;
            this.lblGuide.Text = "GUIDE";
            // 
            // lblTrack
            // 
            this.lblTrack.AutoSize = true;
            this.lblTrack.BackColor = System.Drawing.Color.LightGray;
            this.lblTrack.Font = new System.Drawing.Font("Verdana", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblTrack.Location = new System.Drawing.Point(51, 41);
            this.lblTrack.Name = "lblTrack";
            this.lblTrack.Size = new System.Drawing.Size(74, 23);
            this.lblTrack.TabIndex = 25;
            this.lblTrack.Text = "TRACK";
            // 
            // tbStatus
            // 
            this.tbStatus.Font = new System.Drawing.Font("Verdana", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbStatus.Location = new System.Drawing.Point(43, 475);
            this.tbStatus.Name = "tbStatus";
            this.tbStatus.ReadOnly = true;
            this.tbStatus.Size = new System.Drawing.Size(287, 31);
            this.tbStatus.TabIndex = 24;
            // 
            // serialPort1
            // 
            this.serialPort1.ReadTimeout = 2000;
            this.serialPort1.StopBits = System.IO.Ports.StopBits.Two;
            this.serialPort1.DataReceived += new System.IO.Ports.SerialDataReceivedEventHandler(this.serialPort1_DataReceived);
            // 
            // comboBox1
            // 
            this.comboBox1.Font = new System.Drawing.Font("Tahoma", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.comboBox1.Location = new System.Drawing.Point(36, 30);
            this.comboBox1.Name = "comboBox1";
            this.comboBox1.Size = new System.Drawing.Size(163, 31);
            this.comboBox1.TabIndex = 5;
            this.comboBox1.MouseEnter += new System.EventHandler(this.comboBox1_MouseEnter);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.tbScopePosition);
            this.groupBox1.Controls.Add(this.btnPosition);
            this.groupBox1.Location = new System.Drawing.Point(421, 235);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(333, 118);
            this.groupBox1.TabIndex = 21;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Sky Commander";
            // 
            // tbScopePosition
            // 
            this.tbScopePosition.Font = new System.Drawing.Font("Verdana", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbScopePosition.Location = new System.Drawing.Point(30, 70);
            this.tbScopePosition.Name = "tbScopePosition";
            this.tbScopePosition.ReadOnly = true;
            this.tbScopePosition.Size = new System.Drawing.Size(275, 31);
            this.tbScopePosition.TabIndex = 1;
            // 
            // btnPosition
            // 
            this.btnPosition.BackColor = System.Drawing.Color.Tan;
            this.btnPosition.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnPosition.Location = new System.Drawing.Point(30, 25);
            this.btnPosition.Name = "btnPosition";
            this.btnPosition.Size = new System.Drawing.Size(149, 35);
            this.btnPosition.TabIndex = 0;
            this.btnPosition.Text = "Scope Position";
            this.btnPosition.UseVisualStyleBackColor = false;
            this.btnPosition.Click += new System.EventHandler(this.getPos_Click);
            // 
            // menuStrip1
            // 
            this.menuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.fileToolStripMenuItem,
            this.helpToolStripMenuItem});
            this.menuStrip1.Location = new System.Drawing.Point(0, 0);
            this.menuStrip1.Name = "menuStrip1";
            this.menuStrip1.Size = new System.Drawing.Size(784, 24);
            this.menuStrip1.TabIndex = 22;
            this.menuStrip1.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new System.Drawing.Size(37, 20);
            this.fileToolStripMenuItem.Text = "File";
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new System.Drawing.Size(93, 22);
            this.exitToolStripMenuItem.Text = "Exit";
            this.exitToolStripMenuItem.Click += new System.EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.instructionsToolStripMenuItem});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new System.Drawing.Size(44, 20);
            this.helpToolStripMenuItem.Text = "Help";
            // 
            // instructionsToolStripMenuItem
            // 
            this.instructionsToolStripMenuItem.Name = "instructionsToolStripMenuItem";
            this.instructionsToolStripMenuItem.Size = new System.Drawing.Size(136, 22);
            this.instructionsToolStripMenuItem.Text = "Instructions";
            this.instructionsToolStripMenuItem.Click += new System.EventHandler(this.instructionsToolStripMenuItem_Click);
            // 
            // btnConnect
            // 
            this.btnConnect.BackColor = System.Drawing.Color.Tan;
            this.btnConnect.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnConnect.Location = new System.Drawing.Point(36, 78);
            this.btnConnect.Name = "btnConnect";
            this.btnConnect.Size = new System.Drawing.Size(119, 35);
            this.btnConnect.TabIndex = 23;
            this.btnConnect.Text = "Connect";
            this.btnConnect.UseVisualStyleBackColor = false;
            this.btnConnect.Click += new System.EventHandler(this.btnConnect_Click);
            // 
            // groupBox4
            // 
            this.groupBox4.Controls.Add(this.cbUseTarget);
            this.groupBox4.Controls.Add(this.label2);
            this.groupBox4.Controls.Add(this.label1);
            this.groupBox4.Controls.Add(this.tbDec);
            this.groupBox4.Controls.Add(this.tbRA);
            this.groupBox4.Location = new System.Drawing.Point(421, 368);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(333, 197);
            this.groupBox4.TabIndex = 24;
            this.groupBox4.TabStop = false;
            this.groupBox4.Text = "Target Object";
            // 
            // cbUseTarget
            // 
            this.cbUseTarget.AutoSize = true;
            this.cbUseTarget.Font = new System.Drawing.Font("Verdana", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cbUseTarget.Location = new System.Drawing.Point(27, 25);
            this.cbUseTarget.Name = "cbUseTarget";
            this.cbUseTarget.Size = new System.Drawing.Size(162, 27);
            this.cbUseTarget.TabIndex = 4;
            this.cbUseTarget.Text = "Use for Go-To";
            this.cbUseTarget.UseVisualStyleBackColor = true;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Verdana", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(33, 121);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(112, 23);
            this.label2.TabIndex = 3;
            this.label2.Text = "Target Dec";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.BackColor = System.Drawing.Color.LightSteelBlue;
            this.label1.Font = new System.Drawing.Font("Tahoma", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(33, 59);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(94, 23);
            this.label1.TabIndex = 2;
            this.label1.Text = "Target RA";
            // 
            // tbDec
            // 
            this.tbDec.Font = new System.Drawing.Font("Verdana", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbDec.Location = new System.Drawing.Point(26, 147);
            this.tbDec.Name = "tbDec";
            this.tbDec.Size = new System.Drawing.Size(186, 31);
            this.tbDec.TabIndex = 1;
            // 
            // tbRA
            // 
            this.tbRA.Font = new System.Drawing.Font("Verdana", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbRA.Location = new System.Drawing.Point(26, 86);
            this.tbRA.Name = "tbRA";
            this.tbRA.Size = new System.Drawing.Size(186, 31);
            this.tbRA.TabIndex = 0;
            // 
            // groupBox5
            // 
            this.groupBox5.Controls.Add(this.tbVersion);
            this.groupBox5.Controls.Add(this.btnDisconnect);
            this.groupBox5.Controls.Add(this.comboBox1);
            this.groupBox5.Controls.Add(this.btnConnect);
            this.groupBox5.Location = new System.Drawing.Point(421, 40);
            this.groupBox5.Name = "groupBox5";
            this.groupBox5.Size = new System.Drawing.Size(333, 179);
            this.groupBox5.TabIndex = 25;
            this.groupBox5.TabStop = false;
            this.groupBox5.Text = "Serial Connection";
            // 
            // tbVersion
            // 
            this.tbVersion.Font = new System.Drawing.Font("Verdana", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tbVersion.Location = new System.Drawing.Point(37, 130);
            this.tbVersion.Name = "tbVersion";
            this.tbVersion.ReadOnly = true;
            this.tbVersion.Size = new System.Drawing.Size(236, 31);
            this.tbVersion.TabIndex = 25;
            // 
            // btnDisconnect
            // 
            this.btnDisconnect.BackColor = System.Drawing.Color.Tan;
            this.btnDisconnect.Enabled = false;
            this.btnDisconnect.Font = new System.Drawing.Font("Tahoma", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnDisconnect.Location = new System.Drawing.Point(161, 78);
            this.btnDisconnect.Name = "btnDisconnect";
            this.btnDisconnect.Size = new System.Drawing.Size(112, 35);
            this.btnDisconnect.TabIndex = 24;
            this.btnDisconnect.Text = "Disconnect";
            this.btnDisconnect.UseVisualStyleBackColor = false;
            this.btnDisconnect.Click += new System.EventHandler(this.btnDisconnect_Click);
            // 
            // lblElGuideRate
            // 
            this.lblElGuideRate.AutoSize = true;
            this.lblElGuideRate.Font = new System.Drawing.Font("Verdana", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblElGuideRate.Location = new System.Drawing.Point(55, 26);
            this.lblElGuideRate.Name = "lblElGuideRate";
            this.lblElGuideRate.Size = new System.Drawing.Size(190, 18);
            this.lblElGuideRate.TabIndex = 26;
            this.lblElGuideRate.Text = "Elevation Guide Rate";
            // 
            // lblAzGuideRate
            // 
            this.lblAzGuideRate.AutoSize = true;
            this.lblAzGuideRate.Font = new System.Drawing.Font("Verdana", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblAzGuideRate.Location = new System.Drawing.Point(423, 26);
            this.lblAzGuideRate.Name = "lblAzGuideRate";
            this.lblAzGuideRate.Size = new System.Drawing.Size(181, 18);
            this.lblAzGuideRate.TabIndex = 27;
            this.lblAzGuideRate.Text = "Azimuth Guide Rate";
            // 
            // btnELfaster
            // 
            this.btnELfaster.BackColor = System.Drawing.Color.Silver;
            this.btnELfaster.Font = new System.Drawing.Font("Verdana", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnELfaster.Location = new System.Drawing.Point(55, 51);
            this.btnELfaster.Name = "btnELfaster";
            this.btnELfaster.Size = new System.Drawing.Size(80, 32);
            this.btnELfaster.TabIndex = 28;
            this.btnELfaster.Text = "Faster";
            this.btnELfaster.UseVisualStyleBackColor = false;
            this.btnELfaster.Click += new System.EventHandler(this.btnELfaster_Click);
            // 
            // btnELslower
            // 
            this.btnELslower.BackColor = System.Drawing.Color.Silver;
            this.btnELslower.Font = new System.Drawing.Font("Verdana", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnELslower.Location = new System.Drawing.Point(55, 89);
            this.btnELslower.Name = "btnELslower";
            this.btnELslower.Size = new System.Drawing.Size(80, 32);
            this.btnELslower.TabIndex = 29;
            this.btnELslower.Text = "Slower";
            this.btnELslower.UseVisualStyleBackColor = false;
            this.btnELslower.Click += new System.EventHandler(this.btnELslower_Click);
            // 
            // btnAZfaster
            // 
            this.btnAZfaster.BackColor = System.Drawing.Color.Silver;
            this.btnAZfaster.Font = new System.Drawing.Font("Verdana", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnAZfaster.Location = new System.Drawing.Point(426, 56);
            this.btnAZfaster.Name = "btnAZfaster";
            this.btnAZfaster.Size = new System.Drawing.Size(80, 32);
            this.btnAZfaster.TabIndex = 30;
            this.btnAZfaster.Text = "Faster";
            this.btnAZfaster.UseVisualStyleBackColor = false;
            this.btnAZfaster.Click += new System.EventHandler(this.btnAZfaster_Click);
            // 
            // btnAZslower
            // 
            this.btnAZslower.BackColor = System.Drawing.Color.Silver;
            this.btnAZslower.Font = new System.Drawing.Font("Verdana", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnAZslower.Location = new System.Drawing.Point(426, 94);
            this.btnAZslower.Name = "btnAZslower";
            this.btnAZslower.Size = new System.Drawing.Size(80, 32);
            this.btnAZslower.TabIndex = 31;
            this.btnAZslower.Text = "Slower";
            this.btnAZslower.UseVisualStyleBackColor = false;
            this.btnAZslower.Click += new System.EventHandler(this.btnAZslower_Click);
            // 
            // lblELrate
            // 
            this.lblELrate.AutoSize = true;
            this.lblELrate.Font = new System.Drawing.Font("Verdana", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblELrate.Location = new System.Drawing.Point(149, 79);
            this.lblELrate.Name = "lblELrate";
            this.lblELrate.Size = new System.Drawing.Size(50, 18);
            this.lblELrate.TabIndex = 32;
            this.lblELrate.Text = "Rate";
            // 
            // lblAZrate
            // 
            this.lblAZrate.AutoSize = true;
            this.lblAZrate.Font = new System.Drawing.Font("Verdana", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblAZrate.Location = new System.Drawing.Point(525, 84);
            this.lblAZrate.Name = "lblAZrate";
            this.lblAZrate.Size = new System.Drawing.Size(50, 18);
            this.lblAZrate.TabIndex = 33;
            this.lblAZrate.Text = "Rate";
            // 
            // groupBox6
            // 
            this.groupBox6.Controls.Add(this.btnAZfaster);
            this.groupBox6.Controls.Add(this.lblAZrate);
            this.groupBox6.Controls.Add(this.lblElGuideRate);
            this.groupBox6.Controls.Add(this.lblELrate);
            this.groupBox6.Controls.Add(this.lblAzGuideRate);
            this.groupBox6.Controls.Add(this.btnAZslower);
            this.groupBox6.Controls.Add(this.btnELfaster);
            this.groupBox6.Controls.Add(this.btnELslower);
            this.groupBox6.Location = new System.Drawing.Point(32, 590);
            this.groupBox6.Name = "groupBox6";
            this.groupBox6.Size = new System.Drawing.Size(722, 149);
            this.groupBox6.TabIndex = 34;
            this.groupBox6.TabStop = false;
            this.groupBox6.Text = "Guide Rates";
            // 
            // statusTimer
            // 
            this.statusTimer.Interval = 300;
            this.statusTimer.Tick += new System.EventHandler(this.statusTimer_Tick);
            // 
            // busTimer
            // 
            this.busTimer.Interval = 1000;
            this.busTimer.Tick += new System.EventHandler(this.busTimer_Tick);
            // 
            // Form1
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.BackColor = System.Drawing.Color.LightSteelBlue;
            this.ClientSize = new System.Drawing.Size(784, 757);
            this.Controls.Add(this.groupBox6);
            this.Controls.Add(this.groupBox5);
            this.Controls.Add(this.groupBox4);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.menuStrip1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MainMenuStrip = this.menuStrip1;
            this.MaximizeBox = false;
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Sky Tracker Control Pad V2.0";
            this.Load += new System.EventHandler(this.Form1_Load);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.menuStrip1.ResumeLayout(false);
            this.menuStrip1.PerformLayout();
            this.groupBox4.ResumeLayout(false);
            this.groupBox4.PerformLayout();
            this.groupBox5.ResumeLayout(false);
            this.groupBox5.PerformLayout();
            this.groupBox6.ResumeLayout(false);
            this.groupBox6.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.Run(new Form1());
        }

        private void Form1_Load(object sender, EventArgs e)
        {
            // TaskList is created here, so no handler can queue work before Load has run.
            populateCOMports();

            TaskList = new List<Action>();

            // Task event handling
            taskEvent.fired += new TaskEventHandler(TaskHandler);

            lblTrack.BackColor = LEDoff;
            lblGuide.BackColor = LEDoff;
            lblUtil.BackColor = LEDoff;

            tbVersion.Text = " Not Connected";

            // Stored once so busTimer_Tick can recognise a version request by delegate equality.
            taskGetVersion = getVersion;

        }

        /////////    BUTTON COMMANDS  ////////////////////
        private void GoTo_Click(object sender, EventArgs e)
        {
            if (!serialPort1.IsOpen)
            {
                ConnectionError();
                return;
            }

            // Status 0 and 32 are tracking and tracking with guide rate in processStatus; a go-to
            // is queued only in those states.
            if (TrackerStatus == 0 || TrackerStatus == 32)
            {
                if (cbUseTarget.Checked)
                {
                    double ra, dec;
                    try
                    {
                        ra = Convert.ToDouble(tbRA.Text);
                        dec = Convert.ToDouble(tbDec.Text);
                    }
                    catch
                    {
                        MessageBox.Show("RA or Dec incorrectly formatted.");
                        return;
                    }

                    // The accepted ranges keep each magnitude under 100, so after F3 formatting
                    // each field is at most six characters, such as 23.999 or 89.999.
                    if (ra < 0 || ra >= 24)
                    {
                        MessageBox.Show("RA out of range.");
                        return;
                    }

                    if (dec <= -90 || dec >= 90)
                    {
                        MessageBox.Show("Declination out of range.");
                        return;
                    }

                    // coordinates are valid
                    // Build L99 command string

                    //build the target coordinate string
                    string raString = ra.ToString("F3");
                    string dString = dec.ToString("F3");

                    //add leading zeros
                    if (raString.Length <= 5)
                    {
                        // A one-digit value is five characters long, so 9.125 becomes 09.125;
                        // two-digit values are already six long and skip this.
                        while (raString.Length < 6) { raString = "0" + raString; }
                    }

                    // The minus sign is removed before padding so the zero lands between sign and
                    // digits; the sign is put back below.
                    if (dec < 0)
                        dString = dString.Substring(1);

                    if (dString.Length <= 5)
                    {
                        while (dString.Length < 6) { dString = "0" + dString; }
                    }

                    // A sign is always written, with + for zero and positive values, so the Dec
                    // field is always seven characters.
                    if (dec < 0)
                        dString = "-" + dString;
                    else
                        dString = "+" + dString;

                    // Always 18 characters: "L99 ", a 6-digit RA field, a space, a sign and a
                    // 6-digit Dec field. RA 5.5 and Dec -7.25 give "L99 05.500 -07.250".
                    // uploadCoords writes exactly 18 bytes of it.
                    L99string = "L99 " + raString + " " + dString;

                    // The three steps run in this order because the upload starts only when the
                    // acquire acknowledgement fires the queue, and the go-to only when the upload
                    // acknowledgement does.
                    TaskList.Add(aquireBus);
                    TaskList.Add(uploadCoords);
                    TaskList.Add(com_GoTo);

                    taskEvent.Fire();

                }
                else
                {
                    TaskList.Add(com_GoTo);
                    taskEvent.Fire();
                }
                 // Started after Fire: a processStatus run inside that Fire on the previous,
                 // non-slewing status would otherwise switch it straight off.
                 statusTimer.Enabled = true;
                
            }
            else if (TrackerStatus == 16 || TrackerStatus == 64)
            {
                // In slew (16) or standby (64) this queues utility mode and a status read; for 64
                // the message below is shown as well.
                TaskList.Add(setUtility);
                TaskList.Add(getStatus);
                taskEvent.Fire();
            }

            if (TrackerStatus == 128 || TrackerStatus == 64) { MessageBox.Show(" You must be in TRACKING mode to perform\n a GO-TO."); }

        }

        private void UtilTrack_Click(object sender, EventArgs e)
        {
            if (!serialPort1.IsOpen)
            {
                ConnectionError();
                return;
            }

            // Acts as a toggle: utility (128) goes to tracking and any other state goes to
            // utility; the status read that follows refreshes the lights.
            if (TrackerStatus == 128)
                TaskList.Add(setTrack);
            else
                TaskList.Add(setUtility);

            TaskList.Add(getStatus);
            taskEvent.Fire();
        }

        private void Guide_Click(object sender, EventArgs e)
        {
            // Only tracking, slewing and guide states act; any other state, including the initial
            // 128 before connecting, does nothing and shows no message.
            if (TrackerStatus == 0 || TrackerStatus == 16 || TrackerStatus == 32)
            {
                if (!serialPort1.IsOpen)
                {
                    ConnectionError();
                    return;
                }

                // Tracking switches guide on, guide (32) returns to tracking, and a slew (16) is
                // cut to utility.
                if (TrackerStatus == 0)
                    TaskList.Add(setGuide);
                else if (TrackerStatus == 16)
                    TaskList.Add(setUtility);
                else
                    TaskList.Add(setTrack);

                TaskList.Add(getStatus);
                taskEvent.Fire();

            }

        }

        private void Standby_Click(object sender, EventArgs e)
        {
            if (!serialPort1.IsOpen)
            {
                ConnectionError();
                return;
            }

            // Tracking or utility go to standby, standby returns to tracking, and slewing or guide
            // go to utility.
            if (TrackerStatus == 0 || TrackerStatus == 128)
                TaskList.Add(setStandby);
            else if (TrackerStatus == 64)
                TaskList.Add(setTrack);
            else
                TaskList.Add(setUtility);

            TaskList.Add(getStatus);
            taskEvent.Fire();
        }

        private void getPos_Click(object sender, EventArgs e)
        {
            if (!serialPort1.IsOpen)
            {
                ConnectionError();
                return;
            }

            // Position reads are refused while the status is 16.
            if (TrackerStatus == 16)
            {
                MessageBox.Show("Cannot Read Position While Slewing");
                return;
            }

            // getPosition runs only after the acknowledgement for the bus request fires the queue.
            TaskList.Add(aquireBus);
            TaskList.Add(getPosition);
            taskEvent.Fire();
        }

        private void btnELfaster_Click(object sender, EventArgs e)
        {
            // Moves one entry up guideValues, capped at index 11; putGuideRates writes the new
            // pair and getGuideRates reads it back, and that reply both redraws the labels and
            // resets the indexes.
            if (serialPort1.IsOpen && ELindex < 11)
                {
                ELindex++;
                TaskList.Add(putGuideRates);
                TaskList.Add(getGuideRates);
                taskEvent.Fire();
            }
        }

        private void btnELslower_Click(object sender, EventArgs e)
        {
            
            // Writes the rate command directly rather than through the queue: the two rates
            // followed by 0x6B in one four-byte write, with Response set so the two-byte reply
            // reaches rate_update. The reply still calls taskEvent.Fire, which runs any queued
            // routine.
            if (serialPort1.IsOpen && ELindex > 0)
            {
                ELindex--;
                Tx_Buffer[0] = (byte)'K';
                Tx_Buffer[1] = guideValues[AZindex];
                Tx_Buffer[2] = guideValues[ELindex];
                Tx_Buffer[3] = 0x6B;
                RX_Index = 0;       // clear the receive index
                Response = RespEnum.Rates;
                serialPort1.Write(Tx_Buffer,0,4);
                busTimer.Enabled = true;
            }
        }

        private void btnAZfaster_Click(object sender, EventArgs e)
        {
            // Same four-byte write as btnELslower_Click, moving the azimuth index up by one with
            // 11 as the cap.
            if (serialPort1.IsOpen && AZindex < 11)
            {
                AZindex++;
                Tx_Buffer[0] = (byte)'K';
                Tx_Buffer[1] = guideValues[AZindex];
                Tx_Buffer[2] = guideValues[ELindex];
                Tx_Buffer[3] = 0x6B;
                RX_Index = 0;       // clear the receive index
                Response = RespEnum.Rates;
                serialPort1.Write(Tx_Buffer, 0, 4);
                busTimer.Enabled = true;
            }
        }

        private void btnAZslower_Click(object sender, EventArgs e)
        {
            // Same four-byte write, moving the azimuth index down by one with 0 as the floor.
            if (serialPort1.IsOpen && AZindex > 0)
            {
                AZindex--;
                Tx_Buffer[0] = (byte)'K';
                Tx_Buffer[1] = guideValues[AZindex];
                Tx_Buffer[2] = guideValues[ELindex];
                Tx_Buffer[3] = 0x6B;
                RX_Index = 0;       // clear the receive index
                Response = RespEnum.Rates;
                serialPort1.Write(Tx_Buffer, 0, 4);
                busTimer.Enabled = true;
            }
        }




        ///////// TIMER Function /////////////////////////
        private void statusTimer_Tick(object sender, EventArgs e)
        {
            // Blinks the UTIL label on each tick while slewing, since processStatus leaves that
            // label alone for status 16.
            if (lblUtil.BackColor == LEDoff)
                lblUtil.BackColor = LEDon;
            else
                lblUtil.BackColor = LEDoff;

            // The reply to this read runs processStatus, which stops this timer once the status is
            // no longer 16.
            TaskList.Add(getStatus);
            taskEvent.Fire();

        }

        ///////////  Commma Routines  ////////////////////////

        private void getVersion()
        {
            // The version reply is complete at 8 bytes; if it does not arrive in time,
            // busTimer_Tick notes it and carries on instead of disconnecting.
            RX_Index = 0;       // clear the receive index
            Response = RespEnum.Ver;
            serialPort1.Write("V");
            busTimer.Enabled = true;
        }

        private void getStatus()
        {
            // A status reply is taken from its first byte, so any single arrival completes it.
            RX_Index = 0;       // clear the receive index

            Response = RespEnum.Stat;
            serialPort1.Write("R");
            busTimer.Enabled = true;
        }

        private void putGuideRates()
        {
            // Writes the rate pair without awaiting a reply and fires the queue itself, so the
            // following getGuideRates runs at once.
            Tx_Buffer[0] = (byte)'K';
            Tx_Buffer[1] = guideValues[AZindex];
            Tx_Buffer[2] = guideValues[ELindex];
            serialPort1.Write(Tx_Buffer,0,3);
            taskEvent.Fire();
        }

        private void getGuideRates()
        {
            // Awaits two bytes, azimuth rate first and elevation rate second.
            RX_Index = 0;       // clear the receive index
            Response = RespEnum.Rates;
            serialPort1.Write("k");
            busTimer.Enabled = true;
        }

        private void getPosition()
        {
            // Awaits a 16-byte report; the first 15 bytes are decoded and passed to pos_update.
            RX_Index = 0;
            Response = RespEnum.Pos;
            serialPort1.Write("\r");                                    //command a position report
            busTimer.Enabled = true;
        }

        private void aquireBus()
        {
            // The data handler checks the first reply byte against 0x41 and then moves the queue
            // on.
            RX_Index = 0;
            Response = RespEnum.Ack;
            serialPort1.Write("Q");                                     // Command telescope to Aquire the serial port
                                                                        // wait for response - handled in serial data response routine
            busTimer.Enabled = true;
        }

        private void uploadCoords()
        {
       
            // Writes exactly 18 bytes, the length GoTo_Click always builds, then a carriage
            // return; the acknowledgement moves the queue on to com_GoTo.
            RX_Index = 0;
            Tx_Buffer = Encoding.ASCII.GetBytes(L99string);
            Response = RespEnum.Ack;
            serialPort1.Write(Tx_Buffer, 0, 18);                        // Write the Target coordinates
            serialPort1.Write("\r");                                    // Write a return
            busTimer.Enabled = true;
            
        }

        private void com_GoTo()
        {
            // Both writes await no reply; the next task is fired at once, and the status poll
            // started in GoTo_Click follows the slew.
            serialPort1.Write("q");                                       //command a relase of the serial port
            serialPort1.Write("G");                                 // Command GO-TO                   
            taskEvent.Fire();
        }

        private void setUtility()
        {
            // Mode routines expect no reply, so each fires the queue itself; this re-enters
            // TaskHandler synchronously, so the getStatus queued after it runs within the same
            // call chain.
            serialPort1.Write("U");                                 // Command Go Into UTILITY mode                
            taskEvent.Fire();
        }

        private void setTrack()
        {
            serialPort1.Write("T");                                 // Command Go Into RA Tracking mode                
            taskEvent.Fire();
        }

        private void setGuide()
        {
            serialPort1.Write("D");                                 // Command Go Into Guide mode                
            taskEvent.Fire();
        }

        private void setStandby()
        {
            serialPort1.Write("B");                                 // Command Go Into Standby mode                
            taskEvent.Fire();
        }

        ///////////IMPORTANT  Rx data handler   ///////////////////////////////////

        void serialPort1_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // The port raises this on a worker thread. The reply is handled on the UI thread, which
            // owns the controls, both timers and the task list, so the next task started from here
            // runs there too. BeginInvoke does not wait, so a Close on the UI thread is not blocked.
            if (InvokeRequired)
            {
                BeginInvoke(new SerialDataReceivedEventHandler(serialPort1_DataReceived), new object[] { sender, e });
                return;
            }

            // A Disconnect handled first has closed the port, and the reply is dropped.
            if (!serialPort1.IsOpen)
                return;

            // Appends to whatever was already received, so a reply split over several events is
            // collected. Each awaiting task clears RX_Index before its write for this reason.
            RX_Index+=serialPort1.Read(Rx_Buffer,RX_Index,serialPort1.BytesToRead); 

            // Each branch that completes a reply stops busTimer and fires the queue; a branch
            // still short of bytes leaves RX_Index as it is so the next event appends.
            switch (Response)
            {
                case RespEnum.Ack:
                    busTimer.Enabled=false;
                    // A wrong first byte is reported, but the queue still moves on to the next
                    // step.
                    if (Rx_Buffer[0] != 0x41)
                        MessageBox.Show("A serial bus error occurred.");
                    taskEvent.Fire();
                    break;

                case RespEnum.Pos:
                    // Until 16 bytes are in, busTimer keeps running, so a short report ends in a
                    // timeout.
                    if (RX_Index >= 16)
                    {
                        busTimer.Enabled = false;
                        RX_Index = 0;
                        string s = Encoding.UTF8.GetString(Rx_Buffer,0,15);
                        pos_update(s);                              //only update the text window when valid data is received
                        taskEvent.Fire();
                    }
                    break;

                case RespEnum.Stat:
                    busTimer.Enabled=false;
                    // Only the upper nibble is kept, so 0x23 becomes 0x20. processStatus runs
                    // afterwards from TaskHandler, because Response is still Stat when the queue
                    // fires.
                    TrackerStatus = Rx_Buffer[0];
                    TrackerStatus &= 0xF0;              //remove lower nibble
                    taskEvent.Fire();
                    break;

                case RespEnum.Ver:
                    // The reply is complete at 8 bytes, of which the first 7 are shown.
                    if (RX_Index >= 8)
                    {
                        busTimer.Enabled = false;
                        RX_Index = 0;
                        string s = Encoding.UTF8.GetString(Rx_Buffer, 0, 7);
                        ver_update("SkyTracker " + s);              //only update the text window when valid data is received
                        taskEvent.Fire();
                    }
                    break;

                case RespEnum.Rates:
                    // Byte 0 is the azimuth rate and byte 1 the elevation rate, each expected to
                    // be one of guideValues.
                    if (RX_Index >= 2)
                    {
                        busTimer.Enabled = false;
                        RX_Index = 0;
                        guideRateAZ = Rx_Buffer[0];
                        guideRateEL = Rx_Buffer[1];
                        rate_update(guideRateAZ, guideRateEL);
                        taskEvent.Fire();
                    }
                    break;

                case RespEnum.None:
                    // Bytes that arrive with no request pending are reported, and the input buffer
                    // is emptied so they cannot prefix the next reply.
                    busTimer.Enabled = false;
                    RX_Index = 0;
                    MessageBox.Show("Unexpected Data was Received.");
                    serialPort1.ReadExisting();             // Flush
                    serialPort1.DiscardInBuffer();
                    break;

                default:
                    break;
              
            }
        }

        /////////    Manual Arrow Key handlers////////////////// 
        private void Up_PB_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (!serialPort1.IsOpen)
            {
                ConnectionError();
                return;
            }

            // Each arrow writes one letter on press and ArrowBtnRelease writes b on release; none
            // of them touches Response, RX_Index or the queue.
            serialPort1.Write("u");

        }

        private void Down_PB_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (!serialPort1.IsOpen)
            {
                ConnectionError();
                return;
            }
    
            serialPort1.Write("d");

        }

        private void Left_PB_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (!serialPort1.IsOpen)
            {
                ConnectionError();
                return;
            }

            serialPort1.Write("l");


        }

        private void Right_PB_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            if (!serialPort1.IsOpen)
            {
                ConnectionError();
                return;
            }

            serialPort1.Write("r");

        }

        private void ArrowBtnRelease(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Shared mouse-up handler for all four arrow buttons.
            serialPort1.Write("b");
        }
        
        

        //////////Communication Port Selection Routines///////

        private void comboBox1_MouseEnter(object sender, EventArgs e)
        {

            // The choice is remembered first because populateCOMports resets the selection to the
            // title entry.
            object currentPort = comboBox1.SelectedItem;

            populateCOMports();

            // if the if the current port(s) dissapear from the new list,
            // the index will be out of range if not handled properly

            if (currentPort != null)
            {
                // If the remembered port has gone, the title entry stays selected.
                foreach (string port in comboBox1.Items)
                {
                    if (Convert.ToString(currentPort) == port)
                    {
                        comboBox1.SelectedItem = port;
                        return;
                    }
                }
            }
            
        }

        private void populateCOMports()
        {

            comboBox1.Items.Clear();


            string[] ports = SerialPort.GetPortNames();             // Load all available com ports

            // Index 0 is always this title entry, so with no port picked StartSP receives the
            // title text as the port name.
            comboBox1.Items.Add("COM Port");                        //title

            foreach (string port in ports)
            {
                comboBox1.Items.Add(port);
            }
            
            comboBox1.SelectedIndex = 0;                            // Default position is the first item

        }

        private void btnConnect_Click(object sender, EventArgs e)
        {
            // open the serial port
            if (!serialPort1.IsOpen)
            {

                // If opening fails, the buttons stay as they were and nothing is queued.
                if (!StartSP())
                    return;
            }
 

            btnDisconnect.Enabled = true;
            btnConnect.Enabled = false;

            // Each of the three waits for its reply before the next is written; a missing version
            // reply only ends in a note in tbVersion.
            TaskList.Add(getVersion);
            TaskList.Add(getGuideRates);
            TaskList.Add(getStatus);
            taskEvent.Fire();
        }

        private void btnDisconnect_Click(object sender, EventArgs e)
        {
            serialPort1.Close();

            // Stops the slew poll and the reply timeout, which would otherwise go on against the
            // closed port.
            statusTimer.Enabled = false;
            busTimer.Enabled = false;

            // With the queue empty and Response set to None, a later Fire starts nothing and late
            // bytes are not parsed as a reply.
            TaskList.Clear();
            Response = RespEnum.None;

            RX_Index = 0;
            btnDisconnect.Enabled = false;
            btnConnect.Enabled = true;
            comboBox1.Enabled = true;
            btnConnect.Focus();
            tbVersion.Text = " Not Connected";

        }

        private bool StartSP()
        {
            serialPort1.BaudRate = 9600;                                    // 9600bps
            serialPort1.Parity = System.IO.Ports.Parity.None;               // No Parity
            serialPort1.DataBits = 8;                                       // 8 databits
            serialPort1.StopBits = System.IO.Ports.StopBits.Two;            // 2 stop bits
            serialPort1.PortName = comboBox1.Text;                          // selected com port

            // Replaces the 2000 ms set in InitializeComponent.
            serialPort1.ReadTimeout = 200;

            try
            {
                serialPort1.Open();
            }
            catch 
            {
                MessageBox.Show("You must select a Valid COM port\n\n");
                return false;
            }

            // Drops bytes left from before the open so the first reply starts at Rx_Buffer[0].
            serialPort1.ReadExisting();                             // Flush
            serialPort1.DiscardInBuffer();

            // The port choice stays locked while connected; btnDisconnect_Click enables it again.
            comboBox1.Enabled = false;

            return true;
        }

        private void ConnectionError()
        {
            MessageBox.Show("You must connect to the telescope\nbefore performing any operation.");
            return;
        }  


        // Menu items
        private void exitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void instructionsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            try
            {
                // The PDF is looked up in the current working directory, which need not be the
                // executable's folder; any failure to start it is ignored.
                System.Diagnostics.Process.Start(Directory.GetCurrentDirectory() + "\\Ctrl_Pad_Instructions.pdf");
            }
            catch { }

        }

        // Cross thread invocation

        // Update the Guide Rate Indicators
        private delegate void rate_update_delegate(byte azVal, byte elVal);

        public void rate_update(byte azVal, byte elVal)
        {
            // Label updates made from another thread are marshalled to the UI thread.
            if (lblAZrate.InvokeRequired || lblELrate.InvokeRequired)
            {
                // Getting the control that's on a different thread, and calling ITS Invoke() method.
                Invoke(new rate_update_delegate(rate_update), new object[] { azVal, elVal });
            }
            else
            {
                lblAZrate.Text = azVal.ToString() + " arc-sec / sec";
                lblELrate.Text = elVal.ToString() + " arc-sec / sec";
            }

            // Maps each reported rate back to its guideValues index so Faster and Slower step from
            // the tracker's value; a value missing from the table leaves that index unchanged. A
            // reply of 150 and 60 sets AZindex to 8 and ELindex to 5.
            for (int i=0; i<guideValues.Length; i++)
            {
                if (azVal == guideValues[i])
                    AZindex = i;

                if (elVal == guideValues[i])
                    ELindex = i;

            }
        }

        // Update the Firmware Version indicator
        private delegate void ver_update_delegate(string value);
        public void ver_update(string value)
        {
            if (tbVersion.InvokeRequired)
            {
                Invoke(new ver_update_delegate(ver_update), new object[] { value });
                return;
            }

            tbVersion.Text = value;
        }

        // Update the scope position indicator.
        private delegate void pos_update_delegate(string value);
        public void pos_update(string value)
        {
            if (tbScopePosition.InvokeRequired)
            {
                Invoke(new pos_update_delegate(pos_update), new object[] { value });
                return;
            }

            // The report is split on single spaces; exactly three words show RA from the second
            // and Dec from the third, and the first is dropped.
            string[] words = value.Split(' ');

            if (words.Length == 3)
            {
                tbScopePosition.Text = "RA: " + words[1] + ", Dec: " + words[2];
            }
            else
            {
                // Any other word count shows a read error, with the third word appended when there
                // is one.
                tbScopePosition.Text = " Read Error" + (words.Length > 2 ? words[2] : string.Empty);
            }
        }

        private delegate void UpdateStatusDelegate(string value);

        public void UpdateStat(string value)
        {
            if (tbStatus.InvokeRequired)
            {
                Invoke(new UpdateStatusDelegate(UpdateStat), new object[] { value });
                return;
            }

            tbStatus.Text = value;

        }

        // Task types for task manager
        public class TaskEventArgs : EventArgs
        {
            public bool flag;
            public TaskEventArgs(bool _flag)
            {
                flag = _flag;
            }
        }

        private delegate void TaskEventHandler(object source, TaskEventArgs e);

        /// <summary>
        /// Minimal event wrapper whose Fire drives the command queue.
        /// </summary>
        private class TaskEvent
        {
            public event TaskEventHandler fired;

            // Invoke the event
            public void Fire()
            {
                // The event is raised on the caller's thread, so TaskHandler and the next routine
                // finish before Fire returns.
                if (fired != null)
                {
                    fired(this, new TaskEventArgs(true));
                }
            }
        }

        private void TaskHandler(object source, TaskEventArgs e)
        {
            // Checked before Response is reset below, so a status reply is shown when its Fire
            // arrives; Response stays Stat once the queue empties, so a later Fire redraws from
            // the last status as well.
            if (Response == RespEnum.Stat)
            {
                processStatus(TrackerStatus); 
            }

            if (TaskList.Count > 0)
            {
                // Cleared before the routine runs, so bytes arriving for a routine that awaits
                // nothing reach the None branch.
                Response = RespEnum.None;
                // Removed before running, so a routine that fires the queue itself moves on to the
                // next entry instead of repeating.
                currentTask = TaskList[0];             
                TaskList.RemoveAt(0);
                currentTask();
            }
        }

        // act on status nottifications
        private void processStatus(byte status)
        {
            // Every status but 0x10 stops the poll; a value matching none of the cases below
            // changes no indicator.
            if (status != 0x10)        // stop status updates unless slewing
                statusTimer.Enabled = false;
            
            if (status == 0x80)        // Utility
            {
                lblTrack.BackColor = LEDoff;
                lblGuide.BackColor = LEDoff;
                lblUtil.BackColor = LEDon;
                UpdateStat(" Utility Mode");
                return;
            }

            if (status == 0x40)         // Standby
            {
                lblTrack.BackColor = LEDoff;
                lblGuide.BackColor = LEDoff;
                lblUtil.BackColor = LEDoff;
                UpdateStat(" Standby Mode");
                return;
            }

            if (status == 0x20)         //guide
            {
                lblTrack.BackColor = LEDon;
                lblGuide.BackColor = LEDon;
                lblUtil.BackColor = LEDoff;
                UpdateStat(" Tracking & Guide Rate");
                return;
            }

            // Slewing leaves the UTIL label alone so statusTimer_Tick can blink it.
            if (status == 0x10)          // slew
            {
                lblTrack.BackColor = LEDoff;
                lblGuide.BackColor = LEDoff;
                UpdateStat(" Slew in Progress.");
                return;
            }

            if (status == 0x00)         // track
            {
                lblTrack.BackColor = LEDon;
                lblGuide.BackColor = LEDoff;
                lblUtil.BackColor = LEDoff;
                UpdateStat(" Tracking Mode");
                return;
            }
    
        }

        // Handle the case of a serial bus time-out
        private void busTimer_Tick(object sender, EventArgs e)
        {
            // Stopped first so each timeout is handled only once.
            busTimer.Enabled = false;

            // A missing version reply is not fatal: the version box says so, and the queue
            // continues with the rate and status reads.
            if (currentTask == taskGetVersion)
            {
                RX_Index = 0;
                Response = RespEnum.None;
                ver_update("Version not reported");
                taskEvent.Fire();
                
            }
            else
            {
                // Any other timeout runs the Disconnect handler, which closes the port, stops both
                // timers and empties the queue.
                btnDisconnect.PerformClick();
                MessageBox.Show("A serial bus receive timeout occurred.\nAt least some expected response data\nwas not received.\n\nThe serial connection has been closed,\nbut may be restarted.");
            }
        }
    }
}
