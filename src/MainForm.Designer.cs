using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using VELLENO.Manager;

namespace VELLENO
{
    partial class MainForm
    {
        private IContainer components = null;

        // 顶栏(皮肤色)与左侧工具栏; BoundObject 直接改这些控件, 所以都是 public
        public Panel panel4;
        public Panel panel5;
        public Panel pnlBrowser;
        public Label lblTitle;
        public Button btnClose;
        public Button btnMinimized;
        public Button button4;
        public Button btnNearby;
        public Button btnOrgPerson;
        public Button button1;
        public PictureBox pbMyPhoto;
        public PictureBox pbTodo;
        public PictureBox pbMail;
        public PictureBox pbCloud;
        public PictureBox pbSet;
        public Panel pnlSycle;
        public PictureBox pictureBox6;
        public PictureBox pictureBox7;
        public PictureBox pictureBox8;
        public PictureBox pictureBox9;
        public ContextMenuStrip menuMain;
        public ToolStripMenuItem 设置ToolStripMenuItem;
        public ToolStripMenuItem 帮助ToolStripMenuItem;
        public ToolStripMenuItem 切换企业ToolStripMenuItem;
        public ToolStripMenuItem 皮肤ToolStripMenuItem;
        public ContextMenuStrip menuTray;
        public ToolStripMenuItem 显示主窗体ToolStripMenuItem;
        public ToolStripMenuItem 退出ToolStripMenuItem;
        public TwinkleNotifyIcon twinkleNotifyIcon1;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private static Button NewButton(string name, string text, Point at, Size size)
        {
            return new Button { Name = name, Text = text, Location = at, Size = size, FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
        }

        private static PictureBox NewPicture(string name, Point at, Size size)
        {
            return new PictureBox { Name = name, Location = at, Size = size, Cursor = Cursors.Hand, SizeMode = PictureBoxSizeMode.Zoom };
        }

        private void InitializeComponent()
        {
            this.components = new Container();
            this.panel4 = new Panel();
            this.panel5 = new Panel();
            this.pnlBrowser = new Panel();
            this.lblTitle = new Label();
            this.btnClose = NewButton("btnClose", "×", new Point(956, 12), new Size(32, 32));
            this.btnMinimized = NewButton("btnMinimized", "—", new Point(884, 12), new Size(32, 32));
            this.button4 = NewButton("button4", "≡", new Point(920, 12), new Size(32, 32));
            this.btnNearby = NewButton("btnNearby", "消息", new Point(6, 80), new Size(52, 40));
            this.btnOrgPerson = NewButton("btnOrgPerson", "通讯录", new Point(6, 126), new Size(52, 40));
            this.button1 = NewButton("button1", "群组", new Point(6, 172), new Size(52, 40));
            this.pbMyPhoto = NewPicture("pbMyPhoto", new Point(10, 14), new Size(44, 44));
            this.pbTodo = NewPicture("pbTodo", new Point(14, 240), new Size(36, 36));
            this.pbMail = NewPicture("pbMail", new Point(14, 284), new Size(36, 36));
            this.pbCloud = NewPicture("pbCloud", new Point(14, 328), new Size(36, 36));
            this.pnlSycle = new Panel { Name = "pnlSycle", Location = new Point(14, 372), Size = new Size(36, 36), Cursor = Cursors.Hand };
            this.pbSet = NewPicture("pbSet", new Point(14, 600), new Size(36, 36));
            this.pictureBox6 = NewPicture("pictureBox6", new Point(48, 80), new Size(10, 10));
            this.pictureBox7 = NewPicture("pictureBox7", new Point(12, 12), new Size(32, 32));
            this.pictureBox8 = NewPicture("pictureBox8", new Point(0, 80), new Size(4, 40));
            this.pictureBox9 = NewPicture("pictureBox9", new Point(60, 80), new Size(4, 40));
            this.menuMain = new ContextMenuStrip(this.components);
            this.设置ToolStripMenuItem = new ToolStripMenuItem("设置");
            this.帮助ToolStripMenuItem = new ToolStripMenuItem("帮助");
            this.切换企业ToolStripMenuItem = new ToolStripMenuItem("切换企业");
            this.皮肤ToolStripMenuItem = new ToolStripMenuItem("皮肤");
            this.menuTray = new ContextMenuStrip(this.components);
            this.显示主窗体ToolStripMenuItem = new ToolStripMenuItem("显示主窗体");
            this.退出ToolStripMenuItem = new ToolStripMenuItem("退出");
            this.twinkleNotifyIcon1 = new TwinkleNotifyIcon(this.components);
            this.panel4.SuspendLayout();
            this.panel5.SuspendLayout();
            this.SuspendLayout();

            this.pictureBox6.BackColor = Color.Red;
            this.pictureBox6.Visible = false;
            this.pictureBox7.BackColor = Color.White;
            this.pictureBox8.BackColor = Color.FromArgb(20, 124, 251);
            this.pictureBox9.BackColor = Color.FromArgb(20, 124, 251);
            this.pictureBox8.Visible = false;
            this.pictureBox9.Visible = false;
            this.pbMyPhoto.BackColor = Color.Gainsboro;
            this.pnlSycle.BackColor = Color.Gainsboro;

            this.lblTitle.Text = "艾办";
            this.lblTitle.ForeColor = Color.White;
            this.lblTitle.Font = new Font("微软雅黑", 12f);
            this.lblTitle.Location = new Point(52, 16);
            this.lblTitle.Size = new Size(300, 26);
            this.lblTitle.MouseDown += new MouseEventHandler(this.panel4_MouseDown);
            this.lblTitle.MouseMove += new MouseEventHandler(this.panel4_MouseMove);

            this.panel4.BackColor = Color.FromArgb(53, 64, 82);
            this.panel4.Dock = DockStyle.Top;
            this.panel4.Height = 56;
            this.panel4.Name = "panel4";
            this.panel4.Controls.AddRange(new Control[] { this.pictureBox7, this.lblTitle, this.btnMinimized, this.button4, this.btnClose });
            this.panel4.MouseDown += new MouseEventHandler(this.panel4_MouseDown);
            this.panel4.MouseMove += new MouseEventHandler(this.panel4_MouseMove);

            this.panel5.BackColor = Color.White;
            this.panel5.Dock = DockStyle.Left;
            this.panel5.Width = 64;
            this.panel5.Name = "panel5";
            this.panel5.Controls.AddRange(new Control[] { this.pictureBox6, this.pictureBox8, this.pictureBox9, this.pbMyPhoto, this.btnNearby,
                this.btnOrgPerson, this.button1, this.pbTodo, this.pbMail, this.pbCloud, this.pnlSycle, this.pbSet });

            this.pnlBrowser.Dock = DockStyle.Fill;
            this.pnlBrowser.Name = "pnlBrowser";

            this.menuMain.Items.AddRange(new ToolStripItem[] { this.设置ToolStripMenuItem, this.帮助ToolStripMenuItem, this.切换企业ToolStripMenuItem, this.皮肤ToolStripMenuItem });
            this.menuTray.Items.AddRange(new ToolStripItem[] { this.显示主窗体ToolStripMenuItem, this.退出ToolStripMenuItem });
            this.twinkleNotifyIcon1.notifyIcon1.ContextMenuStrip = this.menuTray;
            this.twinkleNotifyIcon1.notifyIcon1.Text = "艾办";

            this.btnClose.Click += (s, e) => this.Hide();
            this.btnMinimized.Click += (s, e) => this.WindowState = FormWindowState.Minimized;
            this.button4.Click += (s, e) => this.menuMain.Show(this.button4, new Point(0, this.button4.Height));
            this.btnNearby.Click += (s, e) => this.btnControl(this.btnNearby, true);
            this.btnOrgPerson.Click += (s, e) => this.btnControl(this.btnOrgPerson, true);
            this.button1.Click += (s, e) => this.btnControl(this.button1, true);
            this.pbMyPhoto.Click += (s, e) => this.OpenOA(0);
            this.pbTodo.Click += (s, e) => this.OpenOA(1);
            this.pbMail.Click += (s, e) => this.OpenOA(2);
            this.pbCloud.Click += (s, e) => this.OpenOA(3);
            this.pnlSycle.Click += (s, e) => this.OpenOA(4);
            this.pbSet.Click += (s, e) => this.OpenSet("set.html", "9");
            this.设置ToolStripMenuItem.Click += (s, e) => this.OpenSet("set.html", "9");
            this.皮肤ToolStripMenuItem.Click += (s, e) => this.OpenSet("peeling.html", "10");
            this.帮助ToolStripMenuItem.Click += (s, e) => this.bound.skiphelp(TxlConstants.httpurl + "/help.html");
            this.切换企业ToolStripMenuItem.Click += (s, e) => this.OpenEnt();
            this.显示主窗体ToolStripMenuItem.Click += (s, e) => this.ShowMain();
            this.退出ToolStripMenuItem.Click += (s, e) => this.ExitApp();
            this.twinkleNotifyIcon1.MouseClick += new MouseEventHandler(this.twinkleNotifyIcon1_MouseClick);

            this.AutoScaleMode = AutoScaleMode.None;
            this.ClientSize = new Size(1000, 680);
            this.MinimumSize = new Size(800, 560);
            this.Controls.Add(this.pnlBrowser);
            this.Controls.Add(this.panel5);
            this.Controls.Add(this.panel4);
            this.FormBorderStyle = FormBorderStyle.None;
            this.Name = "MainForm";
            this.Opacity = 0;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "艾办";
            this.Resize += (s, e) => this.LayoutTitleButtons();
            this.Shown += (s, e) => this.LayoutTitleButtons();
            this.panel4.ResumeLayout(false);
            this.panel5.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
