using System;
using System.Windows.Forms;
using IPIProtocol;
using log4net;

namespace VELLENO.Manager
{
    /// <summary>
    /// Shows the result of a verification-code request on the login form.
    /// </summary>
    class GetCodeHandler : DeliverHandler
    {
        private Login Loginforms;

        public GetCodeHandler(Login c)
        {
            this.Loginforms = c;
        }
        public void doProcess(MessageInfo msgRsp)
        {
            try
            {
                MessageHeader body = msgRsp.Header;
                int statu = body.status; string moon = "";
                // Any status other than 0, 55, 180 and 187 leaves the message empty, and that
                // empty text is still passed to the form.
                if (statu == 0) { moon = "验证码成功发送！"; }
                if (statu == 55) { moon = "验证码生成失败！"; }
                if (statu == 180) { moon = "填写手机号有误！"; }
                if (statu == 187) { moon = "验证码获取过频,30分钟后重试！"; }

                Loginforms.Threadp(moon);
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog(ex.ToString());
            }
        }





    }
}
