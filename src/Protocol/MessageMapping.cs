/*
 * Keeps one process-wide table from command id to body class and turns raw frames into MessageInfo
 * objects. The private constructor registers each request id and its response id (request |
 * 0x8000). Decode reads the header, looks up the class under the lock, then unscrambles, inflates
 * and decodes the body with BodyCodec, undoing MessageInfo.writeObject step by step.
 */
using System;
using System.Collections.Generic;
using IPIProtocol.txl;

namespace IPIProtocol
{
    /// <summary>
    /// 命令字 → 消息体类的映射，及整帧解码。
    /// 响应按完整命令字(请求|0x8000)映射；请求命令字也登记，供服务端解码请求
    /// （209 的空消息体即全量请求，解码为null；111/600 共用 TXLGetTokenReq）。
    /// </summary>
    public class MessageMapping
    {
        /// <summary>
        /// The instance is created eagerly when the type loads, so the built-in mappings exist
        /// before any caller of getInstance.
        /// </summary>
        private static readonly MessageMapping instance = new MessageMapping();
        /// <summary>
        /// Every read and write goes through lock(types), because Register is public and can
        /// replace entries while Decode runs.
        /// </summary>
        private readonly Dictionary<ushort, Type> types = new Dictionary<ushort, Type>();

        public static MessageMapping getInstance()
        {
            return instance;
        }

        private MessageMapping()
        {
            Add(113, typeof(LoginReq), typeof(LoginRsp));
            Add(115, typeof(LoginTwoCodeReq), typeof(LoginTwoCodeRsp));
            Add(310, typeof(GetDeptIdReq), typeof(GetDeptIdRsp));
            Add(111, typeof(TXLGetTokenReq), typeof(TXLGetTokenRsp));
            Add(600, typeof(TXLGetTokenReq), typeof(GetURLTokenRsp));
            Add(107, typeof(EntInfoReq), typeof(EntInfoRsp));
            Add(305, typeof(CheckUpdateReq), typeof(CheckUpdateRsp));
            Add(307, typeof(TwoCodeSyncReq), typeof(TwoCodeSyncRsp));
            Add(303, typeof(CodeSyncReq), null);
            Add(257, typeof(ContactPhotoReq), typeof(ContactPhotoRsp));
            Add(208, typeof(NewEntContactExtReq), typeof(NewEntContactExtRsp));
            Add(209, typeof(ContactAddReq), typeof(DeptsWithConRsp));
            Add(211, typeof(GroupDeptALLReq), typeof(GroupDeptALLRsp));
            Add(212, typeof(DepartmentAddReq), typeof(DepartmentAddRsp));
            Add(215, null, typeof(StaticGroupSyncRsp));
            Add(218, typeof(GroupBaseInfoALLReq), typeof(GroupBaseInfoALLRsp));
            Add(219, typeof(ContactAddReq), typeof(ContactAddRsp));
            Add(855, typeof(FeedBackReq), null);
        }

        private void Add(ushort req, Type reqType, Type rspType)
        {
            Register(req, reqType);
            // For example, Add(113, ...) registers 113 and 32881 (0x8071).
            Register((ushort)(req | 0x8000), rspType);
        }

        /// <summary>登记（或替换）一个命令字的消息体类</summary>
        public void Register(ushort commandId, Type bodyType)
        {
            lock (types)
            {
                // A null type removes the entry, so Add(303, ..., null) leaves 33071 unmapped and
                // its replies decode with Mbody == null.
                if (bodyType == null) types.Remove(commandId); else types[commandId] = bodyType;
            }
        }

        /// <summary>
        /// 解析整帧：读头，消息体用加密因子还原，zip==1时解压，再按命令字的类解码。
        /// 未登记的命令字或空消息体得到Mbody == null。
        /// </summary>
        public MessageInfo Decode(byte[] frame, ulong encryptFactor)
        {
            MessageHeader h = MessageHeader.Read(frame);
            // Taking the smaller of the declared and actual length ignores trailing bytes and
            // stays inside a short frame; a 16-byte frame gives len 0 and no body.
            int len = Math.Min(h.TotalLength, frame.Length) - MessageHeader.LENGTH;
            Type t;
            lock (types)
            {
                types.TryGetValue(h.Command_Id, out t);
            }
            object body = null;
            if (len > 0 && t != null)
            {
                byte[] b = new byte[len];
                Buffer.BlockCopy(frame, MessageHeader.LENGTH, b, 0, len);
                // Unscrambling has to come before Inflate because writeObject deflates first and
                // scrambles last.
                BodyCodec.Scramble(b, encryptFactor);
                if (h.zip == 1)
                {
                    b = BodyCodec.Inflate(b);
                }
                // Inflate can return an empty array; BodyCodec.Read is then skipped and Mbody
                // stays null.
                if (b.Length > 0)
                {
                    body = BodyCodec.Read(t, b);
                }
            }
            MessageInfo info = new MessageInfo(h, body);
            info.EncryptFactor = encryptFactor;
            return info;
        }
    }
}
