/*
 * Checks for, downloads and stages program updates. CheckAsync fetches a key=value manifest that
 * Parse turns into UpdateInfo, and the caller uses IsNewer to decide whether to proceed.
 * DownloadAndPrepareAsync then downloads the zip into an _update folder inside the app directory,
 * verifies the optional SHA-256, extracts it and writes a batch script. The caller hands the
 * script path to LaunchApplier and exits. The script copies the payload over the app folder except
 * config.json, restarts the exe and deletes itself, while CleanupOnStartup removes whatever is
 * left.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DorriTix.Core.Update
{
    /// <summary>
    /// 更新信息（由 workbench_version.txt 解析得到）。
    /// </summary>
    public class UpdateInfo
    {
        public string Version { get; set; } = "";
        public string Url { get; set; } = "";     // 更新包 zip 下载地址
        /// <summary>
        /// Stored upper-case by Parse; when empty, the hash check is skipped entirely.
        /// </summary>
        public string Sha256 { get; set; } = "";  // 可选
        /// <summary>
        /// Zero when absent or unparsable; it serves as the download total when the response has no
        /// Content-Length.
        /// </summary>
        public long Size { get; set; }            // 可选，字节
        public bool Force { get; set; }           // 可选，强制更新
        public string Notes { get; set; } = "";   // 可选，更新说明

        /// <summary>
        /// Example: 1572864 bytes gives "1.5 MB", 1536 gives "1.5 KB", and zero or negative gives
        /// "?".
        /// </summary>
        public string SizeText
        {
            get
            {
                if (Size <= 0) return "?";
                return Size >= 1024 * 1024
                    ? (Size / 1024.0 / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " MB"
                    : (Size / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " KB";
            }
        }
    }

    /// <summary>
    /// 在线更新服务。
    /// - 检查：拉取 version.txt（key=value）。
    /// - 下载：从清单里的 url 下载更新包。
    /// - 安装：解压后派给 bat 子进程替换文件、重启。
    /// </summary>
    public class UpdateService
    {
        public const string DefaultManifestUrl = "https://www.updates-primary.example/tool/PC/workbench_version.txt";

        public static string ManifestUrl
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("LANMETEC_UPDATE_URL");
                return string.IsNullOrWhiteSpace(env) ? DefaultManifestUrl : env.Trim();
            }
        }

        private readonly string _appDir;
        private readonly string _currentVersion;

        public UpdateService(string appDir, string currentVersion)
        {
            _appDir = appDir;
            _currentVersion = currentVersion;
        }

        private static HttpClient MakeHttp()
        {
            // A ten-minute timeout covers large downloads; CheckAsync lowers it to twenty seconds
            // for the manifest.
            var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            http.DefaultRequestHeaders.Add("User-Agent", "DorriTix/PC");
            return http;
        }

        /// <summary>检查远程版本。返回 null 表示无更新或请求失败（调用方无需区分）。</summary>
        public async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
        {
            try
            {
                // Any failure returns null, the same as a manifest missing version or url. The
                // result is not compared with the current version here; IsNewer does that.
                using var http = MakeHttp();
                http.Timeout = TimeSpan.FromSeconds(20);
                // 防 CDN/代理缓存：加时间戳参数
                var text = await http.GetStringAsync(ManifestUrl + "?t=" + DateTime.Now.Ticks).ConfigureAwait(false);
                return Parse(text);
            }
            catch { return null; }
        }

        /// <summary>解析 version.txt（支持 key=value，# 注释）。</summary>
        public static UpdateInfo? Parse(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var info = new UpdateInfo();
            foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var eq = line.IndexOf('=');
                // Skips lines with no '=' or an empty key such as "=x". Only the first '=' splits,
                // so values may contain '='. Keys are case-insensitive, unknown keys are ignored
                // and a later duplicate key overwrites an earlier one.
                if (eq <= 0) continue;
                var key = line.Substring(0, eq).Trim().ToLowerInvariant();
                var val = line.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "version": info.Version = val; break;
                    case "url": info.Url = val; break;
                    case "sha256": info.Sha256 = val.ToUpperInvariant(); break;
                    // TryParse sets s to 0 on failure, so "abc" gives Size 0.
                    case "size": long s; long.TryParse(val, out s); info.Size = s; break;
                    case "notes": info.Notes = val; break;
                    // Only "1" or "true" in any case counts as forced; "yes" does not.
                    case "force": info.Force = val == "1" || val.Equals("true", StringComparison.OrdinalIgnoreCase); break;
                }
            }
            // Version and url are required, and the other keys are optional.
            if (string.IsNullOrWhiteSpace(info.Version) || string.IsNullOrWhiteSpace(info.Url)) return null;
            return info;
        }

        /// <summary>远程版本是否比当前新（按点分整数比较）。</summary>
        public bool IsNewer(string remote) => CompareVersion(remote, _currentVersion) > 0;

        public static int CompareVersion(string a, string b)
        {
            // Example: "v1.2" against "1.10" compares [1,2] with [1,10], and 2<10 gives -1. "1.2"
            // against "1.2.0" gives 0 because a missing part counts as 0, as does a non-numeric
            // part like "3-beta".
            var pa = (a ?? "").Trim().TrimStart('v', 'V').Split('.');
            var pb = (b ?? "").Trim().TrimStart('v', 'V').Split('.');
            int n = Math.Max(pa.Length, pb.Length);
            for (int i = 0; i < n; i++)
            {
                int x = i < pa.Length ? Int(pa[i]) : 0;
                int y = i < pb.Length ? Int(pb[i]) : 0;
                if (x != y) return x > y ? 1 : -1;
            }
            return 0;
        }
        private static int Int(string s) { int v; return int.TryParse(s, out v) ? v : 0; }

        /// <summary>
        /// 下载 + 校验 + 解压。
        /// 返回：可执行的安装 bat 路径（由调用方启动它并退出自身）。
        /// progress：(stage, percent 0-100)。
        /// </summary>
        public async Task<string> DownloadAndPrepareAsync(UpdateInfo info, Action<string, int>? progress, CancellationToken ct = default)
        {
            // The staging folder sits inside the app directory; the generated script relies on
            // that when it goes one level up to find its target.
            var updateDir = Path.Combine(_appDir, "_update");
            var zipPath = Path.Combine(updateDir, "workbench.zip");

            // 清理上一次残留（兼容被占用时的脏目录）
            if (Directory.Exists(updateDir)) SafeDeleteDir(updateDir);
            // If SafeDeleteDir could not remove the old folder, CreateDirectory still succeeds on
            // the existing one.
            Directory.CreateDirectory(updateDir);

            progress?.Invoke("正在下载 " + info.SizeText + " …", 0);

            // 1) 下载
            using (var http = MakeHttp())
            using (var resp = await http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
            {
                resp.EnsureSuccessStatusCode();
                // The header length wins and the manifest size is the fallback; when both are
                // unknown, no percentage is reported during the download.
                var total = resp.Content.Headers.ContentLength ?? info.Size;
                using var src = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using var dst = new FileStream(zipPath, FileMode.Create, FileAccess.Write, FileShare.None);
                var buf = new byte[81920];
                long got = 0;
                int lastPct = -1;
                int read;
                while ((read = await src.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
                {
                    await dst.WriteAsync(buf, 0, read, ct).ConfigureAwait(false);
                    got += read;
                    if (total > 0)
                    {
                        // Example: 5 MB received of 20 MB gives 25. Because lastPct is compared
                        // first, progress fires only when the whole percentage changes, not on
                        // every 80 KB chunk.
                        var pct = (int)(got * 100 / total);
                        if (pct != lastPct && progress != null)
                        {
                            progress(string.Format(CultureInfo.InvariantCulture, "正在下载 {0} / {1}（{2}%）", MB(got), MB(total), pct), pct);
                            lastPct = pct;
                        }
                    }
                }
            }

            // 2) SHA256 校验
            if (!string.IsNullOrWhiteSpace(info.Sha256))
            {
                progress?.Invoke("校验文件完整性…", 100);
                var actual = Sha256Of(zipPath);
                // On a mismatch the zip is deleted and the exception aborts before extraction, so
                // the program files are never touched.
                if (!string.Equals(actual, info.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    try { File.Delete(zipPath); } catch { }
                    throw new InvalidDataException("更新包校验失败（SHA256 不一致），已丢弃。\n期望：" + info.Sha256 + "\n实际：" + actual);
                }
            }

            // 3) 解压
            progress?.Invoke("解压更新包…", 100);
            var stage = Path.Combine(updateDir, "files");
            if (Directory.Exists(stage)) SafeDeleteDir(stage);
            ZipFile.ExtractToDirectory(zipPath, stage);
            // 兼容"zip 内含顶层文件夹"：若 stage 里只有一个子目录且没有文件，就把内部那层当作真正的 payload
            var top = Directory.GetDirectories(stage);
            // Example: a zip holding only "App\..." makes stage point to files\App.
            if (Directory.GetFiles(stage).Length == 0 && top.Length == 1)
                stage = top[0];
            // At least one exe must sit directly in the payload folder, since the script restarts
            // the exe by name from the app folder root.
            if (Directory.GetFiles(stage, "*.exe").Length == 0)
                throw new InvalidDataException("更新包里没有找到主程序 exe，已中止（请检查打包是否把 exe 放到了子目录）。");

            progress?.Invoke("准备替换…", 100);

            // 安装 bat
            var batPath = Path.Combine(updateDir, "apply_update.bat");
            var exe = Path.GetFileName(Assembly.GetEntryAssembly()?.Location ?? "");
            // The path is passed relative to _update, e.g. "files" or "files\App", so the script
            // can resolve it from its own location. With ASCII encoding, non-ASCII characters in
            // folder or exe names become '?'.
            File.WriteAllText(batPath, BuildBat(stage.Substring(updateDir.Length + 1), exe), Encoding.ASCII);

            return batPath;
        }

        /// <summary>启动安装 bat（隐藏 cmd 窗口，工作目录设为程序目录）。</summary>
        public void LaunchApplier(string batPath)
        {
            // cmd runs the script hidden with the app folder as working directory. The script
            // waits three seconds, so the caller must exit by then to release file locks.
            var psi = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = "/c \"" + batPath + "\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = _appDir
            };
            Process.Start(psi);
        }

        // bat：等旧进程退出 -> robocopy(保留 config.json) -> 启动主程序 exe -> 自删
        // src：payload 相对 _update 的路径（files 或 files\顶层文件夹）；exe：主程序文件名。
        private static string BuildBat(string src, string exe)
        {
            var sb = new StringBuilder();
            sb.AppendLine("@echo off");
            sb.AppendLine("setlocal");
            sb.AppendLine("rem wait for the main process to release file locks");
            sb.AppendLine("timeout /t 3 /nobreak >nul");
            sb.AppendLine("set \"SRC=%~dp0" + src + "\"");
            sb.AppendLine("pushd \"%~dp0..\"");
            sb.AppendLine("set \"DST=%CD%\"");
            sb.AppendLine("popd");
            sb.AppendLine("rem /XF config.json -- never touch user data");
            sb.AppendLine("robocopy \"%SRC%\" \"%DST%\" /E /IS /IT /XF config.json /NFL /NDL /NJH /NJS /NC /NS >nul");
            // robocopy exit codes 8 and above mean some files could not be copied; lower codes are
            // success variants.
            sb.AppendLine("if errorlevel 8 goto failed");
            sb.AppendLine("start \"\" \"%DST%\\" + exe + "\"");
            sb.AppendLine("goto cleanup");
            sb.AppendLine(":failed");
            sb.AppendLine("rem this script runs hidden: show the message in a window of its own and wait for it");
            sb.AppendLine("start \"Update failed\" /wait cmd /c \"echo Update failed: cannot overwrite program files.&echo Please close the app and unzip _update\\files into the app folder manually.&pause\"");
            sb.AppendLine(":cleanup");
            sb.AppendLine("timeout /t 2 /nobreak >nul");
            sb.AppendLine("rd /s /q \"%~dp0files\" 2>nul");
            sb.AppendLine("del \"%~f0\" 2>nul");
            sb.AppendLine("endlocal");
            return sb.ToString();
        }

        /// <summary>
        /// Produces upper-case hex, matching the form Parse stores; the comparison is
        /// case-insensitive anyway.
        /// </summary>
        public static string Sha256Of(string path)
        {
            using var sha = SHA256.Create();
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            var hash = sha.ComputeHash(fs);
            var sb = new StringBuilder(hash.Length * 2);
            foreach (var b in hash) sb.Append(b.ToString("X2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        private static string MB(long bytes) => (bytes / 1024.0 / 1024.0).ToString("0.#", CultureInfo.InvariantCulture) + " MB";

        private static void SafeDeleteDir(string dir)
        {
            // One retry after 200 ms covers briefly locked files; a second failure is swallowed
            // and the folder may remain.
            try { Directory.Delete(dir, true); }
            catch { Thread.Sleep(200); try { Directory.Delete(dir, true); } catch { } }
        }

        /// <summary>启动时清理 _update 残留（安装成功执行后会自删，这里兜底）。</summary>
        public void CleanupOnStartup()
        {
            try
            {
                // Any failure is ignored so startup continues.
                var dir = Path.Combine(_appDir, "_update");
                if (Directory.Exists(dir)) SafeDeleteDir(dir);
            }
            catch { }
        }
    }
}
