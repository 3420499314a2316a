/*
 * Runs the login window. It fills in the account from locally stored login records, then logs in
 * by password, by a verification code requested for the mobile number, or by a scanned QR code,
 * and finally opens MainForm and hides itself. Password and code logins go from btnLogin_Click to
 * Validate_Thread on a background thread, and QR login runs in ThreadTwoCode. Each posts its UI
 * changes back with BeginInvoke or Invoke and calls doReturn to restore the form on failure.
 * Enterprise identity, contact id and password hash are shared with the rest of the program
 * through TxlConstants, and results are saved through LoginDAL.
 */
using VELLENO.DAL;
using VELLENO.Manager;
using VELLENO.Model;
using VELLENO.Properties;
using IPIProtocol;
using IPIProtocol.Helper;
using IPIProtocol.txl;
using IPIUtility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ThoughtWorks.QRCode.Codec;

namespace VELLENO
{
	/// <summary>
	/// Borderless, top-most form. The visibility of its controls doubles as state: label4 visible
	/// means code or QR mode, and btnLogin hidden means QR mode. Several handlers and worker
	/// threads branch on these flags, so changing what is shown also changes the login path that is
	/// taken.
	/// </summary>
	public class Login : Form
	{
		/// <summary>
		/// Imported so SetControlEnabled can read and rewrite a control's window style directly.
		/// Both calls take the raw handle, and reading Control.Handle creates the handle if it does
		/// not exist yet.
		/// </summary>
		[DllImport("user32.dll ", EntryPoint = "SetWindowLong")]
		public static extern int SetWindowLong(IntPtr hWnd, int nIndex, int wndproc);

		[DllImport("user32.dll ", EntryPoint = "GetWindowLong")]
		public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

		public LoginReq LoginReqInfo { get; set; }

		/// <summary>
		/// Set to the trimmed user name text on every login click, before the inputs are checked.
		/// </summary>
		public string Mobile { get; set; }

		/// <summary>
		/// Only stages the values the text boxes will show; Login_Load copies UserName and PassWord
		/// into the boxes. loginInfo holds the most recent login record and login holds the
		/// base-info record.
		/// </summary>
		public Login()
		{
			this.InitializeComponent();
			// txtLoad must run after InitializeComponent, because it restyles the text boxes that
			// InitializeComponent creates.
			this.txtLoad();
			this.pbLoadImg.Visible = false;
			this.lblLoadtxt.Visible = false;
			this.label_error.Font = new Font("微软雅黑", 10f);
			this.label_error.Visible = false;
			this.pictureBox9.Visible = false;
			// EntStatus 0 keeps Login_Load's JSON auto-login branch from running; only the JSON
			// constructor sets it to 1.
			this.EntStatus = 0;
			this.loginInfo = LoginDAL.GetFirstByLoginTime();
			this.login = LoginDAL.GetFirstAPPBaseInfo();
			if (this.loginInfo.Count > 0 && this.login.Count > 0)
			{
				// Both records exist. The recent login record is used only if it belongs to the
				// same contact as the base info; otherwise the base info's mobile is shown with an
				// empty password.
				if (this.loginInfo[0].BelongContact == this.login[0].BelongContact)
				{
					// RbStatus "1" means the password was remembered. The stored hash goes into
					// the box, and Validate_Thread recognises it by comparing it with the
					// remembered record, so it is not hashed a second time.
					if (this.loginInfo[0].RbStatus == "1")
					{
						this.UserName = this.loginInfo[0].Mobile;
						this.PassWord = this.loginInfo[0].PasswordMD5;
						this.RbStatus = this.loginInfo[0].RbStatus;
						this.cbRemember.Checked = true;
					}
					else
					{
						this.UserName = this.loginInfo[0].Mobile;
						// The leading spaces are part of the placeholder, and the focus handlers
						// compare against this exact string. Masking is turned off so the
						// placeholder reads as plain text.
						this.PassWord = "     密码";
						this.txtPassword.UseSystemPasswordChar = false;
					}
				}
				else
				{
					this.UserName = this.login[0].Mobile;
					this.PassWord = "     密码";
					this.txtPassword.UseSystemPasswordChar = false;
				}
			}
			// Base info exists but there is no login record yet, so only its mobile is filled in.
			if (this.login.Count > 0 && this.loginInfo.Count <= 0)
			{
				this.UserName = this.login[0].Mobile;
				this.PassWord = "     密码";
				this.txtPassword.UseSystemPasswordChar = false;
			}
			// There is no base info at all, so both boxes show placeholders. An empty login list
			// later also sets NoviceTips after a successful login.
			if (this.login.Count <= 0)
			{
				this.UserName = "     用户名";
				this.PassWord = "     密码";
				this.txtPassword.UseSystemPasswordChar = false;
			}
			this.txtUserName.GotFocus += this.textUserNameBox_GotFocus;
			this.txtPassword.GotFocus += this.textPasswordBox_GotFocus;
			this.txtPassword.LostFocus += this.textPasswordBox_LostFocus;
			this.txtUserName.LostFocus += this.textUserNameBox_LostFocus;
			// Logins turns true only once the server has accepted the identity; the saving steps
			// and the MainForm steps check it.
			this.Logins = false;
		}

		/// <summary>
		/// Restyles the two text boxes that InitializeComponent made: no border, a fixed
		/// single-line height, a grey background and tab indexes 35 and 36. It also wires the
		/// mouse-down handlers that hide the error banner. The password box starts masked, and the
		/// constructors unmask it whenever they stage a placeholder.
		/// </summary>
		public void txtLoad()
		{
			this.txtUserName.BorderStyle = BorderStyle.None;
			this.txtUserName.Name = "txtUserName";
			this.txtUserName.TabIndex = 35;
			this.txtUserName.MouseDown += this.txtUserName_MouseDown;
			this.txtUserName.Size = new Size(120, 22);
			this.txtUserName.AutoSize = false;
			this.txtUserName.Multiline = false;
			this.txtUserName.ForeColor = Color.FromArgb(3, 3, 3);
			this.txtUserName.BackColor = Color.FromArgb(215, 215, 215);
			this.pnlTop.Controls.Add(this.txtUserName);
			this.pnlTop.Controls.Add(this.txtPassword);
			this.txtPassword.BorderStyle = BorderStyle.None;
			this.txtPassword.Name = "txtPassword";
			this.txtPassword.TabIndex = 36;
			this.txtPassword.UseSystemPasswordChar = true;
			this.txtPassword.MouseDown += this.txtPassword_MouseDown;
			this.txtPassword.Size = new Size(191, 22);
			this.txtPassword.AutoSize = false;
			this.txtPassword.ForeColor = Color.FromArgb(3, 3, 3);
			this.txtPassword.BackColor = Color.FromArgb(215, 215, 215);
		}

		/// <summary>
		/// Has two entry modes. The exact string "3#" clears auto-login for TxlConstants.ContactId
		/// and then runs the same prefill as the parameterless constructor. Any other string must
		/// be a JSON object with Mobile, PasswordMD5, EntId, UserName, EntName and EntShortName.
		/// These fill the staged fields and TxlConstants, and EntStatus 1 makes Login_Load log in
		/// at once when the password is not empty.
		/// </summary>
		public Login(string json)
		{
			if (json != "3#")
			{
				this.InitializeComponent();
				this.pbLoadImg.Visible = false;
				this.lblLoadtxt.Visible = false;
				this.txtLoad();
				this.label_error.Font = new Font("微软雅黑", 10f);
				this.label_error.Visible = false;
				this.pictureBox9.Visible = false;
				// A malformed string makes DeserializeObject throw out of the constructor.
				dynamic json2 = JsonConvert.DeserializeObject(json);
				this.UserName = json2.Mobile;
				this.PassWord = json2.PasswordMD5;
				// Filling EntId, UserName and EntName here lets Validate_Thread skip the
				// EntIdManager round trip, because its check finds all three already set.
				TxlConstants.EntId = json2.EntId;
				TxlConstants.UserName = json2.UserName;
				TxlConstants.EntName = json2.EntName;
				TxlConstants.EntShortName = json2.EntShortName;
				this.EntStatus = 1;
				this.txtUserName.GotFocus += this.textUserNameBox_GotFocus;
				this.txtPassword.GotFocus += this.textPasswordBox_GotFocus;
				this.txtPassword.LostFocus += this.textPasswordBox_LostFocus;
				this.txtUserName.LostFocus += this.textUserNameBox_LostFocus;
				Closed += this.LogOn_Closed;
				// loginType "qyqh" stops NoviceTips from being set after this login.
				this.loginType = "qyqh";
				this.Logins = false;
			}
			else
			{
				// Writes IsAutoLogin "0" for the current contact before any login record is read
				// below.
				LoginDAL.UpdateRememberByMobile(new LoginInfo
				{
					IsAutoLogin = "0",
					BelongContact = TxlConstants.ContactId
				});
				this.InitializeComponent();
				this.txtLoad();
				this.pbLoadImg.Visible = false;
				this.lblLoadtxt.Visible = false;
				this.label_error.Font = new Font("微软雅黑", 10f);
				this.label_error.Visible = false;
				this.pictureBox9.Visible = false;
				this.EntStatus = 0;
				this.loginInfo = LoginDAL.GetFirstByLoginTime();
				this.login = LoginDAL.GetFirstAPPBaseInfo();
				if (this.loginInfo.Count > 0 && this.login.Count > 0)
				{
					if (this.loginInfo[0].BelongContact == this.login[0].BelongContact)
					{
						if (this.loginInfo[0].RbStatus == "1")
						{
							this.UserName = this.loginInfo[0].Mobile;
							this.PassWord = this.loginInfo[0].PasswordMD5;
							this.RbStatus = this.loginInfo[0].RbStatus;
							this.cbRemember.Checked = true;
						}
						else
						{
							this.UserName = this.loginInfo[0].Mobile;
							this.PassWord = "     密码";
							this.txtPassword.UseSystemPasswordChar = false;
						}
					}
					else
					{
						this.UserName = this.login[0].Mobile;
						this.PassWord = "     密码";
						this.txtPassword.UseSystemPasswordChar = false;
					}
				}
				if (this.login.Count > 0 && this.loginInfo.Count <= 0)
				{
					this.UserName = this.login[0].Mobile;
					this.PassWord = "     密码";
					this.txtPassword.UseSystemPasswordChar = false;
				}
				if (this.login.Count <= 0)
				{
					this.UserName = "     用户名";
					this.PassWord = "     密码";
					this.txtPassword.UseSystemPasswordChar = false;
				}
				this.txtUserName.GotFocus += this.textUserNameBox_GotFocus;
				this.txtPassword.GotFocus += this.textPasswordBox_GotFocus;
				this.txtPassword.LostFocus += this.textPasswordBox_LostFocus;
				this.txtUserName.LostFocus += this.textUserNameBox_LostFocus;
				this.Logins = false;
			}
		}

		public int EntId { get; set; }

		private void LogOn_Closed(object sender, EventArgs e)
		{
		}

		/// <summary>
		/// Compares against the padded placeholder exactly, so a user name typed by hand is never
		/// cleared.
		/// </summary>
		private void textUserNameBox_GotFocus(object sender, EventArgs e)
		{
			if (this.txtUserName.Focused && this.txtUserName.Text.Equals("     用户名"))
			{
				this.txtUserName.Text = "";
			}
		}

		/// <summary>
		/// Handles both placeholders. The password placeholder turns masking on before clearing;
		/// the verification-code placeholder leaves masking off, because codes stay visible. Any
		/// exception from these property changes is swallowed.
		/// </summary>
		private void textPasswordBox_GotFocus(object sender, EventArgs e)
		{
			try
			{
				if (this.txtPassword.Focused)
				{
					if (this.txtPassword.Text.Equals("     密码"))
					{
						this.txtPassword.UseSystemPasswordChar = true;
						this.txtPassword.Text = "";
					}
					if (this.txtPassword.Text.Equals("     验证码"))
					{
						this.txtPassword.Text = "";
						this.txtPassword.UseSystemPasswordChar = false;
					}
				}
			}
			catch
			{
			}
		}

		/// <summary>
		/// Restores whichever placeholder fits the current mode, with label4 visible meaning code
		/// mode. Whitespace-only input counts as empty, and masking is turned off so the
		/// placeholder can be read.
		/// </summary>
		private void textPasswordBox_LostFocus(object sender, EventArgs e)
		{
			if (this.label4.Visible)
			{
				if (this.txtPassword.Text.Trim().Equals(""))
				{
					this.txtPassword.Text = "     验证码";
					this.txtPassword.UseSystemPasswordChar = false;
				}
			}
			else
			{
				if (this.txtPassword.Text.Trim().Equals(""))
				{
					this.txtPassword.Text = "     密码";
					this.txtPassword.UseSystemPasswordChar = false;
				}
			}
		}

		/// <summary>
		/// Whitespace-only input counts as empty and is replaced by the padded placeholder.
		/// </summary>
		private void textUserNameBox_LostFocus(object sender, EventArgs e)
		{
			if (this.txtUserName.Text.Trim().Equals(""))
			{
				this.txtUserName.Text = "     用户名";
			}
		}

		/// <summary>
		/// The close button kills the whole process at once instead of closing the form, so no
		/// closing handlers or background threads get to finish.
		/// </summary>
		private void pictureBox4_Click(object sender, EventArgs e)
		{
			Process currentProcess = Process.GetCurrentProcess();
			if (currentProcess != null)
			{
				currentProcess.Kill();
			}
		}

		/// <summary>
		/// Restores the idle login layout after a failed attempt and shows txt in the error banner.
		/// All the work is posted with BeginInvoke, so worker threads can call it. When the window
		/// handle does not exist yet, nothing happens.
		/// </summary>
		private void doReturn(string txt)
		{
			if (base.IsHandleCreated)
			{
				this.BeginInvoke(new EventHandler(delegate(object o, EventArgs p)
				{
					// Resetting EntId to 0 makes the next attempt ask the server for the
					// enterprise again instead of reusing what this attempt found. Clearing the
					// password means it must be typed again, and it is then hashed afresh.
					TxlConstants.EntId = 0L;
					this.txtPassword.Visible = true;
					this.txtPassword.Text = "";
					this.txtUserName.Visible = true;
					// The remember and auto-login boxes come back only in password mode; code mode
					// keeps them hidden.
					if (!this.label4.Visible)
					{
						this.cbAutoLogin.Visible = true;
						this.cbRemember.Visible = true;
					}
					this.label1.Enabled = true;
					this.label4.Enabled = true;
					this.label6.Enabled = true;
					this.pbLoadImg.Visible = false;
					this.lblLoadtxt.Visible = false;
					this.pictureBox6.Visible = true;
					this.pictureBox7.Visible = true;
					this.pictureBox1.Visible = true;
					this.pictureBox2.Visible = true;
					this.pictureBox4.Visible = true;
					this.label6.Visible = true;
					this.btnLogin.BackgroundImage = (Image)Resources.ResourceManager.GetObject("denglu1");
					this.pnlTop.BackgroundImage = Resources.ResourceManager.GetObject("密码bg") as Image;
					this.label_error.Visible = true;
					this.pictureBox9.Visible = true;
					// The eight spaces leave room for the icon in pictureBox9, which sits over the
					// start of the banner.
					this.label_error.Text = "        " + txt;
				}));
			}
		}

		/// <summary>
		/// Acts as login or cancel. While the form is idle the password box is visible, so the
		/// inputs are checked and Validate_Thread is started. Once a login has hidden that box, the
		/// same button shows the cancel image and a click restarts the application. Login_Load and
		/// ProcessCmdKey also call it directly with null arguments, which it never reads.
		/// </summary>
		private void btnLogin_Click(object sender, EventArgs e)
		{
			// Updates the login time for the typed mobile only when base info existed at
			// construction.
			if (this.login.Count > 0)
			{
				LoginDAL.UpdateLoginTime(this.txtUserName.Text);
			}
			// Resets the banner to the error colour and icon, because ResMethod may have switched
			// it to the success look.
			this.label_error.ForeColor = Color.FromArgb(255, 120, 120);
			this.pictureBox9.Image = Resources.错误提示;
			this.pictureBox1.Visible = false;
			this.pictureBox2.Visible = false;
			this.pictureBox4.Visible = false;
			this.label1.Enabled = false;
			this.label4.Enabled = false;
			this.label6.Visible = false;
			this.label6.Enabled = false;
			this.label5.Visible = false;
			this.pictureBox3.Enabled = false;
			this.pictureBox5.Enabled = false;
			// Both values are trimmed, so the padded placeholders equal the bare words checked
			// below; for example, the user name placeholder trims to exactly the word compared in
			// the test.
			string mobile = this.txtUserName.Text.Trim();
			string password = this.txtPassword.Text.Trim();
			this.Mobile = mobile;
			this.label_error.Visible = false;
			this.pictureBox9.Visible = false;
			if (this.txtPassword.Visible)
			{
				// Disabled so a second click can't start another attempt; Validate_Thread
				// re-enables it as the cancel button.
				this.btnLogin.Enabled = false;
				// In code mode the second box holds a verification code rather than a password, so
				// the message names the code.
				if (this.label4.Visible)
				{
					if (string.IsNullOrEmpty(mobile) || string.IsNullOrEmpty(password) || mobile.Equals("用户名") || password.Equals("验证码"))
					{
						this.btnLogin.Enabled = true;
						this.label_error.Visible = true;
						this.pictureBox9.Visible = true;
						this.label_error.Text = "        用户名或验证码不能为空";
						this.label1.Enabled = true;
						this.label4.Enabled = true;
						this.pictureBox3.Enabled = true;
						this.pictureBox5.Enabled = true;
						this.label5.Visible = true;
						this.pictureBox1.Visible = true;
						this.pictureBox2.Visible = true;
						this.pictureBox4.Visible = true;
						return;
					}
				}
				else
				{
					if (string.IsNullOrEmpty(mobile) || string.IsNullOrEmpty(password) || mobile.Equals("用户名") || password.Equals("密码"))
					{
						this.btnLogin.Enabled = true;
						this.label_error.Visible = true;
						this.pictureBox9.Visible = true;
						this.label_error.Text = "        用户名或密码不能为空";
						this.label1.Enabled = true;
						this.pictureBox3.Enabled = true;
						this.pictureBox5.Enabled = true;
						this.pictureBox1.Visible = true;
						this.pictureBox2.Visible = true;
						this.pictureBox4.Visible = true;
						this.label6.Visible = true;
						this.label6.Enabled = true;
						return;
					}
				}
				// The server list is read here on the UI thread, and Validate_Thread uses the
				// field afterwards.
				this.servicer = SetUpDAL.GetAllServicer();
				ThreadStart start = new ThreadStart(this.Validate_Thread);
				new Thread(start)
				{
					IsBackground = true
				}.Start();
			}
			else
			{
				this.label1.Enabled = true;
				this.label4.Enabled = true;
				this.pictureBox3.Enabled = true;
				this.pictureBox5.Enabled = true;
				// Only the Mobile string is passed. Clearing auto-login for it means the restarted
				// instance's Login_Load does not log in on its own for this mobile.
				LoginDAL.UpdateIsAutoLogin(new LoginInfo
				{
					Mobile = this.txtUserName.Text,
					IsAutoLogin = "0"
				}.Mobile);
				// Application.Exit starts the shutdown, a fresh copy of the executable is
				// launched, and Kill then ends this process at once.
				Application.Exit();
				Process.Start(Assembly.GetExecutingAssembly().Location);
				Process currentProcess = Process.GetCurrentProcess();
				if (currentProcess != null)
				{
					currentProcess.Kill();
				}
			}
		}

		/// <summary>
		/// Background login pipeline for password and code modes. It picks the server, hashes the
		/// password if needed and resolves the enterprise. It then logs in, clears local data
		/// flagged for resync, fetches the message token and enterprise info, and saves the login
		/// record and the remember settings. Finally it syncs contacts and opens MainForm on the UI
		/// thread. Every failure path calls doReturn and closes the connection.
		/// </summary>
		private void Validate_Thread()
		{
			// Switches to the busy layout. btnLogin is re-enabled but now shows the cancel image;
			// because txtPassword is hidden, a click takes the restart path.
			base.BeginInvoke(new EventHandler(delegate(object o, EventArgs p)
			{
				this.txtPassword.Visible = false;
				this.txtUserName.Visible = false;
				this.cbAutoLogin.Visible = false;
				this.cbRemember.Visible = false;
				this.pictureBox6.Visible = false;
				this.pictureBox7.Visible = false;
				this.pbLoadImg.Visible = true;
				this.lblLoadtxt.Visible = true;
				this.btnLogin.Enabled = true;
				this.btnLogin.BackgroundImage = (Image)Resources.ResourceManager.GetObject("cancel");
				this.pnlTop.BackgroundImage = (Image)Resources.ResourceManager.GetObject("denglu");
			}));
			string host = "";
			int port = 0;
			// Uses the first stored server if there is one, else Server and Port from the app
			// settings. A port that isn't numeric makes Convert.ToInt32 throw here.
			if (this.servicer == null || this.servicer.Count == 0)
			{
				host = ConfigurationSettings.AppSettings["Server"];
				port = Convert.ToInt32(ConfigurationSettings.AppSettings["Port"]);
			}
			else
			{
				host = this.servicer[0].Address;
				port = Convert.ToInt32(this.servicer[0].Port);
			}
			IPAddress address;
			// A host name is resolved to its first DNS address. On a resolution error the name is
			// kept, and the error is only logged.
			if (!IPAddress.TryParse(host, out address))
			{
				try
				{
					IPAddress[] addresses = Dns.GetHostAddresses(host);
					host = addresses[0].ToString();
				}
				catch (Exception ex)
				{
					LogHelper.ErrorLog(ex.ToString());
				}
			}
			int code = -1;
			List<LoginInfo> remembered = LoginDAL.GetRememberUserByMobile();
			string type = ConfigurationSettings.AppSettings["type"];
			// Hashes only in password mode and when the type setting is not "1". Invoke blocks
			// this thread until the UI thread has run the delegate, so the hex is in the box
			// before it is sent.
			if (!this.label4.Visible && type != "1")
			{
				// 密码框在界面线程上读写
				base.Invoke(new EventHandler(delegate(object o, EventArgs p)
				{
					// Skips hashing when the box already holds the remembered hash, or when EntId
					// is already set and a remembered record exists. Otherwise, typing abc
					// replaces the box text with NetBits.byteToHexpwd of the 16-byte MD5 digest of
					// "abc" in the system default encoding.
					if (remembered.Count <= 0 || (remembered[0].PasswordMD5 != this.txtPassword.Text && TxlConstants.EntId == 0L))
					{
						MD5 md5 = new MD5CryptoServiceProvider();
						byte[] bytes = Encoding.Default.GetBytes(this.txtPassword.Text);
						byte[] hash = md5.ComputeHash(bytes);
						string hex = NetBits.byteToHexpwd(hash);
						this.txtPassword.Text = hex;
					}
				}));
			}
			else if (type == "1")
			{
				// Config-driven login runs once. The type setting is written back as "0" to the
				// executable's config file and the section is reloaded. The configured password
				// that Login_Load put in the box is sent without hashing.
				this.config.AppSettings.Settings["type"].Value = "0";
				this.config.Save();
				ConfigurationManager.RefreshSection("appSettings");
			}
			bool entFromRemembered = false;
			// Reuses the remembered enterprise only when nothing has set TxlConstants yet. The
			// remembered record must also be for the typed mobile, have RbStatus "1", and carry a
			// non-zero EntId and all three names.
			if (remembered.Count > 0 && TxlConstants.EntId == 0L && string.IsNullOrEmpty(TxlConstants.EntName) && string.IsNullOrEmpty(TxlConstants.UserName))
			{
				if (remembered[0].Mobile == this.txtUserName.Text.Trim() && remembered[0].RbStatus == "1" && remembered[0].EntId != 0L && !string.IsNullOrEmpty(remembered[0].EntName) && !string.IsNullOrEmpty(remembered[0].UserName) && !string.IsNullOrEmpty(remembered[0].EntShortName))
				{
					TxlConstants.EntId = remembered[0].EntId;
					TxlConstants.EntName = remembered[0].EntName;
					TxlConstants.UserName = remembered[0].UserName;
					TxlConstants.EntShortName = remembered[0].EntShortName;
					entFromRemembered = true;
				}
			}
			// Asks the server for the enterprise unless it came from the remembered record or is
			// already fully set. Code mode passes "1" with the code in lower case; password mode
			// passes "0" with the hex. Codes 1 and 3 count as success; any other code is cast to
			// LoginEnum and its description is shown.
			if (!entFromRemembered && !(TxlConstants.EntId != 0L && !string.IsNullOrEmpty(TxlConstants.UserName) && !string.IsNullOrEmpty(TxlConstants.EntName)))
			{
				if (!this.label4.Visible)
				{
					code = TxlNetManager.getInstance().EntIdManager(host, port, this.txtUserName.Text.Trim(), this.txtPassword.Text, "0", this, this.cbRemember.Checked);
				}
				else
				{
					code = TxlNetManager.getInstance().EntIdManager(host, port, this.txtUserName.Text.Trim(), this.txtPassword.Text.ToLower(), "1", this, this.cbRemember.Checked);
				}
				if (code != 1 && code != 3)
				{
					this.doReturn(EnumHelper.GetDescription((LoginEnum)code));
					TxlNetManager.getInstance().closeConnection();
					// 控件在界面线程上改
					base.BeginInvoke(new EventHandler(delegate(object o, EventArgs p)
					{
						if (this.label4.Visible)
						{
							this.label5.Visible = true;
						}
						this.label1.Enabled = true;
						this.pictureBox3.Enabled = true;
						this.pictureBox5.Enabled = true;
					}));
					return;
				}
				// Marks the identity as accepted. On the remembered or preset path, Logins is
				// instead set from the login result further down.
				this.Logins = true;
			}
			// EntIdManager receives this form, so EntId may be filled outside this method. The
			// thread checks once a second and doesn't go on until EntId is non-zero; there is no
			// time limit.
			while (TxlConstants.EntId == 0L)
			{
				Thread.Sleep(1000);
			}
			if (this.label4.Visible)
			{
				code = TxlNetManager.getInstance().loginCode(host, port, this.txtUserName.Text.Trim(), this.txtPassword.Text);
			}
			else
			{
				code = TxlNetManager.getInstance().login(host, port, this.txtUserName.Text.Trim(), this.txtPassword.Text);
			}
			// Local tables whose sync flag is 1 are emptied for this contact. This happens before
			// the login result is checked, and the SyncContact call below rebuilds them on
			// success.
			LoginInfo infoss = LoginDAL.GetBaseInfoByMobile(TxlConstants.ContactId);
			if (infoss.SyncFlag_Con == 1)
			{
				ContactDAL.DeleteContact(infoss.BelongContact);
			}
			if (infoss.SyncFlag_Dept == 1)
			{
				DepartmentDAL.DeleteDepartments(infoss.BelongContact);
			}
			if (infoss.SyncFlag_DeptCon == 1)
			{
				DeptsWithConDAL.DeleteDepartmentCons(infoss.BelongContact);
			}
			// Code 0 also counts as success here, unlike in the enterprise step above.
			if (code == 1 || code == 3 || code == 0)
			{
				this.Logins = true;
			}
			else
			{
				this.doReturn(EnumHelper.GetDescription((LoginEnum)code));
				TxlNetManager.getInstance().closeConnection();
				// 控件在界面线程上改
				base.BeginInvoke(new EventHandler(delegate(object o, EventArgs p)
				{
					if (this.label4.Visible)
					{
						this.label5.Visible = true;
					}
					this.label1.Enabled = true;
					this.pictureBox3.Enabled = true;
					this.pictureBox5.Enabled = true;
				}));
				return;
			}
			// The message token and the enterprise info must both be fetched before anything is
			// saved.
			CommonTxlManager cm = new CommonTxlManager(TxlNetManager.getInstance());
			if (!cm.InitMsgToken())
			{
				this.doReturn("获取服务器地址失败");
				TxlNetManager.getInstance().closeConnection();
				this.label1.Enabled = true;
				this.pictureBox3.Enabled = true;
				this.pictureBox5.Enabled = true;
				return;
			}
			if (!cm.SyncEntInfo())
			{
				this.doReturn("获取企业信息失败");
				TxlNetManager.getInstance().closeConnection();
				this.label1.Enabled = true;
				this.pictureBox3.Enabled = true;
				this.pictureBox5.Enabled = true;
				return;
			}
			LoginManager loginManager = new LoginManager();
			LoginReq loginReq = new LoginReq();
			LoginReq codeLoginReq = new LoginReq();
			// Existence is checked before saving, so the add-or-update choices below reflect the
			// state before this login.
			bool rememberExists = LoginDAL.IsExitsByMobile(TxlConstants.ContactId);
			bool baseInfoExists = LoginDAL.IsExistBaseInfo(TxlConstants.ContactId);
			LoginInfo one = new LoginInfo();
			if (this.label4.Visible)
			{
				codeLoginReq = loginManager.GetCodeLoginInfo(this.txtUserName.Text.Trim(), this.txtPassword.Text, TxlConstants.ContactId);
				if (this.Logins)
				{
					one.ProtocolVersion = codeLoginReq.ver;
					string version = Application.ProductVersion.ToString();
					version = version.Replace(".", "");
					version = version.Substring(0, 2) + "0" + version.Substring(2, 1);
					int versionValue = int.Parse(version, NumberStyles.HexNumber);
					short clientVersion = (short)versionValue;
					codeLoginReq.clientVersion = clientVersion;
					one.ClientVersion = codeLoginReq.clientVersion;
					one.LoginTime = DateTime.Now;
					one.PersonGroupVer = Convert.ToUInt64(codeLoginReq.personGroupVer);
					one.PersonVer = Convert.ToUInt64(codeLoginReq.personVer);
					one.DepartmentVersion = Convert.ToUInt64(codeLoginReq.entDeptVer);
					one.ContactVersion = Convert.ToUInt64(codeLoginReq.entVer);
					// Code mode saves TxlConstants.MD5PassWord, not the typed code.
					one.PasswordMD5 = TxlConstants.MD5PassWord;
					one.Mobile = this.txtUserName.Text.Trim();
					one.BelongContact = TxlConstants.ContactId;
					one.EntId = TxlConstants.EntId;
				}
			}
			else
			{
				loginReq = loginManager.GetLoginInfo(this.txtUserName.Text.Trim(), this.txtPassword.Text, TxlConstants.ContactId);
				if (this.Logins)
				{
					one.LoginTime = DateTime.Now;
					one.ProtocolVersion = loginReq.ver;
					string version2 = Application.ProductVersion.ToString();
					version2 = version2.Replace(".", "");
					version2 = version2.Substring(0, 2) + "0" + version2.Substring(2, 1);
					int versionValue2 = int.Parse(version2, NumberStyles.HexNumber);
					short clientVersion2 = (short)versionValue2;
					loginReq.clientVersion = clientVersion2;
					one.ClientVersion = loginReq.clientVersion;
					one.PersonGroupVer = Convert.ToUInt64(loginReq.personGroupVer);
					one.PersonVer = Convert.ToUInt64(loginReq.personVer);
					one.DepartmentVersion = Convert.ToUInt64(loginReq.entDeptVer);
					one.ContactVersion = Convert.ToUInt64(loginReq.entVer);
					// Password mode saves the hex that is now in the box.
					one.PasswordMD5 = this.txtPassword.Text;
					one.Mobile = this.txtUserName.Text.Trim();
					one.BelongContact = TxlConstants.ContactId;
					one.EntId = TxlConstants.EntId;
				}
			}
			if (this.Logins)
			{
				if (baseInfoExists)
				{
					LoginDAL.UpdateBaseInfo(one);
				}
				else
				{
					LoginDAL.AddBaseInfo(one);
				}
				// Remember settings are written only in password mode. Remember without auto-login
				// saves RbStatus 1 and IsAutoLogin 0, adding or updating the row. Remember off
				// saves both as 0, and only updates a row that exists. Remember with auto-login
				// saves both as 1. Auto-login without remember is caught by the second branch.
				if (!this.label4.Visible)
				{
					if (this.cbRemember.Checked && !this.cbAutoLogin.Checked)
					{
						one.RbStatus = "1";
						one.IsAutoLogin = "0";
						if (!rememberExists)
						{
							LoginDAL.AddRbUser(one, TxlConstants.EntName, TxlConstants.EntId, TxlConstants.UserName, TxlConstants.EntShortName);
						}
						else
						{
							LoginDAL.UpdateRbUser(one, TxlConstants.EntName, TxlConstants.EntId, TxlConstants.UserName, TxlConstants.EntShortName);
						}
					}
					else if (!this.cbRemember.Checked)
					{
						one.RbStatus = "0";
						one.IsAutoLogin = "0";
						if (rememberExists)
						{
							LoginDAL.UpdateRbUser(one, TxlConstants.EntName, TxlConstants.EntId, TxlConstants.UserName, TxlConstants.EntShortName);
						}
					}
					else if (this.cbRemember.Checked && this.cbAutoLogin.Checked)
					{
						one.RbStatus = "1";
						one.IsAutoLogin = "1";
						if (!rememberExists)
						{
							LoginDAL.AddRbUser(one, TxlConstants.EntName, TxlConstants.EntId, TxlConstants.UserName, TxlConstants.EntShortName);
						}
						else
						{
							LoginDAL.UpdateRbUser(one, TxlConstants.EntName, TxlConstants.EntId, TxlConstants.UserName, TxlConstants.EntShortName);
						}
					}
				}
				cm.CheckIsUpdate(this);
				// Visible is set through BeginInvoke, because this code runs on a worker thread.
				base.BeginInvoke(new EventHandler(delegate(object o, EventArgs p)
				{
					this.Visible = true;
				}));
				ContactManager contactM = new ContactManager(TxlNetManager.getInstance());
				contactM.SyncContact();
				// Null settings default to "1", and the reminder default holds seven
				// comma-separated "1" values.
				if (infoss.IsCloseAudio == null)
				{
					infoss.IsCloseAudio = "1";
				}
				if (infoss.IsCloseNoticeAudio == null)
				{
					infoss.IsCloseNoticeAudio = "1";
				}
				if (infoss.Reminder == null)
				{
					infoss.Reminder = "1,1,1,1,1,1,1";
				}
				// NoviceTips is set only when no base info existed at construction and the login
				// didn't come through the JSON constructor.
				if (this.login.Count == 0 && this.loginType != "qyqh")
				{
					this.NoviceTips = true;
				}
				this.peeling = infoss.peeling;
				TxlConstants.Version = LoginDAL.GetVersion();
				LoginDAL.UpdateLoginTime(TxlConstants.ContactId);
				// MainForm is created on the UI thread and stored in formM before showMainForm
				// starts, because showMainForm reads that field.
				base.BeginInvoke(new EventHandler(delegate(object o, EventArgs p)
				{
					MainForm formM = new MainForm(contactM, cm, infoss.IsCloseAudio, infoss.IsCloseNoticeAudio, infoss.Reminder, this);
					formM.Show();
					this.formM = formM;
					new Thread(new ThreadStart(this.showMainForm))
					{
						IsBackground = true
					}.Start();
				}));
			}
		}

		/// <summary>
		/// Checks formM.pageLoaded once a second. When it becomes non-zero, it makes MainForm fully
		/// opaque and hides this form on the UI thread.
		/// </summary>
		public void showMainForm()
		{
			while (this.formM.pageLoaded == 0)
			{
				Thread.Sleep(1000);
			}
			base.BeginInvoke(new EventHandler(delegate(object o, EventArgs p)
			{
				this.formM.Opacity = 1.0;
				base.Hide();
			}));
		}

		/// <summary>
		/// Copies the staged values into the boxes, then may start a login from three sources: the
		/// last login record's auto-login flag, the JSON constructor (EntStatus 1 with a non-empty
		/// password), and the type setting "1". The checks run in that order and don't exclude each
		/// other, so more than one can call btnLogin_Click. Any exception is swallowed.
		/// </summary>
		private void Login_Load(object sender, EventArgs e)
		{
			try
			{
				this.txtUserName.Text = this.UserName;
				this.txtPassword.Text = this.PassWord;
				this.txtUserName.Font = new Font("微软雅黑", 10f);
				this.txtPassword.Font = new Font("微软雅黑", 10f);
				List<LoginInfo> list = LoginDAL.GetFirstByLoginTime();
				if (list.Count != 0 && list[0].IsAutoLogin == "1")
				{
					// Auto-login implies remember, so both boxes are ticked before the click.
					this.cbAutoLogin.Checked = true;
					this.cbRemember.Checked = true;
					this.btnLogin_Click(null, null);
				}
				if (this.EntStatus == 1 && !string.IsNullOrEmpty(this.PassWord))
				{
					this.cbRemember.Checked = true;
					this.btnLogin_Click(null, null);
				}
				// Fills the password box and the TxlConstants enterprise fields from config, so
				// Validate_Thread neither hashes the password nor asks the server for the
				// enterprise.
				if (ConfigurationSettings.AppSettings["type"] == "1")
				{
					this.txtPassword.Text = ConfigurationSettings.AppSettings["PassWord"];
					TxlConstants.EntId = Convert.ToInt64(ConfigurationSettings.AppSettings["EntId"]);
					TxlConstants.EntName = ConfigurationSettings.AppSettings["EntName"];
					TxlConstants.EntShortName = ConfigurationSettings.AppSettings["EntShortName"];
					TxlConstants.UserName = ConfigurationSettings.AppSettings["UserName"];
					this.btnLogin_Click(null, null);
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Remembers where the drag started inside the panel, and resets the banner to its error
		/// look.
		/// </summary>
		private void pnlTop_MouseDown(object sender, MouseEventArgs e)
		{
			this.mPoint = new Point(e.X, e.Y);
			this.label_error.Visible = false;
			this.pictureBox9.Visible = false;
			this.label_error.ForeColor = Color.FromArgb(255, 120, 120);
			this.pictureBox9.Image = Resources.错误提示;
		}

		private void pnlTop_MouseMove(object sender, MouseEventArgs e)
		{
			if (e.Button == MouseButtons.Left)
			{
				// Moves the form by the pointer's offset from mPoint. Pressing at (10,10) and
				// moving to (15,12) moves the form 5 right and 2 down, which puts the pointer back
				// at (10,10) in panel coordinates.
				this.Location = new Point(this.Location.X + e.X - this.mPoint.X, this.Location.Y + e.Y - this.mPoint.Y);
			}
		}

		/// <summary>
		/// The hover handlers swap the background image on enter and restore it on leave. The cast
		/// assumes the sender is a PictureBox.
		/// </summary>
		private void pictureBox4_MouseEnter(object sender, EventArgs e)
		{
			PictureBox pictureBox = (PictureBox)sender;
			pictureBox.BackgroundImage = Resources.关闭5;
		}

		private void pictureBox4_MouseLeave(object sender, EventArgs e)
		{
			PictureBox pictureBox = (PictureBox)sender;
			pictureBox.BackgroundImage = Resources.关闭33;
		}

		private void pictureBox1_MouseEnter(object sender, EventArgs e)
		{
			PictureBox pictureBox = (PictureBox)sender;
			pictureBox.BackgroundImage = Resources.最小化5;
		}

		private void pictureBox1_MouseLeave(object sender, EventArgs e)
		{
			PictureBox pictureBox = (PictureBox)sender;
			pictureBox.BackgroundImage = Resources.最小化33;
		}

		private void pictureBox2_MouseEnter(object sender, EventArgs e)
		{
			PictureBox pictureBox = (PictureBox)sender;
			pictureBox.BackgroundImage = Resources.设置5;
		}

		private void pictureBox2_MouseLeave(object sender, EventArgs e)
		{
			PictureBox pictureBox = (PictureBox)sender;
			pictureBox.BackgroundImage = Resources.设置33;
		}

		/// <summary>
		/// Returns the same constant on every call, independent of any state.
		/// </summary>
		public ulong generateFactor()
		{
			return 8896391982563141749UL;
		}

		/// <summary>
		/// Opens the settings dialog modally and hands it this form. Each login attempt re-reads
		/// the server list, so a list changed meanwhile is used by the next attempt.
		/// </summary>
		private void Set_Load(object sender, EventArgs e)
		{
			new SetUp
			{
				login = this
			}.ShowDialog();
		}

		private void pictureBox1_Click(object sender, EventArgs e)
		{
			base.WindowState = FormWindowState.Minimized;
		}

		/// <summary>
		/// Auto-login forces remember on, matching the rule that cbRemember_click enforces the
		/// other way round.
		/// </summary>
		private void cbAutoLogin_click(object sender, EventArgs e)
		{
			if (this.cbAutoLogin.Checked)
			{
				this.cbRemember.Checked = true;
			}
		}

		/// <summary>
		/// Unticking remember forces auto-login off, so auto-login is never saved without a
		/// remembered password.
		/// </summary>
		private void cbRemember_click(object sender, EventArgs e)
		{
			if (!this.cbRemember.Checked)
			{
				this.cbAutoLogin.Checked = false;
			}
		}

		/// <summary>
		/// Switches to code mode by showing label4 and label5 and hiding label1. The placeholder is
		/// set only when the box lacks focus; a focused box would not clear it, because GotFocus
		/// has already fired.
		/// </summary>
		private void label1_Click(object sender, EventArgs e)
		{
			this.label5.Visible = true;
			this.label4.Visible = true;
			this.label1.Visible = false;
			if (!this.txtPassword.Focused)
			{
				this.txtPassword.Text = "     验证码";
				this.txtPassword.UseSystemPasswordChar = false;
			}
		}

		/// <summary>
		/// Returns to password mode from code or QR mode. It restores the password-mode icons and
		/// controls, shows btnLogin, hides the QR image and its text, then stages the password box
		/// again. A QR thread that is still waiting will find btnLogin visible and leave the UI
		/// alone.
		/// </summary>
		private void label4_Click(object sender, EventArgs e)
		{
			this.label4.Enabled = true;
			this.label6.Visible = true;
			this.pnlTop.BackgroundImage = (Image)Resources.ResourceManager.GetObject("密码bg");
			this.pictureBox6.Image = (Image)Resources.ResourceManager.GetObject("账号0");
			this.pictureBox7.Image = (Image)Resources.ResourceManager.GetObject("密码0");
			this.pictureBox3.Visible = true;
			this.pictureBox5.Visible = true;
			this.label5.Visible = false;
			this.label4.Visible = false;
			this.label1.Visible = true;
			this.txtPassword.Visible = true;
			this.txtUserName.Visible = true;
			this.cbAutoLogin.Visible = true;
			this.cbRemember.Visible = true;
			this.pictureBox6.Visible = true;
			this.pictureBox7.Visible = true;
			this.btnLogin.Visible = true;
			this.label2.Visible = false;
			this.label2.Text = "";
			this.pictureBox8.Visible = false;
			this.label_error.Visible = false;
			this.pictureBox9.Visible = false;
			List<LoginInfo> list = LoginDAL.GetFirstByLoginTime();
			// With no stored login, an unfocused box gets the placeholder. A focused box is
			// cleared and masked, or, if already empty, focus moves to label6 so that LostFocus
			// puts the placeholder back.
			if (list.Count == 0)
			{
				if (this.txtPassword.Focused)
				{
					if (this.txtPassword.Text.Trim() == "")
					{
						this.label6.Focus();
					}
					else
					{
						this.txtPassword.UseSystemPasswordChar = true;
						this.txtPassword.Text = "";
					}
				}
				else
				{
					this.txtPassword.Text = "     密码";
					this.txtPassword.UseSystemPasswordChar = false;
				}
			}
			else
			{
				// With a remembered login, the mobile and the stored hash go back into the boxes,
				// so Validate_Thread sends the hash without hashing it again.
				if (list[0].RbStatus == "1")
				{
					this.txtUserName.Text = list[0].Mobile;
					this.txtPassword.Text = list[0].PasswordMD5;
					this.RbStatus = list[0].RbStatus;
					this.cbRemember.Checked = true;
					this.txtPassword.UseSystemPasswordChar = true;
				}
				else
				{
					this.txtUserName.Text = list[0].Mobile;
					this.txtPassword.Text = "     密码";
					this.txtPassword.UseSystemPasswordChar = false;
				}
			}
		}

		/// <summary>
		/// Enables or disables a control by editing the WS_DISABLED bit of its window style
		/// directly. Enabling masks the bit out, and disabling adds the bit value to the current
		/// style.
		/// </summary>
		public static void SetControlEnabled(Control c, bool enabled)
		{
			if (enabled)
			{
				Login.SetWindowLong(c.Handle, Login.GWL_STYLE, ~Login.WS_DISABLED & Login.GetWindowLong(c.Handle, Login.GWL_STYLE));
			}
			else
			{
				Login.SetWindowLong(c.Handle, Login.GWL_STYLE, Login.WS_DISABLED + Login.GetWindowLong(c.Handle, Login.GWL_STYLE));
			}
		}

		/// <summary>
		/// Counts codeCountdown down once a second and writes the remaining seconds into label5. If
		/// the banner shows the invalid-number message, the counter is set to -1, which ends the
		/// loop. Label5 is then re-enabled and the counter reset to 120. Starting from 120, the
		/// label shows 119 after one second, and the loop ends after 120 seconds.
		/// </summary>
		public void Interval()
		{
			while (this.codeCountdown > 0)
			{
				Thread.Sleep(1000);
				// The decrement happens on this thread. Invoke waits for the UI delegate, so the
				// while check sees a -1 that the delegate set.
				this.codeCountdown--;
				// 标签在界面线程上读写
				base.Invoke(new EventHandler(delegate(object o, EventArgs p)
				{
					this.label5.Text = this.codeCountdown.ToString() + "s后重新获取";
					if (this.label_error.Text == "        填写手机号有误！")
					{
						this.codeCountdown = -1;
					}
				}));
			}
			base.Invoke(new EventHandler(delegate(object o, EventArgs p)
			{
				Login.SetControlEnabled(this.label5, true);
				this.label5.Text = "获取动态码";
				this.label5.Enabled = true;
				this.label5.ForeColor = SystemColors.Highlight;
			}));
			this.codeCountdown = 120;
		}

		/// <summary>
		/// Lets other threads show a banner message by posting ResMethod through the setText
		/// delegate.
		/// </summary>
		public void Threadp(string msg)
		{
			Login.setText method = new Login.setText(this.ResMethod);
			base.BeginInvoke(method, new object[]
			{
				msg
			});
		}

		/// <summary>
		/// Only the exact send-success text switches the banner to green with the success icon.
		/// Other texts keep the current look, which btnLogin_Click and pnlTop_MouseDown reset to
		/// red.
		/// </summary>
		public void ResMethod(string msg)
		{
			if (msg == "验证码成功发送！")
			{
				this.pictureBox9.Image = Resources.正确提示;
				this.label_error.ForeColor = Color.FromArgb(13, 231, 142);
			}
			this.label_error.Visible = true;
			this.pictureBox9.Visible = true;
			this.label_error.Text = "        " + msg;
		}

		/// <summary>
		/// Builds the recovery page address from the Url app setting with a fixed scheme and path.
		/// Any failure to open it shows a message box asking for a default browser.
		/// </summary>
		private void label6_Click(object sender, EventArgs e)
		{
			try
			{
				string appSetting = ConfigurationSettings.AppSettings["Url"];
				VELLENO.Helper.SystemUtil.OpenUrl("http://" + appSetting + "/ZALTENIA/findPwdStep1.action");
			}
			catch
			{
				MessageBox.Show("请设置默认浏览器");
			}
		}

		/// <summary>
		/// Switches to code mode. The remember and auto-login boxes are hidden, because only
		/// password logins save them. A focused box is cleared directly, since GotFocus won't fire
		/// again.
		/// </summary>
		private void label1_Click_1(object sender, EventArgs e)
		{
			this.label_error.Visible = false;
			this.pictureBox9.Visible = false;
			this.label4.Enabled = true;
			this.label6.Visible = false;
			this.pnlTop.BackgroundImage = (Image)Resources.ResourceManager.GetObject("密码bg");
			this.pictureBox6.Image = (Image)Resources.ResourceManager.GetObject("手机号");
			this.pictureBox7.Image = (Image)Resources.ResourceManager.GetObject("验证码");
			this.pictureBox3.Visible = false;
			this.pictureBox5.Visible = false;
			this.label5.Visible = true;
			this.label4.Visible = true;
			this.label1.Visible = false;
			this.cbAutoLogin.Visible = false;
			this.cbRemember.Visible = false;
			if (this.txtPassword.Focused)
			{
				this.txtPassword.Text = "";
				this.txtPassword.UseSystemPasswordChar = false;
			}
			else
			{
				this.txtPassword.Text = "     验证码";
				this.txtPassword.UseSystemPasswordChar = false;
			}
		}

		/// <summary>
		/// TopMost is dropped first so the opened page can appear above this form.
		/// </summary>
		private void pictureBox5_Click(object sender, EventArgs e)
		{
			try
			{
				base.TopMost = false;
				string appSetting = ConfigurationSettings.AppSettings["Url"];
				VELLENO.Helper.SystemUtil.OpenUrl("http://" + appSetting + "/ZALTENIA/toReg.action");
			}
			catch
			{
				MessageBox.Show("请设置默认浏览器");
			}
		}

		/// <summary>
		/// Requests a verification code for the typed number. An empty box or the placeholder is
		/// rejected; the trimmed compare matches the padded placeholder, as in btnLogin_Click.
		/// </summary>
		private void label5_Click_1(object sender, EventArgs e)
		{
			if (string.IsNullOrEmpty(this.txtUserName.Text) || this.txtUserName.Text.Trim().Equals("用户名"))
			{
				this.label_error.Visible = true;
				this.pictureBox9.Visible = true;
				this.label_error.Text = "        手机号码不能为空！";
			}
			else
			{
				// label5 is disabled through its window style, and Interval enables it the same
				// way when the countdown ends.
				Login.SetControlEnabled(this.label5, false);
				this.label5.ForeColor = Color.Black;
				ThreadStart start = new ThreadStart(this.Interval);
				new Thread(start)
				{
					IsBackground = true
				}.Start();
				// The server is chosen exactly as in Validate_Thread: the first stored entry, or
				// the app settings when the list is null or empty.
				this.servicer = SetUpDAL.GetAllServicer();
				string host = "";
				int port = 0;
				if (this.servicer == null || this.servicer.Count == 0)
				{
					host = ConfigurationSettings.AppSettings["Server"];
					port = Convert.ToInt32(ConfigurationSettings.AppSettings["Port"]);
				}
				else
				{
					host = this.servicer[0].Address;
					port = Convert.ToInt32(this.servicer[0].Port);
				}
				TxlNetManager.getInstance().Code(host, port);
				new ContactManager(TxlNetManager.getInstance(), this)
				{
					loginForm = this
				}.getCode(this.txtUserName.Text);
			}
		}

		/// <summary>
		/// Switches to QR mode. It hides every password-mode control, including btnLogin, whose
		/// hidden state the QR methods check. label4 is shown as the way back, and ThreadTwoCode
		/// starts in the background.
		/// </summary>
		private void pictureBox3_Click(object sender, EventArgs e)
		{
			this.label4.Enabled = true;
			this.pnlTop.BackgroundImage = (Image)Resources.ResourceManager.GetObject("code");
			this.txtPassword.Visible = false;
			this.txtUserName.Visible = false;
			this.cbAutoLogin.Visible = false;
			this.cbRemember.Visible = false;
			this.pictureBox6.Visible = false;
			this.pictureBox7.Visible = false;
			this.pictureBox3.Visible = false;
			this.pictureBox5.Visible = false;
			this.label1.Visible = false;
			this.btnLogin.Visible = false;
			this.label6.Visible = false;
			this.label4.Visible = true;
			this.label2.Visible = true;
			this.label_error.Visible = false;
			this.pictureBox9.Visible = false;
			new Thread(new ThreadStart(this.ThreadTwoCode))
			{
				IsBackground = true
			}.Start();
		}

		/// <summary>
		/// Fetches QR text from the server and shows it as an image, then blocks in loginTwoCode
		/// until the server answers. On an accepted code while still in QR mode, it runs the same
		/// token, enterprise, save, sync and MainForm steps as Validate_Thread.
		/// </summary>
		public void ThreadTwoCode()
		{
			this.servicer = SetUpDAL.GetAllServicer();
			string host = "";
			int port = 0;
			if (this.servicer == null || this.servicer.Count == 0)
			{
				host = ConfigurationSettings.AppSettings["Server"];
				port = Convert.ToInt32(ConfigurationSettings.AppSettings["Port"]);
			}
			else
			{
				host = this.servicer[0].Address;
				port = Convert.ToInt32(this.servicer[0].Port);
			}
			TxlNetManager instance = TxlNetManager.getInstanceUnlocked();
			instance.Code(host, port);
			CommonTxlManager commonTxlManager = new CommonTxlManager(instance);
			string twoCode = commonTxlManager.getTwoCode(this, host, port);
			// dataCode keeps the latest QR text, which is empty when fetching failed.
			this.dataCode = twoCode;
			if (twoCode == "")
			{
				base.BeginInvoke(new EventHandler(delegate(object o, EventArgs p)
				{
					this.failCode();
				}));
			}
			else
			{
				// Low error correction keeps the QR image as sparse as possible for the given
				// text.
				QRCodeEncoder qrcodeEncoder = new QRCodeEncoder
				{
					QRCodeErrorCorrect = QRCodeEncoder.ERROR_CORRECTION.L
				};
				Image pic = qrcodeEncoder.Encode(twoCode);
				base.BeginInvoke(new EventHandler(delegate(object o, EventArgs p)
				{
					this.Getpic(pic);
				}));
				// Codes 0, 1 and 3 lead to login only while btnLogin is still hidden. If the user
				// went back to password mode, control falls through to loginFailCode, which then
				// does nothing, and the connection is closed.
				int code = instance.loginTwoCode(host, port, twoCode);
				if (code == 0 || code == 1 || code == 3)
				{
					if (!this.btnLogin.Visible)
					{
						base.BeginInvoke(new EventHandler(delegate(object o, EventArgs p)
						{
							this.loginThread();
						}));
						// Set before saving so the Logins checks below pass.
						this.Logins = true;
						CommonTxlManager commonTxlManager2 = new CommonTxlManager(instance);
						if (!commonTxlManager2.InitMsgToken())
						{
							this.doReturn("获取服务器地址失败");
							instance.closeConnection();
						}
						else
						{
							if (!commonTxlManager2.SyncEntInfo())
							{
								this.doReturn("获取企业信息失败");
								instance.closeConnection();
							}
							else
							{
								LoginManager loginManager = new LoginManager();
								LoginTwoCodeReq loginTwoCodeReq = new LoginTwoCodeReq();
								// QR login saves only base info; remember settings are not written
								// in this mode.
								LoginDAL.IsExitsByMobile(TxlConstants.ContactId);
								bool baseInfoExists = LoginDAL.IsExistBaseInfo(TxlConstants.ContactId);
								LoginInfo one = new LoginInfo();
								loginTwoCodeReq = loginManager.GetTwoCodeLoginInfo(twoCode);
								if (this.Logins)
								{
									one.ProtocolVersion = loginTwoCodeReq.ver;
									string version = Application.ProductVersion.ToString();
									version = version.Replace(".", "");
									version = version.Substring(0, 2) + "0" + version.Substring(2, 1);
									int versionValue = int.Parse(version, NumberStyles.HexNumber);
									short clientVersion = (short)versionValue;
									loginTwoCodeReq.clientVersion = clientVersion;
									one.ClientVersion = loginTwoCodeReq.clientVersion;
									one.LoginTime = DateTime.Now;
									one.PersonGroupVer = Convert.ToUInt64(loginTwoCodeReq.personGroupVer);
									one.PersonVer = Convert.ToUInt64(loginTwoCodeReq.personVer);
									one.DepartmentVersion = Convert.ToUInt64(loginTwoCodeReq.entDeptVer);
									one.ContactVersion = Convert.ToUInt64(loginTwoCodeReq.entVer);
									one.PasswordMD5 = TxlConstants.MD5PassWord;
									// The mobile comes from TxlConstants, since nothing was typed
									// in this mode.
									one.Mobile = TxlConstants.Mobile;
									one.BelongContact = TxlConstants.ContactId;
									one.EntId = TxlConstants.EntId;
								}
								if (this.Logins)
								{
									if (baseInfoExists)
									{
										LoginDAL.UpdateBaseInfo(one);
									}
									else
									{
										LoginDAL.AddBaseInfo(one);
									}
									commonTxlManager2.CheckIsUpdate(this);
									base.BeginInvoke(new EventHandler(delegate(object o, EventArgs p)
									{
										this.Visible = true;
									}));
									// Base info is read back after it was saved above; the flagged
									// local tables are then cleared before SyncContact rebuilds
									// them.
									LoginInfo infoss = LoginDAL.GetBaseInfoByMobile(TxlConstants.ContactId);
									if (infoss.SyncFlag_Con == 1)
									{
										ContactDAL.DeleteContact(infoss.BelongContact);
									}
									if (infoss.SyncFlag_Dept == 1)
									{
										DepartmentDAL.DeleteDepartments(infoss.BelongContact);
									}
									if (infoss.SyncFlag_DeptCon == 1)
									{
										DeptsWithConDAL.DeleteDepartmentCons(infoss.BelongContact);
									}
									ContactManager contactM = new ContactManager(TxlNetManager.getInstance());
									contactM.SyncContact();
									if (infoss.IsCloseAudio == null)
									{
										infoss.IsCloseAudio = "1";
									}
									if (infoss.IsCloseNoticeAudio == null)
									{
										infoss.IsCloseNoticeAudio = "1";
									}
									if (infoss.Reminder == null)
									{
										infoss.Reminder = "1,1,1,1,1,1,1";
									}
									base.BeginInvoke(new EventHandler(delegate(object o, EventArgs p)
									{
										MainForm formM = new MainForm(contactM, commonTxlManager2, infoss.IsCloseAudio, infoss.IsCloseNoticeAudio, infoss.Reminder, this);
										formM.Show();
										this.formM = formM;
										new Thread(new ThreadStart(this.showMainForm))
										{
											IsBackground = true
										}.Start();
									}));
								}
							}
						}
						// Returning here skips the closeConnection at the end, so a successful
						// login keeps its connection. The two failure branches above close it
						// themselves.
						return;
					}
				}
				// 107 and 108 get specific texts that allow a retry by clicking the image. -100
				// shows nothing, and every other code shows the generic failure.
				if (code == 107 || code == 108)
				{
					base.BeginInvoke(new EventHandler(delegate(object o, EventArgs p)
					{
						this.loginFailCode(code);
					}));
				}
				else
				{
					if (code != -100)
					{
						base.BeginInvoke(new EventHandler(delegate(object o, EventArgs p)
						{
							this.loginFailCode();
						}));
					}
				}
				instance.closeConnection();
			}
		}

		/// <summary>
		/// Shown only while still in QR mode; a result that arrives after the user went back is
		/// dropped.
		/// </summary>
		public void Getpic(Image image)
		{
			if (!this.btnLogin.Visible)
			{
				this.pictureBox8.Image = image;
				this.pictureBox8.Visible = true;
				this.label2.Text = "使用手机版艾办，扫描二维码";
			}
		}

		/// <summary>
		/// Follows the same rule, showing the warning icon only while btnLogin is hidden.
		/// </summary>
		public void failCode()
		{
			if (!this.btnLogin.Visible)
			{
				this.pictureBox8.Image = (Resources.ResourceManager.GetObject("感叹") as Image);
				this.pictureBox8.Visible = true;
				this.label2.Text = "二维码生成失败！";
			}
		}

		/// <summary>
		/// pictureBox8_Click matches these two exact texts to allow a retry, so they must stay
		/// identical in both places.
		/// </summary>
		public void loginFailCode(int type)
		{
			if (!this.btnLogin.Visible)
			{
				this.pictureBox8.Image = (Resources.ResourceManager.GetObject("感叹") as Image);
				this.pictureBox8.Visible = true;
				if (type == 107)
				{
					this.label2.Text = "无效的二维码,请点击重新获取！";
				}
				if (type == 108)
				{
					this.label2.Text = "二维码过期,请点击重新获取！";
				}
			}
		}

		/// <summary>
		/// This generic text is not one of the retry texts, so clicking the image does nothing
		/// after it.
		/// </summary>
		public void loginFailCode()
		{
			if (!this.btnLogin.Visible)
			{
				this.pictureBox8.Image = (Resources.ResourceManager.GetObject("感叹") as Image);
				this.pictureBox8.Visible = true;
				this.label2.Text = "二维码登录失败,请重新获取登录";
			}
		}

		/// <summary>
		/// Busy layout for a QR login the server has accepted. It hides the QR and input controls
		/// and shows the loader; btnLogin gets the cancel image and is enabled but stays hidden.
		/// </summary>
		public void loginThread()
		{
			this.label4.Visible = false;
			this.txtPassword.Visible = false;
			this.txtUserName.Visible = false;
			this.cbAutoLogin.Visible = false;
			this.cbRemember.Visible = false;
			this.pictureBox6.Visible = false;
			this.pictureBox7.Visible = false;
			this.label5.Visible = false;
			this.pbLoadImg.Visible = true;
			this.lblLoadtxt.Visible = true;
			this.btnLogin.BackgroundImage = (Image)Resources.ResourceManager.GetObject("cancel");
			this.pnlTop.BackgroundImage = (Image)Resources.ResourceManager.GetObject("denglu");
			this.btnLogin.Enabled = true;
			this.pictureBox8.Visible = false;
			this.label2.Visible = false;
			this.label4.Visible = false;
		}

		/// <summary>
		/// Starts a new QR fetch only after an expired or invalid code, never while a scan is still
		/// pending.
		/// </summary>
		private void pictureBox8_Click(object sender, EventArgs e)
		{
			if (this.label2.Text.Trim() == "二维码过期,请点击重新获取！" || this.label2.Text.Trim() == "无效的二维码,请点击重新获取！")
			{
				new Thread(new ThreadStart(this.ThreadTwoCode))
				{
					IsBackground = true
				}.Start();
			}
		}

		/// <summary>
		/// Clicking into either box hides the error banner and its icon.
		/// </summary>
		private void txtPassword_MouseDown(object sender, MouseEventArgs e)
		{
			this.label_error.Visible = false;
			this.pictureBox9.Visible = false;
		}

		private void txtUserName_MouseDown(object sender, MouseEventArgs e)
		{
			this.label_error.Visible = false;
			this.pictureBox9.Visible = false;
		}

		/// <summary>
		/// Clips the form to a rounded rectangle of its current size. Login_Resize applies it in
		/// the Normal state and removes the clipping otherwise.
		/// </summary>
		public void SetWindowRegion()
		{
			GraphicsPath graphicsPath = new GraphicsPath();
			Rectangle rect = new Rectangle(0, 0, base.Width, base.Height);
			graphicsPath = this.GetRoundedRectPath(rect, 10);
			base.Region = new Region(graphicsPath);
		}

		/// <summary>
		/// radius is used as the width and height of each corner arc's box, so the corners are
		/// quarter circles of diameter radius. One box moves clockwise from the top-left corner;
		/// for the 316×518 form with 10 it sits at (0,0), (306,0), (306,508) and (0,508).
		/// CloseFigure joins the arcs with straight edges.
		/// </summary>
		private GraphicsPath GetRoundedRectPath(Rectangle rect, int radius)
		{
			Rectangle rect2 = new Rectangle(rect.Location, new Size(radius, radius));
			GraphicsPath graphicsPath = new GraphicsPath();
			graphicsPath.AddArc(rect2, 180f, 90f);
			rect2.X = rect.Right - radius;
			graphicsPath.AddArc(rect2, 270f, 90f);
			rect2.Y = rect.Bottom - radius;
			graphicsPath.AddArc(rect2, 0f, 90f);
			rect2.X = rect.Left;
			graphicsPath.AddArc(rect2, 90f, 90f);
			graphicsPath.CloseFigure();
			return graphicsPath;
		}

		private void Login_Resize(object sender, EventArgs e)
		{
			if (base.WindowState == FormWindowState.Normal)
			{
				this.SetWindowRegion();
			}
			else
			{
				base.Region = null;
			}
		}

		/// <summary>
		/// Enter anywhere triggers btnLogin_Click. While txtPassword is hidden, during a login or
		/// in QR mode, this takes the restart path. The key is still passed on to base processing.
		/// </summary>
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if (keyData == Keys.Return)
			{
				this.btnLogin_Click(null, null);
			}
			return base.ProcessCmdKey(ref msg, keyData);
		}

		/// <summary>
		/// A WM_COPYDATA message unmarshals its payload into CopyDataStruct and sets waitType to 1.
		/// Every message, this one included, still goes to the base handler.
		/// </summary>
		protected override void WndProc(ref Message e)
		{
			if (e.Msg == Login.WM_COPYDATA)
			{
				Login.CopyDataStruct copyDataStruct = (Login.CopyDataStruct)e.GetLParam(typeof(Login.CopyDataStruct));
				this.waitType = 1;
			}
			base.WndProc(ref e);
		}

		/// <summary>
		/// Designer components are disposed only on an explicit Dispose, not on the finalizer path.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				this.components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Builds the fixed 316×518 borderless, centred, top-most layout on a single docked panel,
		/// and wires the click, hover, drag, Load and Resize handlers. Layout is suspended while
		/// controls are added. txtLoad later overrides the text boxes' sizes and tab indexes.
		/// </summary>
		private void InitializeComponent()
		{
			ComponentResourceManager componentResourceManager = new ComponentResourceManager(typeof(Login));
			this.pnlTop = new Panel();
			this.btnLogin = new Button();
			this.pictureBox9 = new PictureBox();
			this.txtPassword = new TextBox();
			this.txtUserName = new TextBox();
			this.label2 = new Label();
			this.pictureBox8 = new PictureBox();
			this.pictureBox7 = new PictureBox();
			this.pictureBox6 = new PictureBox();
			this.label5 = new Label();
			this.pictureBox5 = new PictureBox();
			this.pictureBox3 = new PictureBox();
			this.label1 = new PictureBox();
			this.label6 = new Label();
			this.label4 = new Label();
			this.lblLoadtxt = new Label();
			this.pbLoadImg = new PictureBox();
			this.label_error = new Label();
			this.pictureBox4 = new PictureBox();
			this.cbAutoLogin = new CheckBox();
			this.pictureBox2 = new PictureBox();
			this.cbRemember = new CheckBox();
			this.pictureBox1 = new PictureBox();
			this.pnlTop.SuspendLayout();
			((ISupportInitialize)this.pictureBox9).BeginInit();
			((ISupportInitialize)this.pictureBox8).BeginInit();
			((ISupportInitialize)this.pictureBox7).BeginInit();
			((ISupportInitialize)this.pictureBox6).BeginInit();
			((ISupportInitialize)this.pictureBox5).BeginInit();
			((ISupportInitialize)this.pictureBox3).BeginInit();
			((ISupportInitialize)this.label1).BeginInit();
			((ISupportInitialize)this.pbLoadImg).BeginInit();
			((ISupportInitialize)this.pictureBox4).BeginInit();
			((ISupportInitialize)this.pictureBox2).BeginInit();
			((ISupportInitialize)this.pictureBox1).BeginInit();
			base.SuspendLayout();
			this.pnlTop.BackColor = Color.Transparent;
			this.pnlTop.BackgroundImage = (Image)componentResourceManager.GetObject("pnlTop.BackgroundImage");
			this.pnlTop.BackgroundImageLayout = ImageLayout.Stretch;
			this.pnlTop.Controls.Add(this.btnLogin);
			this.pnlTop.Controls.Add(this.pictureBox9);
			this.pnlTop.Controls.Add(this.txtPassword);
			this.pnlTop.Controls.Add(this.txtUserName);
			this.pnlTop.Controls.Add(this.label2);
			this.pnlTop.Controls.Add(this.pictureBox8);
			this.pnlTop.Controls.Add(this.pictureBox7);
			this.pnlTop.Controls.Add(this.pictureBox6);
			this.pnlTop.Controls.Add(this.label5);
			this.pnlTop.Controls.Add(this.pictureBox5);
			this.pnlTop.Controls.Add(this.pictureBox3);
			this.pnlTop.Controls.Add(this.label1);
			this.pnlTop.Controls.Add(this.label6);
			this.pnlTop.Controls.Add(this.label4);
			this.pnlTop.Controls.Add(this.lblLoadtxt);
			this.pnlTop.Controls.Add(this.pbLoadImg);
			this.pnlTop.Controls.Add(this.label_error);
			this.pnlTop.Controls.Add(this.pictureBox4);
			this.pnlTop.Controls.Add(this.cbAutoLogin);
			this.pnlTop.Controls.Add(this.pictureBox2);
			this.pnlTop.Controls.Add(this.cbRemember);
			this.pnlTop.Controls.Add(this.pictureBox1);
			this.pnlTop.Dock = DockStyle.Top;
			this.pnlTop.ImeMode = ImeMode.NoControl;
			this.pnlTop.Location = new Point(0, 0);
			this.pnlTop.Margin = new Padding(0);
			this.pnlTop.Name = "pnlTop";
			this.pnlTop.Size = new Size(316, 518);
			this.pnlTop.TabIndex = 0;
			this.pnlTop.MouseDown += this.pnlTop_MouseDown;
			this.pnlTop.MouseMove += this.pnlTop_MouseMove;
			this.btnLogin.BackgroundImage = (Image)componentResourceManager.GetObject("btnLogin.BackgroundImage");
			this.btnLogin.BackgroundImageLayout = ImageLayout.Stretch;
			this.btnLogin.Cursor = Cursors.Hand;
			this.btnLogin.FlatAppearance.BorderSize = 0;
			this.btnLogin.FlatStyle = FlatStyle.Flat;
			this.btnLogin.Location = new Point(33, 321);
			this.btnLogin.Margin = new Padding(0);
			this.btnLogin.Name = "btnLogin";
			this.btnLogin.Size = new Size(250, 38);
			this.btnLogin.TabIndex = 45;
			this.btnLogin.TabStop = false;
			this.btnLogin.UseVisualStyleBackColor = true;
			this.btnLogin.Click += this.btnLogin_Click;
			this.pictureBox9.Location = new Point(45, 132);
			this.pictureBox9.Name = "pictureBox9";
			this.pictureBox9.Size = new Size(13, 13);
			this.pictureBox9.TabIndex = 44;
			this.pictureBox9.TabStop = false;
			this.txtPassword.Location = new Point(64, 216);
			this.txtPassword.Name = "txtPassword";
			this.txtPassword.Size = new Size(100, 21);
			this.txtPassword.TabIndex = 43;
			this.txtUserName.Location = new Point(64, 169);
			this.txtUserName.Name = "txtUserName";
			this.txtUserName.Size = new Size(100, 21);
			this.txtUserName.TabIndex = 42;
			this.label2.Font = new Font("微软雅黑", 9f, FontStyle.Regular, GraphicsUnit.Point, 134);
			this.label2.ForeColor = Color.FromArgb(255, 120, 120);
			this.label2.Location = new Point(63, 129);
			this.label2.Name = "label2";
			this.label2.Size = new Size(188, 17);
			this.label2.TabIndex = 41;
			this.label2.TextAlign = ContentAlignment.MiddleCenter;
			this.label2.Visible = false;
			this.pictureBox8.BackgroundImageLayout = ImageLayout.Stretch;
			this.pictureBox8.Cursor = Cursors.Hand;
			this.pictureBox8.Location = new Point(91, 191);
			this.pictureBox8.Name = "pictureBox8";
			this.pictureBox8.Size = new Size(140, 140);
			this.pictureBox8.SizeMode = PictureBoxSizeMode.StretchImage;
			this.pictureBox8.TabIndex = 40;
			this.pictureBox8.TabStop = false;
			this.pictureBox8.Visible = false;
			this.pictureBox8.Click += this.pictureBox8_Click;
			this.pictureBox7.Image = (Image)componentResourceManager.GetObject("pictureBox7.Image");
			this.pictureBox7.Location = new Point(41, 215);
			this.pictureBox7.Name = "pictureBox7";
			this.pictureBox7.Size = new Size(20, 23);
			this.pictureBox7.TabIndex = 39;
			this.pictureBox7.TabStop = false;
			this.pictureBox6.Image = (Image)componentResourceManager.GetObject("pictureBox6.Image");
			this.pictureBox6.Location = new Point(41, 167);
			this.pictureBox6.Name = "pictureBox6";
			this.pictureBox6.Size = new Size(20, 23);
			this.pictureBox6.TabIndex = 38;
			this.pictureBox6.TabStop = false;
			this.label5.Cursor = Cursors.Hand;
			this.label5.Font = new Font("微软雅黑", 9f, FontStyle.Regular, GraphicsUnit.Point, 134);
			this.label5.ForeColor = SystemColors.Highlight;
			this.label5.Location = new Point(188, 172);
			this.label5.Name = "label5";
			this.label5.Size = new Size(100, 17);
			this.label5.TabIndex = 37;
			this.label5.Text = "获取验证码";
			this.label5.Visible = false;
			this.label5.Click += this.label5_Click_1;
			this.pictureBox5.BackgroundImage = (Image)componentResourceManager.GetObject("pictureBox5.BackgroundImage");
			this.pictureBox5.BackgroundImageLayout = ImageLayout.Stretch;
			this.pictureBox5.Cursor = Cursors.Hand;
			this.pictureBox5.Location = new Point(215, 429);
			this.pictureBox5.Name = "pictureBox5";
			this.pictureBox5.Size = new Size(65, 71);
			this.pictureBox5.TabIndex = 34;
			this.pictureBox5.TabStop = false;
			this.pictureBox5.Click += this.pictureBox5_Click;
			this.pictureBox3.BackgroundImage = (Image)componentResourceManager.GetObject("pictureBox3.BackgroundImage");
			this.pictureBox3.BackgroundImageLayout = ImageLayout.Stretch;
			this.pictureBox3.Cursor = Cursors.Hand;
			this.pictureBox3.Location = new Point(124, 429);
			this.pictureBox3.Name = "pictureBox3";
			this.pictureBox3.Size = new Size(65, 71);
			this.pictureBox3.TabIndex = 33;
			this.pictureBox3.TabStop = false;
			this.pictureBox3.Click += this.pictureBox3_Click;
			this.label1.BackgroundImage = (Image)componentResourceManager.GetObject("label1.BackgroundImage");
			this.label1.BackgroundImageLayout = ImageLayout.Stretch;
			this.label1.Cursor = Cursors.Hand;
			this.label1.Location = new Point(33, 429);
			this.label1.Name = "label1";
			this.label1.Size = new Size(65, 71);
			this.label1.TabIndex = 32;
			this.label1.TabStop = false;
			this.label1.Click += this.label1_Click_1;
			this.label6.AutoSize = true;
			this.label6.BackColor = Color.Transparent;
			this.label6.Cursor = Cursors.Hand;
			this.label6.Font = new Font("微软雅黑", 10.5f, FontStyle.Regular, GraphicsUnit.Point, 134);
			this.label6.ForeColor = SystemColors.Highlight;
			this.label6.Location = new Point(215, 272);
			this.label6.Name = "label6";
			this.label6.Size = new Size(65, 20);
			this.label6.TabIndex = 31;
			this.label6.Text = "找回密码";
			this.label6.Click += this.label6_Click;
			this.label4.AutoSize = true;
			this.label4.BackColor = Color.Transparent;
			this.label4.Cursor = Cursors.Hand;
			this.label4.Font = new Font("微软雅黑", 10.5f, FontStyle.Regular, GraphicsUnit.Point, 134);
			this.label4.ForeColor = Color.White;
			this.label4.Location = new Point(112, 476);
			this.label4.Name = "label4";
			this.label4.Size = new Size(93, 20);
			this.label4.TabIndex = 30;
			this.label4.Text = "返回密码登录";
			this.label4.Visible = false;
			this.label4.Click += this.label4_Click;
			this.lblLoadtxt.AutoSize = true;
			this.lblLoadtxt.BackColor = Color.Transparent;
			this.lblLoadtxt.Font = new Font("微软雅黑", 9f, FontStyle.Regular, GraphicsUnit.Point, 134);
			this.lblLoadtxt.ForeColor = SystemColors.ControlDarkDark;
			this.lblLoadtxt.Location = new Point(125, 128);
			this.lblLoadtxt.Name = "lblLoadtxt";
			this.lblLoadtxt.Size = new Size(65, 17);
			this.lblLoadtxt.TabIndex = 26;
			this.lblLoadtxt.Text = "正在登录...";
			this.pbLoadImg.BackColor = Color.Transparent;
			this.pbLoadImg.Image = Resources.load;
			this.pbLoadImg.Location = new Point(112, 153);
			this.pbLoadImg.Name = "pbLoadImg";
			this.pbLoadImg.Size = new Size(99, 10);
			this.pbLoadImg.TabIndex = 17;
			this.pbLoadImg.TabStop = false;
			this.label_error.BackColor = Color.Transparent;
			this.label_error.ForeColor = Color.FromArgb(250, 120, 120);
			this.label_error.Location = new Point(33, 121);
			this.label_error.Name = "label_error";
			this.label_error.Size = new Size(252, 34);
			this.label_error.TabIndex = 25;
			this.label_error.TextAlign = ContentAlignment.MiddleLeft;
			this.pictureBox4.BackColor = Color.Transparent;
			this.pictureBox4.BackgroundImage = (Image)componentResourceManager.GetObject("pictureBox4.BackgroundImage");
			this.pictureBox4.BackgroundImageLayout = ImageLayout.Stretch;
			this.pictureBox4.Cursor = Cursors.Hand;
			this.pictureBox4.Location = new Point(287, 0);
			this.pictureBox4.Name = "pictureBox4";
			this.pictureBox4.Size = new Size(24, 30);
			this.pictureBox4.SizeMode = PictureBoxSizeMode.CenterImage;
			this.pictureBox4.TabIndex = 0;
			this.pictureBox4.TabStop = false;
			this.pictureBox4.Click += this.pictureBox4_Click;
			this.pictureBox4.MouseEnter += this.pictureBox4_MouseEnter;
			this.pictureBox4.MouseLeave += this.pictureBox4_MouseLeave;
			this.cbAutoLogin.AutoSize = true;
			this.cbAutoLogin.BackColor = Color.Transparent;
			this.cbAutoLogin.Font = new Font("微软雅黑", 10.5f, FontStyle.Regular, GraphicsUnit.Point, 134);
			this.cbAutoLogin.ForeColor = Color.DimGray;
			this.cbAutoLogin.Location = new Point(31, 272);
			this.cbAutoLogin.Name = "cbAutoLogin";
			this.cbAutoLogin.Size = new Size(84, 24);
			this.cbAutoLogin.TabIndex = 19;
			this.cbAutoLogin.Text = "自动登录";
			this.cbAutoLogin.UseVisualStyleBackColor = false;
			this.cbAutoLogin.Click += this.cbAutoLogin_click;
			this.pictureBox2.BackColor = Color.Transparent;
			this.pictureBox2.BackgroundImage = (Image)componentResourceManager.GetObject("pictureBox2.BackgroundImage");
			this.pictureBox2.BackgroundImageLayout = ImageLayout.Stretch;
			this.pictureBox2.Cursor = Cursors.Hand;
			this.pictureBox2.Location = new Point(228, 0);
			this.pictureBox2.Name = "pictureBox2";
			this.pictureBox2.Size = new Size(24, 30);
			this.pictureBox2.SizeMode = PictureBoxSizeMode.CenterImage;
			this.pictureBox2.TabIndex = 0;
			this.pictureBox2.TabStop = false;
			this.pictureBox2.Click += this.Set_Load;
			this.pictureBox2.MouseEnter += this.pictureBox2_MouseEnter;
			this.pictureBox2.MouseLeave += this.pictureBox2_MouseLeave;
			this.cbRemember.AutoSize = true;
			this.cbRemember.BackColor = Color.Transparent;
			this.cbRemember.Font = new Font("微软雅黑", 10.5f, FontStyle.Regular, GraphicsUnit.Point, 134);
			this.cbRemember.ForeColor = Color.DimGray;
			this.cbRemember.Location = new Point(123, 272);
			this.cbRemember.Name = "cbRemember";
			this.cbRemember.Size = new Size(84, 24);
			this.cbRemember.TabIndex = 18;
			this.cbRemember.Text = "记住密码";
			this.cbRemember.UseVisualStyleBackColor = false;
			this.cbRemember.Click += this.cbRemember_click;
			this.pictureBox1.BackColor = Color.Transparent;
			this.pictureBox1.BackgroundImage = (Image)componentResourceManager.GetObject("pictureBox1.BackgroundImage");
			this.pictureBox1.BackgroundImageLayout = ImageLayout.Stretch;
			this.pictureBox1.Cursor = Cursors.Hand;
			this.pictureBox1.Location = new Point(258, 0);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new Size(24, 30);
			this.pictureBox1.SizeMode = PictureBoxSizeMode.CenterImage;
			this.pictureBox1.TabIndex = 0;
			this.pictureBox1.TabStop = false;
			this.pictureBox1.Click += this.pictureBox1_Click;
			this.pictureBox1.MouseEnter += this.pictureBox1_MouseEnter;
			this.pictureBox1.MouseLeave += this.pictureBox1_MouseLeave;
			base.AutoScaleDimensions = new SizeF(6f, 12f);
			base.AutoScaleMode = AutoScaleMode.Font;
			this.BackColor = Color.FromArgb(46, 56, 72);
			base.ClientSize = new Size(316, 518);
			base.ControlBox = false;
			base.Controls.Add(this.pnlTop);
			this.DoubleBuffered = true;
			base.FormBorderStyle = FormBorderStyle.None;
			base.Icon = (Icon)componentResourceManager.GetObject("$this.Icon");
			base.MaximizeBox = false;
			base.Name = "Login";
			base.StartPosition = FormStartPosition.CenterScreen;
			this.Text = "艾办登录";
			base.TopMost = true;
			base.Load += this.Login_Load;
			base.Resize += this.Login_Resize;
			this.pnlTop.ResumeLayout(false);
			this.pnlTop.PerformLayout();
			((ISupportInitialize)this.pictureBox9).EndInit();
			((ISupportInitialize)this.pictureBox8).EndInit();
			((ISupportInitialize)this.pictureBox7).EndInit();
			((ISupportInitialize)this.pictureBox6).EndInit();
			((ISupportInitialize)this.pictureBox5).EndInit();
			((ISupportInitialize)this.pictureBox3).EndInit();
			((ISupportInitialize)this.label1).EndInit();
			((ISupportInitialize)this.pbLoadImg).EndInit();
			((ISupportInitialize)this.pictureBox4).EndInit();
			((ISupportInitialize)this.pictureBox2).EndInit();
			((ISupportInitialize)this.pictureBox1).EndInit();
			base.ResumeLayout(false);
		}

		/// <summary>
		/// Index of the window style in GetWindowLong and SetWindowLong.
		/// </summary>
		public const int GWL_STYLE = -16;

		/// <summary>
		/// The Win32 WS_DISABLED style bit, 0x08000000.
		/// </summary>
		public const int WS_DISABLED = 134217728;

		/// <summary>
		/// The Win32 WM_COPYDATA message id, 0x4A, handled in WndProc.
		/// </summary>
		private const int WM_COPYDATA = 74;

		/// <summary>
		/// Seconds left before another verification code can be requested. Interval counts it down
		/// and resets it to 120.
		/// </summary>
		public int codeCountdown = 120;

		/// <summary>
		/// True once the server has accepted the identity. It gates saving the login records and
		/// opening MainForm, and is written from worker threads.
		/// </summary>
		public bool Logins = false;

		/// <summary>
		/// Set to 1 by WndProc when a WM_COPYDATA message arrives.
		/// </summary>
		public int waitType;

		/// <summary>
		/// Server list, re-read before each login or code request. Only the first entry is used;
		/// null or empty falls back to the app settings.
		/// </summary>
		private List<Servicer> servicer = new List<Servicer>();

		/// <summary>
		/// "qyqh" only when built by the JSON constructor; it suppresses NoviceTips.
		/// </summary>
		public string loginType;

		/// <summary>
		/// The executable's configuration, opened when the form is constructed. Validate_Thread
		/// writes the type setting back through it.
		/// </summary>
		private Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

		/// <summary>
		/// Copied from the base-info record after a password or code login.
		/// </summary>
		public string peeling;

		/// <summary>
		/// True after the first successful login on a machine with no base info, unless the login
		/// came from the JSON constructor.
		/// </summary>
		public bool NoviceTips = false;

		/// <summary>
		/// Assigned on the UI thread before showMainForm starts checking its pageLoaded field.
		/// </summary>
		public MainForm formM;

		/// <summary>
		/// 1 only when built from JSON, which makes Login_Load log in at once.
		/// </summary>
		public int EntStatus;

		/// <summary>
		/// Staged text for the user name box, copied into it in Login_Load.
		/// </summary>
		private string UserName = string.Empty;

		/// <summary>
		/// Staged text for the password box: a placeholder, a stored hash or the password from
		/// JSON.
		/// </summary>
		private string PassWord = string.Empty;

		private string RbStatus = string.Empty;

		/// <summary>
		/// Most recent login record, read once when the form is constructed.
		/// </summary>
		private List<LoginInfo> loginInfo = new List<LoginInfo>();

		/// <summary>
		/// Base-info record read when the form is constructed. Empty means no earlier login here,
		/// which drives NoviceTips and the UpdateLoginTime call in btnLogin_Click.
		/// </summary>
		private List<LoginInfo> login = new List<LoginInfo>();

		/// <summary>
		/// Drag start point inside the panel, set on mouse-down.
		/// </summary>
		private Point mPoint;

		/// <summary>
		/// Last QR text fetched by ThreadTwoCode.
		/// </summary>
		public string dataCode;

		private IContainer components = null;

		private Panel pnlTop;

		private PictureBox pictureBox4;

		private PictureBox pictureBox2;

		private PictureBox pictureBox1;

		private CheckBox cbAutoLogin;

		private CheckBox cbRemember;

		private Label label_error;

		/// <summary>
		/// Holds a placeholder, a typed password, a remembered or freshly computed hash, or a
		/// verification code, depending on mode and progress.
		/// </summary>
		public TextBox txtPassword;

		public TextBox txtUserName;

		private PictureBox pbLoadImg;

		private Label lblLoadtxt;

		/// <summary>
		/// Visible in code and QR modes; many handlers treat its visibility as the mode flag.
		/// </summary>
		private Label label4;

		public Label label6;

		private PictureBox label1;

		private PictureBox pictureBox5;

		private PictureBox pictureBox3;

		private PictureBox pictureBox7;

		private PictureBox pictureBox6;

		/// <summary>
		/// Code request link that also shows the Interval countdown.
		/// </summary>
		private Label label5;

		private Label label2;

		/// <summary>
		/// Shows the QR image, or a warning icon when the QR step fails.
		/// </summary>
		private PictureBox pictureBox8;

		/// <summary>
		/// Icon drawn over the padded start of label_error.
		/// </summary>
		private PictureBox pictureBox9;

		/// <summary>
		/// Login or cancel button; it is hidden in QR mode.
		/// </summary>
		private Button btnLogin;

		/// <summary>
		/// Matches the Win32 COPYDATASTRUCT layout, with lpData marshalled as an ANSI string.
		/// </summary>
		public struct CopyDataStruct
		{
			public IntPtr dwData;

			public int cbData;

			[MarshalAs(UnmanagedType.LPStr)]
			public string lpData;
		}

		/// <summary>
		/// Signature used by Threadp to post ResMethod with one text argument.
		/// </summary>
		private delegate void setText(string msg);
	}
}
