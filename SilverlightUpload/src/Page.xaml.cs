/*
 * Handles the RadUpload's events. On selection, the whole selection is dropped if its total size
 * exceeds MaxUploadSize, which App sets at startup; otherwise each file is passed to the page
 * script checkFileExistence and dropped when that returns false. Starting an upload hides the
 * Browse button, and finishing hides the uploader and calls the page's refresh script.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Telerik.Windows.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Browser;

namespace SilverlightUpload
{
    public partial class Page : UserControl
    {
        public Page()
        {
            InitializeComponent();
        }

        bool PerformUploading(RadUpload uploader, string fileName)
        {
            // Joins folder and name with a backslash, so C:\Up and a.txt give C:\Up\a.txt; the
            // script's boolean decides whether the file stays selected.
            fileName = string.Format(@"{0}\{1}", uploader.TargetPhysicalFolder, fileName);
            return (bool)HtmlPage.Window.Invoke("checkFileExistence", fileName);
        }

        Button GetBrowseButton(RadUpload uploader)
        {
            var buttons = uploader.ChildrenOfType<Button>();
            return buttons.Where(n => n.Name == "BrowseButton").Single();
        }

        private void RadUpload_FilesSelected(object sender, FilesSelectedEventArgs e)
        {
            var uploader = (RadUpload)sender;
            var fileListToRemove = new List<RadUploadSelectedFile>();
            long total = e.SelectedFiles.Sum(a => a.Size);
            if (total > uploader.MaxUploadSize)
            {
                // The limit is passed in megabytes: 10485760 bytes is passed as 10.
                HtmlPage.Window.Invoke("alertMaxSize", uploader.MaxUploadSize / (1024*1024));
                // Over the limit, every selected file is removed, not only the excess.
                fileListToRemove = e.SelectedFiles.ToList();
            }
            else
            {

                fileListToRemove = e.SelectedFiles
                                .Where(n => !PerformUploading(uploader, n.Name)).ToList();
            }

            // The files to remove are first copied into a list by ToList, because SelectedFiles is
            // modified inside this loop.
            foreach (var radUploadSelectedFile in fileListToRemove)
            {
                e.SelectedFiles.Remove(radUploadSelectedFile);
            }
        }

        private void RadUpload_UploadFinished(object sender, EventArgs e)
        {
            var uploader = (RadUpload)sender;
            uploader.Visibility = Visibility.Collapsed;
            HtmlPage.Window.Invoke("refresh");
        }

        private void RadUpload_UploadStarted(object sender, UploadStartedEventArgs e)
        {
            var uploader = (RadUpload)sender;
            var button = GetBrowseButton(uploader);
            button.Visibility = Visibility.Collapsed;
        }
    }
}
