// Stand-in for the NiceIO library's NPath: a path value with the few file operations that the
// linker calls, written from how src/ uses it.
using System.IO;

namespace NiceIO
{
    public class NPath
    {
        readonly string _path;

        public NPath(string path)
        {
            _path = path;
        }

        public NPath MakeAbsolute() => new NPath(Path.GetFullPath(_path));

        public NPath Combine(string append) => new NPath(Path.Combine(_path, append));

        public void EnsureParentDirectoryExists()
        {
            var parent = Path.GetDirectoryName(Path.GetFullPath(_path));
            if (!string.IsNullOrEmpty(parent))
                Directory.CreateDirectory(parent);
        }

        public void DeleteIfExists()
        {
            if (File.Exists(_path))
                File.Delete(_path);
            else if (Directory.Exists(_path))
                Directory.Delete(_path, true);
        }

        public override string ToString() => _path;
    }

    public static class NPathExtensions
    {
        public static NPath ToNPath(this string path) => new NPath(path);
    }
}
