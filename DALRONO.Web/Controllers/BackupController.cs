/*
 * Serves the backup page and creates, restores, uploads and downloads backup packages through
 * IBackupRestoreService, reporting outcomes to the redirected Index page through TempData Success
 * or Error entries. Local backups live in a Backups folder under the application base directory,
 * created on demand by GetDefaultBackupFolder. Request paths for restore or download are accepted
 * only if IsInsideFolder places them under that folder and the file exists. Uploaded packages are
 * copied to a uniquely named temporary file, restored from there and then deleted.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using DALRONO.Core.Interfaces;
using DALRONO.Web.Models;
using System;
using System.IO;
using System.Threading.Tasks;

namespace DALRONO.Web.Controllers
{
    public class BackupController : Controller
    {
        private readonly IBackupRestoreService _backupService;
        private readonly ILocalizationService _loc;

        public BackupController(IBackupRestoreService backupService, ILocalizationService loc)
        {
            _backupService = backupService;
            _loc = loc;
        }

        /// <summary>
        /// Gets the centralized default local folder path: [AppDirectory]/Backups/
        /// </summary>
        private string GetDefaultBackupFolder()
        {
            // Built from the application base directory rather than the working directory, so the
            // location does not depend on where the process was started; the folder is created by
            // whichever call first finds it missing.
            string defaultFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Backups");
            if (!Directory.Exists(defaultFolder))
            {
                Directory.CreateDirectory(defaultFolder);
            }
            return defaultFolder;
        }

        /// <summary>
        /// Resolves both paths with Path.GetFullPath so segments such as '..' are collapsed before
        /// comparing, then requires the file path to start with the folder path plus a trailing
        /// separator; without that separator, a folder /app/Backups would also match
        /// /app/BackupsOld/x. Any exception from resolving a malformed path counts as outside.
        /// </summary>
        private static bool IsInsideFolder(string folder, string filePath)
        {
            try
            {
                string root = Path.GetFullPath(folder);
                if (!root.EndsWith(Path.DirectorySeparatorChar))
                {
                    root += Path.DirectorySeparatorChar;
                }
                string fullPath = Path.GetFullPath(filePath);
                return fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                return false;
            }
        }

        [HttpGet]
        public IActionResult Index()
        {
            string backupDir = GetDefaultBackupFolder();
            var viewModel = new BackupViewModel
            {
                BackupDirectory = backupDir,
                AvailableBackups = _backupService.GetAvailableBackups(backupDir)
            };
            return View(viewModel);
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> CreateBackup(string customPassword)
        {
            string backupDir = GetDefaultBackupFolder();
            var result = await _backupService.CreateBackupAsync(backupDir, customPassword, null);

            if (result.IsSuccess)
            {
                TempData["Success"] = result.Message;
            }
            else
            {
                TempData["Error"] = result.Message;
            }

            return RedirectToAction(nameof(Index));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> RestoreBackup(string backupFilePath, string customPassword)
        {
            // The checks short-circuit in order, so a path outside the backup folder is rejected
            // before File.Exists is ever called on it.
            if (string.IsNullOrWhiteSpace(backupFilePath)
                || !IsInsideFolder(GetDefaultBackupFolder(), backupFilePath)
                || !System.IO.File.Exists(backupFilePath))
            {
                TempData["Error"] = "Selected backup file does not exist or invalid path.";
                return RedirectToAction(nameof(Index));
            }

            var result = await _backupService.RestoreBackupAsync(backupFilePath, customPassword, null);

            if (result.IsSuccess)
            {
                TempData["Success"] = result.Message;
            }
            else
            {
                TempData["Error"] = result.Message;
            }

            return RedirectToAction(nameof(Index));
        }

        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> UploadAndRestore(IFormFile backupFile, string customPassword)
        {
            if (backupFile == null || backupFile.Length == 0)
            {
                TempData["Error"] = "Please select a valid .sbdbackup file to upload and restore.";
                return RedirectToAction(nameof(Index));
            }

            // Validate extension
            if (!backupFile.FileName.EndsWith(".sbdbackup", StringComparison.OrdinalIgnoreCase))
            {
                TempData["Error"] = "Invalid backup format. Only encrypted .sbdbackup packages are accepted.";
                return RedirectToAction(nameof(Index));
            }

            // Save to temp path
            string tempPath = Path.Combine(Path.GetTempPath(), $"Uploaded_{Guid.NewGuid():N}_{Path.GetFileName(backupFile.FileName)}");
            // The using block closes the stream before the restore reads the file and before the
            // delete below.
            using (var stream = new FileStream(tempPath, FileMode.Create))
            {
                await backupFile.CopyToAsync(stream);
            }

            var result = await _backupService.RestoreBackupAsync(tempPath, customPassword, null);

            // Clean up temp file regardless of success/failure
            try
            {
                // Cleanup runs whether the restore reported success or failure, and a failed
                // delete is swallowed so the result message is still shown.
                if (System.IO.File.Exists(tempPath))
                {
                    System.IO.File.Delete(tempPath);
                }
            }
            catch { /* ignore cleanup issues */ }

            if (result.IsSuccess)
            {
                TempData["Success"] = result.Message;
            }
            else
            {
                TempData["Error"] = result.Message;
            }

            return RedirectToAction(nameof(Index));
        }

        [HttpGet]
        public IActionResult DownloadBackup(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath)
                || !IsInsideFolder(GetDefaultBackupFolder(), filePath)
                || !System.IO.File.Exists(filePath))
            {
                return NotFound("Backup file not found.");
            }

            string fileName = Path.GetFileName(filePath);
            // The whole file is read into memory and sent with a generic binary content type under
            // its own file name.
            var fileBytes = System.IO.File.ReadAllBytes(filePath);
            return File(fileBytes, "application/octet-stream", fileName);
        }
    }
}
