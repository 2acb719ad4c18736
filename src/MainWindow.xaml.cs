/*
 * Runs a BIOS update checker that lives in the system tray. The window starts hidden behind a
 * notify icon. The code reads the system family, the baseboard product and the BIOS version from
 * WMI, and posts the product and version as JSON to a web API. A System.Timers.Timer drives
 * background checks, and opening the window from the tray runs another check after a two-second
 * delay. Systems whose family is not "Standard" skip the API and are shown as up to date. The
 * shared firstNotifyOpen flag turns the first answered update into a balloon tip instead of a view
 * change, and opening the window clears that flag.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Policy;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Input;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BIOSChecker
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Elapsed handlers run on a thread-pool thread, not the UI thread, which is why
        /// CheckForUpdate and MakeApiCall reach the controls through Dispatcher.Invoke.
        /// </summary>
        private System.Timers.Timer _retryTimer;
        public MainWindow()
        {
            InitializeComponent();

            // 初始化重試計時器 (30秒)
            _retryTimer = new System.Timers.Timer(30000);
            // The handler awaits CheckForUpdate, which returns an already completed task. All of
            // its work, including the HTTP request in MakeApiCall, therefore runs synchronously on
            // the timer thread.
            _retryTimer.Elapsed += async (sender, e) => await CheckForUpdate();
            _retryTimer.Start();
        }

        private NotifyIcon _notifyIcon;
        /// <summary>
        /// Stays true until the window is first opened or the first answered update check has been
        /// handled. While it is true, an available update only raises a balloon tip and an
        /// up-to-date answer is only logged, so the hidden window's view is left as it is.
        /// </summary>
        private bool firstNotifyOpen = true;

        private const string CHECK_BIOS_API = "https://checkbios.example/check_bios_update/";

        /// <summary>
        /// Download URL of the last reported update, read by the balloon click handler and the
        /// unread-text click handler; it stays null until an update has been reported.
        /// </summary>
        private string _updateLink;

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Console.WriteLine("Window_Loaded");
            // The tray icon is created only after the window is hidden, so at startup the app is
            // reached through the tray.
            Hide(); // 啟動時先隱藏主視窗
            InitializeTrayIcon();
            InitialView();
            SetLanguage();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Disposes the tray icon so it does not stay behind in the notification area after the
            // window closes.
            Console.WriteLine("Window_Closing");
            // 關閉主視窗時，確保程式完全關閉
            CleanupNotifyIcon();
        }

        // 當視窗狀態改變時
        private void Window_StateChanged(object sender, EventArgs e)
        {
            Console.WriteLine("Window_StateChanged = " + this.WindowState.ToString());
            // Any state other than Minimized is forced back to Normal and shown.
            if (WindowState == WindowState.Minimized)
            {
                // Minimizing hides the window completely, leaving only the tray icon as a way back
                // in.
                _notifyIcon.Visible = true;
                Hide();
            }
            else
            {
                WindowState = WindowState.Normal;
                Show();
            }
        }

        private void windowMinButton_Click(object sender, RoutedEventArgs e)
        {
            // Hides the window to the tray and resets the view to the pending state, so the next
            // open shows pending until OpenViewBehavior's new result arrives.
            _notifyIcon.Visible = true;
            Hide();
            InitialView();
        }

        private void UnreadTextBlock_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!_updateLink.StartsWith("http://") && !_updateLink.StartsWith("https://"))
            {
                _updateLink = "https://" + _updateLink;
            }

            // TryGetWebUri rejects anything that is not an absolute http or https URI, so other
            // schemes never reach Process.Start.
            if (!TryGetWebUri(_updateLink, out Uri linkUri))
            {
                System.Windows.MessageBox.Show("Unable to open link: " + _updateLink);
                return;
            }

            // 嘗試打開網址
            try
            {
                // UseShellExecute hands the URL to the shell, which opens it in the default
                // browser.
                Process.Start(new ProcessStartInfo
                {
                    FileName = linkUri.AbsoluteUri,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Unable to open link: " + ex.Message);
            }
        }

        /// <summary>
        /// Each check stops the retry timer first. Only the offline branch and a failed request restart
        /// it, so once a request has been answered, further checks come from opening the window.
        /// </summary>
        private Task CheckForUpdate()
        {
            if (_retryTimer != null)
            {
                _retryTimer.Stop();
            }

            // 檢查網路狀態
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                Console.WriteLine("Network not available. Retrying in 5 minutes.");
                // Nothing sets the interval back, so after one offline check every later timer
                // restart, including those after failed requests, waits 5 minutes.
                _retryTimer.Interval = 300000; // 5分鐘
                _retryTimer.Start();

                return Task.CompletedTask;
            }

            // 檢查 BIOS Family 是否為 "Standard"
            if (!(GetFamily() ?? string.Empty).Equals("Standard", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("System family is not 'Standard' or failed to get BIOS info.");

                // Systems that are not Standard never contact the API and are shown as up to date.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {                    
                    LatestVersionView();
                });

                return Task.CompletedTask;
            }

            string productName = GetProductName();
            string biosVersion = GetBIOSVersion();

            // MakeApiCall contains no await, so it runs to completion here before the completed
            // task is returned.
            MakeApiCall(productName, biosVersion);
            return Task.CompletedTask;
        }

        private async Task MakeApiCall(string productName, string biosVersion) 
        {
            Console.WriteLine("productName = {0}; biosVersion = {1}", productName, biosVersion);

            try
            {
                // The request body is a JSON object with the two fields Product_name and
                // BIOS_version.
                JObject json = new JObject();
                json.Add("Product_name", productName);
                json.Add("BIOS_version", biosVersion);

                string dataString = json.ToString();

                var httpWebRequest = (HttpWebRequest)WebRequest.Create(CHECK_BIOS_API);
                httpWebRequest.Method = "POST";
                httpWebRequest.ContentType = "application/json;charset=UTF-8";
                // ContentLength counts UTF-8 bytes rather than characters, matching the
                // StreamWriter, which writes UTF-8 without a byte-order mark by default. For an
                // ASCII-only body both counts agree, and each non-ASCII character adds extra
                // bytes.
                httpWebRequest.ContentLength = System.Text.Encoding.UTF8.GetByteCount(dataString);
                // Going past this limit in GetRequestStream or GetResponse raises a WebException,
                // which the catch below handles by restarting the timer.
                httpWebRequest.Timeout = 5000; // 設定請求超時時間為 5 秒

                // The body has to be fully written and the request stream closed before
                // GetResponse; disposing the writer closes the stream.
                using (var streamWriter = new StreamWriter(httpWebRequest.GetRequestStream()))
                {
                    streamWriter.Write(dataString);
                    streamWriter.Flush();
                }

                // Non-success statuses normally surface from GetResponse as a WebException, which
                // is handled by the catch below and restarts the retry timer.
                using (HttpWebResponse response = (HttpWebResponse)httpWebRequest.GetResponse())
                {
                    // Only status 200 reads the body. Any other status that GetResponse returns
                    // without throwing, such as 204, goes to the else branch and restarts the
                    // timer.
                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                        {
                            var str = reader.ReadToEnd();
                            reader.Close();

                            Console.WriteLine(str);

                            if (str != null)
                            {
                                // An empty or non-JSON body makes JObject.Parse throw a
                                // JsonReaderException, which is a JsonException and is caught
                                // below with a timer restart.
                                JObject info = JObject.Parse(str);

                                // An "error" key shows the up-to-date view and is checked before
                                // "update_available", so a reply carrying both keys is treated as
                                // an error.
                                if (info.ContainsKey("error"))
                                {
                                    string errorMessage = info["error"].ToString();

                                    Console.WriteLine("API response error: " + errorMessage);

                                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        LatestVersionView();
                                    });
                                }
                                else if (info.ContainsKey("update_available"))
                                {
                                    
                                    bool isNewUpdate = (bool)info["update_available"];

                                    if (isNewUpdate)
                                    {
                                        string str_latestVersion = info["latest_version"].ToString();
                                        string str_downloadUrl = info["download_url"].ToString();
                                        string str_message = info["message"].ToString();

                                        Console.WriteLine("Update available！Version: " + str_latestVersion + ", Link: " + str_downloadUrl);

                                        // On the first answered check before the window has been
                                        // opened, an update is announced only by a balloon tip.
                                        // The return skips the view change and leaves the timer
                                        // stopped, so the next check comes from opening the
                                        // window.
                                        if (firstNotifyOpen)
                                        {
                                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                            {
                                                ShowNotificationIcon(str_downloadUrl);
                                            });

                                            firstNotifyOpen = false;
                                            return;
                                        }

                                        System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                        {
                                            NewVersionView();

                                            // Storing the link and setting the hand cursor makes
                                            // the unread text act as the download link that
                                            // UnreadTextBlock_MouseLeftButtonDown opens.
                                            _updateLink = str_downloadUrl;
                                            UnreadTextBlock.Cursor = System.Windows.Input.Cursors.Hand;
                                        });

                                        
                                    }
                                    else
                                    {
                                        // Before the window has been opened, an up-to-date answer
                                        // only logs its message and clears the flag; after that,
                                        // the same answer switches the view to up to date.
                                        if (firstNotifyOpen)
                                        {
                                            string str_message = info["message"].ToString();

                                            Console.WriteLine("BIOS is up to date: " + str_message);

                                            firstNotifyOpen = false;
                                        }
                                        else
                                        {
                                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                                            {
                                                LatestVersionView();
                                            });
                                        }
                                    }
                                }
                                else
                                {
                                    // A 200 reply without either known key is only logged: the
                                    // view stays pending and the timer is not restarted.
                                    Console.WriteLine("API response format unknown.");
                                }
                            }

                            // Returning here skips any timer restart, so every 200 reply that
                            // parses as JSON, whatever it contains, ends background retries until
                            // the window is opened again.
                            return;
                        }
                    }
                    else
                    {
                        Console.WriteLine(string.Format("call API fail，status code: {0}", response.StatusCode));

                        // Restarting the retry timer repeats the whole check after its interval,
                        // including the network and family tests.
                        _retryTimer.Start();
                    }
                }
            }
            catch (WebException ex)
            {
                Console.WriteLine("internet error: " + ex.Message);

                // A transport failure or timeout restarts the retry timer for a new check.
                _retryTimer.Start();
            }
            catch (JsonException ex)
            {
                Console.WriteLine("API response format unknown: " + ex.Message);
                _retryTimer.Start();
            }
        }

        private void InitializeTrayIcon()
        {
            _notifyIcon = new NotifyIcon();
            // The icon file name is relative, so it is resolved against the process's current
            // directory.
            _notifyIcon.Icon = new System.Drawing.Icon("icon.ico");
            _notifyIcon.Visible = true;

            // 點擊按鈕處理
            _notifyIcon.BalloonTipClicked += (sender, args) =>
            {
                try
                {
                    if (!string.IsNullOrEmpty(_updateLink))
                    {
                        if (!TryGetWebUri(_updateLink, out Uri linkUri))
                        {
                            System.Windows.MessageBox.Show("Unable to open link: " + _updateLink);
                            return;
                        }

                        Process.Start(new ProcessStartInfo
                        {
                            FileName = linkUri.AbsoluteUri,
                            UseShellExecute = true // 必須設置為 true 才能打開默認瀏覽器
                        });
                    }
                }
                catch (Exception ex)
                {
                    System.Windows.MessageBox.Show("Unable to open link: " + ex.Message);
                }
            };

            // The "-" caption makes a separator between Open and Quit.
            System.Windows.Forms.ContextMenu notifyIconContextMenu = new System.Windows.Forms.ContextMenu();
            System.Windows.Forms.MenuItem openMenuItem = new System.Windows.Forms.MenuItem("Open", new EventHandler(_notifyIcon_OpenBehavior));
            notifyIconContextMenu.MenuItems.Add(openMenuItem);
            notifyIconContextMenu.MenuItems.Add("-");

            System.Windows.Forms.MenuItem quitMenuItem = new System.Windows.Forms.MenuItem("Quit", new EventHandler(_notifyIcon_QuitBehavior));
            notifyIconContextMenu.MenuItems.Add(quitMenuItem);

            _notifyIcon.ContextMenu = notifyIconContextMenu;
            // The MouseClick handler does not check which button was pressed, so any click on the
            // icon opens the window.
            _notifyIcon.MouseClick += new System.Windows.Forms.MouseEventHandler(_notifyIcon_MouseClick); //托盤左鍵處理行為
        }

        private void InitialView() 
        {
            // Sets the pending state: the installed BIOS version in VersionLabel, CacheImage and
            // CacheLabel visible, and both result indicators hidden. The WMI query runs on the UI
            // thread.
            VersionLabel.Content = GetBIOSVersion();

            CacheImage.Visibility = Visibility.Visible;
            CacheLabel.Visibility = Visibility.Visible;

            CheckImage.Visibility = Visibility.Hidden; 
            CheckLabel.Visibility = Visibility.Hidden; 

            UnreadImage.Visibility = Visibility.Hidden;
            UnreadTextBlock.Visibility = Visibility.Hidden;
        }

        private void LatestVersionView() 
        {
            // Only hides the pending indicators and shows the check indicators; it leaves the
            // update indicators as they are and relies on InitialView having hidden them.
            CacheImage.Visibility = Visibility.Hidden;
            CacheLabel.Visibility = Visibility.Hidden;

            CheckImage.Visibility = Visibility.Visible;
            CheckLabel.Visibility = Visibility.Visible;
        }

        private void NewVersionView()
        {
            // The counterpart of LatestVersionView: it shows the update indicators and leaves the
            // check indicators as they were.
            CacheImage.Visibility = Visibility.Hidden;
            CacheLabel.Visibility = Visibility.Hidden;

            UnreadImage.Visibility = Visibility.Visible;
            UnreadTextBlock.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// 點選系統按鈕"開啟"後立即做的事情
        /// </summary>
        private async void _notifyIcon_OpenBehavior(object sender, EventArgs e)
        {
            Console.WriteLine("OpenBehavior");
            // Both the Open menu item and a click on the tray icon go through OpenViewBehavior.
            OpenViewBehavior();
        }
         
        /// <summary>
        /// 點選系統按鈕"結束"後立即做的事情
        /// </summary>
        private void _notifyIcon_QuitBehavior(object sender, EventArgs e)
        {
            Console.WriteLine("QuitBehavior");

            // The icon is disposed before Shutdown so that it is removed from the notification
            // area.
            _notifyIcon.Dispose();
            System.Windows.Application.Current.Shutdown();
        }

        private void _notifyIcon_MouseClick(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            Console.WriteLine("_notifyIcon_MouseClick");
            OpenViewBehavior();
        }

        private async void OpenViewBehavior() 
        {
            // 打開主視窗
            this.Show();
            this.WindowState = WindowState.Normal;
            this.Activate();

            // Clearing the flag before the check makes this check's result change the view instead
            // of raising a balloon tip.
            firstNotifyOpen = false;

            // 延遲 2 秒執行
            await Task.Delay(2000);

            // 檢查 BIOS Family 是否為 "Standard"
            if (!(GetFamily() ?? string.Empty).Equals("Standard", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("System family is not 'Standard' or failed to get BIOS info.");

                // After the await this code is back on the UI thread, so the Invoke runs the view
                // change directly.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    LatestVersionView();
                });
            }
            else
            {
                // These WMI queries run on the UI thread before the request is handed off.
                string productName = GetProductName();
                string biosVersion = GetBIOSVersion();

                // MakeApiCall runs on a thread-pool thread so that its blocking HTTP request does
                // not freeze the window; its view changes return through the dispatcher.
                await Task.Run(() => MakeApiCall(productName, biosVersion));
            }
        }

        private void ShowNotificationIcon(string updateLink)
        {
            // The link is stored before the balloon appears so the BalloonTipClicked handler can
            // open it.
            _updateLink = updateLink;

            if (_notifyIcon == null)
            {
                // Rebuilds the tray icon when CleanupNotifyIcon has already released it.
                InitializeTrayIcon();
            }

            // The balloon asks for a 5000 ms display and shows the raw download URL as its text.
            _notifyIcon.ShowBalloonTip(5000, "BIOS update available.", updateLink, ToolTipIcon.Info);
        }

        private static bool TryGetWebUri(string link, out Uri uri)
        {
            // Relative links, and absolute ones with other schemes such as file or mailto, return
            // false.
            return Uri.TryCreate(link, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        private void CleanupNotifyIcon()
        {
            if (_notifyIcon != null)
            {
                _notifyIcon.Dispose();
                // Setting the field to null lets ShowNotificationIcon see that the icon was
                // released and build a new one.
                _notifyIcon = null;
            }
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = e.Uri.AbsoluteUri,
                UseShellExecute = true
            });

            // Marks the navigation handled so the link only opens in the browser.
            e.Handled = true; // 阻止默認行為，防止再次打開視窗
        }

        private string GetFamily()
        {
            string result = string.Empty;

            // With several WMI rows the last one wins and with none the result stays empty. Only
            // ManagementException is caught, and it maps to null.
            ManagementObjectSearcher objSearcher = new ManagementObjectSearcher("SELECT SystemFamily FROM Win32_ComputerSystem");

            try
            {
                foreach (ManagementObject wmiObject in objSearcher.Get())
                {
                    result = wmiObject["SystemFamily"]?.ToString() ?? string.Empty;

                    Console.WriteLine("GetFamily = {0}", result);
                }

                return result;
            }
            catch (ManagementException ex)
            {
                Console.WriteLine("An error occurred while querying for WMI data: " + ex.Message);
                return null;
            }
        }
        private string GetProductName()
        {
            string result = string.Empty;

            // Follows the same pattern as GetFamily: the last row wins, the result is empty when
            // there are no rows and null on a WMI error. The value becomes the request's
            // Product_name.
            ManagementObjectSearcher objSearcher = new ManagementObjectSearcher("SELECT Product FROM Win32_BaseBoard");

            try
            {
                foreach (ManagementObject wmiObject in objSearcher.Get())
                {
                    result = wmiObject["Product"]?.ToString() ?? string.Empty;

                    Console.WriteLine("GetProductName = {0}", result);
                }

                return result;
            }
            catch (ManagementException ex)
            {
                Console.WriteLine("An error occurred while querying for WMI data: " + ex.Message);
                return null;
            }
        }

        private string GetBIOSVersion()
        {
            string result = string.Empty;

            // Supplies both VersionLabel and the request's BIOS_version. The result is empty when
            // there are no rows and null on a WMI error, which leaves the label blank.
            ManagementObjectSearcher objSearcher = new ManagementObjectSearcher("SELECT SMBIOSBIOSVersion FROM Win32_BIOS");

            try
            {
                foreach (ManagementObject wmiObject in objSearcher.Get())
                {
                    result = wmiObject["SMBIOSBIOSVersion"]?.ToString() ?? string.Empty;

                    Console.WriteLine("GetBIOSVersion = {0}", result);
                }

                return result;
            }
            catch (ManagementException ex)
            {
                Console.WriteLine("An error occurred while querying for WMI data: " + ex.Message);
                return null;
            }
        }


        public void SetLanguage()
        {
            var culture = CultureInfo.CurrentCulture; // 獲取系統語言環境
            var lang = new System.Windows.ResourceDictionary();

            // 設置語言文件
            lang.Source = new Uri(@"..\Language\Strings.xaml", UriKind.Relative);

            // 將語言文件加入資源字典
            this.Resources.MergedDictionaries.Add(lang);
        }
    }
}
