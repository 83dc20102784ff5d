// Stand-in for Windows Script Host's WshShell COM class (IWshRuntimeLibrary): CreateShortcut
// returns a shortcut implementing the first commit's IWshShortcut, and Save writes the shortcut
// file as plain text lines with its target and description, not in Windows' binary .lnk format.
using System.IO;

namespace IWshRuntimeLibrary
{
    public class WshShell
    {
        public object CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }

        private class WshShortcut : IWshShortcut
        {
            public WshShortcut(string fullName)
            {
                FullName = fullName;
            }

            public string FullName { get; }

            public string Description { get; set; }

            public string TargetPath { get; set; }

            public void Save()
            {
                File.WriteAllLines(FullName, new[] { "TargetPath=" + TargetPath, "Description=" + Description });
            }
        }
    }
}
