/*
 * Turns the status of a verification-code response into a message and hands it to the login form's
 * Threadp method.
 */
using System;
using System.Windows.Forms;
using IPIProtocol;
using log4net;

namespace VELLENO.Manager
{
    class GetCodeHandler : DeliverHandler
    {
        private Login loginForm;

        public GetCodeHandler(Login c)
        {
            this.loginForm = c;
        }
        public void doProcess(MessageInfo msgRsp)
        {
            try
            {
                MessageHeader header = msgRsp.Header;
                // Statuses 0, 55, 180 and 187 each select a fixed message. Any other status passes
                // an empty string to the form.
                int status = header.status; string message = "";
                if (status == 0) { message = "验证码成功发送！"; }
                if (status == 55) { message = "验证码生成失败！"; }
                if (status == 180) { message = "填写手机号有误！"; }
                if (status == 187) { message = "验证码获取过频,30分钟后重试！"; }

                loginForm.Threadp(message);
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog(ex.ToString());
            }
        }





    }
}
