/*
 * Describes one named group of log sources, folders and single files, each located by a
 * SpecialFolder name plus a relative path.
 */
using System.Collections.Generic;

namespace LoggingSDK
{
    internal class OtherLog
    {
        public List<SourceLogFolder> SourceFolders { get; set; }
        public List<SourceLogFile> SourceFiles { get; set; }
        public string RelativePath { get; set; } = string.Empty;
    }
}
