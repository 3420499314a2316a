// 替身：厂商的 TXL 通讯录/登录服务器（TCP）。帧格式与消息体由客户端自己的协议源码（src/Protocol）编解码：
// 16字节头 + 消息体；请求 113/115/117/301-401 用固定加密因子，其余用会话因子（登录请求 encryptFactor 告知）；
// 响应命令字 = 请求 | 0x8000，同一序号，结果码在头的 status；301-401 的响应用固定因子，其余用会话因子。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using IPIProtocol;
using IPIProtocol.txl;
using Newtonsoft.Json;

namespace ImServer
{
    public class TxlServer
    {
        public const ulong FixedFactor = 8896391982563141749UL;
        private readonly Store store;
        private readonly Options opt;
        private TcpListener listener;

        public TxlServer(Store store, Options opt)
        {
            this.store = store;
            this.opt = opt;
        }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Parse(opt.Host), opt.TxlPort);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient c = listener.AcceptTcpClient();
                    TxlConnection conn = new TxlConnection(store, opt, c);
                    new Thread(conn.Run) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }
    }

    /// <summary>一个客户端连接：读帧、按命令字处理、写响应（每帧一次写出）</summary>
    public class TxlConnection
    {
        private readonly Store store;
        private readonly Options opt;
        private readonly TcpClient client;
        private readonly NetworkStream ns;
        private readonly object writeLock = new object();
        private readonly CancellationTokenSource closed = new CancellationTokenSource();
        private readonly string name;
        private ulong factor;
        private bool hasFactor;
        private Session session;

        public TxlConnection(Store store, Options opt, TcpClient client)
        {
            this.store = store;
            this.opt = opt;
            this.client = client;
            ns = client.GetStream();
            name = "txl " + client.Client.RemoteEndPoint;
        }

        public void Run()
        {
            Console.WriteLine("[{0}] 连接", name);
            try
            {
                byte[] head = new byte[MessageHeader.LENGTH];
                while (true)
                {
                    ns.ReadExactly(head, 0, head.Length);
                    int total = (int)(IPIUtility.NetBits.getInt(head, 4) & 0xFFFFFF);
                    if (total < MessageHeader.LENGTH) throw new InvalidDataException("帧长度无效：" + total);
                    byte[] frame = new byte[total];
                    Buffer.BlockCopy(head, 0, frame, 0, head.Length);
                    ns.ReadExactly(frame, head.Length, total - head.Length);
                    Handle(frame);
                }
            }
            catch (Exception ex) when (ex is EndOfStreamException || ex is IOException || ex is ObjectDisposedException)
            {
            }
            catch (Exception ex)
            {
                Console.WriteLine("[{0}] 错误：{1}", name, ex);
            }
            closed.Cancel();
            client.Close();
            Console.WriteLine("[{0}] 断开", name);
        }

        private static bool Fixed(int shortId)
        {
            return shortId == 113 || shortId == 115 || shortId == 117 || (shortId >= 301 && shortId <= 401);
        }

        private void Handle(byte[] frame)
        {
            MessageHeader h = MessageHeader.Read(frame);
            int id = h.Command_Id & 0x7FFF;
            MessageInfo req;
            try
            {
                if (!Fixed(id) && !hasFactor) throw new InvalidOperationException("未登录，不知道会话加密因子");
                req = MessageMapping.getInstance().Decode(frame, Fixed(id) ? TxlServer.FixedFactor : factor);
            }
            catch (Exception ex)
            {
                Console.WriteLine("[{0}] {1} 无法解析：{2}", name, id, ex.Message);
                Reply(h, 9, null);
                return;
            }
            Console.WriteLine("[{0}] → {1} {2}", name, id, Show(req.Mbody));
            if (id != 113 && id != 115 && id != 303 && id != 307 && id != 310 && id != 305 && session == null)
            {
                Reply(h, 9, null);
                return;
            }
            EntState ent = session == null ? null : store.Ent(session.EntId);
            if (session != null && ent == null && id != 113 && id != 115)
            {
                Reply(h, (int)LoginEnum.ENT_NOT_EXIST, null);
                return;
            }
            try
            {
                Dispatch(h, id, req, ent);
            }
            catch (Exception ex) when (!(ex is IOException))
            {
                Console.WriteLine("[{0}] {1} 处理失败：{2}", name, id, ex.Message);
                Reply(h, 9, null);
            }
        }

        private void Dispatch(MessageHeader h, int id, MessageInfo req, EntState ent)
        {
            switch (id)
            {
                case 310: Reply(h, EntIds((GetDeptIdReq)req.Mbody, out object ents), ents); break;
                case 113: LoginPassword(h, (LoginReq)req.Mbody); break;
                case 303: Reply(h, store.RequestSms(((CodeSyncReq)req.Mbody).mobile), null); break;
                case 307: Reply(h, 1, new TwoCodeSyncRsp { qrCode = store.NewQr().Code }); break;
                case 115: LoginQr(h, (LoginTwoCodeReq)req.Mbody); break;
                case 111: Reply(h, 1, Urls()); break;
                case 107: Reply(h, 1, EntInfo(ent)); break;
                case 305: CheckUpdate(h, (CheckUpdateReq)req.Mbody); break;
                case 600: Reply(h, 1, new GetURLTokenRsp { token = store.NewUrlToken(session) }); break;
                case 218:
                    Reply(h, 1, new GroupBaseInfoALLRsp { ContractList = ent.Contacts.Values.Select(ToContact<ContractBase>).ToList(), DataVersion = (ulong)ent.Version });
                    break;
                case 219: Reply(h, 1, ContactChanges(ent, (long)((ContactAddReq)req.Mbody).dataVersion)); break;
                case 211:
                    Reply(h, 1, new GroupDeptALLRsp { DeptList = ent.Depts.Values.Select(ToDept).ToList(), DataVersion = (ulong)ent.Version });
                    break;
                case 212: Reply(h, 1, DeptChanges(ent, (long)((DepartmentAddReq)req.Mbody).DataVersion)); break;
                case 209: Reply(h, 1, Relations(ent, req.Mbody == null ? 0 : (long)((ContactAddReq)req.Mbody).dataVersion)); break;
                case 208: Reply(h, 1, ContactExt(ent, (NewEntContactExtReq)req.Mbody)); break;
                case 257: ContactPhoto(h, ent, (ContactPhotoReq)req.Mbody); break;
                case 855: Feedback((FeedBackReq)req.Mbody); break;
                default:
                    Console.WriteLine("[{0}] 未处理的命令字 {1}", name, id);
                    Reply(h, 9, null);
                    break;
            }
        }

        /// <summary>写响应帧：命令字|0x8000，同序号；301-401 用固定因子，其余用会话因子</summary>
        private void Reply(MessageHeader reqHeader, int status, object body)
        {
            int id = reqHeader.Command_Id & 0x7FFF;
            MessageHeader h = new MessageHeader((ushort)(id | 0x8000)) { zip = 1, status = status, Sequence_Id = reqHeader.Sequence_Id };
            MessageInfo rsp = new MessageInfo(h, body) { EncryptFactor = id >= 301 && id <= 401 ? TxlServer.FixedFactor : factor };
            byte[] frame = rsp.writeObject();
            lock (writeLock)
            {
                ns.Write(frame, 0, frame.Length);
            }
            Console.WriteLine("[{0}] ← {1} status {2} {3}", name, h.Command_Id, status, Show(body));
        }

        private static string Show(object body)
        {
            if (body == null) return "(空)";
            string s = body.GetType().Name + " " + JsonConvert.SerializeObject(body);
            return s.Length > 300 ? s.Substring(0, 300) + "…" : s;
        }

        /// <summary>310：校验口令，返回该手机号所在的企业</summary>
        private int EntIds(GetDeptIdReq req, out object body)
        {
            body = null;
            SeedUser u = store.FindUser(req.mobile);
            if (u == null) return (int)LoginEnum.USER_NOT_EXIST;
            int status = store.CheckPassword(u, req.password, req.type);
            if (status != 1) return status;
            List<KeyValuePair<EntState, SeedContact>> ents = store.EntsOf(u.mobile);
            if (ents.Count == 0) return (int)LoginEnum.ENT_NOT_EXIST;
            body = new GetDeptIdRsp
            {
                entInfoList = ents.Select(kv => new EntInfo { entId = kv.Key.Seed.entId, entName = kv.Key.Seed.name, shortName = kv.Key.Seed.shortName, userName = kv.Value.name }).ToList()
            };
            return 1;
        }

        /// <summary>113：密码（type "0"）或验证码（type "1"）登录，学到会话加密因子</summary>
        private void LoginPassword(MessageHeader h, LoginReq req)
        {
            factor = unchecked((ulong)req.encryptFactor);
            hasFactor = true;
            SeedUser u = store.FindUser(req.mobile);
            EntState ent = store.Ent(req.entId);
            SeedContact c = ent == null || u == null ? null : ent.ContactByMobile(u.mobile);
            int status = u == null ? (int)LoginEnum.USER_NOT_EXIST
                : ent == null ? (int)LoginEnum.ENT_NOT_EXIST
                : c == null ? (int)LoginEnum.USER_NOT_EXIST
                : store.CheckPassword(u, req.password, req.type);
            if (status != 1)
            {
                Reply(h, status, null);
                return;
            }
            session = store.NewSession(ent, c);
            Reply(h, status, new LoginRsp
            {
                EntDeptCount = (ushort)Math.Min(ent.Depts.Count, ushort.MaxValue),
                EntCount = (ushort)Math.Min(ent.Contacts.Count, ushort.MaxValue),
                Token = session.Token,
                ContactId = c.id,
                EntId_i = ent.Seed.entId,
                // 客户端存为记住的密码，自动重登时再MD5一次后以 type "0" 发来
                PassWord = Store.Md5Hex(u.password ?? ""),
            });
        }

        /// <summary>115：二维码登录，等手机端确认（HTTP /qr/confirm）或二维码过期</summary>
        private void LoginQr(MessageHeader h, LoginTwoCodeReq req)
        {
            factor = unchecked((ulong)req.encryptFactor);
            hasFactor = true;
            QrCode q = store.FindQr(req.qrCode);
            if (q == null || q.Used)
            {
                Reply(h, (int)LoginEnum.TWOCODE_INVALID, null);
                return;
            }
            new Thread(() =>
            {
                try
                {
                    TimeSpan left = q.Created.AddSeconds(store.Seed.qrExpireSeconds) - DateTime.Now;
                    if (left > TimeSpan.Zero) q.Signal.Wait(left, closed.Token);
                    Session s = q.Confirmed;
                    if (s == null || q.Used)
                    {
                        Reply(h, (int)LoginEnum.TWOCODE_EXPIRED, null);
                        return;
                    }
                    q.Used = true;
                    session = s;
                    EntState ent = store.Ent(s.EntId);
                    SeedUser u = store.FindUser(s.Mobile);
                    Reply(h, 1, new LoginTwoCodeRsp
                    {
                        EntDeptCount = (ushort)Math.Min(ent.Depts.Count, ushort.MaxValue),
                        EntCount = (ushort)Math.Min(ent.Contacts.Count, ushort.MaxValue),
                        Token = s.Token,
                        ContactId = s.ContactId,
                        EntId_i = s.EntId,
                        Mobile = s.Mobile,
                        PassWord = Store.Md5Hex(u == null ? "" : u.password ?? ""),
                    });
                }
                catch (Exception ex) when (ex is OperationCanceledException || ex is IOException || ex is ObjectDisposedException)
                {
                    Console.WriteLine("[{0}] 二维码等待结束（连接已断开）", name);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>111：各服务器地址，IP 取客户端连进来的本机地址</summary>
        private TXLGetTokenRsp Urls()
        {
            string ip = ((IPEndPoint)client.Client.LocalEndPoint).Address.ToString();
            string http = "http://" + ip + ":" + opt.HttpPort;
            return new TXLGetTokenRsp
            {
                urls = new List<Urls>
                {
                    new Urls { key = "OAWEBServer", ip = ip, port = opt.HttpPort.ToString(), httpurl = http },
                    new Urls { key = "msgServer", ip = ip, port = opt.WsPort.ToString(), httpurl = "ws://" + ip + ":" + opt.WsPort },
                    new Urls { key = "fileServer", ip = ip, port = opt.FilePort.ToString(), httpurl = "" },
                    new Urls { key = "wapServer", ip = ip, port = opt.HttpPort.ToString(), httpurl = http },
                }
            };
        }

        private EntInfoRsp EntInfo(EntState ent)
        {
            byte[] logo = string.IsNullOrEmpty(ent.Seed.logo) ? new byte[0] : store.Jpeg(ent.Seed.logo);
            return new EntInfoRsp
            {
                EntCode = ent.Seed.code,
                EntName = ent.Seed.name,
                EntContactCustomAttr = JsonConvert.SerializeObject(ent.Seed.customAttrs ?? new Dictionary<string, string>()),
                LogoLength = logo.Length,
                EntLogo = logo,
            };
        }

        /// <summary>305：种子里有比客户端新的更新（或未写 version）时回 3/4 + 更新信息；否则 status 0、空消息体（客户端不做任何更新动作）</summary>
        private void CheckUpdate(MessageHeader h, CheckUpdateReq req)
        {
            SeedUpdate up = store.Seed.update;
            if (up != null && req.clientType == 2 && (up.version == null || VersionCode(up.version) > req.clientVersion))
            {
                Reply(h, up.status, new CheckUpdateRsp { Url = up.url, Desc = up.desc });
            }
            else
            {
                Reply(h, 0, null);
            }
        }

        /// <summary>与客户端相同的版本换算："2.1.5.0" → "2105" 按十六进制</summary>
        private static int VersionCode(string version)
        {
            string v = (version ?? "0.0.0").Replace(".", "");
            return v.Length < 3 ? 0 : Convert.ToInt32(v.Substring(0, 2) + "0" + v.Substring(2, 1), 16);
        }

        private static T ToContact<T>(Versioned<SeedContact> v) where T : ContractBase, new()
        {
            SeedContact c = v.Item;
            return new T
            {
                ContactId = c.id, Name = c.name, Phone = c.mobile, Tel = c.tel, Email = c.email, Sex = c.sex, Position = c.position,
                DeptId = c.depts.Count > 0 ? c.depts[0] : -1, Sort = c.sort, IsExistsPhoto = !string.IsNullOrEmpty(c.photo),
                viewLev = c.viewLev, openLev = c.openLev, KHstatus = c.KHstatus, Version = v.Version,
            };
        }

        private static DeptBase ToDept(Versioned<SeedDept> v)
        {
            SeedDept d = v.Item;
            return new DeptBase { DeptId = d.id, ParentId = d.parentId, DeptName = d.name, DeptAllName = d.allName, Sort = d.sort, Version = v.Version };
        }

        private static ContactAddRsp ContactChanges(EntState ent, long since)
        {
            return new ContactAddRsp
            {
                LstDeleteContact = ent.DeletedContacts.Where(kv => kv.Value > since).Select(kv => new DeleteContactInfo { ContactId = kv.Key }).ToList(),
                LstUpdateContact = ent.Contacts.Values.Where(v => v.Version > since).Select(v => ToContact<UpdateContactInfo>(v)).ToList(),
                DataVersion = (ulong)ent.Version,
            };
        }

        private static DepartmentAddRsp DeptChanges(EntState ent, long since)
        {
            return new DepartmentAddRsp
            {
                DeptList = ent.Depts.Values.Where(v => v.Version > since).Select(ToDept).ToList(),
                DeletedDeptId = ent.DeletedDepts.Where(kv => kv.Value > since).Select(kv => kv.Key).ToArray(),
                DataVersion = (ulong)ent.Version,
            };
        }

        /// <summary>209：部门成员关系；since>0 时只给版本更新过的联系人（按联系人排好，客户端按人替换）</summary>
        private static DeptsWithConRsp Relations(EntState ent, long since)
        {
            return new DeptsWithConRsp
            {
                contactRelationList = ent.Contacts.Values.Where(v => v.Version > since).OrderBy(v => v.Item.id)
                    .SelectMany(v => v.Item.depts.Select(d => new DeptConsInfo { contactId = v.Item.id, deptId = d, position = v.Item.position, sort = v.Item.sort }))
                    .ToList(),
                dataVersion = (ulong)ent.Version,
            };
        }

        /// <summary>208：联系人扩展信息（deptIds 与 contactIds 一一对应，0 为主部门）</summary>
        private static NewEntContactExtRsp ContactExt(EntState ent, NewEntContactExtReq req)
        {
            List<EntContactExt> list = new List<EntContactExt>();
            long[] ids = req.contactIds ?? new long[0];
            for (int i = 0; i < ids.Length; i++)
            {
                Versioned<SeedContact> v;
                if (!ent.Contacts.TryGetValue(ids[i], out v)) continue;
                SeedContact c = v.Item;
                long dept = req.deptIds != null && i < req.deptIds.Length && req.deptIds[i] != 0 ? req.deptIds[i] : (c.depts.Count > 0 ? c.depts[0] : -1);
                list.Add(new EntContactExt
                {
                    ContactId = c.id, DeptId = dept, Position = c.position, Email = c.email, Tel = c.tel,
                    ExtInfo = JsonConvert.SerializeObject(c.ext ?? new Dictionary<string, string>()),
                });
            }
            return new NewEntContactExtRsp { entContactExtList = list };
        }

        /// <summary>257：头像（本企业的联系人且设了头像），否则 status 4 空消息体</summary>
        private void ContactPhoto(MessageHeader h, EntState ent, ContactPhotoReq req)
        {
            Versioned<SeedContact> v;
            byte[] photo = ent.Contacts.TryGetValue(req.contactId, out v) ? store.Photo(v.Item) : null;
            if (photo == null)
            {
                Reply(h, (int)LoginEnum.USER_NOT_EXIST, null);
            }
            else
            {
                Reply(h, 1, new ContactPhotoRsp { contactId = req.contactId, Photo = photo });
            }
        }

        /// <summary>855：意见反馈，打印并追加到 logs/feedback.log（无响应）</summary>
        private void Feedback(FeedBackReq req)
        {
            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}({2}) [{3} {4}] {5}", DateTime.Now, session.Name, session.Mobile, req.phoneType, req.phoneVersion, req.suggestion);
            Console.WriteLine("意见反馈：" + line);
            HttpSite.AppendLog("feedback.log", line);
        }
    }
}
