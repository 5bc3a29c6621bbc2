// Stand-in for the NCode.ReparsePoints package (not served here): a junction is made and read as a
// symbolic link to the folder, through libc.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace NCode.ReparsePoints
{
    public enum LinkType
    {
        Unknown,
        HardLink,
        Junction,
        Symbolic
    }

    public class ReparseLink
    {
        public LinkType Type { get; set; }
        public string Target { get; set; }
    }

    public interface IReparsePointProvider
    {
        ReparseLink GetLink(string path);
        void CreateLink(string path, string target, LinkType type);
    }

    public static class ReparsePointFactory
    {
        public static IReparsePointProvider Provider { get; } = new SymbolicLinkProvider();
    }

    class SymbolicLinkProvider : IReparsePointProvider
    {
        [DllImport("libc", SetLastError = true)]
        static extern int symlink(string target, string linkPath);

        [DllImport("libc", SetLastError = true)]
        static extern long readlink(string path, byte[] buffer, long size);

        public ReparseLink GetLink(string path)
        {
            var buffer = new byte[4096];
            var length = readlink(path, buffer, buffer.Length);
            if (length >= 0)
            {
                return new ReparseLink { Type = LinkType.Junction, Target = Encoding.UTF8.GetString(buffer, 0, (int)length) };
            }
            return new ReparseLink { Type = File.Exists(path) ? LinkType.HardLink : LinkType.Unknown };
        }

        public void CreateLink(string path, string target, LinkType type)
        {
            // The type argument is ignored and every call makes a symbolic link, whereas the NCode
            // package makes the junction, hard link or symbolic link asked for.
            if (symlink(target, path) != 0)
            {
                throw new IOException($"Unable to link {path} to {target} (errno {Marshal.GetLastWin32Error()})");
            }
        }
    }
}
