using System;
using System.IO;

namespace draveza.toolkit.dravezaLauncher
{
    /// <summary>
    /// Manages two marker files directly under the root given to the constructor: ".reboot" asks
    /// for a restart and ".rebooted" confirms one.
    /// </summary>
    public class ApplicationReboot : IApplicationReboot
    {
        private readonly string _dravezaRoot;
        private static readonly string FileName = ".reboot";
        private static readonly string RebootedFileName = ".rebooted";
        
        public ApplicationReboot(string dravezaRoot)
        {
            _dravezaRoot = dravezaRoot;
        }

        /// <summary>
        /// Verify if .reboot file exists in data folder
        /// </summary>
        public bool Exists()
        {
            string pathFile = GetFilePath();

            return File.Exists(pathFile);
        }

        /// <summary>
        /// Verify if .rebooted file exists in data folder
        /// </summary>
        public bool RebootedExist()
        {
            string pathFile = GetRebootedFilePath();

            return File.Exists(pathFile);
        }
        
        /// <summary>
        /// Create the reboot file
        /// </summary>
        public bool Create()
        {
            // The default content is a newline, so the request file is never written empty.
            return Create(Environment.NewLine);
        }
        
        /// <summary>
        /// Write in the .reboot file to ask the shutdown
        /// </summary>
        public bool Create(string requesterId)
        {
            try
            {
                // An existing request is left as it is, so the first requester's id is kept. This
                // still returns true.
                if (!Exists())
                {
                    File.WriteAllText(GetFilePath(), requesterId);
                }

                return true;
            }
            catch (Exception)
            {
                // Any I/O error becomes false instead of an exception.
                return false;
            }
        }

        /// <summary>
        /// Check if a .rebooted file was created, and read its content.
        /// </summary>
        public bool IsRebooted(out string requesterId)
        {
            // Stays null when the confirmation file is missing or cannot be read.
            requesterId = default;
            
            if (RebootedExist())
            {
                try
                {
                    requesterId = File.ReadAllText(GetRebootedFilePath());
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Remove the reboot file
        /// </summary>
        public bool Remove()
        {
            try
            {
                // Removing a file that is not there counts as success.
                if (Exists())
                {
                    File.Delete(GetFilePath());
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Remove the rebooted file.
        /// </summary>
        public bool RemoveRebooted()
        {
            try
            {
                if (RebootedExist())
                {
                    File.Delete(GetRebootedFilePath());
                }

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Return the reboot file path.
        /// </summary>
        public string GetFilePath()
        {
            return System.IO.Path.Combine(_dravezaRoot, FileName);
        }
        
        /// <summary>
        /// Return the rebooted file path.
        /// </summary>
        public string GetRebootedFilePath()
        {
            return System.IO.Path.Combine(_dravezaRoot, RebootedFileName);
        }
    }
}
