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

        /// <summary>The folder the file is in.</summary>
        public DirectoryPath Parent => new(System.IO.Path.GetDirectoryName(Path)!);

        public string GetFileName() => System.IO.Path.GetFileName(Path);

        public string GetPath() => Path;

        /// <summary>Copies the file into <paramref name="directory" /> (under <paramref name="newName" /> if given).</summary>
        public FilePath CopyTo(DirectoryPath directory, bool overwrite = false, string? newName = null)
        {
            var target = new FilePath(System.IO.Path.Combine(directory.Path, newName ?? GetFileName()));
            File.Copy(Path, target.Path, overwrite);
            return target;
        }

        /// <summary>Moves the file into <paramref name="directory" /> (under <paramref name="newName" /> if given).</summary>
        public FilePath MoveTo(DirectoryPath directory, string? newName = null)
        {
            var target = new FilePath(System.IO.Path.Combine(directory.Path, newName ?? GetFileName()));
            File.Move(Path, target.Path);
            return target;
        }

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

        /// <summary>The path of <paramref name="name" /> in this folder.</summary>
        public FilePath Join(string name) => new(System.IO.Path.Combine(Path, name));

        public override string ToString() => Path;

        /// <summary>A path for a new file in this folder (the file itself is not created).</summary>
        public FilePath GetFile() => new(System.IO.Path.Combine(Path, System.IO.Path.GetRandomFileName()));

        public void Dispose()
        {
            if (Directory.Exists(Path))
                Directory.Delete(Path, true);
        }
    }

    /// <summary>The operating system's services the maker's code reaches through one instance (the file system).</summary>
    public sealed class OSInterface
    {
        public static OSInterface Instance { get; } = new();

        public FileSystemInterface FileSystem { get; } = new();
    }

    public sealed class FileSystemInterface
    {
        /// <summary>A new temporary folder (null when none can be made).</summary>
        public TempDirectory? NewTempDirectory()
        {
            try
            {
                return TempDirectory.Create();
            }
            catch (IOException)
            {
                return null;
            }
        }
    }
}
