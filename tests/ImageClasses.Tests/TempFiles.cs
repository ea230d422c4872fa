using System;
using System.IO;

namespace ImageClasses.Tests
{
    static class TempFiles
    {
        // the path of "name" in a new folder under the system's temp folder
        public static string TempBase(string name)
        {
            // A new GUID folder for each call keeps tests that reuse a name from sharing files.
            string dir = Path.Combine(Path.GetTempPath(), "ImageClassesTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, name);
        }
    }
}
