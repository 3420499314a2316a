/*
 * Converts Chinese text to pinyin by encoding each character in GB2312 and binary-searching a
 * table of syllable start codes, built once in the static constructor. Spell copies ASCII
 * characters unchanged and appends either the first letter or the whole capitalised syllable for
 * each character the search resolves. If the GB2312 encoding cannot be loaded, every non-ASCII
 * character is dropped.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace VELLENO.Helper
{
    /// <summary>
    /// 汉字转拼音：GetChineseSpell 取首字母（"张三" → "ZS"），Convert 取全拼（"张三" → "ZhangSan"）。
    /// 依据 GB2312 一级汉字按拼音排序的特点，用音节起始编码表查找；非汉字原样保留，查不到的汉字略去。
    /// </summary>
    public class getPYHelper
    {
        // 音节:起始编码相对 0xB0A1 的偏移（GB2312 一级汉字 0xB0A1-0xD7F9）
        private const string Table =
            "a:0 ai:2 an:15 ang:24 ao:27 ba:36 bai:54 ban:62 bang:77 bao:89 bei:268 ben:283 beng:287 bi:293 bian:317 biao:329 " +
            "bie:333 bin:337 bing:343 bo:514 bu:533 ca:544 cai:545 can:556 cang:563 cao:568 ce:573 ceng:578 cha:580 chai:591 chan:594 chang:604 " +
            "chao:779 che:788 chen:794 cheng:804 chi:819 chong:835 chou:840 chu:852 chuai:1030 chuan:1031 chuang:1038 chui:1044 chun:1049 chuo:1056 ci:1058 cong:1070 " +
            "cou:1076 cu:1077 cuan:1081 cui:1084 cun:1092 cuo:1095 da:1101 dai:1107 dan:1281 dang:1296 dao:1301 de:1313 deng:1316 di:1323 dian:1342 diao:1358 " +
            "die:1367 ding:1536 diu:1545 dong:1546 dou:1556 du:1563 duan:1578 dui:1584 dun:1588 duo:1597 e:1609 en:1622 er:1623 fa:1793 fan:1801 fang:1818 " +
            "fei:1829 fen:1841 feng:1856 fo:1871 fou:1872 fu:1873 ga:2080 gai:2082 gan:2088 gang:2099 gao:2108 ge:2118 gei:2135 gen:2136 geng:2138 gong:2307 " +
            "gou:2322 gu:2331 gua:2349 guai:2355 guan:2358 guang:2369 gui:2372 gun:2388 guo:2391 ha:2397 hai:2560 han:2567 hang:2586 hao:2589 he:2598 hei:2616 " +
            "hen:2618 heng:2622 hong:2627 hou:2636 hu:2643 hua:2823 huai:2832 huan:2837 huang:2851 hui:2865 hun:2886 huo:2892 ji:2902 jia:3117 jian:3134 jiang:3336 " +
            "jiao:3349 jie:3377 jin:3404 jing:3586 jiong:3611 jiu:3613 ju:3630 juan:3655 jue:3662 jun:3672 ka:3845 kai:3849 kan:3854 kang:3860 kao:3867 ke:3871 " +
            "ken:3886 keng:3890 kong:3892 kou:3896 ku:3900 kua:3907 kuai:3912 kuan:3916 kuang:3918 kui:3926 kun:4099 kuo:4103 la:4107 lai:4114 lan:4117 lang:4132 " +
            "lao:4139 le:4148 lei:4150 leng:4161 li:4164 lia:4360 lian:4361 liang:4375 liao:4386 lie:4399 lin:4404 ling:4416 liu:4430 long:4441 lou:4612 lu:4618 " +
            "lv:4638 luan:4652 lue:4658 lun:4660 luo:4667 ma:4679 mai:4688 man:4694 mang:4865 mao:4871 me:4883 mei:4884 men:4900 meng:4903 mi:4911 mian:4925 " +
            "miao:4934 mie:4942 min:4944 ming:4950 miu:4956 mo:4957 mou:5136 mu:5139 na:5154 nai:5161 nan:5166 nang:5169 nao:5170 ne:5175 nei:5176 nen:5178 " +
            "neng:5179 ni:5180 nian:5191 niang:5198 niao:5200 nie:5202 nin:5209 ning:5210 niu:5378 nong:5382 nu:5386 nv:5389 nuan:5390 nue:5391 nuo:5393 o:5397 " +
            "ou:5398 pa:5405 pai:5411 pan:5417 pang:5425 pao:5430 pei:5437 pen:5446 peng:5448 pi:5462 pian:5641 piao:5645 pie:5649 pin:5651 ping:5656 po:5665 " +
            "pou:5673 pu:5674 qi:5689 qia:5725 qian:5890 qiang:5912 qiao:5920 qie:5935 qin:5940 qing:5951 qiong:5964 qiu:5966 qu:5974 quan:6149 que:6160 qun:6168 " +
            "ran:6170 rang:6174 rao:6179 re:6182 ren:6184 reng:6194 ri:6196 rong:6197 rou:6207 ru:6210 ruan:6220 rui:6222 run:6225 ruo:6227 sa:6229 sai:6232 " +
            "san:6236 sang:6402 sao:6405 se:6409 sen:6412 seng:6413 sha:6414 shai:6423 shan:6425 shang:6441 shao:6449 she:6460 shen:6472 sheng:6488 shi:6661 shou:6708 " +
            "shu:6718 shua:6913 shuai:6915 shuan:6919 shuang:6921 shui:6924 shun:6928 shuo:6932 si:6936 song:6952 sou:6960 su:6964 suan:6976 sui:6979 sun:6990 suo:6993 " +
            "ta:7001 tai:7172 tan:7181 tang:7199 tao:7212 te:7223 teng:7224 ti:7228 tian:7243 tiao:7251 tie:7256 ting:7259 tong:7431 tou:7444 tu:7448 tuan:7459 " +
            "tui:7461 tun:7467 tuo:7470 wa:7481 wai:7488 wan:7490 wang:7507 wei:7517 wen:7712 weng:7722 wo:7725 wu:7734 xi:7763 xia:7960 xian:7973 xiang:7999 " +
            "xiao:8019 xie:8199 xin:8220 xing:8230 xiong:8245 xiu:8252 xu:8261 xuan:8280 xue:8452 xun:8458 ya:8472 yan:8488 yang:8521 yao:8538 ye:8715 yi:8730 " +
            "yin:8783 ying:8961 yo:8979 yong:8980 you:8995 yu:9015 yuan:9222 yue:9242 yun:9252 za:9264 zai:9267 zan:9274 zang:9278 zao:9281 ze:9295 zei:9299 " +
            "zen:9300 zeng:9301 zha:9305 zhai:9481 zhan:9487 zhang:9504 zhao:9519 zhe:9529 zhen:9539 zheng:9555 zhi:9732 zhong:9775 zhou:9786 zhu:9800 zhua:9988 zhuai:9990 " +
            "zhuan:9991 zhuang:9997 zhui:10004 zhun:10010 zhuo:10012 zi:10023 zong:10038 zou:10045 zu:10049 zuan:10057 zui:10059 zun:10063 zuo:10065";
        /// <summary>
        /// starts and names are parallel arrays in table order, and the binary search relies on
        /// starts being ascending.
        /// </summary>
        private static readonly int[] starts;
        private static readonly string[] names;
        private static readonly Encoding gb;

        static getPYHelper()
        {
            string[] items = Table.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            starts = new int[items.Length];
            names = new string[items.Length];
            for (int i = 0; i < items.Length; i++)
            {
                int p = items[i].IndexOf(':');
                // Capitalises the syllable's first letter and appends the rest up to the colon, so
                // "zhang" becomes "Zhang".
                names[i] = char.ToUpper(items[i][0]) + items[i].Substring(1, p - 1);
                // Each offset becomes an absolute two-byte code, e.g. "ai:2" gives 0xB0A1 + 2 =
                // 0xB0A3.
                starts[i] = 0xB0A1 + int.Parse(items[i].Substring(p + 1));
            }
            try
            {
                // On a runtime without this code page, the catch leaves gb null, and Syllable then
                // returns null for every character.
                gb = Encoding.GetEncoding("gb2312");
            }
            catch (Exception ex)
            {
                LogHelper.ErrorLog("gb2312 编码不可用，拼音转换只保留非汉字：", ex);
            }
        }

        /// <summary>拼音首字母（大写）</summary>
        public string GetChineseSpell(string strText)
        {
            return Spell(strText, true);
        }

        /// <summary>全拼，每个音节首字母大写</summary>
        public string Convert(string strText)
        {
            return Spell(strText, false);
        }

        private static string Spell(string text, bool firstOnly)
        {
            if (string.IsNullOrEmpty(text))
            {
                return "";
            }
            // The capacity is only an estimate, one char per character for initials and four for
            // full spelling; the builder grows if needed.
            StringBuilder sb = new StringBuilder(text.Length * (firstOnly ? 1 : 4));
            foreach (char c in text)
            {
                // Code points below 0x80 are ASCII letters, digits and punctuation, so "A1" passes
                // through as is in both modes.
                if (c < 0x80)
                {
                    sb.Append(c);
                    continue;
                }
                string py = Syllable(c);
                if (py != null)
                {
                    // Non-ASCII characters with no syllable, such as full-width punctuation, are
                    // dropped rather than copied.
                    sb.Append(firstOnly ? py.Substring(0, 1) : py);
                }
            }
            return sb.ToString();
        }

        /// <summary>单个汉字的音节；非一级汉字返回 null</summary>
        private static string Syllable(char c)
        {
            if (gb == null)
            {
                return null;
            }
            byte[] b = gb.GetBytes(new[] { c });
            // A character GB2312 cannot encode comes back as a single replacement byte, so any
            // length other than two means there is no syllable.
            if (b.Length != 2)
            {
                return null;
            }
            // The first byte is the high part: bytes 0xB0 and 0xA3 give 0xB0A3.
            int code = b[0] * 256 + b[1];
            // Codes below the first table entry or above 0xD7F9 are outside the searched range and
            // return null.
            if (code < starts[0] || code > 0xD7F9)
            {
                return null;
            }
            int lo = 0, hi = starts.Length - 1;
            while (lo < hi)
            {
                // Finds the last start that is not above code; rounding mid up keeps lo = mid from
                // looping forever when hi = lo + 1. Code 0xB0A3 equals the start of "Ai", so lo
                // ends there, while 0xB0A2 lies between "A" (0xB0A1) and "Ai" and resolves to "A".
                int mid = (lo + hi + 1) / 2;
                if (starts[mid] <= code)
                {
                    lo = mid;
                }
                else
                {
                    hi = mid - 1;
                }
            }
            return names[lo];
        }
    }
}
