using System;
using System.IO;
using System.Security.AccessControl;
using System.Windows.Forms;
using NLog;
using Microsoft.Win32;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;
using System.ComponentModel;
using System.Globalization;
using Timer = System.Windows.Forms.Timer;

namespace LorviRio.Clearent.Gui
{
    public partial class HppForm : Form
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        private const int POLL_DELAY = 250;

        private WebBrowser _webBrowser;
        private Timer _timer;
        private LorviRioClient lorviRioClient;
        public string Result;

        /// <summary>
        /// Runs once per process, before the first dialog is built, so the registry flags are in
        /// place before any embedded browser starts.
        /// </summary>
        static HppForm()
        {
            SetWebBrowserFeatures();
        }

        private void _timer_Tick(object sender, EventArgs e)
        {
            // Polled every POLL_DELAY ms; the page's global "finished" comes back as a boolean,
            // whose ToString is "True".
            if (_webBrowser.Document.InvokeScript("eval", new object[] { "finished" }).ToString() == "True")
            {
                // Stopped before reading the result so a later tick cannot close the form a second
                // time.
                _timer.Enabled = false;
                Result = _webBrowser.Document.InvokeScript("eval", new object[] { "result" }).ToString();

                // Case-insensitive match; any other result, even an empty one, counts as OK and is
                // left in Result for the caller.
                if (string.Compare(Result, "cancelled", true) == 0)
                {
                    DialogResult = DialogResult.Cancel;
                }
                else
                {
                    DialogResult = DialogResult.OK;
                }

                Close();
            }
        }

        /// <summary>
        /// Add registry entries to allow <b>WebBrowser</b> control embed modern IE.
        /// </summary>
        private static void SetWebBrowserFeatures()
        {
            // don't change the registry if running in-proc inside Visual Studio
            if (LicenseManager.UsageMode != LicenseUsageMode.Runtime)
                return;

            // Feature flags are keyed by the executable's file name only, so every copy of the
            // host exe for this user shares them.
            var appName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
            // Written under the current user's hive, so no admin rights are needed.
            var featureControlRegKey = @"HKEY_CURRENT_USER\Software\Microsoft\Internet Explorer\Main\FeatureControl\";

            Registry.SetValue(featureControlRegKey + "FEATURE_BROWSER_EMULATION",
                appName, (int)GetBrowserEmulationMode(), RegistryValueKind.DWord);

            // enable the features which are "On" for the full Internet Explorer browser
            string[] featuresOn = new string[]{
                "FEATURE_ENABLE_CLIPCHILDREN_OPTIMIZATION",
                "FEATURE_AJAX_CONNECTIONEVENTS",
                "FEATURE_GPU_RENDERING",
                "FEATURE_WEBOC_DOCUMENT_ZOOM",
            };

            foreach (String feature in featuresOn)
            {
                SetFeature(featureControlRegKey + feature, appName);
            }


            // enable the features which are "Off" for the full Internet Explorer browser

            string[] featuresOff = new string[]{
                "FEATURE_NINPUT_LEGACYMODE"};

            foreach (String feature in featuresOff)
            {
                SetFeature(featureControlRegKey + feature, appName, false);
            }

        }

        static void SetFeature(string feature, string appName, bool On = true)
        {
            Registry.SetValue(feature, appName, On ? 1 : 0, RegistryValueKind.DWord);
        }


        /// <summary>
        /// Get the <b>WebBrowser</b> control version
        /// </summary>
        static uint GetBrowserEmulationMode()
        {
            int ieVer = 0;
            using (var ieKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Internet Explorer", RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.QueryValues))
            {
                // svcVersion is checked before Version; if neither exists, no page can be shown
                // and the dialog fails early.
                var value = ieKey.GetValue("svcVersion");
                if (null == value)
                {
                    value = ieKey.GetValue("Version");
                    if (null == value)
                        throw new ApplicationException("Microsoft Internet Explorer is required!");

                }

                // Only the major part is used, e.g. "11.0.9600.1" gives 11. A value that does not
                // parse leaves 0 and is rejected below.
                int.TryParse(value.ToString().Split('.')[0], out ieVer);
            }

            if (ieVer < 7)
                throw new ApplicationException("Unsupported version of Microsoft Internet Explorer!");

            // Majors 7 to 10 map to ver * 1000; 11 and any higher major fall through to 11000.
            uint mode = 11000; // Internet Explorer 11. Webpages containing standards-based !DOCTYPE directives are displayed in IE11 Standards mode.
            switch (ieVer)
            {
                case 7:
                    mode = 7000; // Webpages containing standards-based !DOCTYPE directives 
                                 // are displayed in IE7 Standards mode.
                    break;
                case 8:
                    mode = 8000; // Webpages containing standards-based !DOCTYPE directives 
                                 // are displayed in IE8 mode.
                    break;
                case 9:
                    mode = 9000; // Internet Explorer 9. Webpages containing standards-based !DOCTYPE directives are displayed in IE9 mode.
                    break;
                case 10:
                    mode = 10000; // Internet Explorer 10. Webpages containing standards-based !DOCTYPE directives are displayed in IE10 mode.
                    break;
            }

            return mode;
        }

        public HppForm()
        {
            InitializeComponent();

            _timer = new Timer() { Interval = POLL_DELAY, Enabled = false };
            _timer.Tick += new EventHandler(_timer_Tick);
            // Closing before the page reports completion must not leave the timer polling.
            FormClosed += (s, e) => _timer.Dispose();

            _webBrowser = new WebBrowser() { Dock = DockStyle.Fill };
            Controls.Add(_webBrowser);

            // Stays empty when the dialog is closed before the page reports completion.
            Result = string.Empty;
        }

        public HppForm(LorviRioClient lorviRioClient) : this()
        {
            this.lorviRioClient = lorviRioClient;
        }

        private async void HppForm_Load(object sender, EventArgs e)
        {
            try {
                logger.Info("Generating HPP form.");
                string htmlDocument = GenHppPage();

                //load page
                logger.Info("Loading HPP form.");
                // Document and its scripts only exist once DocumentCompleted has fired, so the
                // payment cannot start earlier.
                await LoadHppPage(htmlDocument, CancellationToken.None);
                logger.Info("HPP form loaded successfully.");
                logger.Info("Loading HPP Transaction. Type: " + lorviRioClient.hppTransactionType + ", Amount: " + lorviRioClient.PurchaseAmount.ToString("0.00"));

                //start the timer
                _timer.Enabled = true;

                _webBrowser.Document.InvokeScript("launchPayment",
                    new string[]
                        {lorviRioClient.config.HppKey, lorviRioClient.hppTransactionType, lorviRioClient.PurchaseAmount.ToString("0.00", CultureInfo.InvariantCulture), lorviRioClient.Receipt});

            } catch(Exception ex) {
                // The dialog closes with Result still empty, so the caller does not take it as
                // completed.
                logger.Error(ex);
                DialogResult = DialogResult.Abort;
            }
        }

        //this function waits for the DocumentCompleted event and then returns the DOM element
        async Task<object> LoadHppPage(string content, CancellationToken token)
        {
            var tcs = new TaskCompletionSource<bool>();

            // Handle the event DocumentCompleted.
            WebBrowserDocumentCompletedEventHandler handler =
                (s, arg) => tcs.TrySetResult(true);

            // Token.None is passed here, so in practice the wait ends only on DocumentCompleted.
            using (token.Register(() => tcs.TrySetCanceled(), false))
            {
                this.Invoke(new Action(() =>
                {
                    // Attached before DocumentText is set so the completion event cannot be
                    // missed.
                    _webBrowser.DocumentCompleted += handler;
                }));
                try
                {

                    logger.Info("Attempting to write content to document.");
                    this.Invoke((Action)(() => {
                        _webBrowser.DocumentText = content;
                    }));
                    logger.Info("DocumentText assigned");

                    // Wait for Completed event.
                    await tcs.Task;
                }
                catch (System.InvalidCastException ex)
                {
                    logger.Error("Caught InvalidCastException");
                    logger.Error(ex);
                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                }
                finally
                {
                    // Unregister event handler.
                    this.Invoke(new Action(() =>
                    {
                        // Detached on every path so a later navigation cannot complete this load's
                        // source again.
                        _webBrowser.DocumentCompleted -= handler;
                    }));
                }
            }
            logger.Info("Finished loading page");

            // Handle cancellation.
            token.ThrowIfCancellationRequested();
            return _webBrowser.Document.DomDocument;
        }


        /// <summary>
        /// Builds the HPP form the user interacts with
        /// </summary>
        /// <returns></returns>
        string GenHppPage()
        {
            string htmlPage = Properties.Resources.HppPage;

            string script;

            if (lorviRioClient.config.SandboxMode)
            {
                script = @"https://hpp-sb.clearent.net/js/clearent.js";
            }
            else
            {
                script = @"https://hpp.clearent.net/js/clearent.js";
            }


            // The resource page must contain the "<%scriptpath%>" placeholder; SandboxMode picks
            // the test script, otherwise the live one.
            htmlPage = htmlPage.Replace("<%scriptpath%>", script);
            return htmlPage;
        }

        /// <summary>
        /// reads a file into a string
        /// </summary>
        /// <param name="cFileName"></param>
        /// <returns></returns>
        public static string FileToStr(string cFileName)
        {
            StreamReader objReader = File.OpenText(cFileName);
            string cContents = objReader.ReadToEnd();
            objReader.Close();
            return cContents;
        }
    }
}
