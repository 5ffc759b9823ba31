using System;
using System.Collections;
using System.IO;

namespace MegaDownloader
{
    /// <summary>
    /// Arguments must be file path strings; the earlier creation time sorts first.
    /// </summary>
    class FileComparer : IComparer
    {
        public enum CompareBy { CreationTime }

        public FileComparer(CompareBy compareBy)
        {
        }

        public int Compare(object x, object y)
        {
            return DateTime.Compare(File.GetCreationTime((string)x), File.GetCreationTime((string)y));
        }
    }
}
