// Stand-in for the maker's file-system helpers (DorneBex.Core.IO): typed file and folder paths and a temporary
// folder that is deleted with its contents when disposed. The socket interfaces of this namespace are
// SELVEREN.Common.Core.IO's.
using System.IO;

namespace DorneBex.Core.IO
{
    public sealed class FilePath
    {
        public FilePath(string path) => Path = System.IO.Path.GetFullPath(path);

        public string Path { get; }

        public bool Exists => File.Exists(Path);

        public static implicit operator string(FilePath path) => path.Path;

        public static implicit operator FilePath(string path) => new(path);

        public override string ToString() => Path;
    }

    public sealed class DirectoryPath
    {
        public DirectoryPath(string path) => Path = System.IO.Path.GetFullPath(path);

        public string Path { get; }

        public bool Exists => Directory.Exists(Path);

        public DirectoryPath Combine(string name) => new(System.IO.Path.Combine(Path, name));

        public FilePath CombineWithFilePath(string fileName) => new(System.IO.Path.Combine(Path, fileName));

        /// <summary>Creates the folder when it does not exist yet.</summary>
        public DirectoryPath Touch()
        {
            Directory.CreateDirectory(Path);
            return this;
        }

        public static explicit operator string(DirectoryPath path) => path.Path;

        public static implicit operator DirectoryPath(string path) => new(path);

        public override string ToString() => Path;
    }

    /// <summary>A new folder under the system's temporary folder; disposing it deletes it with its contents.</summary>
    public sealed class TempDirectory : IDisposable
    {
        private TempDirectory(string path)
        {
            Path = path;
            Directory.CreateDirectory(path);
        }

        public string Path { get; }

        public static TempDirectory Create() => new(System.IO.Path.Combine(System.IO.Path.GetTempPath(), System.IO.Path.GetRandomFileName()));

        /// <summary>A path for a new file in this folder (the file itself is not created).</summary>
        public FilePath GetFile() => new(System.IO.Path.Combine(Path, System.IO.Path.GetRandomFileName()));

        public void Dispose()
        {
            if (Directory.Exists(Path))
                Directory.Delete(Path, true);
        }
    }
}
