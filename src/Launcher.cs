/*
 * Starts a local Node.js panel server and opens its page as a browser app window. Main wraps Run
 * so that any uncaught exception is logged and shown in a dialog. Run finds node.exe through
 * FindNode and spawns ljt-panel.mjs only when nothing already answers on the local port. It then
 * polls PortOpen and ReadToken until the panel has opened the port and written an http URL to
 * panel-token.txt, closes earlier panel windows, and opens the URL in the browser FindBrowser
 * picks or in the shell default. Steps append to a timestamped log in the temp folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

class Launcher
{
    const int PORT = 18090;
    /// <summary>
    /// The log path is also printed in the error dialogs so the user can find it.
    /// </summary>
    static readonly string LOG = Path.Combine(Path.GetTempPath(), "ljt-launcher.log");

    static void Log(string s)
    {
        // Write failures are swallowed so that logging can never abort the launch.
        try { File.AppendAllText(LOG, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + s + "\r\n"); } catch { }
    }

    [STAThread]
    static void Main()
    {
        Log("=== start === base=" + AppDomain.CurrentDomain.BaseDirectory);
        try { Run(); }
        catch (Exception e)
        {
            Log("FATAL " + e.ToString());
            MessageBox.Show("启动出错：" + e.Message + "\n\n日志：" + LOG, "辣椒聊外挂",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    static void Run()
    {
        string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
        Log("dir=" + dir);
        string node = FindNode(dir);
        Log("node=" + (node ?? "(null)"));
        if (node == null)
        {
            MessageBox.Show("找不到 node.exe。\n\n包内应该带 node\\node.exe；\n没有的话装一个 Node.js 18+ 再试。",
                "辣椒聊外挂", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // An open port means a panel is already running, so it is reused and no second node
        // process is started.
        bool alive = PortOpen(PORT);
        Log("port " + PORT + " open=" + alive);
        if (!alive)
        {
            string panel = Path.Combine(dir, "ljt-panel.mjs");
            Log("panel exists=" + File.Exists(panel));
            if (!File.Exists(panel))
            {
                MessageBox.Show("当前目录缺少 ljt-panel.mjs，请把 exe 放在完整包里运行。",
                    "辣椒聊外挂", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            try
            {
                // The panel path is quoted so that a directory containing spaces stays a single
                // argument.
                var psi = new ProcessStartInfo(node, "\"" + panel + "\"");
                psi.WorkingDirectory = dir;
                // UseShellExecute must be false for CreateNoWindow to apply, which keeps node's
                // console hidden.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                var p = Process.Start(psi);
                Log("panel spawned pid=" + (p == null ? -1 : p.Id));
            }
            catch (Exception e)
            {
                Log("spawn failed " + e.Message);
                MessageBox.Show("启动面板失败：" + e.Message, "辣椒聊外挂",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
        }

        string url = null;
        // Polls up to 80 times at 250 ms, about 20 seconds in all, and stops only once the port
        // answers and the token file holds a URL. The sleep comes before each check, so at i = 3
        // the log says 750ms although four sleeps (1000 ms) have passed.
        for (int i = 0; i < 80; i++)
        {
            Thread.Sleep(250);
            if (!PortOpen(PORT)) continue;
            url = ReadToken(dir);
            if (!string.IsNullOrEmpty(url)) { Log("token at " + (i * 250) + "ms = " + url); break; }
        }
        if (string.IsNullOrEmpty(url))
        {
            Log("no token, abort");
            MessageBox.Show("控制台没有起来（18090 端口无响应）。\n\n双击「一键启动.cmd」看它报什么错。\n日志：" + LOG,
                "辣椒聊外挂", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // 关掉我们自己之前开过的窗口（靠窗口标题，不靠 PID——PID 会被复用）
        try
        {
            // Only msedge and chrome processes whose main window title contains the fixed
            // substring are killed. Per-process errors, such as a process that has already exited
            // or access being denied, are ignored.
            foreach (string browser in new[] { "msedge", "chrome" })
                foreach (var p in Process.GetProcessesByName(browser))
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(p.MainWindowTitle) && p.MainWindowTitle.Contains("辣椒聊"))
                        {
                            p.Kill();
                            Log("closed old window pid=" + p.Id);
                        }
                    }
                    catch { }
                }
            // This pause gives the killed windows time to close before the new one opens.
            Thread.Sleep(600);
        }
        catch { }

        string browserExe = FindBrowser();
        Log("browser=" + (browserExe ?? "(null, fallback)"));
        try
        {
            if (browserExe != null)
            {
                // 独立用户目录：新进程，不会被同一浏览器里别的窗口吸过去
                string prof = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LJTApp", "browser-profile");
                try { Directory.CreateDirectory(prof); } catch { }
                var psi = new ProcessStartInfo(browserExe,
                    "--app=" + url + " --user-data-dir=\"" + prof + "\" --window-size=1620,960 --window-position=80,60 --no-first-run --no-default-browser-check");
                psi.UseShellExecute = false;
                var p = Process.Start(psi);
                Log("browser spawned pid=" + (p == null ? -1 : p.Id));
            }
            else
            {
                // The bare URL is handed to Process.Start. If that fails, the catch below shows
                // the URL so the user can open it by hand.
                Process.Start(url);
                Log("default browser opened");
            }
        }
        catch (Exception e)
        {
            Log("browser failed " + e.Message);
            MessageBox.Show("打开窗口失败：" + e.Message + "\n\n手动打开：\n" + url,
                "辣椒聊外挂", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        Log("=== done ===");
    }

    static bool PortOpen(int port)
    {
        try
        {
            using (var c = new TcpClient())
            {
                // The connect wait is capped at 300 ms and a timeout returns false. A refused
                // connection throws from EndConnect and also yields false.
                var r = c.BeginConnect("127.0.0.1", port, null, null);
                if (!r.AsyncWaitHandle.WaitOne(300)) return false;
                c.EndConnect(r);
                return true;
            }
        }
        catch { return false; }
    }

    static string ReadToken(string dir)
    {
        try
        {
            string f = Path.Combine(dir, "panel-token.txt");
            if (!File.Exists(f)) return null;
            string s = File.ReadAllText(f).Trim();
            // Only text starting with "http" counts. A missing or unreadable file, or any other
            // content, returns null and the polling loop keeps waiting.
            return s.StartsWith("http") ? s : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns the first existing file in this order: bundled node, config nodePath, each PATH
    /// entry, .dsh runtimes, then two usual install paths. Returns null if none exists.
    /// </summary>
    static string FindNode(string dir)
    {
        // 1) 自带 node
        string bundled = Path.Combine(dir, "node", "node.exe");
        if (File.Exists(bundled)) return bundled;
        // 2) config.json 里的 nodePath
        string cfg = Path.Combine(dir, "config.json");
        if (File.Exists(cfg))
        {
            try
            {
                string raw = File.ReadAllText(cfg);
                // The JSON is scanned as text rather than parsed. It takes the first quoted string
                // after the colon that follows "nodePath", so "nodePath": "C:\\nodejs\\node.exe"
                // gives C:\nodejs\node.exe once doubled backslashes collapse. Values of three
                // characters or fewer are rejected.
                int i = raw.IndexOf("\"nodePath\"");
                if (i >= 0)
                {
                    int colon = raw.IndexOf(':', i);
                    int q1 = raw.IndexOf('"', colon + 1);
                    int q2 = raw.IndexOf('"', q1 + 1);
                    if (q1 > 0 && q2 > q1)
                    {
                        string p = raw.Substring(q1 + 1, q2 - q1 - 1).Replace("\\\\", "\\");
                        if (p.Length > 3 && File.Exists(p)) return p;
                    }
                }
            }
            catch { }
        }
        // 3) PATH
        string path = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (string d in path.Split(';'))
        {
            if (d.Trim().Length == 0) continue;
            // Path.Combine can throw on entries with invalid characters, and those entries are
            // skipped.
            try { string p = Path.Combine(d.Trim(), "node.exe"); if (File.Exists(p)) return p; }
            catch { }
        }
        // 4) 用户目录下 .dsh 运行时里的 Node（有的话）
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string dshRuntimes = Path.Combine(home, ".dsh", "dsh-runtimes");
        if (Directory.Exists(dshRuntimes))
        {
            try
            {
                // Whichever runtime folder GetDirectories lists first with a node.exe is used.
                foreach (string d in Directory.GetDirectories(dshRuntimes))
                {
                    string p = Path.Combine(d, "dependencies", "node", "bin", "node.exe");
                    if (File.Exists(p)) return p;
                }
            }
            catch { }
        }
        // 5) 常见安装路径
        string[] candidates = new[] {
            @"C:\Program Files\nodejs\node.exe",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\nodejs\node.exe"),
        };
        foreach (string p in candidates) if (File.Exists(p)) return p;
        return null;
    }

    static string FindBrowser()
    {
        // The Edge paths are listed before the Chrome paths, so Edge wins when both are installed.
        // A null result makes Run fall back to the default browser.
        string[] candidates = new[] {
            @"C:\Program Files (x86)\Microsoft\Edge\Application\msedge.exe",
            @"C:\Program Files\Microsoft\Edge\Application\msedge.exe",
            @"C:\Program Files\Google\Chrome\Application\chrome.exe",
            @"C:\Program Files (x86)\Google\Chrome\Application\chrome.exe",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Google\Chrome\Application\chrome.exe"),
        };
        foreach (string p in candidates) if (File.Exists(p)) return p;
        return null;
    }
}
