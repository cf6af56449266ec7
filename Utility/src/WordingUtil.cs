/*
 * Holds one process-wide ResourceManager for localized wording and switches the UI culture it
 * reads under. SetWordingResources must run before GetWordingString, which otherwise returns null.
 * ChangeLanguage maps a Language value to a culture name and sets the current thread's
 * CurrentUICulture, which ResourceManager.GetString(name) consults, so a language change affects
 * only lookups made on that thread.
 */
using System.Reflection;
using System.Globalization;
using System.Threading;
using System.Resources;

namespace Utility
{
    public static class WordingUtil
    {
        public enum Language
        {
            JAPANESE,
            ENGLISH,
            SIMPLIFIED_CHINESE,
            TRADITIONAL_CHINESE
        }

        /// <summary>
        /// リソースを参照
        /// </summary>
        private static ResourceManager resources;
        
        /// <summary>
        /// リソースデータを取得し、保持する
        /// </summary>
        /// <param name="assembly">リソースファイル保持アセンブリ</param>
        /// <param name="base_name">基底名（プロジェクト単位で共通化する）</param>
        public static void SetWordingResources(Assembly assembly, string base_name)
        {
            // 「アセンブリ名」.Properties.Resources.resx
            resources = new ResourceManager (assembly.GetName().Name + ".Properties." + base_name, assembly);
        }

        /// <summary>
        /// リソースデータから任意の文字列を取得する
        /// </summary>
        /// <param name="resource_name">取得文字列</param>
        public static string GetWordingString(string resource_name)
        {
            // Before SetWordingResources has run there is nothing to search, so null is returned
            // instead of throwing.
            if (resources == null) return null;
            return resources.GetString(resource_name);
        }
        
        /// <summary>
        /// 取得する言語を変更する
        /// </summary>
        public static void ChangeLanguage(Language language)
        {
            string language_code = GetLanguageCode(language);
            // Only the calling thread's UI culture changes; lookups on other threads keep using
            // their own culture.
            Thread.CurrentThread.CurrentUICulture = CultureInfo.GetCultureInfo(language_code);
        }

        /// <summary>
        /// 言語パック mapping データ
        /// </summary>
        static string GetLanguageCode(Language language)
        {
            // Maps the four members to culture names, e.g. ENGLISH gives "en-US"; the dictionary
            // is built anew on every call.
            var language_map = new System.Collections.Generic.Dictionary<Language, string>{
                { Language.JAPANESE, "ja-JP"},
                { Language.ENGLISH, "en-US"},
                { Language.SIMPLIFIED_CHINESE, "zh-CN"},
                { Language.TRADITIONAL_CHINESE, "zh-TW"}
            };
            return language_map[language];
        }
    }
}
