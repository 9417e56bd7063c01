// Stand-in for Windows: compiled into the worker only when not on Windows, since Mono throws
// PlatformNotSupportedException for Directory.GetAccessControl. It gives the members the
// worker calls; the owner comes from stat(), root standing for BUILTIN\Administrators
// (S-1-5-32-544) and any other user for S-1-22-1-<uid>. The rest is the framework's
// DirectoryInfo.
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;

namespace System.IO
{
    internal static class Directory
    {
        public static DirectoryInfo CreateDirectory(string path)
        {
            var dir = new DirectoryInfo(path);
            dir.Create();
            return dir;
        }

        public static DirectorySecurity GetAccessControl(string path, AccessControlSections sections)
        {
            long uid = new Mono.Unix.UnixDirectoryInfo(path).OwnerUserId;
            var security = new DirectorySecurity();
            security.SetOwner(new SecurityIdentifier(uid == 0 ? "S-1-5-32-544" : "S-1-22-1-" + uid));
            return security;
        }

        public static string[] GetFileSystemEntries(string path)
        {
            return new DirectoryInfo(path).GetFileSystemInfos().Select(e => e.FullName).ToArray();
        }

        public static string[] GetDirectories(string path)
        {
            return new DirectoryInfo(path).GetDirectories().Select(e => e.FullName).ToArray();
        }

        public static void Delete(string path, bool recursive) { new DirectoryInfo(path).Delete(recursive); }

        public static bool Exists(string path) { return new DirectoryInfo(path).Exists; }
    }
}
