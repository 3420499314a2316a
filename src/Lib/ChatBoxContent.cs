/*
 * A serializable holder for one chat bubble, carrying message metadata, file-transfer progress
 * fields, and two maps from positions in the text to embedded images and voice clips. Keeping
 * images as bytes lets the whole object, nested ForeignAudio entries included, go through binary
 * serialization. Both maps stay null until their first item is added, so readers must expect null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace IPILib.Controls
{
    /// <summary>
    /// 聊天气泡内容, 以 NetBits.ObjectToBytes 序列化后存入消息记录的 Content.
    /// 图片以PNG字节保存, 不直接序列化 Image 对象
    /// </summary>
    [Serializable]
    public class ChatBoxContent
    {
        public string ConversationId;

        public string Text;

        /// <summary>"0" 文本, "1" 语音, "2" 图片, "3" 表情, "4" 系统提示, "5" 文件, "8" 小视频, "10" 文件, "11" 撤回, "12" 图片(文件)</summary>
        public string Type;

        public string Title;

        public DateTime SendTime;

        /// <summary>发送人</summary>
        public long ManagerId;

        public string UserName;

        public string[] RecipientIds;

        /// <summary>群管理员</summary>
        public string glyID;

        /// <summary>群成员名称</summary>
        public string LSgroup;

        public string IsStaticGroup;

        public string Disturb;

        public string msgid;

        /// <summary>1 阅后即焚</summary>
        public int model;

        public byte[] Bcontent;

        /// <summary>语音/视频秒数</summary>
        public string AudioTime;

        public string AudioIsRead;

        public string PicFile;

        public string contant;

        public string ytimgAddress;

        // 文件传输
        public long sourceid;

        public string filename;

        public string filePath;

        public string filesize;

        public long len;

        public long blockLength;

        public float transper;

        public int status;

        public string statusdesc;

        public int usertype;

        public int transtype;

        /// <summary>位置 → 图片(PNG)</summary>
        public Dictionary<int, byte[]> ForeignImageDictionary;

        /// <summary>位置 → 语音</summary>
        public Dictionary<int, ForeignAudio> ForeignAudioDictionary;

        public void AddForeignImage(int position, Image img)
        {
            // A null image is ignored and does not create the map.
            if (img == null)
            {
                return;
            }
            if (ForeignImageDictionary == null)
            {
                ForeignImageDictionary = new Dictionary<int, byte[]>();
            }
            using (MemoryStream ms = new MemoryStream())
            {
                img.Save(ms, ImageFormat.Png);
                // A second image at the same position replaces the first instead of throwing.
                ForeignImageDictionary[position] = ms.ToArray();
            }
        }

        public void AddForeignAudio(int position, string path, int seconds)
        {
            if (ForeignAudioDictionary == null)
            {
                ForeignAudioDictionary = new Dictionary<int, ForeignAudio>();
            }
            // Path and seconds are stored as given, and reusing a position overwrites the earlier
            // entry.
            ForeignAudioDictionary[position] = new ForeignAudio { Path = path, Seconds = seconds };
        }

        /// <summary>
        /// The nested type is marked Serializable too, because binary serialization needs that for
        /// the instances the dictionary holds.
        /// </summary>
        [Serializable]
        public class ForeignAudio
        {
            public string Path;

            public int Seconds;
        }
    }
}
