/*
 * Fixes the behavior of the Utility and WindowsUtil helpers: registry access under the current
 * user, string conversions and checks, XML round-trips and localized wording. Each test uses its
 * own data. The registry test deletes its tree and the wording test restores the UI culture in
 * finally blocks, so machine and thread state are left as they were found.
 */
using System.Globalization;
using System.Text;
using System.Threading;
using Utility;
using WindowsUtil;
using Xunit;
using static WindowsUtil.RegistryUtil;

namespace Tests
{
    public class RegistryUtilTests
    {
        [Fact]
        public void Values_AreWrittenReadAndDeletedWithTheTree()
        {
            // The key is nested below a parent so the test can check that deleting it leaves the
            // parent in place.
            const string key = @"Software\installer-test\Belvovia\App";
            try
            {
                Assert.True(SetRegistryValue(RegistryKeyKind.CURRENT_USER, key, "Int", 42));
                Assert.True(SetRegistryValue(RegistryKeyKind.CURRENT_USER, key, "Long", 5000000000L));
                Assert.True(SetRegistryValue(RegistryKeyKind.CURRENT_USER, key, "Text", "value"));
                Assert.True(GetRegistryValue(RegistryKeyKind.CURRENT_USER, key, "Int", out int int_value));
                Assert.Equal(42, int_value);
                Assert.True(GetRegistryValue(RegistryKeyKind.CURRENT_USER, key, "Long", out long long_value));
                Assert.Equal(5000000000L, long_value);
                Assert.True(GetRegistryValue(RegistryKeyKind.CURRENT_USER, key, "Text", out string text_value));
                Assert.Equal("value", text_value);

                Assert.True(IsExist(RegistryKeyKind.CURRENT_USER, key));
                Assert.True(IsExist(RegistryKeyKind.CURRENT_USER, key, "Text"));
                Assert.False(IsExist(RegistryKeyKind.CURRENT_USER, key, "Missing"));
                // A value stored as a string can't be read as int; the read returns false instead
                // of converting it.
                Assert.False(GetRegistryValue(RegistryKeyKind.CURRENT_USER, key, "Text", out int _));

                // Neither a path that doesn't exist under the hive root nor an ancestor of the key
                // counts as a key to delete; both return false, and the values stay in place.
                Assert.False(DeleteRegistryValues(RegistryKeyKind.CURRENT_USER, @"Belvovia\App"));
                Assert.False(DeleteRegistryValues(RegistryKeyKind.CURRENT_USER, @"Software\installer-test"));
                Assert.True(IsExist(RegistryKeyKind.CURRENT_USER, key, "Int"));

                Assert.True(DeleteRegistryValues(RegistryKeyKind.CURRENT_USER, key));
                Assert.False(IsExist(RegistryKeyKind.CURRENT_USER, key));
                Assert.True(IsExist(RegistryKeyKind.CURRENT_USER, @"Software\installer-test\Belvovia"));
            }
            finally
            {
                // The false argument avoids an exception when an earlier failure left no tree
                // behind.
                Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(@"Software\installer-test", false);
            }
        }
    }
}

namespace Tests
{
    public class StringUtilTests
    {
        [Fact]
        public void CaseConversions_SplitOnlyOnLowerToUpperBoundaries()
        {
            // Splits only where a lowercase letter is followed by an uppercase one. In
            // "ParseHTTPValue" that happens once, at e→H; "HTTPValue" has no such boundary, so it
            // stays one lowercased word.
            Assert.Equal("parse_httpvalue", StringUtil.CamelToSnake("ParseHTTPValue"));
            Assert.Equal("user_id", StringUtil.CamelToSnake("userId"));
            Assert.Equal("USER_ID", StringUtil.CamelToUpperSnake("userId"));
            Assert.Equal("", StringUtil.CamelToSnake(""));
            // A null input gives null, while an empty one gives back an empty string.
            Assert.Null(StringUtil.CamelToUpperSnake(null));

            Assert.Equal("userId", StringUtil.UpperCamelToLowerCamel("UserId"));
            Assert.Equal("UserId", StringUtil.LowerCamelToUpperCamel("userId"));
            Assert.Null(StringUtil.LowerCamelToUpperCamel(null));
        }

        [Fact]
        public void AddressAndPortChecks_AcceptOnlyTheirRanges()
        {
            Assert.True(StringUtil.IsIpAddress("0.0.0.0"));
            Assert.False(StringUtil.IsIpAddress("1.2.3"));
            // Octets longer than three digits are rejected, as well as values above 255 and too
            // few parts.
            Assert.False(StringUtil.IsIpAddress("1234.1234.1234.1"));
            Assert.True(StringUtil.IsIpAddress("255.255.255.255"));
            Assert.False(StringUtil.IsIpAddress("256.0.0.1"));
            // Digits outside ASCII are rejected even though they are Unicode decimal digits.
            Assert.False(StringUtil.IsIpAddress("\u0661.\u0662.\u0663.\u0664"));
            Assert.False(StringUtil.IsIpAddress("a.b.c.d"));
            Assert.False(StringUtil.IsIpAddress(null));

            Assert.True(StringUtil.IsPortNumber("0"));
            Assert.True(StringUtil.IsPortNumber("65535"));
            // A leading space and a plus sign are accepted; only the numeric range 0 to 65535 is
            // enforced.
            Assert.True(StringUtil.IsPortNumber(" +80"));
            Assert.False(StringUtil.IsPortNumber("65536"));
            Assert.False(StringUtil.IsPortNumber("-1"));
            Assert.False(StringUtil.IsPortNumber("http"));
            Assert.False(StringUtil.IsPortNumber(""));
        }

        [Fact]
        public void Parsers_TakeTheirFieldOrAnEmptyValue()
        {
            // Finds the quoted value whether or not a space follows the colon.
            Assert.Equal("b", StringUtil.GetKeyValue("{\"a\":\"b\", \"c\": \"d\"}", "a"));
            Assert.Equal("d", StringUtil.GetKeyValue("{\"a\":\"b\", \"c\": \"d\"}", "c"));
            Assert.Equal("", StringUtil.GetKeyValue("{\"a\":\"b\"}", "x"));
            // Truncated input, a missing key and null input all give an empty string, never null.
            Assert.Equal("", StringUtil.GetKeyValue("{\"a\":", "a"));
            Assert.Equal("", StringUtil.GetKeyValue(null, "a"));

            // For a name of the form <Name>k__BackingField, the text between the angle brackets is
            // returned; other names come back unchanged.
            Assert.Equal("Name", StringUtil.GetFieldName("<Name>k__BackingField"));
            Assert.Equal("plain", StringUtil.GetFieldName("plain"));
            Assert.Equal("", StringUtil.GetFieldName(null));

            byte[] buf = Encoding.ASCII.GetBytes("abc\0defg");
            // Reading stops at the first zero byte inside the range: 8 bytes from offset 0 give
            // "abc", and 2 bytes from offset 4 give "de".
            Assert.Equal("abc", StringUtil.ConvertFromAsciiByteArray(buf, 0, 8));
            Assert.Equal("de", StringUtil.ConvertFromAsciiByteArray(buf, 4, 2));
        }

        [Fact]
        public void Builders_JoinAndTrimOneTrailingCopy()
        {
            Assert.Equal("abc", StringUtil.Connect("a", "b", "c"));
            Assert.Equal("", StringUtil.Connect(null));

            var sb = new StringBuilder("xabab");
            // Only one trailing copy is removed: "xabab" becomes "xab", not "x".
            StringUtil.TrimEndSB(sb, "ab");
            Assert.Equal("xab", sb.ToString());
            sb = new StringBuilder("ab");
            StringUtil.TrimEndSB(sb, "ab");
            Assert.Equal("", sb.ToString());
        }
    }

    public class XmlUtilTests
    {
        public class Settings
        {
            public string Name { get; set; }
            public int Port { get; set; }
        }

        [Fact]
        public void Serialize_ThenDeserialize_GivesTheSameValues_AndAMissingFileGivesDefault()
        {
            using (var folder = new TestFolder())
            {
                string path = folder.Combine("settings.xml");
                Assert.True(XmlUtil.Serialize(new Settings { Name = "web", Port = 8080 }, path));
                Settings read = XmlUtil.Deserialize<Settings>(path);
                Assert.Equal("web", read.Name);
                Assert.Equal(8080, read.Port);

                // A missing file gives null instead of an exception.
                Assert.Null(XmlUtil.Deserialize<Settings>(folder.Combine("missing.xml")));
            }
        }
    }

    public class WordingUtilTests
    {
        [Fact]
        public void Wording_ComesFromTheResourcesInTheChosenLanguage()
        {
            CultureInfo ui_culture = Thread.CurrentThread.CurrentUICulture;
            try
            {
                // Before any resources are registered, a lookup gives null.
                Assert.Null(WordingUtil.GetWordingString("Greeting"));
                WordingUtil.SetWordingResources(typeof(WordingUtilTests).Assembly, "Resources");

                // The finally block restores CurrentUICulture because switching the language
                // changes the thread's UI culture.
                WordingUtil.ChangeLanguage(WordingUtil.Language.JAPANESE);
                Assert.Equal("こんにちは", WordingUtil.GetWordingString("Greeting"));
                WordingUtil.ChangeLanguage(WordingUtil.Language.ENGLISH);
                Assert.Equal("Hello", WordingUtil.GetWordingString("Greeting"));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = ui_culture;
            }
        }
    }
}
