// Stand-in for the outside ZipStorer library (not served by NuGet here): only the members the
// installer calls, handing the work to the framework's System.IO.Compression.ZipArchive.
using System.Collections.Generic;

namespace System.IO.Compression
{
    public class ZipStorer : IDisposable
    {
        private readonly ZipArchive _archive;

        private ZipStorer(ZipArchive archive)
        {
            _archive = archive;
        }

        public static ZipStorer Open(Stream stream, FileAccess access, bool leaveOpen)
        {
            var mode = access == FileAccess.Read ? ZipArchiveMode.Read : ZipArchiveMode.Update;
            return new ZipStorer(new ZipArchive(stream, mode, leaveOpen));
        }

        public List<ZipFileEntry> ReadCentralDir()
        {
            var entries = new List<ZipFileEntry>();
            foreach (var entry in _archive.Entries)
            {
                entries.Add(new ZipFileEntry(entry));
            }
            return entries;
        }

        public bool ExtractFile(ZipFileEntry entry, Stream target)
        {
            using (var source = entry.Entry.Open())
            {
                source.CopyTo(target);
            }
            return true;
        }

        /// <summary>
        /// Creates the file's folder when it is missing, and overwrites an existing file.
        /// </summary>
        public bool ExtractFile(ZipFileEntry entry, string filename)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filename));
            using (var target = File.Create(filename))
            {
                return ExtractFile(entry, target);
            }
        }

        public void Dispose()
        {
            _archive.Dispose();
        }

        public class ZipFileEntry
        {
            internal ZipArchiveEntry Entry { get; }

            public string FilenameInZip => Entry.FullName;

            internal ZipFileEntry(ZipArchiveEntry entry)
            {
                Entry = entry;
            }
        }
    }
}
