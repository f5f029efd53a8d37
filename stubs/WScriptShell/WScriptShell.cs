// Stand-in for the Windows Script Host shell object (COM "WScript.Shell"), which these machines
// lack: CreateShortcut and the shortcut's properties and Save. A shortcut file here is a small
// text file with the target, arguments and working directory, written where the caller asks; it
// is not a Windows .lnk binary.
using System.Runtime.InteropServices;

namespace WScriptShellStandIn
{
    [ComVisible(true)]
    [ProgId("WScript.Shell")]
    public class Shell
    {
        public Shortcut CreateShortcut(string path) => new(path);
    }

    public class Shortcut
    {
        internal Shortcut(string path) => FullName = path;

        public string FullName { get; }
        public string TargetPath { get; set; } = string.Empty;
        public string Arguments { get; set; } = string.Empty;
        public string WorkingDirectory { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;

        public void Save() =>
            File.WriteAllText(FullName, $"[Shortcut]\nTargetPath={TargetPath}\nArguments={Arguments}\nWorkingDirectory={WorkingDirectory}\nDescription={Description}\n");
    }
}
