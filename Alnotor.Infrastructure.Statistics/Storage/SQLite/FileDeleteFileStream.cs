using System.IO;

namespace Alnotor.Infrastructure.Statistics.Storage.SQLite
{
    /// <summary>
    /// A FileStream that deletes its file when it is disposed.
    /// </summary>
    public class FileDeleteFileStream : FileStream
    {
        public FileDeleteFileStream(string path, FileMode mode) : base(path, mode)
        {
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (File.Exists(Name))
            {
                File.Delete(Name);
            }
        }
    }
}
