/*
 * Reads and writes objects of an XmlSerializer-compatible type as XML files, reporting failures
 * through a shared Logger instead of throwing. Deserialize returns default(T) when the file cannot
 * be opened or parsed, so reference types come back null. Serialize returns false on failure and
 * true once the data is written and flushed.
 */
using System.IO;
using System.Text;
using System.Xml.Serialization;

namespace Utility
{
    public static class XmlUtil
    {
        private static readonly Logger logger = new Logger();

        /// <summary>
        /// 指定したT型クラスをデシリアライズ
        /// </summary>
        /// <typeparam name="T">デシリアライズ対象クラス</typeparam>
        /// <param name="path">XML定義クラスのファイル</param>
        /// <returns>デシリアライズされたクラス</returns>
        public static T Deserialize<T>(string path)
        {
            // t keeps default(T) if any step below throws, and that is what the caller receives on
            // failure.
            T t = default(T);

            try
            {
                // FileMode.Open requires the file to exist; a missing file raises an exception
                // that is logged below.
                using (var fs = new FileStream(path, FileMode.Open))
                {
                    var serializer = new XmlSerializer(typeof(T));
                    t = (T)serializer.Deserialize(fs);
                }
            }
            catch (System.Exception ex)
            {
                logger.Error(ex, "xml deserialize error.");
            }

            return t;
        }

        /// <summary>
        /// 指定したT型クラスをシリアライズ
        /// </summary>
        /// <typeparam name="T">シリアライズ対象クラス</typeparam>
        /// <param name="data">シリアライズ対象クラスのインスタンス</param>
        /// <param name="path">保存先ファイルパス</param>
        public static bool Serialize<T>(T data, string path)
        {
            try
            {
                // Passing false for append overwrites any existing file, and the XML is written as
                // UTF-8.
                using (var sw = new StreamWriter(path, false, Encoding.UTF8))
                {
                    var serializer = new XmlSerializer(typeof(T));
                    serializer.Serialize(sw, data);
                    sw.Flush();
                    // Returning inside using still disposes the writer before true reaches the
                    // caller.
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                logger.Error(ex, "xml serialize error.");
                return false;
            }
        }
    }
}
