/*
 * A fixed-size modal dialog for editing one server address and port. On Load it fills the two
 * boxes from the first saved server row, or from the Server and Port app settings when no row is
 * saved. On Save it validates the input, writes it through SetUpDAL and closes with OK. Validation
 * and save failures keep the dialog open and show red text in lblError, so the caller only gets OK
 * after a successful write; the Cancel button or Esc closes it with Cancel.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.Windows.Forms;
using VELLENO.DAL;
using VELLENO.Model;

namespace VELLENO
{
    /// <summary>
    /// 服务器设置（登录窗口的齿轮）：通讯录/登录服务器的地址和端口，存到 SetUp 表，下次登录用。
    /// </summary>
    public class SetUp : Form
    {
        /// <summary>
        /// Optional owner; when it is set before the dialog loads, its TopMost is copied so the
        /// dialog is not hidden behind a topmost login window.
        /// </summary>
        public Login login;
        private TextBox txtServer = new TextBox();
        private TextBox txtPort = new TextBox();
        private Label lblError = new Label();

        public SetUp()
        {
            this.Text = "服务器设置";
            this.ClientSize = new Size(320, 170);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Font = new Font("微软雅黑", 9f);
            Label l1 = new Label { Text = "服务器地址", Bounds = new Rectangle(20, 24, 80, 22) };
            Label l2 = new Label { Text = "端口", Bounds = new Rectangle(20, 60, 80, 22) };
            this.txtServer.SetBounds(105, 20, 190, 24);
            this.txtPort.SetBounds(105, 56, 80, 24);
            this.lblError.SetBounds(20, 90, 280, 20);
            this.lblError.ForeColor = Color.Red;
            Button ok = new Button { Text = "保存", Bounds = new Rectangle(130, 120, 75, 28) };
            // The Cancel button closes the dialog through its own DialogResult, without any
            // handler.
            Button cancel = new Button { Text = "取消", Bounds = new Rectangle(220, 120, 75, 28), DialogResult = DialogResult.Cancel };
            ok.Click += new EventHandler(this.Save_Click);
            // Enter runs Save_Click; because the save button has no DialogResult, a failed
            // validation leaves the dialog open.
            this.AcceptButton = ok;
            this.CancelButton = cancel;
            this.Controls.AddRange(new Control[] { l1, l2, this.txtServer, this.txtPort, this.lblError, ok, cancel });
            // Filling the boxes waits until Load, so a login assigned after construction is
            // already set by then.
            this.Load += new EventHandler(this.SetUp_Load);
        }

        // 已保存的服务器，没有时用 app.config 的 Server/Port
        private void SetUp_Load(object sender, EventArgs e)
        {
            if (this.login != null)
            {
                this.TopMost = this.login.TopMost;
            }
            List<Servicer> list = SetUpDAL.GetAllServicer();
            // Only the first saved row is shown; any other rows are ignored.
            if (list != null && list.Count > 0)
            {
                this.txtServer.Text = list[0].Address;
                this.txtPort.Text = Convert.ToString(list[0].Port);
            }
            else
            {
                // A missing key gives null, which leaves that text box empty.
                this.txtServer.Text = ConfigurationManager.AppSettings["Server"];
                this.txtPort.Text = ConfigurationManager.AppSettings["Port"];
            }
        }

        private void Save_Click(object sender, EventArgs e)
        {
            string server = this.txtServer.Text.Trim();
            int port;
            if (server == "")
            {
                this.lblError.Text = "请填写服务器地址";
                return;
            }
            // TryParse rejects non-numbers and values outside int; the range check then allows
            // only 1 to 65535, so for example "0" and "70000" both fail.
            if (!int.TryParse(this.txtPort.Text.Trim(), out port) || port <= 0 || port > 65535)
            {
                this.lblError.Text = "端口应为 1-65535 的数字";
                return;
            }
            try
            {
                // Any exception from the write is caught below, so the dialog stays open with
                // "保存失败" shown.
                SetUpDAL.SaveServicer(server, port.ToString());
                LogHelper.InfoLog("服务器设置：" + server + ":" + port);
                // Setting DialogResult before Close makes ShowDialog return OK to the caller.
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("保存服务器设置失败：", ex);
                this.lblError.Text = "保存失败";
            }
        }
    }
}
