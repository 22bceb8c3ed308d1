/*
 * Holds one exported dump file's name and expected byte size, which are written as filename and
 * filesize attributes and checked against the file on disk.
 */
using System;

namespace Talrelor.Deployment.Core.Models
{
    public class ExportFile
    {
        private String m_fileName;
        private ulong m_fileSize;

        public String FileName
        {
            get { return m_fileName; }
            set { m_fileName = value; }
        }

        public ulong FileSize
        {
            get { return m_fileSize;  }
            set { m_fileSize = value; }
        }
    }
}
