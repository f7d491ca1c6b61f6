/*
 * Starts the upload application: it makes the Page the root visual and configures its RadUpload
 * from the host's init parameters path, url and maxsize. Outside a debugger, unhandled exceptions
 * are marked handled and then raised as a JavaScript error in the hosting page.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Telerik.Windows.Controls;
using System.Linq;
using System.Windows.Browser;

namespace SilverlightUpload
{
    public partial class App : Application
    {

        public App()
        {
            this.Startup += this.Application_Startup;
            this.Exit += this.Application_Exit;
            this.UnhandledException += this.Application_UnhandledException;
            this.InitializeComponent();
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            Page rootVisual = new Page();
            RootVisual = rootVisual;
            StackPanel container = rootVisual.LayoutRoot;
            // Single throws unless the page layout holds exactly one RadUpload.
            var uploader = container.ChildrenOfType<RadUpload>().Single();
            uploader.TargetPhysicalFolder = e.InitParams["path"];
            uploader.UploadServiceUrl = e.InitParams["url"];
            // maxsize is given in megabytes, so "10" becomes 10 * 1024 * 1024 = 10485760 bytes; a
            // missing key or a non-numeric value throws here.
            uploader.MaxUploadSize = int.Parse(e.InitParams["maxsize"]) * 1024 * 1024;
        }

        private void Application_Exit(object sender, EventArgs e) { }

        private void Application_UnhandledException(object sender, ApplicationUnhandledExceptionEventArgs e)
        {
            // With a debugger attached, the exception is left unhandled so the debugger can break
            // on it.
            if (!Debugger.IsAttached)
            {
                e.Handled = true;
                Deployment.Current.Dispatcher.BeginInvoke(
                    delegate { ReportErrorToDOM(e); });
            }
        }

        private void ReportErrorToDOM(ApplicationUnhandledExceptionEventArgs e)
        {
            try
            {
                var errorMsg = e.ExceptionObject.Message + e.ExceptionObject.StackTrace;
                // Double quotes and CRLF pairs are rewritten so the text fits inside the
                // double-quoted JavaScript string built below.
                errorMsg = errorMsg.Replace('"', '\'').Replace("\r\n", @"\n");

                HtmlPage.Window.Eval("throw new Error(\"Unhandled Error in Silverlight 2 Application " + errorMsg + "\");");
            }
            catch (Exception)
            {
            }
        }
    }
}
