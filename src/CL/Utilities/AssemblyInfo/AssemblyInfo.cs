using System.Diagnostics;

namespace CL.Utilities.AssemblyInfo
{
    public class AssemblyInfo
    {
        private FileVersionInfo _fileVersionInfo = null;

        public AssemblyInfo(string path)
        {
            _fileVersionInfo = FileVersionInfo.GetVersionInfo(path);
        }

        public string AssemblyTitle
        {
            get
            {
                return _fileVersionInfo.FileDescription;
            }
        }

        public string AssemblyVersion
        {
            get
            {
                return _fileVersionInfo.FileVersion;
            }
        }

        public string AssemblyDescription
        {
            get
            {
                return _fileVersionInfo.Comments;
            }
        }

        public string AssemblyProduct
        {
            get
            {
                return _fileVersionInfo.ProductName;
            }
        }

        public string AssemblyCopyright
        {
            get
            {
                return _fileVersionInfo.LegalCopyright;
            }
        }

        public string AssemblyCompany
        {
            get
            {
                return _fileVersionInfo.CompanyName;
            }
        }
    }
}
