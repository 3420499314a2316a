/*
 * Sends blocking request-reply messages through the inherited TxlNetManager and stores reply data
 * in the static TxlConstants fields that the rest of the client reads. Every request follows one
 * pattern: build a request body, wrap it with a MessageHeader that carries the command number and
 * zip 0, send it, then cast the reply's Mbody to the expected response type. The token and
 * server-address requests read TxlConstants.Mobile and EntId, so they send whatever those hold at
 * call time. Most methods log and return an empty string or false on a null reply or any
 * exception. CheckIsUpdate instead lets exceptions through, and it may start the updater, block
 * its thread, or end the process.
 */
using VELLENO.DAL;
using VELLENO.Model;
using IPIProtocol;
using IPIProtocol.file;
using IPIUtility;
using System;
using System.Diagnostics;
using System.Text;
using System.Configuration;
using IPIProtocol.txl;
using System.Windows.Forms;
using System.Threading;
namespace VELLENO.Manager
{
    public class CommonTxlManager:BaseManager
    {
        public MainForm mForm{get;set;}
        public CommonTxlManager(TxlNetManager sc)
            : base(sc)
        {
        }

        /// <summary>
        /// 获取服务器URL TOKEN信息
        /// </summary>
        /// <returns></returns>
        public String getUrlToken()
        {
            try
            {
                // Sends command 600 with the mobile number and enterprise id from TxlConstants. It
                // returns the token from the reply, or an empty string when the reply is null or
                // anything throws.
                TXLGetTokenReq msgReq = new TXLGetTokenReq();
                msgReq.mobile = TxlConstants.Mobile;
                msgReq.entId = TxlConstants.EntId;
                MessageHeader msgHeader = new MessageHeader(600);
                msgHeader.zip = 0;
                MessageInfo msg = new MessageInfo(msgHeader, msgReq);
                MessageInfo retmsg = sc.sendSync(msg);
                if (retmsg != null)
                {
                    // If the body is not a GetURLTokenRsp, the as-cast yields null and the next
                    // line throws; the outer catch then logs it and returns an empty string.
                    IPIProtocol.GetURLTokenRsp lRsp = retmsg.Mbody as GetURLTokenRsp;
                    return lRsp.token;
                }
                else
                {
                    LogHelper.ErrorLog("获取服务器URL TOKEN信息失败，响应为空");
                    return "";
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("获取服务器URL TOKEN信息失败，响应为空", ex);
                return "";
            }
        }

        /// <summary>
        /// 获取二维码
        /// </summary>
        /// <returns></returns>
        public String getTwoCode(Login form,String Server,int Port)
        {
            try
            {
                TwoCodeSyncReq msgReq = new TwoCodeSyncReq();

                MessageHeader msgHeader = new MessageHeader(307);
                msgHeader.zip = 0;
                MessageInfo msg = new MessageInfo(msgHeader, msgReq); 
               
                // Unlike the other requests, this one goes to the server and port the caller
                // passes, through sendSyncTo. A null reply returns an empty string without
                // logging.
                MessageInfo retmsg = sc.sendSyncTo(msg,Server,Port);

                if (retmsg != null)
                {
                        IPIProtocol.txl.TwoCodeSyncRsp lRsp = retmsg.Mbody as IPIProtocol.txl.TwoCodeSyncRsp;
                        String qr = lRsp.qrCode;
                        return qr;  
                }
                else
                {
                    return "";
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("获取服务端二维码失败", ex);
                return ""; 
            }
        }


        public bool SyncEntInfo()
        {
            try
            {

                IPIProtocol.EntInfoReq msgReq = new IPIProtocol.EntInfoReq();

                MessageHeader msgHeader = new MessageHeader(107);
                msgHeader.zip = 0;
                MessageInfo msg = new MessageInfo(msgHeader, msgReq);
                MessageInfo retmsg = sc.sendSync(msg);

                if (retmsg != null)
                {
                    IPIProtocol.EntInfoRsp lRsp = retmsg.Mbody as IPIProtocol.EntInfoRsp;
                    // Overwrites the shared enterprise fields in TxlConstants with the reply. True
                    // means all five were copied; false means the reply was null or an exception
                    // was logged.
                    TxlConstants.EntCode = (lRsp.EntCode);
                    TxlConstants.EntName = (lRsp.EntName);
                    TxlConstants.EntContactCustomAttr = lRsp.EntContactCustomAttr;
                    TxlConstants.LogoLength = lRsp.LogoLength;
                    TxlConstants.EntLogo = lRsp.EntLogo;
                    return true;
                }
                else
                {
                    LogHelper.ErrorLog("获取企业信息失败，响应为空");
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("获取企业信息失败", ex);
                return false;
            }
        }

        public bool InitMsgToken()
        {
            try
            {
                IPIProtocol.TXLGetTokenReq msgReq = new IPIProtocol.TXLGetTokenReq();
                msgReq.mobile = TxlConstants.Mobile;
                msgReq.entId = TxlConstants.EntId;
                // Sends the same request body as getUrlToken but with command 111, and reads the
                // reply's urls list for server addresses rather than a token.
                MessageHeader msgHeader = new MessageHeader(111);
                msgHeader.zip = 0;
                MessageInfo msg = new MessageInfo(msgHeader, msgReq);
                MessageInfo retmsg = sc.sendSync(msg);

                if (retmsg != null)
                {
                    IPIProtocol.TXLGetTokenRsp lRsp = retmsg.Mbody as IPIProtocol.TXLGetTokenRsp;
                    // A missing or empty urls list still counts as success and leaves every server
                    // address unchanged.
                    if (lRsp.urls != null && lRsp.urls.Count > 0)
                    {
                        // Keys are compared case-sensitively and unknown keys are skipped. If a
                        // key repeats, the last entry wins, because each match overwrites the same
                        // fields.
                        foreach (IPIProtocol.Urls url in lRsp.urls)
                        {
                            if (url.key.Equals("OAWEBServer"))
                            {
                                VELLENO.Manager.TxlConstants.StandbyIp1 = url.ip;
                                VELLENO.Manager.TxlConstants.StandbyPort1 = url.port;
                                VELLENO.Manager.TxlConstants.httpurl = url.httpurl;
                            }

                            if (url.key.Equals("msgServer"))
                            {
                                VELLENO.Manager.TxlConstants.MsgServerIP = url.ip;
                                VELLENO.Manager.TxlConstants.MsgServerPort = url.port;
                            }

                            if (url.key.Equals("fileServer"))
                            {
                                VELLENO.Manager.TxlConstants.FileServerIP = url.ip;
                                VELLENO.Manager.TxlConstants.FileServerPort = url.port;
                            }

                            if (url.key.Equals("wapServer"))
                            {
                                VELLENO.Manager.TxlConstants.WapServerIP = url.ip;
                                VELLENO.Manager.TxlConstants.WapServerPort = url.port;
                            }

 

                        }
                    }
                   
                    return true;
                }
                else
                {
                    LogHelper.ErrorLog("获取服务器URL信息失败，响应为空");
                    return false;
                } 
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("获取服务器URL信息失败", ex);
                return false;
            }
        }

        /// <summary>
        /// 获取服务器URL TOKEN信息
        /// </summary>
        /// <returns></returns>
        public String getMsgToken()
        {
            try
            {
                TXLGetTokenReq msgReq = new TXLGetTokenReq();
                msgReq.mobile = TxlConstants.Mobile;
                msgReq.entId = TxlConstants.EntId;
                MessageHeader msgHeader = new MessageHeader(600);
                msgHeader.zip = 0;
                MessageInfo msg = new MessageInfo(msgHeader, msgReq);
                MessageInfo retmsg = sc.sendSync(msg);
                if (retmsg != null)
                {
                    // The inner catch returns an empty string without logging, so only a null
                    // reply or a send failure reaches the error log.
                    try
                    {
                        IPIProtocol.GetURLTokenRsp lRsp = retmsg.Mbody as IPIProtocol.GetURLTokenRsp;
                        return lRsp.token;
                    }
                    catch
                    {
                        return "";
                    }
                }
                else
                {
                    LogHelper.ErrorLog("获取服务器URL TOKEN信息失败，响应为空");
                    return "";
                }
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("获取服务器URL TOKEN信息失败，响应为空", ex);
                return "";
            }
        }

        public void CheckIsUpdate(Login form)
        {
            // There is no try/catch here. A send failure, a missing appSettings key or a version
            // string that is too short propagates to the caller.
            CheckUpdateReq msgReq = new CheckUpdateReq();
            MessageHeader msgHeader = new MessageHeader(305);
            msgHeader.zip = 0;
            MessageInfo msg = new MessageInfo(msgHeader, msgReq);
            msgReq.clientType = 2;// 客户端类型：1：APK，2：PC Exe，3：MAC Installer
            TxlConstants.localXmlFile = Application.StartupPath + "\\UpdateList.xml";// XML本地存储的地址
            //当前版本
            String currentVer = Application.ProductVersion.ToString();
            currentVer = currentVer.Replace(".", "");//去除点
            currentVer = currentVer.Substring(0, 2) + '0' + currentVer.Substring(2, 1);//第3位用0备注
            int versionValue = int.Parse(currentVer, System.Globalization.NumberStyles.HexNumber);//转换成U16
            msgReq.clientVersion = Convert.ToUInt16(versionValue);
            ushort val = GetOsVersion(Environment.OSVersion.Version);//WindowsXP |Windows 7
            msgReq.computerOperating = val;
            MessageInfo retmsg = sc.sendSync(msg); //这里阻塞等待接收返回的消息     

            // A null reply means nothing is hidden or saved.
            if (retmsg != null)
            {
                // Invoke runs the hide on the thread that owns the form.
                form.Invoke(new Action(() => form.Visible = false));
                IPIProtocol.CheckUpdateRsp lRsp = retmsg.Mbody as IPIProtocol.CheckUpdateRsp;
                if (lRsp != null)
                {
                    // The update kind comes from the header status, not from the response body.
                    // Values 3 and 4 launch the updater; any other value only saves the settings
                    // below.
                    int updateType = retmsg.Header.status;
                    TxlConstants.updateUrl = lRsp.Url;
                    if (TxlConstants.updateUrl != null)
                    {
                        // Spaces become $ here, and escapeUpdateDesc replaces spaces in the
                        // description, so neither part adds a space to the combined updater
                        // argument.
                        TxlConstants.updateUrl = TxlConstants.updateUrl.Replace(" ", "$");
                    }

                    // The settings are saved before either update branch, so they are on disk even
                    // when the silent branch kills this process. Each key must already exist in
                    // the exe's config, or the indexer returns null and .Value throws; a null
                    // EntName throws as well.
                    Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                    config.AppSettings.Settings["EntId"].Value = TxlConstants.EntId.ToString();
                    config.AppSettings.Settings["type"].Value = "1";
                    config.AppSettings.Settings["PassWord"].Value = TxlConstants.MD5PassWord ?? form.txtPassword.Text;//验证码、二维码登录时框里不是密码，存服务器返回的密码MD5
                    config.AppSettings.Settings["EntName"].Value = TxlConstants.EntName.ToString();
                    config.AppSettings.Settings["EntShortName"].Value = TxlConstants.EntShortName ?? "";
                    config.AppSettings.Settings["UserName"].Value = TxlConstants.UserName ?? "";
                    config.Save();
                    ConfigurationManager.RefreshSection("appSettings");
                    if (updateType == 3) //强制更新
                    {
                        // The URL, the escaped description and the update type are joined with &|&
                        // into one argument string.
                        string myPara = TxlConstants.updateUrl + "&|&" + escapeUpdateDesc(lRsp.Desc) + "&|&3";
                        Process.Start(Application.StartupPath + "\\AutoUpdateNew.exe", myPara);
                        // Blocks this thread, polling once a second, until form.waitType becomes
                        // nonzero. Only then is type reset to 0 and saved again.
                        while (form.waitType == 0)
                        {
                            Thread.Sleep(1000);
                        }
                        config.AppSettings.Settings["type"].Value = "0";
                        config.Save();
                        ConfigurationManager.RefreshSection("appSettings");
                    }

                    if (updateType == 4) //静默更新
                    {
                        string myPara = TxlConstants.updateUrl + "&|&" + escapeUpdateDesc(lRsp.Desc) + "&|&4";
                        Process.Start(Application.StartupPath + "\\AutoUpdateNew.exe", myPara);
                        // The updater is started first and then this process is killed, so nothing
                        // after this call runs.
                        Process me = Process.GetCurrentProcess();
                        if (me != null)
                            me.Kill();//强制关闭主程序
                    }
                }
            }
        }

        public string escapeUpdateDesc(string s)
        {
            if (s == null || s == "")
            {
                return "";
            }
            // Each character is mapped on its own. For example, it's ok followed by a newline and
            // hi becomes it@@@[abc]s&nbsp;ok<br>hi. A CR LF pair gives two <br>. A double quote
            // gains a leading backslash and a backslash is doubled; backspace and form feed become
            // two backslashes plus the letter.
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s.CharAt(i)[0];
                switch (c)
                {
                    // 单引号
                    case '\'':
                        sb.Append("@@@[abc]");
                        break;
                    // 半角双引号
                    case '\"':
                        sb.Append("\\\"");
                        break;
                    // 退格
                    case '\b':
                        sb.Append("\\\\b");
                        break;
                    // 换页
                    case '\f':
                        sb.Append("\\\\f");
                        break;
                    // 换行
                    case '\n':
                        sb.Append("<br>");
                        break;
                    case '\r':
                        sb.Append("<br>");
                        break;
                    // 横向Tab
                    case '\t':
                        sb.Append("&nbsp;");
                        break;
                    // 空格
                    case ' ':
                        sb.Append("&nbsp;");
                        break;
                    // 反斜杠
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        public UInt16 GetOsVersion(Version ver)
        {
            ushort val = 0;
            // Only version 5.1 yields 1. Every other version, including other 5.x minors, yields
            // 0.
            if (ver.Major == 5)
            {
                if (ver.Minor == 1) val = 1;//Win XP
            }
            return val;
        }

    }
}
