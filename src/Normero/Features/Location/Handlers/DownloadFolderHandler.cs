/*
 * Keeps one export folder per Rhino document and serves it to request/response handlers that read
 * it, offer a default, let the user pick it, and write base64 image data under it. The folder is
 * kept as a document string under DocStringKey and, after a successful pick, also in the static
 * _chosenFolder for the running process. GetInitialDirectory supplies the fallback order used by
 * the default-path handler, by the dialog's start folder and by the save check.
 * HandleSaveImageFileAsync accepts a path only when IsWithinDownloadFolder finds it under the
 * stored, chosen or fallback folder. Errors caught inside the handlers come back through Success
 * and Error instead of being thrown.
 */
using System;
using System.Threading.Tasks;
using Normero.Core.Infrastructure.Services;
using Rhino;
using Rhino.UI;
using Eto.Forms;

namespace Normero.Features.Location.Handlers
{
    /// <summary>
    /// Download folder handler (view + export folder for render export).
    /// Asks for this folder once per Rhino document; stored in document strings.
    /// </summary>
    public static class DownloadFolderHandler
    {
        /// <summary>
        /// Each open document keeps its own value under this key in its document strings.
        /// </summary>
        private const string DocStringKey = "Normero.DownloadFolder";

        /// <summary>
        /// Last folder picked in the dialog during this session, shared by all documents, so
        /// IsWithinDownloadFolder still accepts it after the active document changes; null until
        /// the first successful pick.
        /// </summary>
        private static string _chosenFolder;

        /// <summary>
        /// Request to get download folder.
        /// </summary>
        public class GetDownloadFolderRequest { }

        /// <summary>
        /// Response with download folder path.
        /// </summary>
        public class GetDownloadFolderResponse
        {
            public bool Success { get; set; }
            public string Error { get; set; }
            /// <summary>
            /// Null, with Success still true, when there is no active document, the stored value is
            /// blank or it could not be read.
            /// </summary>
            public string Path { get; set; }
        }

        /// <summary>
        /// Request to get default download path (e.g. for new document).
        /// </summary>
        public class GetDefaultDownloadPathRequest { }

        /// <summary>
        /// Response with default download path.
        /// </summary>
        public class GetDefaultDownloadPathResponse
        {
            public bool Success { get; set; }
            public string Error { get; set; }
            public string Path { get; set; }
        }

        /// <summary>
        /// Request to choose download folder.
        /// </summary>
        public class ChooseDownloadFolderRequest { }

        /// <summary>
        /// Response with chosen download folder.
        /// </summary>
        public class ChooseDownloadFolderResponse
        {
            public bool Success { get; set; }
            public string Error { get; set; }
            /// <summary>
            /// Null with Success true when the user cancels; Success is false only when showing the
            /// dialog threw.
            /// </summary>
            public string Path { get; set; }
        }

        /// <summary>
        /// Request to save an image (base64 data) to a file path.
        /// </summary>
        public class SaveImageFileRequest
        {
            /// <summary>
            /// Defaults to empty so a request without these fields fails the blank checks in
            /// HandleSaveImageFileAsync instead of throwing.
            /// </summary>
            public string Path { get; set; } = string.Empty;
            public string Base64Data { get; set; } = string.Empty;
        }

        /// <summary>
        /// Response after saving image file.
        /// </summary>
        public class SaveImageFileResponse
        {
            public bool Success { get; set; }
            public string Error { get; set; }
        }

        /// <summary>
        /// Get download folder stored in the active document.
        /// </summary>
        public static Task<GetDownloadFolderResponse> HandleGetDownloadFolderAsync(GetDownloadFolderRequest request)
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                string path = null;
                if (doc != null)
                {
                    try
                    {
                        // A blank stored value is treated the same as no value.
                        path = doc.Strings.GetValue(DocStringKey);
                        if (string.IsNullOrWhiteSpace(path))
                            path = null;
                    }
                    catch (Exception ex)
                    {
                        // A read failure is only logged as a warning; the response still reports
                        // success with a null path.
                        PanelLogger.LogWarn("DownloadFolderHandler: Could not read document string: " + ex.Message);
                    }
                }

                return Task.FromResult(new GetDownloadFolderResponse
                {
                    Success = true,
                    Path = path
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError("DownloadFolderHandler: Error getting download folder: " + ex.Message);
                return Task.FromResult(new GetDownloadFolderResponse
                {
                    Success = false,
                    Error = ex.Message,
                    Path = null
                });
            }
        }

        /// <summary>
        /// Show folder dialog on UI thread and save chosen path to document.
        /// </summary>
        public static Task<ChooseDownloadFolderResponse> HandleChooseDownloadFolderAsync(ChooseDownloadFolderRequest request)
        {
            // The task completes only when ShowChooseFolderDialog calls TrySetResult, so a caller
            // awaiting it waits until the dialog is closed.
            var tcs = new TaskCompletionSource<ChooseDownloadFolderResponse>();
            // The dialog has to be shown on Rhino's UI thread; from another thread the call is
            // queued there and this method returns the pending task at once.
            if (RhinoApp.InvokeRequired)
            {
                RhinoApp.InvokeOnUiThread((Action)(() => ShowChooseFolderDialog(tcs)));
            }
            else
            {
                ShowChooseFolderDialog(tcs);
            }
            return tcs.Task;
        }

        /// <summary>
        /// Tries in order: the document's stored folder if it still exists on disk, then the
        /// Downloads folder in the user profile, then the profile itself, then the process current
        /// directory. A stored folder that has since been deleted is skipped, so the Downloads
        /// folder is returned instead.
        /// </summary>
        private static string GetInitialDirectory()
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                if (doc != null)
                {
                    var stored = doc.Strings.GetValue(DocStringKey);
                    if (!string.IsNullOrWhiteSpace(stored) && System.IO.Directory.Exists(stored))
                        return stored;
                }
            }
            catch { /* no doc or no stored value */ }

            try
            {
                var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                var downloads = System.IO.Path.Combine(userProfile, "Downloads");
                if (System.IO.Directory.Exists(downloads))
                    return downloads;
                if (System.IO.Directory.Exists(userProfile))
                    return userProfile;
            }
            catch { /* fallback */ }

            return Environment.CurrentDirectory ?? "";
        }

        /// <summary>
        /// Get default download path (Downloads folder or current directory).
        /// </summary>
        public static Task<GetDefaultDownloadPathResponse> HandleGetDefaultDownloadPathAsync(GetDefaultDownloadPathRequest request)
        {
            // Because GetInitialDirectory checks the stored document folder first, this returns
            // that folder while it exists, not only the Downloads fallback; a blank result becomes
            // null.
            try
            {
                string path = GetInitialDirectory();
                return Task.FromResult(new GetDefaultDownloadPathResponse
                {
                    Success = true,
                    Path = string.IsNullOrWhiteSpace(path) ? null : path
                });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError("DownloadFolderHandler: Error getting default download path: " + ex.Message);
                return Task.FromResult(new GetDefaultDownloadPathResponse
                {
                    Success = false,
                    Error = ex.Message,
                    Path = null
                });
            }
        }

        /// <summary>
        /// Save base64 image data to a file path.
        /// </summary>
        public static Task<SaveImageFileResponse> HandleSaveImageFileAsync(SaveImageFileRequest request)
        {
            try
            {
                // Checks run in this order: required fields, containment in an allowed folder,
                // directory creation, base64 decoding, then the write; the first step that fails
                // returns its own message.
                if (string.IsNullOrWhiteSpace(request.Path))
                {
                    return Task.FromResult(new SaveImageFileResponse { Success = false, Error = "Path is required." });
                }
                if (string.IsNullOrWhiteSpace(request.Base64Data))
                {
                    return Task.FromResult(new SaveImageFileResponse { Success = false, Error = "Base64Data is required." });
                }

                // The path is made absolute first so relative parts such as '..' are resolved
                // before the containment check compares prefixes.
                var fullPath = System.IO.Path.GetFullPath(request.Path);
                if (!IsWithinDownloadFolder(fullPath))
                {
                    return Task.FromResult(new SaveImageFileResponse { Success = false, Error = "Path must be inside the download folder." });
                }

                var dir = System.IO.Path.GetDirectoryName(fullPath);
                // Missing parent folders are created before the data is decoded, so invalid base64
                // can still leave a new empty directory behind.
                if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(dir);
                    }
                    catch (Exception ex)
                    {
                        return Task.FromResult(new SaveImageFileResponse { Success = false, Error = ex.Message });
                    }
                }

                byte[] bytes;
                try
                {
                    bytes = Convert.FromBase64String(request.Base64Data);
                }
                catch (Exception ex)
                {
                    return Task.FromResult(new SaveImageFileResponse { Success = false, Error = "Invalid base64: " + ex.Message });
                }

                // Overwrites any existing file at the same path.
                System.IO.File.WriteAllBytes(fullPath, bytes);
                PanelLogger.LogInfo("DownloadFolderHandler: Saved image to " + request.Path);
                return Task.FromResult(new SaveImageFileResponse { Success = true });
            }
            catch (Exception ex)
            {
                PanelLogger.LogError("DownloadFolderHandler: Error saving image: " + ex.Message);
                return Task.FromResult(new SaveImageFileResponse { Success = false, Error = ex.Message });
            }
        }

        /// <summary>
        /// True when fullPath starts with any of three bases: the active document's stored folder,
        /// the session's _chosenFolder, or GetInitialDirectory's result. Blank bases are skipped,
        /// and a failed document read leaves stored null.
        /// </summary>
        private static bool IsWithinDownloadFolder(string fullPath)
        {
            string stored = null;
            try { stored = RhinoDoc.ActiveDoc?.Strings.GetValue(DocStringKey); } catch { /* no doc or no stored value */ }

            foreach (var folder in new[] { stored, _chosenFolder, GetInitialDirectory() })
            {
                if (string.IsNullOrWhiteSpace(folder))
                    continue;
                var baseFull = System.IO.Path.GetFullPath(folder);
                // A trailing separator is added so a sibling folder with the same prefix does not
                // match: with base C:\Exports, the path C:\Exports2\a.png fails because the prefix
                // compared is C:\Exports\.
                if (!System.IO.Path.EndsInDirectorySeparator(baseFull))
                    baseFull += System.IO.Path.DirectorySeparatorChar;
                // Case is ignored, so C:\exports\a.png matches a base of C:\Exports\.
                if (fullPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        private static void ShowChooseFolderDialog(TaskCompletionSource<ChooseDownloadFolderResponse> tcs)
        {
            try
            {
                var doc = RhinoDoc.ActiveDoc;
                // Without an active document the dialog is shown with no owner window.
                Window parent = doc != null ? RhinoEtoApp.MainWindowForDocument(doc) : null;

                using (var dialog = new SelectFolderDialog())
                {
                    dialog.Title = "Choose download folder";
                    dialog.Directory = GetInitialDirectory();

                    var result = parent != null ? dialog.ShowDialog(parent) : dialog.ShowDialog((Window)null);
                    // A blank directory after OK is handled the same as a cancel.
                    if (result == DialogResult.Ok && !string.IsNullOrWhiteSpace(dialog.Directory))
                    {
                        var selectedPath = dialog.Directory;
                        // Set before the document write so the session value exists even if saving
                        // to the document fails.
                        _chosenFolder = selectedPath;

                        if (doc != null)
                        {
                            try
                            {
                                // A failure here is only logged; the response still reports the
                                // selected path as a success.
                                doc.Strings.SetString(DocStringKey, selectedPath);
                                PanelLogger.LogInfo("DownloadFolderHandler: Saved download folder to document: " + selectedPath);
                            }
                            catch (Exception ex)
                            {
                                PanelLogger.LogWarn("DownloadFolderHandler: Could not save to document: " + ex.Message);
                            }
                        }

                        // TrySetResult leaves an already completed task as it is instead of
                        // throwing.
                        tcs.TrySetResult(new ChooseDownloadFolderResponse
                        {
                            Success = true,
                            Path = selectedPath
                        });
                    }
                    else
                    {
                        tcs.TrySetResult(new ChooseDownloadFolderResponse
                        {
                            Success = true,
                            Path = null
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                PanelLogger.LogError("DownloadFolderHandler: Error showing folder dialog: " + ex.Message);
                tcs.TrySetResult(new ChooseDownloadFolderResponse
                {
                    Success = false,
                    Error = ex.Message,
                    Path = null
                });
            }
        }
    }
}
