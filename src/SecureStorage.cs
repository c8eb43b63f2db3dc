/*
 * Stores and reads a device id per application under one shared registry key for the current user.
 * The value is named after the entry assembly's title, or after its file name when it has no
 * title, and holds the id as UTF-8 bytes in a binary value.
 */
using Microsoft.Win32;

using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace Braridex.IO
{
    internal static class SecureStorage
    {
        private const string PATH = @"Software\Braridex.IO";

        /// <summary>
        /// Throws when there is no managed entry assembly; two applications with the same title
        /// share one stored id.
        /// </summary>
        private static string GetAppId()
        {
            Assembly appEntryAssembly = Assembly.GetEntryAssembly();
            if (appEntryAssembly == null)
            {
                throw new InvalidOperationException(
                    "Unable to get application id. Entry assembly not found.");
            }

            AssemblyTitleAttribute attribute =
                appEntryAssembly.GetCustomAttribute<AssemblyTitleAttribute>();

            if (attribute != null)
                return attribute.Title;

            return Path.GetFileNameWithoutExtension(appEntryAssembly.Location);
        }

        public static string LoadDeviceId()
        {
            // Returns null when the key or the value is missing; a value of another type fails the
            // byte-array cast.
            using (RegistryKey sdkKey = Registry.CurrentUser.OpenSubKey(PATH))
            {
                if (sdkKey == null)
                    return null;

                byte[] idbytes = (byte[])sdkKey.GetValue(GetAppId());
                if (idbytes == null)
                    return null;

                return Encoding.UTF8.GetString(idbytes);
            }
        }

        public static void SaveDeviceId(string id)
        {
            // Opens the key with write access, or creates it when absent, then writes the value;
            // the key is disposed either way.
            RegistryKey sdkKey = Registry.CurrentUser.OpenSubKey(PATH, RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (sdkKey == null)
                sdkKey = Registry.CurrentUser.CreateSubKey(PATH);

            try
            {
                sdkKey.SetValue(GetAppId(), Encoding.UTF8.GetBytes(id), RegistryValueKind.Binary);
            }
            finally
            {
                sdkKey?.Dispose();
            }
        }
    }
}
