/*
 * Extension methods on RegistryKey that open a subkey under a given root, read, write or delete
 * one named value, and close the subkey in a finally block on every path. Reads are forgiving and
 * turn a missing key, a missing value or a SecurityException into default(T), while SetRegValue
 * throws on a missing key and SetCreateRegValue creates the path first.
 */
using System;
using Microsoft.Win32;
using System.Security;

namespace bralevia.Utils
{
    public static class RegUtils
    {
        public static T GetRegValue<T>(this RegistryKey root, string path, string valueKey)
        {
            RegistryKey subKey = null;  
            try
            {
                subKey = root.OpenSubKey(path);
                if (subKey == null)
                    return default(T);

                var val = subKey.GetValue(valueKey);
                if (val == null)
                    return default(T);

                // The stored object is cast, not converted, so T must match exactly: a DWORD comes
                // back as a boxed int, and asking for long throws an InvalidCastException that is
                // not caught here.
                return (T)val;            
            }
            catch (SecurityException)
            {
                // Only SecurityException is swallowed; any other failure from OpenSubKey or
                // GetValue reaches the caller.
                return default(T);
            }
            finally
            {
                if (subKey != null)
                {
                    subKey.Close();
                }               
            }
        }

        public static void SetRegValue<T>(this RegistryKey root, string path, string valueKey, T value)
        {
            RegistryKey subKey = null;
            try
            {               
                // The key is opened for writing, and a path that does not exist is not created.
                subKey = root.OpenSubKey(path, true);
                if (subKey == null)
                    throw new ArgumentException("Invalid path", "path");

                subKey.SetValue(valueKey, value);
            }
            finally
            {
                if (subKey != null)
                {
                    subKey.Close();
                }
            }
        }

        public static void SetCreateRegValue<T>(this RegistryKey root, string path, string valueKey, T value)
        {
            RegistryKey subKey = null;
            try
            {
                subKey = root.CreateSubKey(path);
                if (subKey == null)
                    throw new ArgumentException("Invalid path", "path");

                subKey.SetValue(valueKey, value);
            }
            finally
            {
                if (subKey != null)
                {
                    subKey.Close();
                }
            }
        }

        public static void DeleteRegValue(this RegistryKey root, string path, string valueKey)
        {
            RegistryKey subKey = null;
            try
            {
                subKey = root.OpenSubKey(path, true);
                if (subKey == null)
                    return;

                // Passing false makes deleting an absent value a no-op, matching the silent return
                // above for an absent key.
                subKey.DeleteValue(valueKey, false);
            }
            finally
            {
                if (subKey != null)
                {
                    subKey.Close();
                }
            }
        }
    }
}
