/*
 * Each call reads the entry assembly afresh, so the version strings and file name come from the
 * launched executable rather than from this library, and nothing is cached between calls.
 */
using System;
using System.IO;
using System.Reflection;
using Shared;

namespace Connex
{
    /// <summary>
    /// Desktop host services: versions from the entry assembly, its file name, a writable uid path
    /// and the operating mode.
    /// </summary>
    public class DesktopSpecific : IPlatformSpecific
    {
        private static Version Version
        {
            get { return Assembly.GetEntryAssembly().GetName().Version; }
        }

        public string GetFullVersionNumber()
        {
            return Version.ToString();
        }

        public string GetShortVersionNumber()
        {
            return string.Format("{0}.{1}.{2}", Version.Major, Version.Minor, Version.Build);
        }

        public string GetAppFileName()
        {
            return Path.GetFileName(Assembly.GetEntryAssembly().Location);
        }

        public string GetConnexUidPath()
        {
            var folder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // CreateDirectory does nothing when the folder already exists, so the returned path
            // always lies in an existing folder; the uid file itself is not created here.
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "connex.uid");
        }

        public OperationModeEnum GetOperationMode()
        {
            return OperationMode.Get();
        }

        public string ClientOS
        {
            // This is the name of the PlatformID value, such as "Win32NT" or "Unix".
            get { return Environment.OSVersion.Platform.ToString(); }
        }
    }
}
