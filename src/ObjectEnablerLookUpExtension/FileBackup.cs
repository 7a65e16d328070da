/*
 * Keeps one copy of a file in a temporary folder so it can be copied back later. The constructor
 * records the source path, Create makes the copy, Restore writes it back over the source, and
 * Clean deletes it. Create must run first; Clean returns false and Restore fails until it has.
 */
namespace ObjectEnablerLookUpExtension
{
    using System;
    using System.IO;
    using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
    class FileBackup
    {
        string m_filePath = null;
        string m_backupFilePath = null;
        Engine m_engine = null;
        /// <summary>
        /// When the file is missing, the constructor returns early and leaves both the path and the
        /// engine null; IsValid reports that case.
        /// </summary>
        public FileBackup(string filePath,Engine _engine)
        {
            if(!File.Exists(filePath))
            {
                _engine.Log(LogLevel.Standard, string.Format("FileBackup()::File Not exists"));
                return;
            }
            m_engine = _engine;
            m_filePath = filePath;
        }
        public bool IsValid
        {
            get
            {
                return !string.IsNullOrEmpty(m_filePath);
            }
        }
        public string Create(string fileName)
        {
            string tempPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Bentley");
            if(!Directory.Exists(tempPath))
                Directory.CreateDirectory(tempPath);
            // Each call makes a new GUID-named .tmp file in a fixed subfolder of the user's temp
            // directory, creating the subfolder if it is absent. Only the newest path is kept.
            string backupFilePath = System.IO.Path.Combine(tempPath, Guid.NewGuid().ToString() + ".tmp");
            File.Copy(m_filePath, backupFilePath, true);
            m_engine.Log(LogLevel.Standard, string.Format("Create()::File Created at path {0}",backupFilePath));
            m_backupFilePath = backupFilePath;
            return m_backupFilePath;
        }

        public bool Clean()
        {
            // False means nothing was deleted: either no backup was ever created or its file is
            // already gone.
            if(string.IsNullOrEmpty(m_backupFilePath))
                return false;
            if(!File.Exists(m_backupFilePath))
                return false;
            File.Delete(m_backupFilePath);
            m_engine.Log(LogLevel.Standard, string.Format("Clean()::File Deleted from path {0}", m_backupFilePath));
            return true;
        }

        public bool Restore()
        {
            try
            {
                string directory = Path.GetDirectoryName(m_filePath);
                m_engine.Log(LogLevel.Standard, string.Format("Restore()::Copying file to the location {0}",directory));
    
                // The target folder is recreated if it was removed in the meantime, and the copy
                // overwrites any file already there.
                if(!Directory.Exists(directory))
                {
                    m_engine.Log(LogLevel.Standard, string.Format("Restore()::Creating directory {0}",directory));
                    Directory.CreateDirectory(directory);
                }
                File.Copy(m_backupFilePath, m_filePath, true);
                m_engine.Log(LogLevel.Standard, string.Format("Restore()::Copied file from the location {0}",m_backupFilePath));
                return true;
            }
            catch(Exception ex)
            {
                // Any copy failure is logged and returns false. This includes calling Restore
                // before Create, when the backup path is still null.
                m_engine.Log(LogLevel.Standard, string.Format("Restore()::Exception while copying files from  {0} to {1} \n {2}",m_backupFilePath,m_filePath, ex.Message));
                return false;
            }
        }
    }
}
