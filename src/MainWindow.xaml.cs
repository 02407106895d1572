using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SelnoMex.Core;

namespace SelnoMex
{
    public partial class MainWindow : Window
    {
        private readonly Store _store = new();
        private readonly ShareServer _server;
        private readonly Discovery _discovery = new();
        private readonly ObservableCollection<Received> _received = new();
        private readonly EventWaitHandle? _show;
        private readonly DispatcherTimer _clock = new() { Interval = TimeSpan.FromSeconds(1) };
        private readonly DispatcherTimer _scan = new() { Interval = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// With minimized, App leaves the window hidden; everything below still starts, so the
        /// server answers phones and a second launch can bring the window forward.
        /// </summary>
        public MainWindow(bool minimized)
        {
            InitializeComponent();
            bool shots = App.ScreenshotDir != null;
            var theme = shots ? App.ScreenshotTheme ?? _store.Settings.Theme : _store.Settings.Theme;
            App.ApplyTheme(theme);
            ThemeBox.SelectedItem = ThemeBox.Items.Cast<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == theme.ToLowerInvariant()) ?? ThemeBox.Items[0];

            ReceivedList.ItemsSource = _received;
            RefreshDevices();
            _store.Changed += () => Ui(RefreshDevices);
            _discovery.Changed += () => Ui(() => NearbyList.ItemsSource = _discovery.Snapshot());
            PeerClient.Progress += (name, i, n) => Ui(() => StatusText.Text = $"يُرسل {i + 1} من {n}: {name}");

            // The server exists in screenshot mode too, so its code shows, but only a normal run
            // binds the port: a normal instance may hold it at the same time.
            _server = new ShareServer(_store);
            _server.FileReceived += r => Ui(() => _received.Insert(0, r));
            _server.DevicePaired += _ => Ui(RefreshDevices);
            _server.Touched += () => Ui(RefreshDevices);
            _server.CodeChanged += () => Ui(RefreshCode);
            RefreshCode();
            _clock.Tick += (_, __) => RefreshExpiry();
            _clock.Start();
            if (shots)
            {
                ContentRendered += async (_, __) =>
                {
                    // Waits for the idle pass so bindings and layout are done before the capture.
                    await Dispatcher.InvokeAsync(() => { }, DispatcherPriority.ApplicationIdle);
                    SaveScreenshot(theme);
                    Application.Current.Shutdown();
                };
                return;
            }
            _ = StartServerAsync();
            Closed += (_, __) =>
            {
                // Disposed off the UI thread: waiting here on an await that needs this thread
                // would never finish.
                Task.Run(async () => await _server.DisposeAsync()).Wait(TimeSpan.FromSeconds(5));
                _show?.Dispose();
            };

            // App's second launch sets this event; each signal brings this window forward.
            _show = new EventWaitHandle(false, EventResetMode.AutoReset, "SelnoMex.Show");
            ThreadPool.RegisterWaitForSingleObject(_show, (_, __) => Ui(BringForward), null, -1, false);

            _scan.Tick += (_, __) => ScanUsb();
            _scan.Start();
            ScanUsb();
        }

        // Server, store and scan events come on other threads.
        private void Ui(Action a) => Dispatcher.BeginInvoke(a);

        private async Task StartServerAsync()
        {
            await _server.StartAsync();
            if (_server.Error == null) return;
            ErrorText.Text = $"تعذّر تشغيل الخادم على المنفذ {_store.Settings.Port}: {_server.Error}";
            ErrorText.Visibility = Visibility.Visible;
        }

        private void ScanUsb() => Task.Run(() => Usb.ScanAsync(_discovery, _store.Settings.Port));

        private void BringForward()
        {
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        }

        // ---------- Pairing code ----------
        private void RefreshCode()
        {
            CodeText.Text = _server.Code;
            UrlText.Text = Net.ShortUrl(Net.LocalIp(), _store.Settings.Port, _server.Code);
            RefreshExpiry();
        }

        private void RefreshExpiry()
        {
            // An expired code is replaced; CodeChanged then shows the new one.
            if (DateTime.Now > _server.CodeExpires) { _server.RotateCode(); return; }
            var left = _server.CodeExpires - DateTime.Now;
            ExpiresText.Text = $"ينتهي الرمز خلال {(int)left.TotalMinutes}:{left.Seconds:00}";
        }

        private void NewCode_Click(object sender, RoutedEventArgs e) => _server.RotateCode();

        // ---------- Devices ----------
        private Device? Selected => DeviceList.SelectedItem as Device;

        private void RefreshDevices()
        {
            var id = Selected?.Id;
            var list = _store.Devices.ToList();
            DeviceList.ItemsSource = list;
            // The list is rebuilt on every touch, so the selection is found again by id.
            DeviceList.SelectedItem = list.FirstOrDefault(d => d.Id == id);
        }

        private void Rename_Click(object sender, RoutedEventArgs e)
        {
            if (Selected is not Device d) return;
            var name = InputDialog.Ask(this, "إعادة تسمية", "الاسم الجديد للجهاز:", d.Name);
            if (name == null) return;
            var folderToo = MessageBox.Show(this, "هل يُعاد تسمية مجلد الجهاز أيضاً؟", "إعادة تسمية", MessageBoxButton.YesNo,
                MessageBoxImage.Question, MessageBoxResult.No, MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign) == MessageBoxResult.Yes;
            _store.Rename(d, name, folderToo);
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            if (Selected is not Device d) return;
            if (MessageBox.Show(this, $"إزالة «{d.Name}»؟ لن يستطيع الإرسال حتى يُقرن من جديد، وتبقى ملفاته في مجلده.", "إزالة",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No,
                    MessageBoxOptions.RtlReading | MessageBoxOptions.RightAlign) != MessageBoxResult.Yes) return;
            _store.Remove(d);
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            if (Selected is not Device d) return;
            Process.Start("explorer.exe", "\"" + _store.FolderOf(d) + "\"");
        }

        // ---------- Nearby peers: pair into one, send to any device ----------
        private async void PairNearby_Click(object sender, RoutedEventArgs e)
        {
            if (NearbyList.SelectedItem is not Nearby peer) return;
            var code = InputDialog.AskCode(this, "إقران", $"اكتب الرمز الظاهر على «{peer.Name}»:");
            if (code == null) return;
            var reverse = Store.NewToken();
            // The peer sends back to this PC's address on the link it was found on.
            var recvHost = Usb.Links().Where(l => l.host == peer.Host).Select(l => l.self).FirstOrDefault() ?? Net.LocalIp();
            var s = _store.Settings;
            try
            {
                using var http = PeerClient.Client(peer.Host, peer.Port, TimeSpan.FromSeconds(10));
                var reply = await PeerClient.Pair(http, code, s.PcName, s.PcId, "windows", recvHost, s.Port, reverse);
                if (reply.TryGetProperty("token", out var t) && t.GetString() is string token)
                {
                    var d = _store.UpsertSend(peer.Id, peer.Name, "", peer.Host, peer.Port, token, peer.Proto);
                    // The peer presents the reverse token when it sends here.
                    d.TokenHash = Store.Hash(reverse);
                    _store.Save();
                    StatusText.Text = $"تم الإقران مع «{d.Name}».";
                }
                else
                {
                    var error = reply.TryGetProperty("error", out var er) ? er.GetString() : null;
                    StatusText.Text = error == "too_many" ? "محاولات كثيرة: انتظر دقيقتين ثم جرّب الرمز الجديد." : "الرمز غير صحيح.";
                }
            }
            catch (Exception ex) { StatusText.Text = "تعذّر الاتصال بالجهاز: " + ex.Message; }
        }

        private async void Send_Click(object sender, RoutedEventArgs e)
        {
            if (Selected is not Device d) return;
            var dlg = new Microsoft.Win32.OpenFileDialog { Multiselect = true, Title = $"ملفات إلى «{d.Name}»" };
            if (dlg.ShowDialog(this) != true) return;
            var files = dlg.FileNames;
            try
            {
                if (d.Proto >= 2 && !string.IsNullOrEmpty(d.SendToken) && !string.IsNullOrEmpty(d.Host))
                {
                    var pick = await TransportSelector.PickAsync(TransportSelector.Gather(d.Host, d.Port, WifiDirectHost.GroupOwnerIp));
                    if (pick == null) { StatusText.Text = "لا يوجد مسار إلى الجهاز."; return; }
                    StatusText.Text = "الإرسال عبر " + pick.Id;
                    using var http = PeerClient.Client(pick.Host, pick.Port, TimeSpan.FromHours(6));
                    await PeerClient.UploadMany(http, d.SendToken, d.Id, files);
                    StatusText.Text = $"أُرسل {files.Length} ملف إلى «{d.Name}» عبر {pick.Id}.";
                }
                else
                {
                    // A phone paired through the page takes files from its Outbox, which its page lists.
                    var outbox = _store.OutboxOf(d);
                    foreach (var f in files) File.Copy(f, SafeName.Unique(outbox, SafeName.File(Path.GetFileName(f))));
                    StatusText.Text = $"وُضع {files.Length} ملف في صادر «{d.Name}»، وتظهر في صفحته.";
                }
            }
            catch (Exception ex) { StatusText.Text = "فشل الإرسال: " + ex.Message; }
        }

        // ---------- Theme and screenshots ----------
        private void Theme_Changed(object sender, SelectionChangedEventArgs e)
        {
            // The constructor selects the saved theme; only a user's choice is saved.
            if (!IsLoaded || ThemeBox.SelectedItem is not ComboBoxItem { Tag: string mode }) return;
            _store.Settings.Theme = mode;
            _store.SaveSettings();
            App.ApplyTheme(mode);
        }

        private void SaveScreenshot(string theme)
        {
            Directory.CreateDirectory(App.ScreenshotDir!);
            double w = Root.ActualWidth, h = Root.ActualHeight;
            var shot = new DrawingVisual();
            using (var dc = shot.RenderOpen())
            {
                // Root inherits right-to-left from the window, whose mirror transform sits above
                // it; the same mirror is pushed here so the picture reads as the screen does.
                dc.PushTransform(new MatrixTransform(-1, 0, 0, 1, w, 0));
                dc.DrawRectangle(new VisualBrush(Root) { Viewbox = new Rect(0, 0, w, h), ViewboxUnits = BrushMappingMode.Absolute }, null, new Rect(0, 0, w, h));
            }
            var dpi = VisualTreeHelper.GetDpi(this);
            var bmp = new RenderTargetBitmap((int)Math.Ceiling(w * dpi.DpiScaleX), (int)Math.Ceiling(h * dpi.DpiScaleY),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            bmp.Render(shot);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            using var fs = File.Create(Path.Combine(App.ScreenshotDir!, $"main-{theme}.png"));
            png.Save(fs);
        }
    }
}
