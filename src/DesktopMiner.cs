/*
 * Runs a WPF window that finds NVIDIA GPUs through nvidia-smi and lets the user pick a card,
 * wallet address, worker name and power level. It then runs a Python miner inside a WSL Ubuntu
 * distribution. Start converts the installed script path, takes a per-GPU named mutex, applies a
 * power limit through PowerProfile and launches wsl.exe with redirected streams. Post hands each
 * output line to the UI dispatcher, where JSON lines update the stats and other lines go to the
 * event log. Stop only closes the miner's standard input, and the code after the awaited exit in
 * Start restores power and resets the UI. A debounced timer polls two public HTTP APIs for wallet
 * and pool figures, and a version counter discards stale results.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using System.Xml;
using Microsoft.Win32;

internal class DesktopMiner
{
    /// <summary>
    /// Prefix for every wsl.exe command line: it picks the distribution, and --exec runs the rest
    /// directly rather than through a shell.
    /// </summary>
    private const string Ubuntu = "-d Ubuntu-24.04 --exec ";
    private const string WalletUrl = "https://wallet.coin.example/app";
    /// <summary>
    /// ReadFunds compares this with the explorer's reported genesisHash, so an account answer from
    /// another chain is rejected.
    /// </summary>
    private const string MainnetHash = "0x678107bc4d21a4e7f9b12ee817af0c93f074cf04fbd7ee716976af42ca92f4c8";
    private readonly Window win;
    private readonly string root = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Written by Save as four lines: wallet, worker, GPU UUID, then "rated:" followed by the
    /// Percent() value.
    /// </summary>
    private readonly string settings = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                    "Zalvitia", "miner-settings.txt");
    /// <summary>
    /// ids, models and profiles are parallel lists filled together in Detect, so one Gpu combo box
    /// index addresses all three.
    /// </summary>
    private readonly List<string> ids = new List<string>();
    private readonly List<string> models = new List<string>();
    private readonly List<PowerProfile> profiles = new List<PowerProfile>();
    private string savedGpu = "";
    /// <summary>
    /// Profile whose power limit is currently applied; it is set in Start and cleared by
    /// ReleasePower.
    /// </summary>
    private PowerProfile active;
    /// <summary>
    /// Named mutex held while a card's power is under this window's control, so a second window
    /// cannot drive the same GPU.
    /// </summary>
    private Mutex ownership;
    /// <summary>
    /// Percent() value last applied; Preview enables the apply button only when the current
    /// selection differs from it.
    /// </summary>
    private int applied;
    private Process miner;
    private bool starting;
    private bool stopping;
    private bool closing;
    /// <summary>
    /// Time of the last parsed stats line; DateTime.MinValue means no stats since start or since a
    /// retry, and the watchdog ignores that state.
    /// </summary>
    private DateTime sample;
    /// <summary>
    /// Lets Status log a message only when it changes, so the mining message sent with every stats
    /// line is logged once.
    /// </summary>
    private string lastHint = "";

    /// <summary>
    /// Looks up a named element in the loaded XAML; the cast throws InvalidCastException if the
    /// element has another type.
    /// </summary>
    private T View<T>(string name) where T : class
    {
        return (T)win.FindName(name);
    }

    private void Label(string name, string text)
    {
        View<TextBlock>(name).Text = text;
    }

    /// <summary>
    /// One client shared by both public APIs; the 9-second timeout turns a hung request into an
    /// exception that ReadFunds or ReadRewards catches.
    /// </summary>
    private static readonly HttpClient publicApi = new HttpClient { Timeout = TimeSpan.FromSeconds(9) };
    private readonly DispatcherTimer metricsTimer = new DispatcherTimer();
    /// <summary>
    /// Incremented on each wallet edit and on window close; the async reads compare their captured
    /// copy against it to drop stale results.
    /// </summary>
    private int metricsVersion;

    /// <summary>
    /// Loads Window.xaml from the install directory, restores saved settings, wires the handlers
    /// and starts the watchdog; Detect runs once the window has loaded.
    /// </summary>
    public DesktopMiner()
    {
        using (XmlReader reader = XmlReader.Create(Path.Combine(root, "Window.xaml")))
            win = (Window)XamlReader.Load(reader);
        View<TextBox>("WalletLink").Text = WalletUrl;
        View<Button>("CreateWallet").Click += delegate { OpenWallet(); };
        TextBox worker = View<TextBox>("Worker");
        // Characters other than letters, digits, underscore and dash become "-", e.g. "MY PC.1"
        // becomes "MY-PC-1", so the default fits Start's worker pattern.
        worker.Text = Regex.Replace(Environment.MachineName, "[^a-zA-Z0-9_-]", "-");
        try
        {
            string[] saved = File.ReadAllLines(settings);
            // With fewer than three lines, the defaults set above stay in place.
            if (saved.Length >= 3)
            {
                View<TextBox>("Wallet").Text = saved[0];
                worker.Text = saved[1];
                savedGpu = saved[2];
            }
        }
        catch (IOException) { }
        int savedPercent = -1;
        try
        {
            string[] saved = File.ReadAllLines(settings);
            int percent;
            // "rated:80" yields 80, while "rated:-1" (the value Save writes for index 4) or
            // "rated:0" fails the 1–100 check and leaves savedPercent at -1.
            if (saved.Length > 3 && saved[3].StartsWith("rated:") &&
                int.TryParse(saved[3].Substring(6), out percent) && percent >= 1 && percent <= 100)
            {
                savedPercent = percent;
            }
        }
        catch (IOException) { }
        View<TextBox>("Percent").Text = savedPercent > 0 ? savedPercent.ToString() : "75";
        // 100 maps to index 0, 80 to 1, 60 to 2, any other valid percent to 3 (custom, with the
        // number in the Percent box), and no value to 4.
        View<ComboBox>("Power").SelectedIndex = savedPercent == -1 ? 4 :
            savedPercent == 100 ? 0 : savedPercent == 80 ? 1 : savedPercent == 60 ? 2 : 3;
        View<ComboBox>("Gpu").SelectionChanged += delegate
        {
            int selected = View<ComboBox>("Gpu").SelectedIndex;
            // Choosing a card other than the saved one resets power to index 4, whose Percent() is
            // -1, so a saved level is not carried over to a different card.
            if (selected >= 0 && ids[selected] != savedGpu)
                View<ComboBox>("Power").SelectedIndex = 4;
            Preview();
        };
        View<ComboBox>("Power").SelectionChanged += delegate { Preview(); };
        View<TextBox>("Percent").TextChanged += delegate { Preview(); };
        // Works only while a profile is active and no stop is pending; settings are saved only
        // after Apply succeeds.
        View<Button>("ApplyPower").Click += delegate
        {
            if (active == null || stopping) return;
            try
            {
                active.Apply(Percent());
                applied = Percent();
                Save();
                Log("已应用功耗设置：" + active.Current + " W。");
            }
            catch (Exception error)
            {
                MessageBox.Show(win, error.Message, "功耗设置");
            }
            Preview();
        };
        Button action = View<Button>("Action");
        action.IsEnabled = false;
        // A null miner means idle; the button is disabled during starting and stopping, so Start
        // and Stop cannot overlap from here.
        action.Click += delegate
        {
            if (miner == null) Start();
            else Stop();
        };
        SetupWalletMetrics();
        win.Loaded += delegate { Detect(); };
        // Closing is cancelled while starting or mining; the closing flag makes Start call
        // win.Close again once the miner has exited and power is restored.
        win.Closing += delegate(object s, CancelEventArgs e)
        {
            if (starting || miner != null)
            {
                e.Cancel = true;
                closing = true;
                Stop();
            }
        };
        DispatcherTimer watchdog = new DispatcherTimer();
        watchdog.Interval = TimeSpan.FromSeconds(2);
        // Every 2 s it checks whether mining stats are over 15 s old; resetting sample to MinValue
        // makes the reset fire once per gap instead of every tick.
        watchdog.Tick += delegate
        {
            if (miner != null && !stopping && sample != DateTime.MinValue &&
                DateTime.Now - sample > TimeSpan.FromSeconds(15))
            {
                ResetStats();
                Status("等待更新", "正在等待矿工报告新数据。");
                sample = DateTime.MinValue;
            }
        };
        watchdog.Start();
    }

    private void EnableInputs(bool enabled)
    {
        foreach (string id in new[] { "Wallet", "Worker", "Gpu" }) View<Control>(id).IsEnabled = enabled;
    }

    /// <summary>
    /// Runs on a worker thread and asks wslpath inside the distribution for the absolute Linux path
    /// of miner.py, with a 15-second limit.
    /// </summary>
    private string InstalledMinerPath()
    {
        string windows = Path.Combine(root, "miner.py");
        if (!File.Exists(windows)) throw new IOException("未找到安装目录中的 miner.py，请重新安装。");
        ProcessStartInfo convert = Hidden("wsl.exe", Ubuntu + "wslpath -a -u \"" + windows + "\"");
        convert.StandardOutputEncoding = Encoding.UTF8;
        using (Process p = Process.Start(convert))
        {
            if (!p.WaitForExit(15000)) { p.Kill(); throw new IOException("WSL 路径转换超时。"); }
            string path = p.StandardOutput.ReadToEnd().Trim();
            // The result must be a single absolute path with no quote or line break, because Start
            // embeds it between double quotes on the wsl command line.
            if (p.ExitCode != 0 || !path.StartsWith("/", StringComparison.Ordinal) ||
                path.IndexOfAny(new[] { '\r', '\n', '"' }) >= 0)
                throw new IOException("无法转换安装路径，请检查 Ubuntu-24.04 和安装目录。");
            return path;
        }
    }

    /// <summary>
    /// Returns -1 for index 4, the parsed custom text for index 3 (0 if it is not a number), and
    /// otherwise 60, 80 or 100; range checking happens in PowerProfile.
    /// </summary>
    private int Percent()
    {
        int selected = View<ComboBox>("Power").SelectedIndex;
        if (selected == 4) return -1;
        if (selected == 3)
        {
            int value;
            return int.TryParse(View<TextBox>("Percent").Text, out value) ? value : 0;
        }
        return selected == 2 ? 60 : selected == 1 ? 80 : 100;
    }

    /// <summary>
    /// Shows the custom box only for index 3, then asks the selected profile for target watts; an
    /// ArgumentException from Target becomes the label text and disables Apply.
    /// </summary>
    private void Preview()
    {
        bool custom = View<ComboBox>("Power").SelectedIndex == 3;
        View<TextBox>("Percent").Visibility = View<TextBlock>("PercentUnit").Visibility =
            custom ? Visibility.Visible : Visibility.Collapsed;
        int index = View<ComboBox>("Gpu").SelectedIndex;
        if (index < 0) return;
        PowerProfile p = profiles[index];
        Button apply = View<Button>("ApplyPower");
        apply.Visibility = active == null ? Visibility.Collapsed : Visibility.Visible;
        try
        {
            int watts = p.Target(Percent());
            // No wattage is shown when Percent() is -1 or 0.
            Label("Watts", Percent() > 0 ? "目标 " + watts + " W" : "");
            apply.IsEnabled = !stopping && applied != Percent();
        }
        catch (ArgumentException error)
        {
            Label("Watts", error.Message);
            apply.IsEnabled = false;
        }
    }

    /// <summary>
    /// IOExceptions are swallowed, so failing to persist settings never interrupts mining; a GPU
    /// must be selected for the ids lookup.
    /// </summary>
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(settings));
            File.WriteAllLines(settings, new[] { View<TextBox>("Wallet").Text.Trim(), View<TextBox>("Worker").Text.Trim(),
                ids[View<ComboBox>("Gpu").SelectedIndex], "rated:" + Percent() });
        }
        catch (IOException) { }
    }

    /// <summary>
    /// Restores the card's limit before releasing the mutex; because everything depends on active
    /// being set, a second call does nothing.
    /// </summary>
    private void ReleasePower()
    {
        if (active != null)
        {
            try { active.Restore(); }
            catch (Exception error) { Log("恢复功耗上限失败：" + error.Message); }
            active = null;
            Preview();
            if (ownership != null) { ownership.ReleaseMutex(); ownership.Dispose(); ownership = null; }
        }
    }

    private void Log(string message)
    {
        ListBox log = View<ListBox>("Events");
        log.Items.Insert(0, DateTime.Now.ToString("HH:mm:ss") + "    " + message);
        // Newest entries go first; once there are more than 80, the oldest is dropped.
        if (log.Items.Count > 80) log.Items.RemoveAt(80);
    }

    private void Status(string state, string message)
    {
        Label("State", state);
        Label("Hint", message);
        if (message != lastHint) { Log(message); lastHint = message; }
    }

    private void ResetStats()
    {
        Label("Rate", "—"); Label("Temp", "—"); Label("Shares", "—"); Label("Height", "");
    }

    /// <summary>
    /// UseShellExecute must be false for output and error redirection to work.
    /// </summary>
    private static ProcessStartInfo Hidden(string file, string args)
    {
        return new ProcessStartInfo(file, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
    }

    /// <summary>
    /// Runs on window load; any failure, including zero usable rows, ends in the driver status, and
    /// the Action button stays disabled.
    /// </summary>
    private async void Detect()
    {
        try
        {
            string output = await Task.Run(delegate
            {
                // Each CSV row without header or units is: uuid, name, current, default, minimum
                // and maximum power limit.
                using (Process p = Process.Start(Hidden("nvidia-smi.exe",
                        "--query-gpu=uuid,name,power.limit,power.default_limit,power.min_limit,power.max_limit " +
                        "--format=csv,noheader,nounits")))
                {
                    if (!p.WaitForExit(5000)) { p.Kill(); throw new Exception(); }
                    if (p.ExitCode != 0) throw new Exception();
                    return p.StandardOutput.ReadToEnd();
                }
            });
            ComboBox box = View<ComboBox>("Gpu");
            foreach (string row in output.Split('\n'))
            {
                string[] fields = row.Trim().Split(',');
                // Blank trailing lines and rows without six fields or a GPU- UUID are skipped.
                if (fields.Length != 6 || !Regex.IsMatch(fields[0].Trim(), "^GPU-[a-fA-F0-9-]+$")) continue;
                ids.Add(fields[0].Trim()); models.Add(fields[1].Trim());
                profiles.Add(new PowerProfile(fields[0].Trim(), fields[2].Trim(), fields[3].Trim(),
                                              fields[4].Trim(), fields[5].Trim()));
                box.Items.Add(fields[1].Trim());
            }
            if (ids.Count == 0) throw new Exception();
            // IndexOf returns -1 when the saved UUID is absent, so Math.Max falls back to the
            // first card; setting the index triggers Preview.
            box.SelectedIndex = Math.Max(0, ids.IndexOf(savedGpu));
            View<Button>("Action").IsEnabled = true;
            Log("已检测到 " + models[box.SelectedIndex] + "。");
        }
        catch { Status("需要显卡驱动", "未检测到 NVIDIA 显卡，请检查显卡及 NVIDIA 驱动后重新打开。"); }
    }

    /// <summary>
    /// Runs the whole miner lifetime inside one async call; the code after the awaited exit is the
    /// shared cleanup for a user stop, an unexpected exit and a window close.
    /// </summary>
    private async void Start()
    {
        string wallet = View<TextBox>("Wallet").Text.Trim();
        string worker = View<TextBox>("Worker").Text.Trim();
        if (!Regex.IsMatch(wallet, @"\A(SVY)?5[1-9A-HJ-NP-Za-km-z]{47}\z")) { Status("检查地址", "请粘贴完整的 SVY 主网公开收款地址。"); View<TextBox>("Wallet").Focus(); return; }
        if (!Regex.IsMatch(worker, @"\A[a-zA-Z0-9_-]{1,48}\z")) { Status("检查名称", "矿工名可使用英文字母、数字、下划线或短横线，最多 48 个字符。"); return; }
        int gpu = View<ComboBox>("Gpu").SelectedIndex;
        if (gpu < 0) return;
        starting = true;
        EnableInputs(false);
        View<Button>("Action").IsEnabled = false;
        Status("启动中", "正在准备 Ubuntu-24.04 矿工。");
        Process process = null;
        try
        {
            string minerPath = await Task.Run(InstalledMinerPath);
            // starting is cleared here, so a later Closing goes through Stop; if close was
            // requested during path conversion, nothing is held yet and the window can close
            // directly.
            starting = false;
            if (closing) { win.Close(); return; }
            // Wallet and worker are inserted without quotes; the patterns above keep them free of
            // spaces and quotes.
            string arguments = Ubuntu + "python3 -B -u \"" + minerPath + "\" --stop-on-stdin-eof --wallet " + wallet +
                " --worker " + worker + " --gpu " + ids[gpu] + " --max-temp 70";
            bool firstOwner;
            // A Local\ name is scoped to the session; firstOwner false means another window
            // already holds this card.
            ownership = new Mutex(true, @"Local\ZalvitiaPower-" + ids[gpu], out firstOwner);
            if (!firstOwner) { ownership.Dispose(); ownership = null; throw new IOException("另一窗口正在使用这张显卡。"); }
            active = profiles[gpu];
            active.Apply(Percent()); applied = Percent(); Preview();
            // Passes the larger of the baseline and the applied limit, e.g. baseline 250 and
            // current 200 gives --max-watts 250; the option is omitted when neither is positive.
            int maxWatts = Math.Max(active.Baseline, active.Current);
            if (maxWatts > 0) arguments += " --max-watts " + maxWatts;
            ProcessStartInfo start = Hidden("wsl.exe", arguments);
            start.RedirectStandardInput = true;
            start.StandardOutputEncoding = start.StandardErrorEncoding = Encoding.UTF8;
            process = new Process { StartInfo = start };
            // The handlers capture this process, so Post can ignore lines from a miner that is no
            // longer current.
            process.OutputDataReceived += delegate(object s, DataReceivedEventArgs e) { Post(process, e.Data); };
            process.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { Post(process, e.Data); };
            process.Start();
            miner = process;
            stopping = false;
            sample = DateTime.MinValue;
            ResetStats();
            EnableInputs(false);
            View<Button>("Action").Content = "停止挖矿";
            View<Button>("Action").IsEnabled = true;
            Status("连接中", "正在连接主网矿池，等待首份算力报告。");
            // Reading begins only after miner is assigned, so Post's miner != source check passes
            // for the first lines.
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            Save();
            // Waits off the UI thread; the continuation resumes on the dispatcher, where the
            // cleanup touches controls.
            await Task.Run(process.WaitForExit);
            int code = process.ExitCode;
            miner = null;
            process.Dispose();
            process = null;
            ReleasePower();
            EnableInputs(true);
            View<Button>("Action").Content = "开始挖矿";
            View<Button>("Action").IsEnabled = true;
            ResetStats();
            // stopping separates a user stop from an unexpected exit; exit code 22 is treated as a
            // rejected address.
            if (stopping) Status("待机", "挖矿已停止。");
            else if (code == 22) Status("检查地址", "收款地址校验失败，请从钱包重新复制完整地址。");
            else Status("启动失败", "请检查 WSL2、Ubuntu-24.04 和 NVIDIA 驱动。上方状态和运行记录可用于排查。");
            if (closing) win.Close();
        }
        catch (Exception error)
        {
            // If the process had started, closing stdin (see --stop-on-stdin-eof) and waiting for
            // exit happen before the power limit is restored.
            if (process != null)
            {
                try
                {
                    process.StandardInput.Close();
                    await Task.Run(process.WaitForExit);
                }
                catch (InvalidOperationException) { } catch (IOException) { }
                process.Dispose();
            }
            starting = false; miner = null; ReleasePower(); EnableInputs(true);
            View<Button>("Action").Content = "开始挖矿";
            View<Button>("Action").IsEnabled = true; ResetStats();
            Status("启动失败", "无法启动矿工：" + error.Message);
            if (closing) win.Close();
        }
    }

    /// <summary>
    /// Only sends the signal; closing stdin makes the miner exit, and Start's awaited exit then
    /// does the cleanup.
    /// </summary>
    private void Stop()
    {
        if (stopping || miner == null) return;
        stopping = true;
        View<Button>("Action").IsEnabled = false;
        Status("停止中", "正在释放显卡。");
        try { miner.StandardInput.Close(); }
        catch (IOException) { }
    }

    /// <summary>
    /// Called on the process reader threads; blank lines are dropped before anything is queued to
    /// the dispatcher.
    /// </summary>
    private void Post(Process source, string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return;
        win.Dispatcher.BeginInvoke(new Action(delegate
        {
            if (miner != source || stopping) return;
            // NUL characters are removed before the prefix checks.
            line = line.Replace("\0", "").Trim();
            if (line.StartsWith("wsl: Failed to translate")) return;
            // A JSON line must hold hps, temp, accepted and height; a parse failure or a missing
            // key falls back to logging up to 280 characters.
            if (line.StartsWith("{"))
            {
                try
                {
                    Dictionary<string, object> stats = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line);
                    double hps = Convert.ToDouble(stats["hps"]);
                    // For example, hps 2,350,000 shows "2.35 MH/s" and 850,000 shows "850.0 kH/s".
                    Label("Rate", hps >= 1000000 ? (hps / 1000000).ToString("0.00") + " MH/s"
                                                 : (hps / 1000).ToString("0.0") + " kH/s");
                    Label("Temp", stats["temp"] + " °C");
                    Label("Shares", stats["accepted"].ToString());
                    Label("Height", "当前区块  #" + stats["height"]);
                    sample = DateTime.Now;
                    Status("挖矿中", "已接收主网任务，矿池回执和算力约每 5 秒更新。");
                }
                catch { Log(line.Length > 280 ? line.Substring(0, 280) : line); }
                return;
            }
            // Stats are cleared and sample is reset, so the watchdog stays quiet until new stats
            // arrive; the hint comes from the first keyword that matches.
            if (line.StartsWith("Retrying"))
            {
                ResetStats();
                sample = DateTime.MinValue;
                string hint = line.Contains("power limit") ? "显卡功耗上限已变化，请重新检查设置。" :
                              line.Contains("temperature") ? "显卡温度或传感器读数超出限制，等待恢复。" :
                              line.Contains("temporarily unavailable") ? "显卡正由其他矿工使用，等待释放。" :
                              "矿池或显卡暂时不可用，正在重试。";
                Status("等待重试", hint);
                Log(line.Length > 280 ? line.Substring(0, 280) : line);
                return;
            }
            Log(line.Length > 280 ? line.Substring(0, 280) : line);
        }));
    }

    [STAThread]
    public static void Main()
    {
        // Application.Run blocks until the window closes.
        new Application().Run(new DesktopMiner().win);
    }

    /// <summary>
    /// If the default https handler is IE.HTTPS, Edge is launched from either Program Files with
    /// the URL as its argument; otherwise the URL is shell-opened. The link box is shown either
    /// way.
    /// </summary>
    private void OpenWallet()
    {
        string browser = WalletUrl;
        string progId = Registry.GetValue(
            @"HKEY_CURRENT_USER\Software\Microsoft\Windows\Shell\Associations\" +
            @"UrlAssociations\https\UserChoice", "ProgId", "") as string;
        if (string.Equals(progId, "IE.HTTPS", StringComparison.OrdinalIgnoreCase))
        {
            foreach (Environment.SpecialFolder f in new[] {
                        Environment.SpecialFolder.ProgramFilesX86,
                        Environment.SpecialFolder.ProgramFiles })
            {
                string edge = Path.Combine(Environment.GetFolderPath(f),
                                           @"Microsoft\Edge\Application\msedge.exe");
                if (File.Exists(edge)) { browser = edge; break; }
            }
        }
        try
        {
            Process.Start(new ProcessStartInfo(browser, browser == WalletUrl ? "" : WalletUrl)
            { UseShellExecute = true });
            Label("WalletHelp", "已请求打开浏览器。若未弹出，请复制下方网址。");
        }
        catch (Win32Exception)
        {
            Label("WalletHelp", "未能启动浏览器，请复制下方网址到浏览器打开。");
        }
        View<TextBox>("WalletLink").Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Debounce: each wallet edit restarts a 650 ms timer, and after the reads for a valid address
    /// finish, the timer re-arms at 30 s unless the address changed meanwhile.
    /// </summary>
    private void SetupWalletMetrics()
    {
        metricsTimer.Interval = TimeSpan.FromMilliseconds(650);
        View<TextBox>("Wallet").TextChanged += delegate
        {
            metricsVersion++;
            foreach (string id in new[] { "WalletBalance", "PoolPaid", "PoolPending" })
                Label(id, "—");
            Label("RewardHeight", ""); Label("LastPayment", "");
            View<TextBlock>("LastPayment").ToolTip = null;
            metricsTimer.Stop();
            metricsTimer.Interval = TimeSpan.FromMilliseconds(650);
            metricsTimer.Start();
        };
        metricsTimer.Tick += async delegate
        {
            // Stopping first keeps a slow read from overlapping the next tick; the version is
            // captured before any await.
            metricsTimer.Stop(); int version = metricsVersion;
            string address = View<TextBox>("Wallet").Text.Trim();
            // The prefix is removed, so the APIs and the checks below see the bare 48-character
            // form.
            if (address.StartsWith("SVY", StringComparison.Ordinal)) address = address.Substring(3);
            if (!Regex.IsMatch(address, @"\A5[1-9A-HJ-NP-Za-km-z]{47}\z"))
            { Label("LastPayment", "填写完整的主网收款地址后显示余额与收益。"); }
            else
            {
                await Task.WhenAll(ReadFunds(address, version), ReadRewards(address, version));
                if (version == metricsVersion) { metricsTimer.Interval = TimeSpan.FromSeconds(30); metricsTimer.Start(); }
            }
        };
        win.Closed += delegate { metricsVersion++; metricsTimer.Stop(); };
        metricsTimer.Start();
    }

    private static async Task<Dictionary<string, object>> PublicJson(string url)
    {
        string text = await publicApi.GetStringAsync(url);
        return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text);
    }
    /// <summary>
    /// Amounts arrive as JSON strings of digits; NumberStyles.None rejects signs, points and
    /// spaces, and the cast throws if the value is not a string.
    /// </summary>
    private static decimal Atoms(object value) { return decimal.Parse((string)value, NumberStyles.None, CultureInfo.InvariantCulture); }
    /// <summary>
    /// Divides by 10^12, e.g. 1234567000000000 atoms gives "1,234.567" and 1500000000000 gives
    /// "1.5".
    /// </summary>
    private static string Coins(decimal atoms) { return (atoms / 1000000000000m).ToString("#,0.############", CultureInfo.InvariantCulture); }

    private async Task ReadFunds(string address, int version)
    {
        try
        {
            Dictionary<string, object> data = await PublicJson("https://scan.coin.example/api/explorer/address/" + address);
            Dictionary<string, object> account = (Dictionary<string, object>)data["account"];
            // The response is rejected unless it echoes the same address and genesis hash and
            // reports 12 decimals, the scale Coins assumes.
            if (!address.Equals(account["address"]) || !MainnetHash.Equals(account["genesisHash"]) ||
                Convert.ToInt32(account["decimals"]) != 12)
                throw new FormatException();
            // The displayed balance is free plus reserved.
            string total = Coins(Atoms(account["free"]) + Atoms(account["reserved"]));
            if (version == metricsVersion) Label("WalletBalance", total);
        }
        catch (Exception)
        {
            if (version == metricsVersion) Label("WalletBalance", "暂不可用");
        }
    }
    private async Task ReadRewards(string address, int version)
    {
        try
        {
            Dictionary<string, object> data = await PublicJson(
                "https://cloud.coin.example/cloud/api/gpu-rewards?address=" + address);
            if (!address.Equals(data["address"])) throw new FormatException();
            string paid = Coins(Atoms(data["paid"]));
            // A null pending amount shows the checking text instead of a number.
            string pending = data["pending"] == null ? "核对中" : Coins(Atoms(data["pending"]));
            Dictionary<string, object> last = data["last"] as Dictionary<string, object>;
            string status = last == null ? "暂无已确认的发放记录" :
                            "最近一笔已到账 " + Coins(Atoms(last["amount"])) + " SVY";
            // Checked after all parsing, so the labels never show a partial or outdated result.
            if (version != metricsVersion) return;
            Label("PoolPaid", paid); Label("PoolPending", pending); Label("LastPayment", status);
            Label("RewardHeight", "结算至 #" + data["height"]);
            // The tooltip carries the last payment's tx value, or is cleared when there is none.
            View<TextBlock>("LastPayment").ToolTip = last == null ? null : last["tx"];
        }
        catch (Exception)
        {
            if (version != metricsVersion) return;
            Label("PoolPaid", "—"); Label("PoolPending", "—"); Label("RewardHeight", "");
            Label("LastPayment", "矿池结算数据暂不可用，稍后自动重试。");
            View<TextBlock>("LastPayment").ToolTip = null;
        }
    }
}
