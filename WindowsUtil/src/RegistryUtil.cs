/*
 * Wraps Windows registry access for three root hives behind a small enum, so callers can test for,
 * read, write and delete keys and values by sub-key path. Each public method resolves its root
 * through GetKeyClass, opens or creates the sub-key, and closes it before returning. Failures come
 * back as a false return rather than an exception; every method except IsExist also logs the
 * error. Deletion only proceeds for paths containing the Belvovia marker, and it checks existence
 * first through IsExist.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace WindowsUtil
{
    public static class RegistryUtil
    {
        private static readonly Utility.Logger logger = new Utility.Logger();

        public enum RegistryKeyKind
        {
            CURRENT_USER,
            LOCAL_MACHINE,
            CLASSES_ROOT,
        }

        /// <summary>
        /// With an empty or null name this only tests that the sub-key opens; otherwise the named
        /// value must also be non-null. Any exception is swallowed and reported as false.
        /// </summary>
        public static bool IsExist(RegistryKeyKind reg_key_kind, string sub_key, string? name = null)
        {
            RegistryKey? key = null;

            try
            {
                key = GetKeyClass(reg_key_kind).OpenSubKey(sub_key, false);
                if (key != null)
                {
                    if (Utility.StringUtil.IsEmpty(name))
                        return true;

                    if (key.GetValue(name) != null)
                        return true;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                if (key != null)
                    key.Close();
            }

            return false;
        }

        /// <summary>
        /// Returns true only when the value exists and casts to T. A type mismatch throws inside
        /// the try, is logged, and leaves value at default. For a value type T, a missing value
        /// also throws when null is unboxed.
        /// </summary>
        public static bool GetRegistryValue<T>(RegistryKeyKind reg_key_kind,
            string sub_key, string name, out T value)
        {
            bool is_success = false;
            value = default(T);
            RegistryKey? key = null;
            try
            {
                key = GetKeyClass(reg_key_kind).OpenSubKey(sub_key, false);
                if (key != null)
                {
                    value = (T)key.GetValue(name);
                    if (value != null)
                        is_success = true;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            finally
            {
                if (key != null)
                    key.Close();
            }

            return is_success;
        }

        /// <summary>
        /// CreateSubKey opens the key or creates it with any missing parents, so writing needs no
        /// earlier existence check. A null value makes GetValueKind throw, which is logged and
        /// returns false.
        /// </summary>
        public static bool SetRegistryValue<T>(RegistryKeyKind reg_key_kind,
            string sub_key, string name, T value)
        {
            bool is_success = false;
            RegistryKey? key = null;
            try
            {
                key = GetKeyClass(reg_key_kind).CreateSubKey(sub_key);
                if (key != null)
                {
                    key.SetValue(name, value, GetValueKind(value));
                    is_success = true;
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }
            finally
            {
                if (key != null)
                    key.Close();
            }

            return is_success;
        }

        /// <summary>
        /// Deletes the whole key tree at sub_key, not just its values, by opening the parent
        /// writable and removing the last segment beneath it.
        /// </summary>
        public static bool DeleteRegistryValues(RegistryKeyKind reg_key_kind,
            string sub_key)
        {
            bool is_success = false;
            try
            {
                // The marker must appear after the first character, so a path such as
                // "Belvovia\App", with the marker at index 0, is rejected.
                if (sub_key.IndexOf("Belvovia") <= 0)
                {
                    logger.Error("Belvovia string does not exist in sub_key");
                    return false;
                }

                if (IsExist(reg_key_kind, sub_key))
                {
                    var parent_dir = Path.GetDirectoryName(sub_key);
                    using (var key = GetKeyClass(reg_key_kind).OpenSubKey(parent_dir, true))
                    {
                        // Takes the last path segment, for example "Software\Belvovia\App" gives
                        // "App", which is deleted under its parent "Software\Belvovia".
                        var dirname = sub_key.Substring(sub_key.LastIndexOf(Path.DirectorySeparatorChar) + 1);
                        if (key != null)
                        {
                            key.DeleteSubKeyTree(dirname);      // remove belvovia name tree
                            is_success = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex);
            }

            return is_success;
        }

        /// <summary>
        /// Enum values not listed fall back to CurrentUser, the initial assignment.
        /// </summary>
        private static RegistryKey GetKeyClass(RegistryKeyKind reg_key_kind)
        {
            var key = Registry.CurrentUser;
            switch (reg_key_kind)
            {
                case RegistryKeyKind.CURRENT_USER:
                    key = Registry.CurrentUser;
                    break;

                case RegistryKeyKind.LOCAL_MACHINE:
                    key = Registry.LocalMachine;
                    break;

                case RegistryKeyKind.CLASSES_ROOT:
                    key = Registry.ClassesRoot;
                    break;
            }

            return key;
        }

        /// <summary>
        /// Picks the stored kind from the runtime type: int to DWord, long to QWord, string to
        /// String. Any other type becomes Binary, which SetValue accepts only for byte arrays.
        /// </summary>
        private static RegistryValueKind GetValueKind<T>(T value)
        {
            var type = value.GetType();
            if (type == typeof(int))
                return RegistryValueKind.DWord;
            else if (type == typeof(long))
                return RegistryValueKind.QWord;
            else if (type == typeof(string))
                return RegistryValueKind.String;
            else
                return RegistryValueKind.Binary;
        }
    }
}
