using System.IO;

namespace Connex.Tests
{
    public static partial class App
    {
        /// <summary>local.txt beside the exe: Local mode, firmware from a file.</summary>
        static partial void Prepare(string baseDir)
        {
            File.WriteAllText(Path.Combine(baseDir, "local.txt"), string.Empty);
        }
    }
}
