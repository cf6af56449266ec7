/*
 * Static string helpers for joining, emptiness tests, trimming a StringBuilder suffix, camel/snake
 * case conversion, decoding zero-terminated ASCII fields from byte buffers, validating IPv4 and
 * port text, and pulling a value out of a flat JSON-like string by key. The methods keep no state
 * and each stands alone. The case converters and validators start from IsEmpty, so null and "" get
 * the same treatment there. Several helpers answer null or bad input with a fallback value (an
 * empty string, false, or the input itself) instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Utility
{
    public class StringUtil
    {
        /// <summary>
        /// 複数の文字列を連結する
        /// </summary>
        /// <param name="strings">文字列</param>
        /// <returns>連結された文字列</returns>
        public static string Connect(params string[] strings)
        {
            // A null array yields "" instead of an exception; null elements inside the array add
            // nothing, since StringBuilder.Append ignores a null string.
            if (strings == null) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (string str in strings)
            {
                sb.Append(str);
            }
            return sb.ToString();
        }

        /// <summary>
        /// IsEmpty
        /// </summary>
        /// <param name="str">str</param>
        /// <returns>bool</returns>
        public static bool IsEmpty(string str)
        {
            // Only null and zero length count as empty; a whitespace string such as " " is not
            // empty here.
            if (str == null || str.Length == 0)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// StringBuilderの末尾を比較対象の文字列と比較し、その文字列が含まれる場合に削除する処理
        /// StringBuilderを渡すことにより、元からデータを持っているStringBuilderに対して任意の文字列を除去できる
        /// </summary>
        /// <param name="sb">任意のStringBuilderオブジェクト</param>
        /// <param name="remove_str">除去文字<br>半角スペースを除去したい場合は、"" の刺客を渡す必要があることに注意</param>
        public static void TrimEndSB(System.Text.StringBuilder sb, string remove_str)
        {
            // Neither argument may be null, since both lengths are read before any check.
            int remove_str_len = remove_str.Length;
            int sb_len         = sb.Length;

            // Removes at most one trailing copy of remove_str, e.g. "ab" with "ab" becomes "" and
            // "xab" becomes "x".
            if (sb_len >= remove_str_len && sb.ToString(sb_len - remove_str_len, remove_str_len) == remove_str)
            {
                sb.Remove(sb_len - remove_str_len, remove_str_len);
            }
        }

        /// <summary>
        /// キャメルケースをスネークケースに変換
        /// </summary>
        public static string CamelToSnake(string camel)
        {
            if(IsEmpty(camel))
            {
                return camel;
            }

            // Doubling the capacity leaves room for the underscores added below, which are at most
            // one per character.
            var sb = new System.Text.StringBuilder(camel.Length + camel.Length);
            for (int i = 0; i < camel.Length; i++)
            {
                var c = camel[i];
                // A word boundary is an upper-case letter directly after a lower-case one, so
                // "userId" becomes "user_id", while a run of capitals stays joined: "HTTPServer"
                // becomes "httpserver", because 'S' follows the upper-case 'P'.
                if(char.IsUpper(c) && i >= 1 && char.IsLower(camel[i-1]))
                {
                    sb.Append(sb.Length != 0 ? "_" : "").Append(Char.ToLower(c));
                }
                else
                {
                    sb.Append(char.ToLower(c));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// キャメルケースをアッパースネークケースに変換
        /// </summary>
        public static string CamelToUpperSnake(string camel)
        {
            if(IsEmpty(camel))
            {
                return camel;
            }

            var sb = new System.Text.StringBuilder(camel.Length + camel.Length);
            for (int i = 0; i < camel.Length; i++)
            {
                var c = camel[i];
                // Same boundary rule as CamelToSnake, but every letter is upper-cased: "userId"
                // becomes "USER_ID".
                if(char.IsUpper(c) && i >= 1 && char.IsLower(camel[i-1]))
                {
                    sb.Append(sb.Length != 0 ? "_" : "").Append(Char.ToUpper(c));
                }
                else
                {
                    sb.Append(char.ToUpper(c));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// アッパーキャメルケースをキャメルケースに変換
        /// </summary>
        public static string UpperCamelToLowerCamel(string upper_camel)
        {
            if(IsEmpty(upper_camel))
            {
                return upper_camel;
            }
            // Only the first character changes: "UserId" becomes "userId", and a one-character
            // string is simply lower-cased, since Substring(1) is then "".
            return Char.ToLower(upper_camel[0]).ToString() + upper_camel.Substring(1);
        }

        /// <summary>
        /// キャメルケースをアッパーキャメルケースに変換
        /// </summary>
        public static string LowerCamelToUpperCamel(string lower_camel)
        {
            if(IsEmpty(lower_camel))
            {
                return lower_camel;
            }
            // Mirror of UpperCamelToLowerCamel: "userId" becomes "UserId".
            return Char.ToUpper(lower_camel[0]).ToString() + lower_camel.Substring(1);
        }

        /// <summary>
        /// ASCIIコードのbyte配列から文字列に変換
        /// </summary>
        /// <param name="buf">byte配列</param>
        /// <param name="start_pos">変換対象の開始位置</param>
        /// <param name="field_size">変換する文字の長さ</param>
        /// <returns>文字列</returns>
        public static string ConvertFromAsciiByteArray(byte[] buf, int start_pos, int field_size)
        {
            // 0x00は文字列でないので、それまでを対称とする
            for (int i = 0; i < field_size; i++)
            {
                // The scan stops at the first zero byte and shrinks field_size to its offset, so
                // bytes { 'A','B',0,'C' } with field_size 4 decode to "AB"; start_pos + field_size
                // must stay within buf or indexing throws.
                if (buf[start_pos + i] == '\x0')
                {
                    field_size = i;
                    break;
                }
            }

            // Bytes above 0x7F have no ASCII mapping and decode to '?' under the default
            // replacement fallback.
            return System.Text.Encoding.ASCII.GetString(buf, start_pos, field_size);
        }

        /// <summary>
        /// check IP address
        /// </summary>
        /// <param name="val">string</param>
        /// <returns>true..IpAddress</returns>
        public static bool IsIpAddress(string val)
        {
            // 7 = min ip address length(0.0.0.0)
            if(IsEmpty(val))
            {
                return false;
            }

            int value_len = val.Length;
            if(value_len < 7 || value_len > 15)
            {
                return false;
            }
            try
            {
                // match [00x.00x.00x.00x], ASCII digits only, each part 0-255
                var result = Regex.Match(val, @"^([0-9]+)\.([0-9]+)\.([0-9]+)\.([0-9]+)$");
                if(result.Success == false)
                {
                    return false;
                }
                for(int i = 1; i <= 4; i++)
                {
                    if(int.Parse(result.Groups[i].Value) > 255)
                    {
                        return false;
                    }
                }
            }
            catch(System.Exception)
            {
                // Any unexpected exception during matching or parsing is reported as "not an
                // address".
                return false;
            }
            return true;
        }

        /// <summary>
        /// check Port number
        /// </summary>
        /// <param name="val">string</param>
        /// <returns>true..Port Number</returns>
        public static bool IsPortNumber(string val)
        {
            if(IsEmpty(val))
            {
                return false;
            }

            int value = 0;
            // TryParse with default styles accepts surrounding whitespace and a leading sign, so "
            // 80" and "+80" pass; "-1" parses but is rejected by the range check.
            if(int.TryParse(val, out value) == false)
            {
                return false;
            }

            // valid port number(0 ~ 65535)
            if(value < 0 || value > 65535)
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Returns the text between a leading '&lt;' and the first '&gt;', e.g. "&lt;Name&gt;xyz"
        /// gives "Name"; a string without the leading '&lt;' is returned unchanged.
        /// </summary>
        public static string GetFieldName(string src_field_name)
        {
            // A null name yields "" instead of an exception.
            if (src_field_name == null)
            {
                return "";
            }

            string field_name = null;
            if(src_field_name[0] == '<')
            {
                int start_pos = 1;
                int end_pos = src_field_name.IndexOf(">");
                field_name = src_field_name.Substring(start_pos, end_pos - start_pos);
            }
            else
            {
                field_name = src_field_name;
            }

            return field_name;
        }

        /// <summary>
        /// "key":"xxxxx"でキーに対する値を取得する
        /// </summary>
        /// <param name="src">Json文字列</param>
        /// <param name="key">Jsonキー文字列</param>
        /// <returns>Jsonキー対象に対する文字列<br>存在しない場合は、空文字列を返す</returns>
        public static string GetKeyValue(string src, string key)
        {
            if (src == null || key == null)
            {
                return "";
            }

            var ret = "";
            // Splitting on commas, colons, quotes and braces flattens the text into tokens with
            // empties dropped: {"a":"1","b":"2"} becomes a, 1, b, 2; a value that itself contains
            // a separator comes back cut at it.
            string[] target = {",", ":", "\"", "{", "}"};
            var split_list = src.Split(target, StringSplitOptions.RemoveEmptyEntries);

            for (int i = 0; i < split_list.Length; i++)
            {
                // The first token equal to key wins, whether it stood in a key or a value
                // position, and the next non-whitespace token is returned, so key "b" above yields
                // "2".
                if (key.Equals(split_list[i]))
                {
                    while(i + 1 < split_list.Length)
                    {
                        i++;
                        // Whitespace-only tokens, such as the space in "a": "1", are skipped; if
                        // nothing follows the key, the loop ends and "" is returned.
                        if (!String.IsNullOrWhiteSpace(split_list[i]))
                        {
                            ret = split_list[i];
                            return ret;
                        }
                    }
                    break;
                }
            }
            return ret;

        }
    }
}
