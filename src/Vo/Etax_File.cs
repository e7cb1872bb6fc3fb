/*
 * Holds one file entry of the server's list as text. XmlValueReader fills it by matching each
 * property name, case included, to a child element of a BjETax_File node, so renaming a property
 * stops that field from being read.
 */
namespace EftUpdateAgent.Vo
{
    /// <summary>
    /// 服务器文件信息（BjETax_File 节点）
    /// </summary>
    public class Etax_File
    {
        #region Private Variables

        private string _fileName;
        private string _fileVersion;
        private string _fileUri;
        private string _fileMd5code;

        #endregion

        #region Public Properties

        public string File_name
        {
            get { return _fileName; }
            set { _fileName = value; }
        }

        public string File_version
        {
            get { return _fileVersion; }
            set { _fileVersion = value; }
        }

        public string File_uri
        {
            get { return _fileUri; }
            set { _fileUri = value; }
        }

        public string File_md5code
        {
            get { return _fileMd5code; }
            set { _fileMd5code = value; }
        }

        #endregion
    }
}
