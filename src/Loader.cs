using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Diagnostics;
using System.Reflection;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;

// ElleTor launcher and updater - it installs the latest version, updates it and removes it completely.
//
//   Loader.exe                install (interactive)
//   Loader.exe --dir DIR      install into DIR
//   Loader.exe --silent       no windows, for automation
//   Loader.exe --uninstall    remove the whole installation
//   Loader.exe --channel stable|preview   choose the update channel
// Exit codes: 0 success - 1 failure - 2 invalid feed address - 3 unsafe test folder
//
// With the launcher in place it also handles updating the application:
//   ElleTor.exe --apply packages\ElleTor-x.y.z.zip --version x.y.z --sha256 <hex>

static class Loader {
	public const string FEED = "https://cdn.elletor.example/launcher/";
	static string UNINSTALL_KEY = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ElleTor";
	static readonly bool Test = Environment.GetEnvironmentVariable("ELLETOR_TEST") == "1";

	public static string Root;
	public static string Feed;
	public static string Channel;

	public static bool Silent, NoStart;
	public static int  After;
	public static string Lang = "en";
	// --silent: no windows, for automatic install, update or removal

	static Dictionary<string, string> texts = new Dictionary<string, string>();

	public class Manifest { public string Version, Zip, Sha; public long Size; }

	public class SetupError: Exception { public SetupError(string code): base(code) {} }
	// Installation error that can be shown without technical details

	[DllImport("user32.dll")] static extern bool SetProcessDPIAware();
	// Sharp window on high-DPI screens

	static string TestFolder(string name) {
		string value = Test ? Environment.GetEnvironmentVariable(name) : null;
		return String.IsNullOrEmpty(value) ? null : value;
	}

	[STAThread]
	static int Main(string[] args) {
		// TLS 1.2 and 1.3; if the runtime refuses them with NotSupportedException, TLS 1.2 alone
		// is used.
		try { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13; } catch (NotSupportedException) { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; }
		var extra = new List<string>();
		string mode = "", apply = null, version = null, sha = null;
		bool dir = false;
		Root = Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"Programs", "ElleTor");
		// Default installation - in your user account, without UAC

		Feed = FEED;
		for (int i = 0; i < args.Length; i++) {
			string a = args[i], next = i + 1 < args.Length ? args[i + 1] : null;
			if      (a == "--apply"     && next != null) { mode = "apply"; apply = next; i++; }
			else if (a == "--version"   && next != null) { version = next; i++; }
			else if (a == "--sha256"    && next != null) { sha = next; i++; }
			else if (a == "--uninstall")                 mode = "uninstall";
			else if (a == "--remove"    && next != null) { mode = "remove"; Root = next; i++; }
			else if (a == "--after"     && next != null) { Int32.TryParse(next, out After); i++; }
			else if (a == "--dir"    && next != null) { Root = Path.GetFullPath(next); dir = true; i++; }
			else if (a == "--feed"   && next != null) { if (!Regex.IsMatch(next, @"^http://127\.0\.0\.1:\d{2,5}/$")) return 2; Feed = next; i++; }
                        // Address is valid only on this machine - it is used for testing

			else if (a == "--channel" && next != null) { Channel = next == "preview" ? "preview" : "stable"; i++; }
			else if (a == "--silent")                    Silent = true;
			else if (a == "--no-start")                  NoStart = true; // do not start the application afterwards
			else extra.Add(a);
		}

		string self = Assembly.GetExecutingAssembly().Location;
		// A starter inside an installation works on its own folder unless --dir is given; --remove
		// keeps the folder it was given.
		if (!dir && mode != "remove" && File.Exists(Path.Combine(Path.GetDirectoryName(self), "current.txt"))) Root = Path.GetDirectoryName(self);
		// Started from an installation folder: work on that installation

		if (Test) {
			Silent = true;
			UNINSTALL_KEY += "-Test";
			string programs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ElleTor");
			// Refuses to run a test against the real per-user install folder, so test runs never
			// touch or remove a real installation; exit code 3.
			if (String.Equals(Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar), programs, StringComparison.OrdinalIgnoreCase)) return 3;
		}
		LoadTexts();
		string starter = Path.Combine(Root, "ElleTor.exe");
		// True only when this process is the starter in Root, and not a downloaded setup copy.
		bool atRoot = String.Equals(Path.GetFullPath(self), Path.GetFullPath(starter), StringComparison.OrdinalIgnoreCase);
		// Removes the starter left by a previous self-replace; it fails silently while that file
		// is still locked.
		try { File.Delete(starter + ".old"); } catch {}

		// Started as the installed starter without a mode: just start the application.
		if (mode == "") {
			if (atRoot) {
				string app = CurrentApp();
				if (app != null) { StartApp(app, extra.ToArray()); return 0; }
			}
		}

		// Apply sets up its own form thread, so this happens before the shared UI setup below.
		if (mode == "apply") return Apply(apply, version, sha);
		// Update handed over by the running application

		SetProcessDPIAware();
		Application.EnableVisualStyles();
		Application.SetCompatibleTextRenderingDefault(false);

		if (mode == "uninstall") return Uninstall(self);
		if (mode == "remove")    return Remove(self);
		return Install(self);
	}

	// TEXTS ----------------------------------------------------------------

	static void LoadTexts() {
		string lang = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
		var all = new Dictionary<string, Dictionary<string, string>>();
		using (Stream st = Assembly.GetExecutingAssembly().GetManifestResourceStream("texts.txt"))
		using (var sr = new StreamReader(st, Encoding.UTF8)) {
			string line;
			while ((line = sr.ReadLine()) != null) {
				string[] f = line.Split('\t'); // lang TAB key TAB text
				if (f.Length != 3) continue;
				if (!all.ContainsKey(f[0])) all[f[0]] = new Dictionary<string, string>();
				all[f[0]][f[1]] = f[2];
			}
		}
		Lang = all.ContainsKey(lang) ? lang : "en";
		// Assumes the resource always has "en" lines; otherwise this lookup throws.
		texts = all[Lang];
		foreach (KeyValuePair<string, string> pair in all["en"])
			if (!texts.ContainsKey(pair.Key)) texts[pair.Key] = pair.Value;
			// Keys missing in a language fall back to the English text
	}

	// Text from the language file; pairs replace {name} placeholders.
	public static string T(string key, params object[] pairs) {
		string text = texts.ContainsKey(key) ? texts[key] : key;
		// Pairs are name, value, name, value; an odd trailing item is ignored. Example: T("k",
		// "code", 5) replaces "{code}" with "5".
		for (int i = 0; i + 1 < pairs.Length; i += 2)
			text = text.Replace("{" + pairs[i] + "}", Convert.ToString(pairs[i + 1], System.Globalization.CultureInfo.InvariantCulture));
		return text;
	}

	// APPLICATION FOLDERS: app-MAJOR.MINOR.PATCH ----------------------------------------

	static Version VersionOf(string folder) {
		Match m = Regex.Match(Path.GetFileName(folder), @"^app-(\d+)\.(\d+)\.(\d+)$");
		return m.Success ? new Version(Int32.Parse(m.Groups[1].Value), Int32.Parse(m.Groups[2].Value), Int32.Parse(m.Groups[3].Value)) : null;
	}

	// Folder named in current.txt, if it is complete
	static string CurrentApp() {
		try {
			string cur = File.ReadAllText(Path.Combine(Root, "current.txt")).Trim();
			// The name is accepted only if it matches app-X.Y.Z and contains ElleTor.exe, so a
			// value like "..\x" is ignored.
			if (VersionOf(cur) != null && File.Exists(Path.Combine(Root, cur, "ElleTor.exe"))) return Path.Combine(Root, cur);
		} catch {}
		// Missing or invalid: take the newest complete folder

		string best = null; Version bestV = null;
		if (Directory.Exists(Root))
			foreach (string dir in Directory.GetDirectories(Root, "app-*")) {
				Version v = VersionOf(dir);
				if (v == null || !File.Exists(Path.Combine(dir, "ElleTor.exe"))) continue;
				// Compares as Version, so 1.10.0 ranks above 1.9.0, unlike a text comparison.
				if (bestV == null || v > bestV) { bestV = v; best = dir; }
			}
		return best;
	}

	// Backslashes before a quote or at the end are doubled, so they escape no quote.
	static string Quote(string arg) { return "\"" + Regex.Replace(arg, @"(\\+)(?=""|\z)", "$1$1").Replace("\"", "\\\"") + "\""; }

	static void StartApp(string app, string[] args) {
		if (NoStart) return;
		var sb = new StringBuilder();
		foreach (string a in args) sb.Append(sb.Length > 0 ? " " : "").Append(Quote(a));
		Process.Start(new ProcessStartInfo(Path.Combine(app, "ElleTor.exe"), sb.ToString()) { UseShellExecute = true, WorkingDirectory = app });
	}

	static List<Process> Running() {
		var list = new List<Process>();
		// Only processes started from this installation's app-* folders count; copies elsewhere
		// are left running. Processes whose module cannot be read are skipped.
		string prefix = Path.GetFullPath(Root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar + "app-";
		foreach (Process pr in Process.GetProcessesByName("ElleTor")) {
			try { if (pr.MainModule.FileName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) list.Add(pr); } catch {}
		}
		return list;
	}

	// Wait for running copies to exit, and only then terminate the processes that are still running.
	static void CloseRunning(int waitMs) {
		var till = DateTime.Now.AddMilliseconds(waitMs);
		while (Running().Count > 0 && DateTime.Now < till) System.Threading.Thread.Sleep(200);
		// Whatever is still running after the wait is killed, waiting up to 5 s for each one.
		foreach (Process pr in Running()) { try { pr.Kill(); pr.WaitForExit(5000); } catch {} }
	}

	// DOWNLOADS ----------------------------------------

	// A request to the update channel
	public static string Fetch(string url) {
		var request = (HttpWebRequest)WebRequest.Create(url);
		request.UserAgent = "ElleTor-Setup";
		request.Timeout = 20000;
		request.Headers[HttpRequestHeader.CacheControl] = "no-cache";
		using (WebResponse response = request.GetResponse()) using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
	}

	public delegate void Progress(long done, long total);

	// Download a file, reporting progress at most every 100 ms.
	public static void Download(string url, string file, long size, Progress progress) {
		var request = (HttpWebRequest)WebRequest.Create(url);
		request.UserAgent = "ElleTor-Setup";
		request.Timeout = 30000;
		request.ReadWriteTimeout = 30000;
		using (WebResponse response = request.GetResponse())
		using (Stream from = response.GetResponseStream())
		using (var to = new FileStream(file, FileMode.Create, FileAccess.Write)) {
			var buffer = new byte[65536];
			long done = 0; int n; DateTime shown = DateTime.MinValue;
			while ((n = from.Read(buffer, 0, buffer.Length)) > 0) {
				to.Write(buffer, 0, n); done += n;
				// Starts at MinValue, so the first chunk is always reported; the final call always
				// reports the total.
				if ((DateTime.Now - shown).TotalMilliseconds > 100) { shown = DateTime.Now; progress(done, size); }
			}
			progress(done, size);
		}
	}

	// CHECK SUM (lowercase SHA-256 hex hash) ------------------------------------

	public static string Sha256(string file) {
		using (var hash = System.Security.Cryptography.SHA256.Create())
		using (var stream = File.OpenRead(file)) {
			var sb = new StringBuilder();
			foreach (byte b in hash.ComputeHash(stream)) sb.Append(b.ToString("x2"));
			return sb.ToString();
		}
	}

	// Unpack into app-x.y.z.part and rename it only when complete - never a half-unpacked application folder.
	public static string Unpack(string zip, string version, Progress progress) {
		string target = Path.Combine(Root, "app-" + version);
		string staging = target + ".part";
		if (Directory.Exists(staging)) Directory.Delete(staging, true);
		Directory.CreateDirectory(staging);
		string prefix = Path.GetFullPath(staging).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
		using (ZipArchive archive = ZipFile.OpenRead(zip)) {
			int done = 0;
			foreach (ZipArchiveEntry entry in archive.Entries) {
				done++;
				string dest = Path.GetFullPath(Path.Combine(staging, entry.FullName.Replace('/', '\\')));
				// Rejects entries whose resolved path escapes the staging folder, such as names
				// with "..\" or a rooted path. The trailing separator on prefix stops a sibling
				// like "app-1.2.3.partX" from passing the check.
				if (!dest.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) throw new IOException("unsafe path in package: " + entry.FullName); // entries outside the folder are refused
				if (entry.FullName.EndsWith("/")) Directory.CreateDirectory(dest);
				else {
					Directory.CreateDirectory(Path.GetDirectoryName(dest));
					entry.ExtractToFile(dest, true);
					progress(done, archive.Entries.Count);
				}
			}
		}
		if (!File.Exists(Path.Combine(staging, "ElleTor.exe"))) throw new IOException("package without ElleTor.exe");
		if (Directory.Exists(target)) Directory.Delete(target, true);
		// The target folder appears only through this rename, so CurrentApp never sees a
		// half-written app folder; an interrupted unpack leaves only a ".part" folder, which
		// Switch later deletes.
		Directory.Move(staging, target);
		return target;
	}

	// Switch to use the new folder - after this point the version is really complete.
	static void Switch(string app) {
		// current.txt is written before old folders are pruned, so if pruning fails the new
		// version is still the one that starts.
		File.WriteAllText(Path.Combine(Root, "current.txt"), Path.GetFileName(app));
		Version current = VersionOf(app);
		var older = new List<string>();
		if (Directory.Exists(Root))
			foreach (string dir in Directory.GetDirectories(Root, "app-*")) {
				Version v = VersionOf(dir);
				// Only ".part" leftovers are removed; other app-* names that do not parse as a
				// version are left alone.
				if (v == null) { if (dir.EndsWith(".part")) TryDelete(dir); }
				else if (v < current) older.Add(dir);
			}
		// Sorts newest first, so index 0 and 1 are kept. Example: current 1.5.0 with 1.4.0, 1.3.0
		// and 1.2.0 present keeps 1.4.0 and 1.3.0 and deletes 1.2.0. Folders newer than the
		// current one are never added, so they are kept.
		older.Sort((a, b) => VersionOf(b).CompareTo(VersionOf(a)));
		for (int i = 2; i < older.Count; i++) TryDelete(older[i]); // keep the two newest older versions
	}

	static void TryDelete(string path) { try { if (Directory.Exists(path)) Directory.Delete(path, true); else if (File.Exists(path)) File.Delete(path); } catch {} }

	// Replace the starter in the installation folder with the one shipped in the package.
	static void UpdateStarter(string app, string self) {
		string src = Path.Combine(app, "Starter.exe");
		string dst = Path.Combine(Root, "ElleTor.exe");
		if (!File.Exists(src)) return;
		try {
			if (File.Exists(dst) && Sha256(dst) == Sha256(src)) return; // identical, nothing to do
			// Only one ".old" copy is kept; the next start of the starter deletes it once it is no
			// longer locked.
			if (File.Exists(dst)) { TryDelete(dst + ".old"); File.Move(dst, dst + ".old"); } // a running file can be renamed but not overwritten
			File.Copy(src, dst);
		} catch {}
	}

	// Entry in the Windows list of installed programs, for the current user.
	static void Register(string version, string app) {
		long kb = 0;
		// Sizes are rounded down per file to whole KB, so many small files count as less.
		try { foreach (string f in Directory.GetFiles(app, "*", SearchOption.AllDirectories)) kb += new FileInfo(f).Length / 1024; } catch {}
		using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UNINSTALL_KEY)) {
			string starter = Path.Combine(Root, "ElleTor.exe");
			key.SetValue("DisplayName", "ElleTor");
			key.SetValue("DisplayVersion", version);
			key.SetValue("Publisher", "ElleTor");
			key.SetValue("DisplayIcon", starter + ",0");
			key.SetValue("InstallLocation", Root);
			key.SetValue("UninstallString", Quote(starter) + " --uninstall");
			key.SetValue("URLInfoAbout", "https://elletor.example/");
			// EstimatedSize is a DWORD, so it is capped at Int32.MaxValue KB.
			key.SetValue("EstimatedSize", (int)Math.Min(kb, Int32.MaxValue), RegistryValueKind.DWord);
			key.SetValue("NoModify", 1, RegistryValueKind.DWord);
			key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
		}
	}

	// Short message for the user, without technical details.
	public static string MessageFor(Exception e) {
		if (e is SetupError && e.Message == "damaged") return T("launcherSetupDamaged");
		if (e is WebException) return T("launcherSetupOffline");
		string name = e.GetType().Name.Replace("Exception", "");
		return T("launcherSetupFailed", "code", name);
	}

	// INSTALLATION ---------------------------------------------------------

	public static Manifest ReadManifest() {
		string ch = Channel;
		if (ch == null) { try { ch = File.ReadAllText(Path.Combine(Root, "channel.txt")).Trim(); } catch {} }
		// channel.txt remembers the channel chosen at installation

		if (ch != "preview") ch = "stable"; // anything else means stable
		string json = Fetch(Feed + ch + ".json");
		var m = new Manifest();
		// A missing field gives "", which the check below turns into an error.
		m.Version = Regex.Match(json, "\"version\"\\s*:\\s*\"(\\d+\\.\\d+\\.\\d+)\"").Groups[1].Value;
		Match zip = Regex.Match(json, "\"zip\"\\s*:\\s*\\{[^}]*\\}");
		// The name must have the form ElleTor-X.Y.Z.zip, so it cannot carry a path into the
		// packages folder.
		m.Zip  = Regex.Match(zip.Value, "\"name\"\\s*:\\s*\"(ElleTor-\\d+\\.\\d+\\.\\d+\\.zip)\"").Groups[1].Value;
		m.Sha  = Regex.Match(zip.Value, "\"sha256\"\\s*:\\s*\"([0-9a-f]{64})\"").Groups[1].Value;
		Int64.TryParse(Regex.Match(zip.Value, "\"size\"\\s*:\\s*(\\d+)").Groups[1].Value, out m.Size);
		// A missing, zero or unparsable size also counts as incomplete.
		if (m.Version == "" || m.Zip == "" || m.Sha == "" || m.Size <= 0) throw new InvalidDataException("channel file incomplete");
		return m;
	}

	public static void RunInstall(string self, Manifest m, Progress loading, Progress unpacking) {
		Directory.CreateDirectory(Path.Combine(Root, "packages"));
		string zip = Path.Combine(Root, "packages", m.Zip);
		Download(Feed + m.Version + "/" + m.Zip, zip, m.Size, loading);
		// A package that does not match is deleted before reporting "damaged", so it is never
		// unpacked.
		if (Sha256(zip) != m.Sha) { TryDelete(zip); throw new SetupError("damaged"); }
		// Running copies get only 3 s here, compared with 20 s in Apply.
		CloseRunning(3000);
		string app = Unpack(zip, m.Version, unpacking);
		TryDelete(zip);
		string starter = Path.Combine(Root, "ElleTor.exe");
		// Copy this program into the installation folder as the starter; an existing starter is renamed to .old first.
		if (!String.Equals(Path.GetFullPath(self), Path.GetFullPath(starter), StringComparison.OrdinalIgnoreCase)) {
			// The old starter may be running; renaming it works where overwriting would fail.
			if (File.Exists(starter)) { TryDelete(starter + ".old"); File.Move(starter, starter + ".old"); }
			File.Copy(self, starter);
		}
		// Remember the chosen channel for later updates.
		if (Channel != null) File.WriteAllText(Path.Combine(Root, "channel.txt"), Channel);
		Switch(app);
		Register(m.Version, app);
		StartApp(app, new[] { "--installed" });
	}

	static int Install(string self) {
		// In silent mode only the message is written to stderr; the exit code is 1 on any failure.
		if (Silent) try { RunInstall(self, ReadManifest(), (d, t) => {}, (d, t) => {}); return 0; }
			catch (Exception e) { Console.Error.WriteLine(e.Message); return 1; }
		var form = new SetupForm(SetupForm.Kind.Install, self);
		Application.Run(form);
		return form.ExitCode;
	}

	// UPDATE ---------------------------------------------------------------

	// Installs a package the application has already downloaded into packages, then starts the application again.
	static int Apply(string zip, string version, string sha) {
		string current = CurrentApp();
		SetupForm form = null;
		System.Threading.Thread thread = null;
		if (!Silent) {
			SetProcessDPIAware();
			Application.EnableVisualStyles();
			form = new SetupForm(SetupForm.Kind.Update, null);
			thread = new System.Threading.Thread(() => Application.Run(form));
			thread.IsBackground = true;
			thread.SetApartmentState(System.Threading.ApartmentState.STA);
			thread.Start();
		}
		int status = 0;
		string app = current;
		try {
			if (version == null || !Regex.IsMatch(version, @"^\d+\.\d+\.\d+$") || sha == null || zip == null) throw new SetupError("arguments");
			string packages = Path.GetFullPath(Path.Combine(Root, "packages")).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
			// The package must lie under Root\packages; a path elsewhere is refused before
			// anything is closed or unpacked.
			if (!Path.GetFullPath(zip).StartsWith(packages, StringComparison.OrdinalIgnoreCase)) throw new SetupError("place");
			CloseRunning(20000); // give the application up to 20 s to exit
			// The hash is checked after the application has exited, so the package cannot change
			// between the check and the unpack. The expected value is lowercased to match Sha256,
			// which always returns lowercase hex.
			if (Sha256(zip) != sha.ToLowerInvariant()) throw new SetupError("damaged");
			app = Unpack(zip, version, (done, total) => { if (form != null) form.Report(done, total); });
			UpdateStarter(app, Assembly.GetExecutingAssembly().Location);
			Switch(app);
			Register(version, app);
			TryDelete(zip);
		} catch (Exception e) { Console.Error.WriteLine(e.Message); status = 1; app = current; }
		if (form != null) form.Finish();
		// The form thread is a background thread, so waiting at most 3 s here never blocks the
		// exit.
		if (thread != null) thread.Join(3000);
		// Start the new version, or the old one if the update failed.
		if (app != null) StartApp(app, status == 0 ? new[] { "--updated" } : new string[0]);

		return status;
	}

	// REMOVAL ------------------------------------------------------------------

	// Copies itself to %TEMP% and starts the copy, which removes the installation after this process has exited.
	static int Uninstall(string self) {
		if (!Silent) {
			var asking = new SetupForm(SetupForm.Kind.Ask, self);
			Application.Run(asking);
			// Any result other than confirmation cancels removal with exit code 1.
			if (asking.ExitCode != 0) return 1;
		}

		// The copy runs from %TEMP% because a running exe inside Root could not be deleted by
		// Remove.
		string helper = Path.Combine(Path.GetTempPath(), "ElleTor-Uninstall-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".exe");
		File.Copy(self, helper);
		// Passes this process id so the copy waits for it to exit before deleting the starter.
		var startInfo = new ProcessStartInfo(helper, "--remove " + Quote(Root) + " --after " + Process.GetCurrentProcess().Id + (Silent ? " --silent" : ""));
		startInfo.UseShellExecute = false;
		Process.Start(startInfo);
		return 0;
	}

	static int Remove(string self) {
		int status = 0;
		// The helper waits up to 15 s for the process that copied it, so the starter file in Root
		// is no longer locked. An ArgumentException means that process has already exited.
		if (After > 0) { try { Process.GetProcessById(After).WaitForExit(15000); } catch (ArgumentException) {} } // wait for the uninstalling process to exit
		try {
			// Either file is enough to treat Root as an installation; this keeps --remove from
			// deleting an arbitrary folder.
			bool installed = File.Exists(Path.Combine(Root, "ElleTor.exe")) || File.Exists(Path.Combine(Root, "current.txt"));
			if (!installed) throw new SetupError("not-installed");
			CloseRunning(3000);
			// Shortcuts
			string shortcutRoot = TestFolder("ELLETOR_SHORTCUTS");
			string[] sites = shortcutRoot == null
				? new[] { Environment.GetFolderPath(Environment.SpecialFolder.Programs), Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) }
				: new[] { shortcutRoot, Path.Combine(shortcutRoot, "desktop") };
			foreach (string site in sites) TryDelete(Path.Combine(site, "ElleTor.lnk"));
			try { Registry.CurrentUser.DeleteSubKeyTree(UNINSTALL_KEY, false); } catch {}
			// Autostart entries
			foreach (string run in new[] {
				"Software\\Microsoft\\Windows\\CurrentVersion\\Run",
				"Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\StartupApproved\\Run"
			}) {
				try {
					using (RegistryKey key = Registry.CurrentUser.OpenSubKey(run, true))
						if (key != null) key.DeleteValue(Test ? "ElleTor-Test" : "ElleTor", false);
				} catch {}
			}
			// User data
			string data = TestFolder("ELLETOR_USER_DATA") ??
				Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ElleTor");
			// Each pass retries both folders; up to 5 passes with 1 s pauses. Only a Root that is
			// still present counts as failure; leftover user data does not change the status.
			for (int i = 0; i < 5; i++) {
				// Files may still be locked for a moment; retry.
				TryDelete(Root);
				TryDelete(data);
				if (!Directory.Exists(Root) && !Directory.Exists(data)) break;
				System.Threading.Thread.Sleep(1000);
			}
			if (Directory.Exists(Root)) status = 1;
		} catch (Exception e) { Console.Error.WriteLine(e.Message); status = 1; }
		if (!Silent) Application.Run(new SetupForm(SetupForm.Kind.Removed, self) { Failed = status != 0 });
		// Delete this temporary copy once it has exited.
		var cmd = new ProcessStartInfo("cmd.exe", "/d /c ping -n 3 127.0.0.1 >nul & del /f /q " + Quote(self));
		cmd.UseShellExecute = false; cmd.CreateNoWindow = true;
		try { Process.Start(cmd); } catch {}
		return status;
	}
}
