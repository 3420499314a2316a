// 替身服务器的数据：种子文件（企业/部门/联系人/用户密码/短信验证码/更新）及运行时状态
// （数据版本、登录会话、短信验证码、二维码、单点登录 token）。种子文件改动后每秒检查一次并重读，
// 改动的条目得到新版本号，删除的条目留下删除记录，供增量同步（219/212/209）下发。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;

namespace ImServer
{
    public class SeedFile
    {
        public string smsCode;
        public int qrExpireSeconds = 60;
        public SeedUpdate update;
        public List<SeedUser> users = new List<SeedUser>();
        public List<SeedEnt> enterprises = new List<SeedEnt>();
    }

    /// <summary>可用更新：status 3 强制，4 静默；version 形如 "2.1.6.0"，比客户端新才下发</summary>
    public class SeedUpdate
    {
        public int status;
        public string version, url, desc;
    }

    public class SeedUser
    {
        public string mobile, password;
    }

    public class SeedEnt
    {
        public long entId;
        public string code, name, shortName, logo;
        public Dictionary<string, string> customAttrs;
        public List<SeedDept> departments = new List<SeedDept>();
        public List<SeedContact> contacts = new List<SeedContact>();
    }

    public class SeedDept
    {
        public long id, parentId;
        public string name, allName;
        public int sort;
    }

    public class SeedContact
    {
        public long id;
        public string mobile, name, sex, position, tel, email, photo, viewLev = "0", openLev = "0", KHstatus = "0";
        public int sort;
        public List<long> depts = new List<long>();
        public Dictionary<string, string> ext;
    }

    /// <summary>带版本的条目</summary>
    public class Versioned<T>
    {
        public T Item;
        public string Snapshot;
        public long Version;
    }

    /// <summary>一个企业的当前数据与版本</summary>
    public class EntState
    {
        public SeedEnt Seed;
        public Dictionary<long, Versioned<SeedContact>> Contacts = new Dictionary<long, Versioned<SeedContact>>();
        public Dictionary<long, long> DeletedContacts = new Dictionary<long, long>();
        public Dictionary<long, Versioned<SeedDept>> Depts = new Dictionary<long, Versioned<SeedDept>>();
        public Dictionary<long, long> DeletedDepts = new Dictionary<long, long>();
        /// <summary>企业数据版本 = 各条目与删除记录的最大版本</summary>
        public long Version;

        public SeedContact ContactByMobile(string mobile)
        {
            return Contacts.Values.Select(v => v.Item).FirstOrDefault(c => c.mobile == mobile);
        }
    }

    /// <summary>TXL 登录会话（113/115 成功后建立；Token 即 LoginRsp.Token）</summary>
    public class Session
    {
        public long Token, EntId, ContactId;
        public string Mobile, Name;
        public DateTime LoginTime = DateTime.Now;
    }

    public class QrCode
    {
        public string Code;
        public DateTime Created = DateTime.Now;
        public bool Used;
        /// <summary>手机确认后得到的会话</summary>
        public Session Confirmed;
        public readonly ManualResetEventSlim Signal = new ManualResetEventSlim(false);
    }

    public class UrlToken
    {
        public string Token;
        public Session Owner;
        public DateTime Created = DateTime.Now;
    }

    public class Store
    {
        private readonly object sync = new object();
        private long lastVersion;
        private DateTime fileTime;
        private Timer watcher;
        private readonly Dictionary<string, byte[]> jpegs = new Dictionary<string, byte[]>();
        private readonly Dictionary<long, Session> sessions = new Dictionary<long, Session>();
        private readonly Dictionary<string, QrCode> qrs = new Dictionary<string, QrCode>();
        private readonly Dictionary<string, UrlToken> urlTokens = new Dictionary<string, UrlToken>();
        private readonly Dictionary<string, List<DateTime>> smsRequests = new Dictionary<string, List<DateTime>>();

        public string Path { get; private set; }
        public SeedFile Seed { get; private set; }
        public Dictionary<long, EntState> Ents { get; private set; }

        public Store(string path)
        {
            Path = System.IO.Path.GetFullPath(path);
            Ents = new Dictionary<long, EntState>();
            if (!Reload())
            {
                throw new InvalidDataException("种子文件无法读取：" + Path);
            }
            watcher = new Timer(_ => { if (File.GetLastWriteTimeUtc(Path) != fileTime) Reload(); }, null, 1000, 1000);
            if (File.Exists(SessionFile))
            {
                foreach (Session s in JsonConvert.DeserializeObject<List<Session>>(File.ReadAllText(SessionFile))) sessions[s.Token] = s;
            }
        }

        /// <summary>登录会话也存盘（种子旁的 files/）：服务器重启（IM 关闭码 1002）后客户端带原 token 重连</summary>
        private string SessionFile
        {
            get { return System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Path), "files", "sessions.json"); }
        }

        /// <summary>版本号取毫秒时间并单调递增：服务器重启后版本仍比客户端存的大，客户端增量同步会收到全部条目</summary>
        private long NextVersion()
        {
            lastVersion = Math.Max(lastVersion + 1, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            return lastVersion;
        }

        /// <summary>重读种子文件，与上次比较得出新增/修改/删除的条目</summary>
        public bool Reload()
        {
            lock (sync)
            {
                SeedFile seed;
                int changes = 0;
                long saved = lastVersion;
                Dictionary<long, EntState> ents = new Dictionary<long, EntState>();
                try
                {
                    fileTime = File.GetLastWriteTimeUtc(Path);
                    seed = JsonConvert.DeserializeObject<SeedFile>(File.ReadAllText(Path, Encoding.UTF8));
                    foreach (SeedEnt e in seed.enterprises)
                    {
                        EntState old;
                        Ents.TryGetValue(e.entId, out old);
                        EntState st = new EntState { Seed = e };
                        foreach (SeedDept d in e.departments)
                        {
                            d.allName = AllName(e, d);
                        }
                        foreach (SeedContact c in e.contacts)
                        {
                            c.depts = c.depts ?? new List<long>();
                        }
                        changes += Merge(e.departments, d => d.id, old == null ? null : old.Depts, old == null ? null : old.DeletedDepts, st.Depts, st.DeletedDepts);
                        changes += Merge(e.contacts, c => c.id, old == null ? null : old.Contacts, old == null ? null : old.DeletedContacts, st.Contacts, st.DeletedContacts);
                        st.Version = st.Contacts.Values.Select(v => v.Version).Concat(st.Depts.Values.Select(v => v.Version))
                            .Concat(st.DeletedContacts.Values).Concat(st.DeletedDepts.Values).DefaultIfEmpty(0).Max();
                        ents[e.entId] = st;
                    }
                }
                catch (Exception ex)
                {
                    lastVersion = saved;
                    fileTime = DateTime.MinValue; // 可能正写到一半：下一秒再读
                    Console.WriteLine("种子文件读取失败（保留原数据）：" + ex.Message);
                    return false;
                }
                Seed = seed;
                Ents = ents;
                Console.WriteLine("种子数据已载入：{0} 个企业，{1} 个用户，{2} 处变化", ents.Count, seed.users.Count, changes);
                return true;
            }
        }

        private int Merge<T>(List<T> items, Func<T, long> id, Dictionary<long, Versioned<T>> old, Dictionary<long, long> oldDeleted,
            Dictionary<long, Versioned<T>> now, Dictionary<long, long> deleted)
        {
            int changes = 0;
            if (oldDeleted != null)
            {
                foreach (KeyValuePair<long, long> kv in oldDeleted) deleted[kv.Key] = kv.Value;
            }
            foreach (T item in items)
            {
                string snap = JsonConvert.SerializeObject(item);
                Versioned<T> prev = null;
                if (old != null) old.TryGetValue(id(item), out prev);
                bool same = prev != null && prev.Snapshot == snap;
                now[id(item)] = new Versioned<T> { Item = item, Snapshot = snap, Version = same ? prev.Version : NextVersion() };
                deleted.Remove(id(item));
                if (!same) changes++;
            }
            if (old != null)
            {
                foreach (long gone in old.Keys.Where(k => !now.ContainsKey(k)))
                {
                    deleted[gone] = NextVersion();
                    changes++;
                }
            }
            return changes;
        }

        private static string AllName(SeedEnt e, SeedDept d)
        {
            List<string> names = new List<string>();
            for (SeedDept x = d; x != null && names.Count < 32; x = e.departments.FirstOrDefault(p => p.id == x.parentId))
            {
                names.Insert(0, x.name);
            }
            return string.Join("/", names);
        }

        public static string Md5Hex(string s)
        {
            return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
        }

        public SeedUser FindUser(string mobile)
        {
            return Seed.users.FirstOrDefault(u => u.mobile == (mobile ?? "").Trim());
        }

        public EntState Ent(long entId)
        {
            EntState st;
            Ents.TryGetValue(entId, out st);
            return st;
        }

        /// <summary>某手机号所在的企业及其在各企业的联系人</summary>
        public List<KeyValuePair<EntState, SeedContact>> EntsOf(string mobile)
        {
            return Ents.Values.Select(e => new KeyValuePair<EntState, SeedContact>(e, e.ContactByMobile(mobile)))
                .Where(kv => kv.Value != null).ToList();
        }

        /// <summary>
        /// 校验客户端发来的口令：type "0" 为 hex(MD5(hex(MD5(明文密码))))；
        /// type "1" 为 hex(MD5(小写验证码))，且验证码须在10分钟内用303申请过。返回 LoginEnum 值（1 成功）。
        /// </summary>
        public int CheckPassword(SeedUser u, string hash, string type)
        {
            hash = (hash ?? "").ToLowerInvariant();
            if (type == "1")
            {
                bool requested;
                lock (sync)
                {
                    List<DateTime> times;
                    requested = smsRequests.TryGetValue(u.mobile, out times) && times.Any(t => DateTime.Now - t < TimeSpan.FromMinutes(10));
                }
                return requested && Seed.smsCode != null && hash == Md5Hex(Seed.smsCode.ToLowerInvariant()) ? 1 : 6;
            }
            return hash == Md5Hex(Md5Hex(u.password ?? "")) ? 1 : 2;
        }

        /// <summary>303 申请短信验证码：0 已发送，180 手机号有误，187 30分钟内超过5次</summary>
        public int RequestSms(string mobile)
        {
            SeedUser u = FindUser(mobile);
            if (u == null) return 180;
            lock (sync)
            {
                List<DateTime> times;
                if (!smsRequests.TryGetValue(u.mobile, out times)) smsRequests[u.mobile] = times = new List<DateTime>();
                times.RemoveAll(t => DateTime.Now - t > TimeSpan.FromMinutes(30));
                if (times.Count >= 5) return 187;
                times.Add(DateTime.Now);
            }
            Console.WriteLine("短信验证码 → {0}：{1}", u.mobile, Seed.smsCode);
            return 0;
        }

        public Session NewSession(EntState ent, SeedContact c)
        {
            Session s = new Session { Token = RandomNumberGenerator.GetInt32(1, int.MaxValue), EntId = ent.Seed.entId, ContactId = c.id, Mobile = c.mobile, Name = c.name };
            lock (sync)
            {
                sessions[s.Token] = s;
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(SessionFile));
                File.WriteAllText(SessionFile, JsonConvert.SerializeObject(sessions.Values));
            }
            return s;
        }

        public Session FindSession(long token)
        {
            Session s;
            lock (sync) sessions.TryGetValue(token, out s);
            return s;
        }

        public QrCode NewQr()
        {
            QrCode q = new QrCode { Code = "ZALTENIA-QR:" + Convert.ToHexString(RandomNumberGenerator.GetBytes(12)) };
            lock (sync) qrs[q.Code] = q;
            Console.WriteLine("二维码已生成：{0}（确认：GET /qr/confirm?mobile=...）", q.Code);
            return q;
        }

        public QrCode FindQr(string code)
        {
            QrCode q;
            lock (sync) qrs.TryGetValue(code ?? "", out q);
            return q;
        }

        public bool QrExpired(QrCode q)
        {
            return DateTime.Now - q.Created > TimeSpan.FromSeconds(Seed.qrExpireSeconds);
        }

        /// <summary>手机端扫码确认：code 为空时确认最新一个未过期的二维码；entId 为0时取该手机号的第一个企业</summary>
        public string ConfirmQr(string code, string mobile, long entId)
        {
            if (string.IsNullOrEmpty(mobile)) return "缺少 mobile 参数";
            KeyValuePair<EntState, SeedContact> m = EntsOf(mobile).FirstOrDefault(kv => entId == 0 || kv.Key.Seed.entId == entId);
            if (m.Key == null) return "该手机号不在" + (entId == 0 ? "任何企业" : "企业 " + entId) + "中";
            QrCode q;
            lock (sync)
            {
                q = code != null ? FindQr(code) : qrs.Values.Where(x => !x.Used && x.Confirmed == null && !QrExpired(x)).OrderBy(x => x.Created).LastOrDefault();
                if (q == null || q.Used || q.Confirmed != null || QrExpired(q)) return "没有可确认的二维码";
                q.Confirmed = NewSession(m.Key, m.Value);
            }
            q.Signal.Set();
            return "已确认 " + q.Code + "：" + m.Value.name + "（" + m.Value.mobile + "，企业 " + m.Key.Seed.entId + "）";
        }

        public string NewUrlToken(Session owner)
        {
            UrlToken t = new UrlToken { Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant(), Owner = owner };
            lock (sync) urlTokens[t.Token] = t;
            return t.Token;
        }

        /// <summary>10分钟内有效的单点登录 token</summary>
        public UrlToken FindUrlToken(string token)
        {
            UrlToken t;
            lock (sync) urlTokens.TryGetValue(token ?? "", out t);
            return t != null && DateTime.Now - t.Created < TimeSpan.FromMinutes(10) ? t : null;
        }

        /// <summary>联系人头像（纯色JPEG），未设头像返回null</summary>
        public byte[] Photo(SeedContact c)
        {
            return c == null || string.IsNullOrEmpty(c.photo) ? null : Jpeg(c.photo);
        }

        public byte[] Jpeg(string colour)
        {
            lock (jpegs)
            {
                byte[] b;
                if (!jpegs.TryGetValue(colour, out b)) jpegs[colour] = b = SolidJpeg.Make(colour, 64);
                return b;
            }
        }
    }
}
