// A stand-in for the host framework's Soneta.Tools: the file storage, a folder "storage" beside
// the running program.
namespace Soneta.Tools
{
    public class FileStorageProvider
    {
        public static FileStorageProvider Global { get; } = new FileStorageProvider();

        private static string PathOf(string name) => Path.Combine(AppContext.BaseDirectory, "storage", name);

        public Stream GetStreamReader(string name) => File.OpenRead(PathOf(name));

        public Stream GetStreamWriter(string name, object options)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf(name)));
            return File.Create(PathOf(name));
        }
    }
}
