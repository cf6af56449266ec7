/*
 * Reads, writes and removes environment variables in the machine-wide scope. IsExist and Remove
 * treat a variable as present only when Get returns non-null.
 */
using System;

namespace InstallerTools
{
    public class EnvironmentVariable
    {
        private EnvironmentVariable()
        {

        }

        public static bool IsExist(string key)
        {
            if (Get(key) == null)
            {
                return false;
            }

            return true;
        }

        public static string Get(string key)
        {
            return Environment.GetEnvironmentVariable(key, EnvironmentVariableTarget.Machine);
        }

        /// <summary>
        /// Returns true whenever the call does not throw, so failures surface only as exceptions.
        /// </summary>
        public static bool Set(string key, string value)
        {
            Environment.SetEnvironmentVariable(key, value, EnvironmentVariableTarget.Machine);

            return true;
        }

        public static bool Remove(string key)
        {
            if (IsExist(key))
            { 
                // Setting a machine variable to null deletes it; a missing key returns false
                // without any write.
                Environment.SetEnvironmentVariable(key, null, EnvironmentVariableTarget.Machine);
                return true;
            }
            return false;
        }
    }
}
