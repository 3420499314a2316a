/*
 * Turns message objects into bytes and back by reflection. Write walks the cached field list and
 * hands each value to WriteValue, which picks the encoding by type and recurses into lists and
 * nested classes. Read mirrors this and requires every byte to be used. Scramble, Deflate and
 * Inflate are separate steps that the caller applies around Write and Read. The field cache is the
 * only shared state and is guarded by a lock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using IPIUtility;

namespace IPIProtocol
{
    /// <summary>
    /// TXL消息体编解码（网络字节序）。消息类的公有实例字段按声明顺序写出（基类字段在前）：
    /// bool/byte/sbyte 1字节，short/ushort 2，int/uint/枚举 4，long/ulong 8；
    /// string = int32字节数(-1为null) + UTF-8；byte[] 同；数组/List = int32个数(-1为null) + 各元素；
    /// 嵌套类元素 = 1字节(0为null,1有值) + 其字段。
    /// 发送时：编码 → zip==1则deflate → 用加密因子异或扰码。
    /// </summary>
    internal static class BodyCodec
    {
        /// <summary>
        /// Filled lazily per type and read under a lock, so concurrent encoders share one ordered
        /// field list.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        /// <summary>
        /// Walks from the type up to object. Each level's declared public fields are sorted by
        /// metadata token, because GetFields promises no order. Each level is then put at the
        /// front, so base fields come first. For B deriving from A, A's fields come before B's.
        /// </summary>
        private static FieldInfo[] Fields(Type t)
        {
            lock (fieldCache)
            {
                FieldInfo[] res;
                if (!fieldCache.TryGetValue(t, out res))
                {
                    List<FieldInfo> list = new List<FieldInfo>();
                    for (Type x = t; x != null && x != typeof(object); x = x.BaseType)
                    {
                        FieldInfo[] own = x.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                        Array.Sort(own, (a, b) => a.MetadataToken.CompareTo(b.MetadataToken));
                        list.InsertRange(0, own);
                    }
                    res = list.ToArray();
                    fieldCache[t] = res;
                }
                return res;
            }
        }

        /// <summary>
        /// Returns the byte width of numeric and enum types, reading an enum through its underlying
        /// type. It returns 0 for every other type, which callers treat as "not a number".
        /// </summary>
        private static int NumSize(Type t)
        {
            if (t.IsEnum) t = Enum.GetUnderlyingType(t);
            if (t == typeof(bool) || t == typeof(byte) || t == typeof(sbyte)) return 1;
            if (t == typeof(short) || t == typeof(ushort)) return 2;
            if (t == typeof(int) || t == typeof(uint)) return 4;
            if (t == typeof(long) || t == typeof(ulong)) return 8;
            return 0;
        }

        /// <summary>
        /// Does no compression or scrambling; those steps are left to the caller.
        /// </summary>
        public static byte[] Write(object body)
        {
            MemoryStream ms = new MemoryStream();
            WriteFields(ms, body);
            return ms.ToArray();
        }

        private static void WriteFields(MemoryStream ms, object obj)
        {
            foreach (FieldInfo f in Fields(obj.GetType()))
            {
                WriteValue(ms, f.FieldType, f.GetValue(obj));
            }
        }

        private static void WriteNum(MemoryStream ms, ulong v, int size)
        {
            byte[] b = new byte[size];
            NetBits.putBits(b, 0, v, size);
            ms.Write(b, 0, size);
        }

        private static void WriteValue(MemoryStream ms, Type t, object v)
        {
            int size = NumSize(t);
            if (size > 0)
            {
                // Widens every number to ulong: bool becomes 1 or 0, ulong passes unchanged, and
                // other types go through Int64 with sign extension. For example, a short -1
                // becomes 0xFFFFFFFFFFFFFFFF before WriteNum is given size 2.
                ulong n = v is bool ? ((bool)v ? 1UL : 0UL) : v is ulong ? (ulong)v : unchecked((ulong)Convert.ToInt64(v));
                WriteNum(ms, n, size);
            }
            else if (t == typeof(string) || t == typeof(byte[]))
            {
                // Strings are UTF-8 encoded first, so the prefix counts bytes, not characters. A
                // two-character Chinese name writes length 6.
                byte[] b = v is string ? Encoding.UTF8.GetBytes((string)v) : (byte[])v;
                // Null writes uint.MaxValue, which the reader takes as int -1 and turns back into
                // null. An empty string writes 0 and comes back empty.
                WriteNum(ms, b == null ? uint.MaxValue : (uint)b.Length, 4);
                if (b != null) ms.Write(b, 0, b.Length);
            }
            else if (t.IsArray || typeof(IList).IsAssignableFrom(t))
            {
                IList list = (IList)v;
                WriteNum(ms, list == null ? uint.MaxValue : (uint)list.Count, 4);
                if (list == null) return;
                // Elements are written with the declared element type, so each element of a list
                // of classes gets its own presence byte.
                Type et = ElementType(t);
                foreach (object item in list) WriteValue(ms, et, item);
            }
            else if (t.IsClass)
            {
                // Any other class is written as one presence byte followed by its fields,
                // recursively. A value type that is not covered above, such as decimal or a
                // struct, reaches the throw.
                ms.WriteByte(v == null ? (byte)0 : (byte)1);
                if (v != null) WriteFields(ms, v);
            }
            else
            {
                throw new NotSupportedException("不支持的字段类型：" + t);
            }
        }

        private static Type ElementType(Type t)
        {
            // Lists must be generic, with the element type as their first type argument.
            return t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
        }

        public static object Read(Type t, byte[] data)
        {
            int pos = 0;
            object obj = ReadFields(t, data, ref pos);
            // Bytes left after the last field are an error, not ignored, so a wrong message type
            // or a damaged body shows up here.
            if (pos != data.Length)
            {
                throw new InvalidDataException(t.Name + " 消息体长度不符：" + pos + "/" + data.Length);
            }
            return obj;
        }

        private static object ReadFields(Type t, byte[] data, ref int pos)
        {
            // Every message type and nested type needs a public parameterless constructor.
            object obj = Activator.CreateInstance(t);
            foreach (FieldInfo f in Fields(t))
            {
                f.SetValue(obj, ReadValue(f.FieldType, data, ref pos));
            }
            return obj;
        }

        private static ulong ReadNum(byte[] data, ref int pos, int size)
        {
            ulong v = NetBits.getBits(data, pos, size);
            pos += size;
            return v;
        }

        private static object ReadValue(Type t, byte[] data, ref int pos)
        {
            int size = NumSize(t);
            if (size > 0)
            {
                ulong n = ReadNum(data, ref pos, size);
                Type nt = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
                object v;
                // Narrows with unchecked casts, the mirror of the sign-extending write. For
                // example, n = 0xFFFF cast to short gives -1.
                unchecked
                {
                    if (nt == typeof(bool)) v = n != 0;
                    else if (nt == typeof(byte)) v = (byte)n;
                    else if (nt == typeof(sbyte)) v = (sbyte)n;
                    else if (nt == typeof(short)) v = (short)n;
                    else if (nt == typeof(ushort)) v = (ushort)n;
                    else if (nt == typeof(int)) v = (int)n;
                    else if (nt == typeof(uint)) v = (uint)n;
                    else if (nt == typeof(long)) v = (long)n;
                    else v = n;
                }
                // Enum.ToObject also accepts values that have no named member, so unknown codes
                // still load.
                return t.IsEnum ? Enum.ToObject(t, v) : v;
            }
            if (t == typeof(string) || t == typeof(byte[]))
            {
                // Read as int, the 0xFFFFFFFF null marker comes back as -1.
                int len = unchecked((int)ReadNum(data, ref pos, 4));
                if (len == -1) return null;
                // Any other negative length, or one running past the end, throws before
                // allocating, so a damaged length cannot force a huge buffer.
                if (len < 0 || pos + len > data.Length) throw new EndOfStreamException("数据长度不足");
                byte[] b = new byte[len];
                Buffer.BlockCopy(data, pos, b, 0, len);
                pos += len;
                return t == typeof(string) ? (object)Encoding.UTF8.GetString(b) : b;
            }
            if (t.IsArray || typeof(IList).IsAssignableFrom(t))
            {
                int count = unchecked((int)ReadNum(data, ref pos, 4));
                if (count == -1) return null;
                // Each element takes at least one byte, so a count above the bytes left must be
                // invalid. This also caps the array size for damaged input.
                if (count < 0 || count > data.Length - pos) throw new EndOfStreamException("元素个数无效：" + count);
                Type et = ElementType(t);
                // Arrays are created at full size and filled by index. List types are created
                // empty and filled with Add.
                IList list = t.IsArray ? (IList)Array.CreateInstance(et, count) : (IList)Activator.CreateInstance(t);
                for (int i = 0; i < count; i++)
                {
                    object item = ReadValue(et, data, ref pos);
                    if (t.IsArray) list[i] = item; else list.Add(item);
                }
                return list;
            }
            if (t.IsClass)
            {
                // A presence byte of 0 means null, and any other value means the nested fields
                // follow.
                return ReadNum(data, ref pos, 1) == 0 ? null : ReadFields(t, data, ref pos);
            }
            throw new NotSupportedException("不支持的字段类型：" + t);
        }

        /// <summary>
        /// 异或扰码（加解密同一操作）：以加密因子为种子的xorshift64序列(13,7,17)，每字节取状态最高字节异或；因子为0时种子取0x9E3779B97F4A7C15
        /// </summary>
        public static void Scramble(byte[] data, ulong factor)
        {
            // Xorshift from a zero state stays zero forever, so a zero factor is replaced by a
            // fixed nonzero seed.
            ulong s = factor == 0 ? 0x9E3779B97F4A7C15UL : factor;
            // Changes data in place. The state advances before each byte, so the first byte
            // already uses a shifted state, not the seed itself.
            for (int i = 0; i < data.Length; i++)
            {
                s ^= s << 13;
                s ^= s >> 7;
                s ^= s << 17;
                data[i] ^= (byte)(s >> 56);
            }
        }

        /// <summary>原始deflate压缩（RFC 1951，无zlib头）</summary>
        public static byte[] Deflate(byte[] data)
        {
            MemoryStream ms = new MemoryStream();
            // leaveOpen keeps ms usable after the deflate stream is disposed. Disposing flushes
            // the last block, so ToArray must come after the using block.
            using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Compress, true))
            {
                ds.Write(data, 0, data.Length);
            }
            return ms.ToArray();
        }

        /// <summary>
        /// Expects raw deflate with no zlib header, the form Deflate produces. The whole output is
        /// held in memory.
        /// </summary>
        public static byte[] Inflate(byte[] data)
        {
            using (DeflateStream ds = new DeflateStream(new MemoryStream(data), CompressionMode.Decompress))
            {
                MemoryStream ms = new MemoryStream();
                ds.CopyTo(ms);
                return ms.ToArray();
            }
        }
    }
}
