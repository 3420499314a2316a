/*
 * Static helpers for the desktop client: sound playback, opening a URL with the platform's opener,
 * reading a local address, packing a string into a query value, and finding a free TCP port. The
 * methods keep no state and do not call each other.
 */
using System;
using System.Text;
using System.Media;
using System.Web;
using System.Net;
using System.Net.NetworkInformation;

namespace VELLENO.Helper
{
    class SystemUtil
    {
        public static void playAudio(String audiopath)
        {

            SoundPlayer player = new SoundPlayer(audiopath);
            // SoundPlayer.Play loads and plays on another thread, so this returns before playback
            // ends.
            player.Play();
        }

        /// <summary>
        /// 用默认浏览器打开网址。Mono 的 Process.Start(网址) 不会转给桌面的打开程序，Unix 上直接交给 xdg-open
        /// </summary>
        public static void OpenUrl(string url)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // The surrounding quotes keep the whole URL, including its & characters, as one
                // argument to xdg-open.
                System.Diagnostics.Process.Start("xdg-open", "\"" + url + "\"");
            }
            else
            {
                // On other platforms the URL goes to the shell, which opens it with the registered
                // handler.
                System.Diagnostics.Process.Start(url);
            }
        }

        public static String GetLocalIpv4()
        {
            String name = Dns.GetHostName();
            IPHostEntry localhost = Dns.GetHostByName(name);
            // Takes the first address the resolver returns for the host name; an empty list
            // throws.
            IPAddress address = localhost.AddressList[0];
            return address.ToString();
        }
        public static string encodeUrl(string url) {
        
            Encoding utf8 = Encoding.UTF8;
            byte[] bytedatas = utf8.GetBytes(url);

            // For "ab", the UTF-8 bytes give "YWI=", which UrlEncode turns into "YWI%3d"; + and /
            // in the Base64 text are escaped the same way.
            string encodeurl = Convert.ToBase64String(bytedatas,0,bytedatas.Length);

            string outUrl =  HttpUtility.UrlEncode(encodeurl);
            return outUrl;
        }

        public static int getAvailablePort(int startport)
        {
            int port = startport;
            IPGlobalProperties properties = IPGlobalProperties.GetIPGlobalProperties();

            // The listener list is read once, before the loop, and only TCP listeners are checked.
            IPEndPoint[] ipEndPoints = properties.GetActiveTcpListeners();
            bool isexist = true;
            while (isexist)
            {
                bool has = false;
                foreach (var endPoint in ipEndPoints)
                {

                    if (endPoint.Port == port)
                    {
                        has = true;
                        break;
                    }
                }
                if (has)
                {
                    // For example, starting at 8000 with listeners on 8000 and 8001, the loop
                    // returns 8002.
                    port++;
                }
                else
                {
                    isexist = false;
                }

            }
            return port;
        }

    }
}
