/*
 * Defines an enum with three values that select a part of a name.
 */
using System.IO;
using System.Windows.Forms;

namespace MegaDownloader
{
    /// <summary>
    /// With no explicit values, Name, Extension and File are 0, 1 and 2.
    /// </summary>
    public enum NamePart { Name, Extension, File };
}
