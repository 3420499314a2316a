/*
 * Opens pages of the web portal in the default browser through single sign-on. Each method asks
 * the MsgSendManager for a token and, when it is non-empty, builds httpurl +
 * "/sso.action?token=...&source=oapc&model=" with a mainFrameAction.do query passed through
 * SystemUtil.encodeUrl as the model value. A null or empty token only writes an error log. The
 * three methods that take a MainForm call its ThTimer after a launch that did not throw. How
 * failures surface differs per method: some show a message box, some return silently, and some let
 * exceptions reach the caller.
 */
using VELLENO.Manager;
using VELLENO.Manager.msgmanager;
using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Windows;

namespace VELLENO.Helper
{
    class OALinkUtil
    {

        public const Boolean OAISNEW = true;

        /// <summary>
        /// Opens the c1l_work / c2l_work_dbsx page; unlike the other methods it has no inner catch,
        /// so a failed launch ends in the outer catch with no message box and no log.
        /// </summary>
        public static void openWorkExamine(MsgSendManager ctm, MainForm form)
        {
            try
            {
                
                // A token is requested on every call; nothing here caches it between openings.
                String urlToken = ctm.getMsgToken();
                if (urlToken != null && urlToken != "")
                {
                    // encodeUrl turns the inner query into Base64 and then URL-encodes it, so its
                    // own ? and & characters cannot split the outer sso.action query.
                    SystemUtil.OpenUrl(TxlConstants.httpurl + "/sso.action?token=" + urlToken + "&source=oapc&model=" + SystemUtil.encodeUrl("mainFrameAction.do?c1l=c1l_work&c2l=c2l_work_dbsx&c3l="));
                    // ThTimer runs only after SystemUtil.OpenUrl returns without throwing.
                    form.ThTimer();
                    return;
                }
                else
                {
                    LogHelper.ErrorLog("获取URLTOKEN失败");
                }
            }
            catch {
                // Catches failures from token retrieval, the launch and ThTimer alike, and returns
                // without logging.
                return;
            }
        }

        public static void openHome(MsgSendManager ctm)
        {
            try
            {
                String urlToken = ctm.getMsgToken();
                if (urlToken != null && urlToken != "")
                {
                    try
                    {
                        // All three c-levels are empty, which selects the portal's main frame
                        // without a preselected section.
                        SystemUtil.OpenUrl(TxlConstants.httpurl + "/sso.action?token=" + urlToken + "&source=oapc&model=" + SystemUtil.encodeUrl("mainFrameAction.do?c1l=&c2l=&c3l="));

                    }
                    catch
                    {
                        // SystemUtil.OpenUrl throws when the launch fails (Windows: no handler is
                        // registered for the URL; Unix: xdg-open cannot be started), which is taken
                        // to mean no default browser is set.
                        System.Windows.Forms.MessageBox.Show("请设置默认浏览器");
                    }
                }
                else
                {
                    LogHelper.ErrorLog("获取URLTOKEN失败");
                }
            }
            catch {
                // Only reached by exceptions the inner catch does not cover, such as one from
                // getMsgToken; it returns silently.
                return;
            }
        }

        public static void openWorkCircle(MsgSendManager ctm, MainForm form)
        {
            try
            {
                String urlToken = ctm.getMsgToken();
                if (urlToken != null && urlToken != "")
                {
                    try
                    {
                        SystemUtil.OpenUrl(TxlConstants.httpurl + "/sso.action?token=" + urlToken + "&source=oapc&model=" + SystemUtil.encodeUrl("mainFrameAction.do?c1l=c1l_gzq&c2l=&c3l="));
                        // ThTimer sits inside the same try, so an exception from it also shows the
                        // default-browser message.
                        form.ThTimer();
                    }
                    catch
                    {
                        System.Windows.Forms.MessageBox.Show("请设置默认浏览器");
                    }
                }
                else
                {
                    LogHelper.ErrorLog("获取URLTOKEN失败");
                }
            }
            catch {
                return;
            }
        }

        /// <summary>
        /// Has no outer try, so an exception from getMsgToken propagates to the caller.
        /// </summary>
        public static void openMail(MsgSendManager ctm, MainForm form)
        {
            String urlToken = ctm.getMsgToken();
            if (urlToken != null && urlToken != "")
            {
                try
                {
                    SystemUtil.OpenUrl(TxlConstants.httpurl + "/sso.action?token=" + urlToken + "&source=oapc&model=" + SystemUtil.encodeUrl("mainFrameAction.do?c1l=c1l_mail&c2l=&c3l=c3l_main_sjx"));
                    form.ThTimer();
                }
                catch
                {
                    System.Windows.Forms.MessageBox.Show("请设置默认浏览器");
                }
            }
            else
            {
                LogHelper.ErrorLog("获取URLTOKEN失败");
            }
        }

        /// <summary>
        /// Same flow as openMail, but without an outer try and without calling ThTimer after the
        /// launch.
        /// </summary>
        public static void openCloudDisk(MsgSendManager ctm)
        {
            String urlToken = ctm.getMsgToken();
            if (urlToken != null && urlToken != "")
            {
                try
                {
                    SystemUtil.OpenUrl(TxlConstants.httpurl + "/sso.action?token=" + urlToken + "&source=oapc&model=" + SystemUtil.encodeUrl("mainFrameAction.do?c1l=c1l_office&c2l=c2l_office_qyyp&c3l="));
                }
                catch
                {
                    System.Windows.Forms.MessageBox.Show("请设置默认浏览器");
                }
            }
            else
            {
                LogHelper.ErrorLog("获取URLTOKEN失败");
            }
        }
    }
}
