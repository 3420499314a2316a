/*
 * A WinForms test form for file transfer, with a text box labelled FileID and four buttons whose
 * Click handlers are wired in InitializeComponent, which the constructor runs first. The test
 * button builds a sample file-transmission request, round-trips it through JSON in the text box
 * and shows two values read back from it. The sender button asks for an existing file and reads
 * the text box as a number.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using IPIProtocol.msg;

namespace VELLENO.Manager.FileTransfer
{
    public class FileTest : Form
    {
        /// <summary>
        /// 上传线程数量
        /// </summary>
        private const int UP_THREAD_NUM = 5;
        /// <summary>
        /// 块大小为1MB
        /// </summary>
        private const int BLOCK_SIZE = 1 * 1024 * 1024;
        /// <summary>
        /// 传输块大小10k
        /// </summary>
        private const int TRANS_SIZE = 10 * 1024;

        private System.ComponentModel.IContainer components = null;
        private Button button1;
        private Button button2;
        private TextBox text1;
        private Label label1;
        private Button button3;
        private Button button4;

        public FileTest()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Handler for the button captioned receiver; its body is empty, so a click has no effect.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
        }

        private void button2_Click(object sender, EventArgs e)
        {
            FileSendManager manager = new FileSendManager();
            // The dialog accepts any file type, and CheckFileExists plus CheckPathExists mean OK
            // is only returned for a path that exists.
            OpenFileDialog openFile = new System.Windows.Forms.OpenFileDialog();
            openFile.Filter = "所有文件(*.*)|*.*";
            openFile.ValidateNames = true;
            openFile.CheckPathExists = true;
            openFile.CheckFileExists = true;
            if (openFile.ShowDialog() == DialogResult.OK)
            {
                string name = openFile.FileName;
                
            }
            // 文本框可能是空的或是测试按钮写的 JSON：不是数字时为 0
            long TIME;
            long.TryParse(text1.Text, out TIME);
            // This runs whether or not the dialog was confirmed.
            string path = openFile.FileName;
        }

        /// <summary>
        /// Handler for the button captioned server; its body is empty.
        /// </summary>
        private void button3_Click(object sender, EventArgs e)
        {
        }

        private void button4_Click(object sender, EventArgs e)
        {
            // Every field gets a fixed sample value except seq, which comes from the shared
            // sequence generator, and sendTime, which is the current local time formatted by the
            // current culture.
            FileTransmissionReq fileTran = new FileTransmissionReq();
            fileTran.seq = (int)Global.MakeSequence();
            fileTran.cmd = (int)Enumeration.MessageID.FileTransmissionReqCmdID;
            fileTran.recipientIds = new string[] { "2222", "121" };
            fileTran.senderId = 12121;
            fileTran.sendTime = DateTime.Now.ToLocalTime().ToString();
            fileTran.blockLength = 111;
            fileTran.conversationId = "AVBSLKDJKLS";
            fileTran.fileLength = 11;
            fileTran.fileName = "abc.txt";
            fileTran.opttype = 0;
            fileTran.serverInfo = "";
            fileTran.token = (int)TxlConstants.MsgServerToken;
            fileTran.sourceid = 222;

            // The two pointers go into an untyped ArrayList in this order, and the read-back below
            // depends on that order because it takes index 0.
            FileTransPointer p = new FileTransPointer();
            ArrayList ss = new ArrayList();
            p.blockId = 1;
            p.downLoadPointer = 1;
            p.uploadPointer = 2;
            ss.Add(p);
            FileTransPointer p1 = new FileTransPointer();
            p1.blockId = 12;
            p1.downLoadPointer = 13;
            p1.uploadPointer = 23;
            ss.Add(p1);

            fileTran.fileTransPointers = ss;
            // The JSON is shown in the text box and then parsed back from that same text, so the
            // values below come from what was serialized and not from the objects.
            text1.Text = Newtonsoft.Json.JsonConvert.SerializeObject(fileTran);
            dynamic dy = Newtonsoft.Json.JsonConvert.DeserializeObject(text1.Text);
            // With the pointers above, downp reads the first pointer's downLoadPointer, which is
            // 1, and count is the two added pointers, so the message box shows 1:2.
            string downp = dy.fileTransPointers[0].downLoadPointer;
            int count = dy.fileTransPointers.Count;

            MessageBox.Show(downp + ":" + count);
        }

        protected override void Dispose(bool disposing)
        {
            // Designer components are released only on an explicit Dispose, where disposing is
            // true; the base call then disposes the form and its child controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.button1 = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.text1 = new System.Windows.Forms.TextBox();
            this.label1 = new System.Windows.Forms.Label();
            this.button3 = new System.Windows.Forms.Button();
            this.button4 = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // button1
            // 
            this.button1.Location = new System.Drawing.Point(173, 132);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 0;
            this.button1.Text = "receiver";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // button2
            // 
            this.button2.Location = new System.Drawing.Point(544, 132);
            this.button2.Name = "button2";
            this.button2.Size = new System.Drawing.Size(75, 23);
            this.button2.TabIndex = 1;
            this.button2.Text = "sender";
            this.button2.UseVisualStyleBackColor = true;
            this.button2.Click += new System.EventHandler(this.button2_Click);
            // 
            // text1
            // 
            this.text1.Location = new System.Drawing.Point(221, 12);
            this.text1.Multiline = true;
            this.text1.Name = "text1";
            this.text1.Size = new System.Drawing.Size(310, 100);
            this.text1.TabIndex = 2;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(171, 46);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(41, 12);
            this.label1.TabIndex = 3;
            this.label1.Text = "FileID";
            // 
            // button3
            // 
            this.button3.Location = new System.Drawing.Point(348, 132);
            this.button3.Name = "button3";
            this.button3.Size = new System.Drawing.Size(75, 23);
            this.button3.TabIndex = 4;
            this.button3.Text = "server";
            this.button3.UseVisualStyleBackColor = true;
            this.button3.Click += new System.EventHandler(this.button3_Click);
            // 
            // button4
            // 
            this.button4.Location = new System.Drawing.Point(348, 227);
            this.button4.Name = "button4";
            this.button4.Size = new System.Drawing.Size(75, 23);
            this.button4.TabIndex = 5;
            this.button4.Text = "test";
            this.button4.UseVisualStyleBackColor = true;
            this.button4.Click += new System.EventHandler(this.button4_Click);
            // 
            // FileTest
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(844, 360);
            this.Controls.Add(this.button4);
            this.Controls.Add(this.button3);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.text1);
            this.Controls.Add(this.button2);
            this.Controls.Add(this.button1);
            this.Name = "FileTest";
            this.Text = "FileTest";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
