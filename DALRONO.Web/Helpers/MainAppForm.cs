/*
 * Hosts the web app in a desktop window built on a WebView2 browser control, with a browser
 * fallback if that control cannot start. The constructor only sets up the window and adds the
 * control; the browser engine starts later, in OnLoad, which creates it, wires the context-menu,
 * download and new-window handlers, then opens the start URL. Downloads go through a Save dialog,
 * and image data URIs opened as new windows show in a modal preview form. If setup throws, the
 * user is told, the start URL goes to DesktopLauncher.OpenBrowser and this window closes.
 */
using System;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;

namespace DALRONO.Web.Helpers
{
    public class MainAppForm : Form
    {
        private readonly WebView2 _webView;
        /// <summary>
        /// Used both for the first page load and for the fallback when the browser engine fails to
        /// start.
        /// </summary>
        private readonly string _startUrl;

        public MainAppForm(string startUrl, string? webRoot = null)
        {
            _startUrl = startUrl;
            Text = "Hotel & Dharamshala Management System";
            Width = 1400;
            Height = 880;
            MinimumSize = new Size(1100, 720);
            StartPosition = FormStartPosition.CenterScreen;
            // The form opens maximized, so the 1400x880 size only applies once the user restores
            // the window.
            WindowState = FormWindowState.Maximized;

            if (!string.IsNullOrEmpty(webRoot))
            {
                var iconPath = Path.Combine(webRoot, "favicon.ico");
                if (File.Exists(iconPath))
                {
                    // A missing or unreadable icon is skipped, so the form keeps its default icon.
                    try { Icon = new Icon(iconPath); } catch { }
                }
            }

            _webView = new WebView2();
            _webView.Dock = DockStyle.Fill;
            Controls.Add(_webView);
        }

        protected override async void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Runs after base.OnLoad, once the window exists, because the engine needs a live
            // control handle; any error is caught inside InitializeWebViewAsync.
            await InitializeWebViewAsync();
        }

        private async Task InitializeWebViewAsync()
        {
            try
            {
                var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                // Keeps cookies and cache in a fixed folder under the user's local app data, so
                // they last between runs; CreateDirectory does nothing if the folder exists.
                var userDataFolder = Path.Combine(localAppData, "DALRONO_Dharamshala", "WebView2Data");
                Directory.CreateDirectory(userDataFolder);

                // A null browser folder selects the installed WebView2 runtime.
                var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                await _webView.EnsureCoreWebView2Async(environment);

                // 1. Suppress context menus (Inspect Element)
                _webView.CoreWebView2.Settings.IsStatusBarEnabled = false;
                _webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = true;
                _webView.CoreWebView2.Settings.IsZoomControlEnabled = true;
                // Each context menu request is marked handled, so no menu appears whatever the
                // default-menu setting is.
                _webView.CoreWebView2.ContextMenuRequested += (sender, args) =>
                {
                    args.Handled = true; // Suppress Edge context menu completely
                };

                // 2. Ask for the save location instead of the default download prompt
                _webView.CoreWebView2.DownloadStarting += (sender, args) =>
                {
                    // The deferral holds the download while the Save dialog is open; the finally
                    // block completes it whether the user saves, cancels or the dialog throws, so
                    // the download is never left waiting.
                    var deferral = args.GetDeferral();
                    try
                    {
                        var defaultName = Path.GetFileName(args.ResultFilePath);
                        if (string.IsNullOrWhiteSpace(defaultName))
                        {
                            // A download with no usable file name is offered as export.xml.
                            defaultName = "export.xml";
                        }

                        using (var sfd = new SaveFileDialog())
                        {
                            sfd.FileName = defaultName;
                            sfd.InitialDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
                            sfd.Filter = "XML Files (*.xml)|*.xml|Excel Files (*.xlsx)|*.xlsx|All Files (*.*)|*.*";
                            sfd.OverwritePrompt = true;
                            sfd.Title = "Save File";

                            if (sfd.ShowDialog(this) == DialogResult.OK)
                            {
                                args.ResultFilePath = sfd.FileName;
                                // Handled hides the engine's own download UI, so the chosen path
                                // is used without a second prompt.
                                args.Handled = true;

                                string savedPath = sfd.FileName;
                                args.DownloadOperation.StateChanged += (op, _) =>
                                {
                                    if (args.DownloadOperation.State == CoreWebView2DownloadState.Completed)
                                    {
                                        // BeginInvoke queues the message box on the form's message
                                        // loop, so the state-change handler returns before the
                                        // modal box blocks.
                                        BeginInvoke(new Action(() =>
                                        {
                                            MessageBox.Show(
                                                this,
                                                "File downloaded successfully:\n" + savedPath,
                                                "Download Complete",
                                                MessageBoxButtons.OK,
                                                MessageBoxIcon.Information
                                            );
                                        }));
                                    }
                                };
                            }
                            else
                            {
                                args.Cancel = true;
                                args.Handled = true;
                            }
                        }
                    }
                    finally
                    {
                        deferral.Complete();
                    }
                };

                _webView.CoreWebView2.NewWindowRequested += (sender, args) =>
                {
                    // Marking each request handled stops the engine from opening its own popup
                    // window; a request with an empty URI does nothing at all.
                    args.Handled = true;
                    if (!string.IsNullOrEmpty(args.Uri))
                    {
                        if (args.Uri.StartsWith("data:image", StringComparison.OrdinalIgnoreCase))
                        {
                            ShowImagePreviewForm(args.Uri);
                        }
                        else
                        {
                            // Any other link opened as a new window loads in this same view
                            // instead, replacing the current page.
                            _webView.CoreWebView2.Navigate(args.Uri);
                        }
                    }
                };

                // Navigate to local server
                _webView.CoreWebView2.Navigate(_startUrl);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Notice: WebView2 component initialization: {ex.Message}\nLaunching application interface...",
                    "Guest House Desk",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                // The app still runs in the default browser, and this form closes so no empty
                // window is left.
                DALRONO.Web.DesktopLauncher.OpenBrowser(_startUrl);
                Close();
            }
        }

        /// <summary>
        /// Builds and shows a modal preview of an image data URI; if anything fails, including bad
        /// base64, no preview appears.
        /// </summary>
        private void ShowImagePreviewForm(string dataUri)
        {
            try
            {
                var previewForm = new Form
                {
                    Text = "Document / Image Preview (दस्तावेज पूर्वावलोकन)",
                    Width = 920,
                    Height = 720,
                    StartPosition = FormStartPosition.CenterParent,
                    ShowInTaskbar = false,
                    MinimizeBox = false,
                    MaximizeBox = true,
                    BackColor = Color.FromArgb(28, 28, 28)
                };

                var headerPanel = new Panel
                {
                    Dock = DockStyle.Top,
                    Height = 48,
                    BackColor = Color.FromArgb(38, 38, 38),
                    Padding = new Padding(10, 6, 10, 6)
                };

                var headerLbl = new Label
                {
                    Text = "Document Image Preview (दस्तावेज पूर्वावलोकन)",
                    ForeColor = Color.White,
                    Font = new Font("Segoe UI", 10.5f, FontStyle.Bold),
                    AutoSize = true,
                    Location = new Point(12, 12)
                };
                headerPanel.Controls.Add(headerLbl);

                var returnBtn = new Button
                {
                    Text = "✕ Return to Details (वापस जाएँ)",
                    ForeColor = Color.White,
                    BackColor = Color.FromArgb(220, 53, 69),
                    FlatStyle = FlatStyle.Flat,
                    Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                    Size = new Size(200, 32),
                    Location = new Point(previewForm.ClientSize.Width - 215, 8),
                    Anchor = AnchorStyles.Top | AnchorStyles.Right,
                    Cursor = Cursors.Hand
                };
                returnBtn.FlatAppearance.BorderSize = 0;
                returnBtn.Click += (s, ev) => previewForm.Close();
                headerPanel.Controls.Add(returnBtn);

                var picBox = new PictureBox
                {
                    Dock = DockStyle.Fill,
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = Color.FromArgb(18, 18, 18),
                    Cursor = Cursors.Hand
                };
                
                // Click on image to close
                picBox.Click += (s, ev) => previewForm.Close();

                // The base64 data starts after the first comma. If there is no comma, or the comma
                // is the first character, no image is loaded and an empty preview opens.
                var base64Index = dataUri.IndexOf(',');
                if (base64Index > 0)
                {
                    var base64 = dataUri.Substring(base64Index + 1);
                    var bytes = Convert.FromBase64String(base64);
                    // The stream is not disposed here because a GDI+ image made by FromStream
                    // needs its stream for as long as the image lives; both are released when the
                    // preview closes.
                    var ms = new MemoryStream(bytes);
                    picBox.Image = System.Drawing.Image.FromStream(ms);

                    previewForm.FormClosed += (s, ev) =>
                    {
                        picBox.Image?.Dispose();
                        ms.Dispose();
                    };
                }

                // Support keyboard escape key
                previewForm.KeyPreview = true;
                previewForm.KeyDown += (s, ev) =>
                {
                    if (ev.KeyCode == Keys.Escape)
                    {
                        previewForm.Close();
                    }
                };

                previewForm.Controls.Add(picBox);
                // The header is added after the picture box so it docks to the top first, and the
                // fill-docked picture box takes only the space left below it.
                previewForm.Controls.Add(headerPanel);

                previewForm.ShowDialog(this);
            }
            catch
            {
                // Suppress safely
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            try
            {
                // The browser control is released after the base close handling, and any error
                // from disposing it is ignored.
                _webView?.Dispose();
            }
            catch
            {
            }
        }
    }
}
