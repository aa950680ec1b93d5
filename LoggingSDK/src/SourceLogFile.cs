namespace LoggingSDK
{
    /// <summary>
    /// SpecialFolder holds a folder name string, such as an Environment.SpecialFolder member name.
    /// GetSpecialFolder matches such names case-sensitively and maps unknown ones to Desktop.
    /// </summary>
    internal class SourceLogFile
    {
        /// <summary>
        /// 로그 폴더의 절대 경로( C: 부터 시작 )
        /// </summary>
        public string AbsolutePath { get; set; }
        /// <summary>
        /// 로그 폴더의 특수 폴더 (ex. LocalApplicationData, CommonApplicationData)
        /// </summary>
        public string SpecialFolder { get; set; }
        /// <summary>
        /// 로그 폴더의 상대 경로( SpecialFolder 부터 시작 )
        /// </summary>
        public string RelativePath { get; set; }
    }

    /// <summary>
    /// CopyTopFilesOnly true takes only the files directly in the folder; false takes the folder
    /// and all of its subfolders. SpecialFolder follows the same naming rule as SourceLogFile.
    /// </summary>
    internal class SourceLogFolder
    {
        /// <summary>
        /// 로그 폴더의 절대 경로( C: 부터 시작 )
        /// </summary>
        public string AbsolutePath { get; set; }
        /// <summary>
        /// 로그 폴더의 특수 폴더 (ex. LocalApplicationData, CommonApplicationData)
        /// </summary>
        public string SpecialFolder { get; set; }
        /// <summary>
        /// 로그 폴더의 상대 경로( SpecialFolder 부터 시작 )
        /// </summary>
        public string RelativePath { get; set; }
        /// <summary>
        /// SourceFolders 객체의 RelativePath에서 상대 경로의 폴더만 복사하는 옵션(true: 폴더만, false: 폴더 하위 폴더까지)
        /// </summary>
        public bool CopyTopFilesOnly { get; set; }
    }

}
