/*
 * Hosts a web page in an embedded Chromium browser inside a borderless, always-on-top window whose
 * custom title band drags the window and holds a close button. The constructor loads the URL,
 * exposes a bound object to page script, links that object and the main form back to this window,
 * picks a title from the type code and sizes the window, scaling it for non-default DPI. Other
 * threads push a contact id into the page through ThreadPhoto, which moves onto the UI thread
 * before running page script. Closing hides a shade through the bound object and runs the main
 * form's setDisplay on a background thread.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Serialization;
using CefSharp;
using CefSharp.WinForms;
using VELLENO.Manager;
using VELLENO.Model;
using log4net;
using VELLENO.Manager.common;

namespace VELLENO.Forms
{
  [System.Runtime.InteropServices.ComVisible(true)]
  public class SysSetFrm : Form
  {
    public MainForm formM;
    public CommonManager commonM = new CommonManager();
    private BoundObject obj = new BoundObject();
    private Size beforeResizeSize = Size.Empty;
    public string linkurl;
    public string Name;
    public string Phone;
    public bool Isphoto;
    public CommonTxlManager Cmt;
    public string ContactId;
    public string HttpUrl;
    public string Type;
    public int WEBWidth;
    public int WEBHeight;
    public ChromiumWebBrowser webBrower;
    public string PType;
    private Point mPoint;
    private IContainer components;
    private Panel pbroswer;
    private PictureBox picclose;
    private ImageList piclist;
    private Label label1;
    private Panel ptitle;
    private delegate void setPhoto(string contactid);

    public SysSetFrm(string url, string type, int webWidth, int webHeight, MainForm form, string name, string phone, bool isPhoto, CommonTxlManager cmt, string contactid, string httpurl)
    {
      this.InitializeComponent();
      this.webBrower = new ChromiumWebBrowser(url);
      this.webBrower.Dock = DockStyle.Fill;
      ((Control) this.webBrower).Parent = (Control) this.pbroswer;
      ((IWebBrowser) this.webBrower).RegisterJsObject("bound", (object) this.obj, (BindingOptions) null);
      this.obj.formM = form;
      this.obj.Sfrom = this;
      this.linkurl = url;
      this.Type = type;
      this.WEBHeight = webHeight;
      this.WEBWidth = webWidth;
      this.formM = form;
      this.commonM.SysMyPhoto(this.formM, this);
      this.HttpUrl = httpurl;
      this.ContactId = contactid;
      this.Cmt = cmt;
      this.Name = name;
      this.Phone = phone;
      this.Isphoto = isPhoto;
      this.StartPosition = FormStartPosition.CenterScreen;
      this.FormBorderStyle = FormBorderStyle.None;
      // Gives the main form a handle to this window.
      this.formM.sys = this;
      // Only types 1, 2, 5, 8 and 9 set a title, so any other code keeps the designer text; only
      // type 9 also sets the title label.
      if (type == "1")
        this.Text = "\x516C\x53F8\x516C\x544A";
      if (type == "2")
        this.Text = "\x5BA1\x6279\x901A\x77E5";
      if (type == "5")
        this.Text = "\x90AE\x4EF6\x901A\x77E5";
      if (type == "8")
        this.Text = "\x4F01\x4E1A\x65B0\x95FB";
      if (type == "9")
      {
        this.Text = "\x8BBE\x7F6E";
        this.label1.Text = "\x8BBE\x7F6E";
      }
      // A zero or negative size falls back to 800 by 600.
      if (webWidth <= 0)
        this.Width = 800;
      else
        this.Width = webWidth;
      if (webHeight <= 0)
        this.Height = 600;
      else
        this.Height = webHeight;
      // The DPI value is used as a percentage: at 120 DPI an 800 by 600 window becomes
      // 800*120/100+30 = 990 wide and 600*120/100 = 720 high. The title band's x is scaled by the
      // same factor and its y is pinned to 1.
      if (form.dpiX != 96.0 && form.dpiY != 96.0)
      {
        this.Height = this.Height * (int) form.dpiY / 100;
        this.Width = this.Width * (int) form.dpiX / 100 + 30;
        this.ptitle.Width = this.Width;
        this.ptitle.Location = new Point(this.ptitle.Location.X * (int) form.dpiX / 100, 1);
      }
      // This must follow the scaling, so the close button sits 30 px from the final right edge
      // of a title band as wide as the window.
      this.ptitle.Width = this.Width;
      this.picclose.Location = new Point(this.Width - 30, this.picclose.Location.Y);
    }

    /// <summary>
    /// Can be called from any thread; BeginInvoke queues WEBPhotoUpdate on the UI thread and
    /// returns without waiting for it.
    /// </summary>
    public void ThreadPhoto(string contactid)
    {
      SysSetFrm.setPhoto setPhoto = new SysSetFrm.setPhoto(this.WEBPhotoUpdate);
      this.BeginInvoke((Delegate) setPhoto, (object[]) new string[1]
      {
        contactid
      });
    }

    /// <summary>
    /// Runs queryAutoStart on a background thread, so starting the external process does not block
    /// the caller and the thread does not keep the application alive.
    /// </summary>
    public void setForm()
    {
      new Thread(new ThreadStart(this.queryAutoStart))
      {
        IsBackground = true
      }.Start();
    }

    /// <summary>
    /// Calls the page's updateHeaderImg function with the contact id as its argument; the script
    /// call is queued and not awaited.
    /// </summary>
    public void WEBPhotoUpdate(string contactid)
    {
      ((IWebBrowser) this.webBrower).ExecuteScriptAsync("updateHeaderImg", (object) contactid);
    }

    private void SysSetFrm_Load(object sender, EventArgs e)
    {
      this.resizeCompent();
    }

    /// <summary>
    /// The browser panel fills the window below a 45 px title area with a 1 px margin on each side,
    /// so an 800 by 600 window gives a 798 by 554 panel. The window is then centered in the working
    /// area: a 1920 by 1040 area gives Left 560, Top 220.
    /// </summary>
    public void resizeCompent()
    {
      Rectangle workingArea = Screen.GetWorkingArea((Control) this);
      this.pbroswer.Width = this.Width - 2;
      this.pbroswer.Height = this.Height - 43 - 3;
      this.pbroswer.Top = 45;
      this.pbroswer.Left = 1;
      this.initPicBtnPosition();
      this.Left = (workingArea.Width - this.Width) / 2;
      this.Top = (workingArea.Height - this.Height) / 2;
    }

    private void initPicBtnPosition()
    {
    }

    private void ptitle_MouseDown(object sender, MouseEventArgs e)
    {
      // Keeps the press point, relative to the title band, as the drag anchor.
      this.mPoint = new Point(e.X, e.Y);
    }

    private void ptitle_MouseMove(object sender, MouseEventArgs e)
    {
      // Dragging works only with the left button. The window moves by the cursor's offset from the
      // anchor, and because the band moves with the window, that offset is the delta for each
      // move.
      if (e.Button != MouseButtons.Left)
        return;
      this.Location = new Point(this.Location.X + e.X - this.mPoint.X, this.Location.Y + e.Y - this.mPoint.Y);
    }

    public void closeWindow()
    {
      this.obj.hideShadeDiv();
      this.Close();
    }

    private void picmin_Click(object sender, EventArgs e)
    {
      this.WindowState = FormWindowState.Minimized;
      this.ShowInTaskbar = true;
    }

    private void picclose_Click_1(object sender, EventArgs e)
    {
      // setDisplay runs on a background thread, so this window closes without waiting for it to
      // finish.
      new Thread(new ThreadStart(this.formM.setDisplay))
      {
        IsBackground = true
      }.Start();
      this.closeWindow();
    }

    private void picclose_Enter(object sender, EventArgs e)
    {
      // Index 6 is the close button's hover image; index 7, set on leave, is its normal image.
      this.picclose.Image = this.piclist.Images[6];
    }

    private void picclose_Leave(object sender, EventArgs e)
    {
      if (this.piclist.Images.Count <= 6)
        return;
      this.picclose.Image = this.piclist.Images[7];
    }

    private void pbrowser_Paint(object sender, PaintEventArgs e)
    {
      ControlPaint.DrawBorder(e.Graphics, this.pbroswer.ClientRectangle, Color.Gray, 0, ButtonBorderStyle.Solid, Color.Gray, 0, ButtonBorderStyle.Solid, Color.Gray, 0, ButtonBorderStyle.Solid, Color.Gray, 0, ButtonBorderStyle.Solid);
    }

    private void queryAutoStart()
    {
      // The executable path is built from the application base directory, not from the working
      // directory.
      this.startSysSet(AppDomain.CurrentDomain.BaseDirectory + "SystemOperator.exe", " querystartstatus \x827E\x529E");
    }

    public void startSysSet(string exepath, string args)
    {
      ProcessStartInfo startInfo = new ProcessStartInfo();
      // Shell execution starts the process with the current directory as its working directory;
      // Process.Start returns without waiting for the process to exit.
      startInfo.UseShellExecute = true;
      startInfo.WorkingDirectory = Environment.CurrentDirectory;
      startInfo.FileName = exepath;
      startInfo.Arguments = args;
      Process.Start(startInfo);
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && this.components != null)
        this.components.Dispose();
      base.Dispose(disposing);
    }

    /// <summary>
    /// With AutoScaleMode set to None, the constructor's manual DPI scaling is the only scaling
    /// applied. The window starts topmost and hidden from the taskbar.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new Container();
      ComponentResourceManager resources = new ComponentResourceManager(typeof (SysSetFrm));
      this.picclose = new PictureBox();
      this.pbroswer = new Panel();
      this.piclist = new ImageList(this.components);
      this.label1 = new Label();
      this.ptitle = new Panel();
      ((ISupportInitialize) this.picclose).BeginInit();
      this.ptitle.SuspendLayout();
      this.SuspendLayout();
      this.picclose.BackColor = Color.White;
      this.picclose.Cursor = Cursors.Hand;
      this.picclose.Image = (Image) resources.GetObject("picclose.Image");
      this.picclose.Location = new Point(720, 12);
      this.picclose.Margin = new Padding(4);
      this.picclose.Name = "picclose";
      this.picclose.Size = new Size(32, 30);
      this.picclose.TabIndex = 2;
      this.picclose.TabStop = false;
      this.picclose.Click += new EventHandler(this.picclose_Click_1);
      this.picclose.MouseEnter += new EventHandler(this.picclose_Enter);
      this.picclose.MouseLeave += new EventHandler(this.picclose_Leave);
      this.pbroswer.BackColor = Color.White;
      this.pbroswer.BackgroundImageLayout = ImageLayout.None;
      this.pbroswer.Location = new Point(279, 221);
      this.pbroswer.Margin = new Padding(4);
      this.pbroswer.Name = "pbroswer";
      this.pbroswer.Size = new Size(499, 296);
      this.pbroswer.TabIndex = 1;
      this.piclist.ImageStream = (ImageListStreamer) resources.GetObject("piclist.ImageStream");
      this.piclist.TransparentColor = Color.Transparent;
      this.piclist.Images.SetKeyName(0, "web_ic_down_h.png");
      this.piclist.Images.SetKeyName(1, "web_ic_down_nor.png");
      this.piclist.Images.SetKeyName(2, "web_ic_max_h.png");
      this.piclist.Images.SetKeyName(3, "web_ic_max_nor.png");
      this.piclist.Images.SetKeyName(4, "web_ic_min_h.png");
      this.piclist.Images.SetKeyName(5, "web_ic_min_nor.png");
      this.piclist.Images.SetKeyName(6, "web_ic_pclose_h.png");
      this.piclist.Images.SetKeyName(7, "web_ic_pclose_nor.png");
      this.label1.Font = new Font("\x5FAE\x8F6F\x96C5\x9ED1", 12f, FontStyle.Regular, GraphicsUnit.Point, (byte) 134);
      this.label1.Location = new Point(21, 12);
      this.label1.Margin = new Padding(4, 0, 4, 0);
      this.label1.Name = "label1";
      this.label1.Size = new Size(173, 29);
      this.label1.TabIndex = 3;
      this.ptitle.BackColor = Color.White;
      this.ptitle.Controls.Add((Control) this.picclose);
      this.ptitle.Controls.Add((Control) this.label1);
      this.ptitle.Location = new Point(1, 2);
      this.ptitle.Margin = new Padding(4);
      this.ptitle.Name = "ptitle";
      this.ptitle.Size = new Size(771, 54);
      this.ptitle.TabIndex = 0;
      this.ptitle.MouseDown += new MouseEventHandler(this.ptitle_MouseDown);
      this.ptitle.MouseMove += new MouseEventHandler(this.ptitle_MouseMove);
      this.AutoScaleMode = AutoScaleMode.None;
      this.BackColor = Color.Gainsboro;
      this.ClientSize = new Size(1045, 869);
      this.Controls.Add((Control) this.pbroswer);
      this.Controls.Add((Control) this.ptitle);
      this.DoubleBuffered = true;
      this.FormBorderStyle = FormBorderStyle.None;
      this.Icon = (Icon) resources.GetObject("$this.Icon");
      this.ImeMode = ImeMode.On;
      this.Margin = new Padding(4);
      this.Name = "SysSetFrm";
      this.ShowIcon = false;
      this.ShowInTaskbar = false;
      this.Text = "SysSetFrm";
      this.TopMost = true;
      this.Load += new EventHandler(this.SysSetFrm_Load);
      ((ISupportInitialize) this.picclose).EndInit();
      this.ptitle.ResumeLayout(false);
      this.ResumeLayout(false);
    }
  }
}
