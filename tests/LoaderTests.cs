using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// Runs the built Loader.exe with mono, as its users run it, against a feed served on 127.0.0.1.
// Each test has its own HOME (so its own Mono registry), TMPDIR, Root and feed.
public class LoaderTests: IDisposable {
	static readonly string Repo = FindRepo();
	/// <summary>
	/// Build configuration of this test assembly, read from its folder: a base directory of
	/// .../bin/Release/tfm/ loses its slash, its parent is .../bin/Release, and the name is
	/// "Release", which is then used to find the other projects' outputs.
	/// </summary>
	static readonly string Config = Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/')));
	static readonly string LoaderExe = Path.Combine(Repo, "src", "bin", Config, "net48", "Loader.exe");
	static readonly string AppExe = Path.Combine(Repo, "stubs", "bin", Config, "net48", "ElleTor.exe");

	readonly string temp = Directory.CreateTempSubdirectory("elletor-").FullName;
	readonly string root, home, shortcuts, data;
	readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
	readonly HttpListener server = new HttpListener();
	readonly string feed;

	public LoaderTests() {
		root = Path.Combine(temp, "root"); home = Dir("home"); shortcuts = Dir("shortcuts"); data = Dir("data");
		Dir("tmp");
		// Binding port 0 lets the OS pick a free port; the probe is stopped so HttpListener can
		// take that port for the feed.
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
		feed = "http://127.0.0.1:" + port + "/";
		server.Prefixes.Add(feed);
		server.Start();
		new Thread(Serve) { IsBackground = true }.Start();
		Publish("stable", "1.0.0", Package());
		// Later calls to Publish overwrite these entries, because both channel file and package
		// use fixed dictionary keys.
		Publish("preview", "1.1.0", Package());
	}

	/// <summary>
	/// Closing the server makes GetContext throw in Serve, whose loop then ends because IsListening
	/// is false; a failed delete is ignored.
	/// </summary>
	public void Dispose() { server.Close(); try { Directory.Delete(temp, true); } catch {} }

	static string FindRepo() {
		string dir = AppContext.BaseDirectory;
		while (!File.Exists(Path.Combine(dir, "src", "Loader.cs"))) dir = Path.GetDirectoryName(dir);
		return dir;
	}

	string Dir(string name) { return Directory.CreateDirectory(Path.Combine(temp, name)).FullName; }

	/// <summary>
	/// Answers each request with the bytes stored under its path without the leading slash, or 404;
	/// exceptions are swallowed so a closed listener ends the loop quietly.
	/// </summary>
	void Serve() {
		while (server.IsListening) {
			try {
				HttpListenerContext c = server.GetContext();
				string name = c.Request.Url.AbsolutePath.TrimStart('/');
				if (files.TryGetValue(name, out byte[] body)) c.Response.OutputStream.Write(body);
				else c.Response.StatusCode = 404;
				c.Response.Close();
			} catch { }
		}
	}

	static byte[] Zip(params (string name, byte[] data)[] entries) {
		var ms = new MemoryStream();
		// leaveOpen is true so the stream survives the archive's disposal, which writes the
		// central directory; ToArray must come after the using block.
		using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
			foreach (var (name, bytes) in entries)
				using (Stream s = zip.CreateEntry(name).Open()) s.Write(bytes);
		return ms.ToArray();
	}

	static byte[] Package(params (string, byte[])[] more) {
		// Every package holds ElleTor.exe and a copy of Loader.exe named Starter.exe, followed by
		// any extra entries.
		return Zip(new[] { ("ElleTor.exe", File.ReadAllBytes(AppExe)), ("Starter.exe", File.ReadAllBytes(LoaderExe)) }.Concat(more).ToArray());
	}

	static string Sha(byte[] data) { return Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant(); }

	/// <summary>
	/// Publish("stable", "1.0.0", zip) stores the zip under "1.0.0/ElleTor-1.0.0.zip" and a
	/// stable.json naming it with its size and SHA-256; sha replaces only the hash, json replaces
	/// the whole channel file.
	/// </summary>
	void Publish(string channel, string version, byte[] zip, string sha = null, string json = null) {
		string name = "ElleTor-" + version + ".zip";
		files[version + "/" + name] = zip;
		files[channel + ".json"] = System.Text.Encoding.UTF8.GetBytes(json ?? "{\"version\": \"" + version + "\", \"zip\": {\"name\": \"" + name +
			"\", \"sha256\": \"" + (sha ?? Sha(zip)) + "\", \"size\": " + zip.Length + "}}");
	}

	// Runs mono EXE ARGS with the test environment; returns the exit code and stderr.
	(int code, string error) Run(string exe, bool test, params string[] args) {
		var info = new ProcessStartInfo("mono") { RedirectStandardError = true, RedirectStandardOutput = true };
		info.ArgumentList.Add(exe);
		foreach (string a in args) info.ArgumentList.Add(a);
		string stubs = Path.Combine(Repo, "stubs");
		info.Environment["MONO_IOMAP"] = "all";
		info.Environment["LD_LIBRARY_PATH"] = Path.Combine(stubs, "bin");
		info.Environment["PATH"] = stubs + ":" + Environment.GetEnvironmentVariable("PATH");
		// HOME points Mono's registry, and so the uninstall key, into this test's own folder.
		info.Environment["HOME"] = home;
		info.Environment["TMPDIR"] = Path.Combine(temp, "tmp");
		info.Environment.Remove("XDG_DATA_HOME");
		if (test) info.Environment["ELLETOR_TEST"] = "1";
		info.Environment["ELLETOR_SHORTCUTS"] = shortcuts;
		info.Environment["ELLETOR_USER_DATA"] = data;
		using (Process p = Process.Start(info)) {
			// Stdout is drained asynchronously while stderr is read to the end, so neither pipe
			// can fill and block the child.
			var output = p.StandardOutput.ReadToEndAsync();
			string error = p.StandardError.ReadToEnd();
			// Two minutes at most; a hang fails the test instead of blocking the run.
			Assert.True(p.WaitForExit(120000), "timed out");
			output.Wait();
			return (p.ExitCode, error);
		}
	}

	(int code, string error) Install(params string[] args) {
		return Run(LoaderExe, true, new[] { "--dir", root, "--feed", feed }.Concat(args).ToArray());
	}

	string Starter => Path.Combine(root, "ElleTor.exe");
	string Current => File.ReadAllText(Path.Combine(root, "current.txt"));
	string UninstallKey => Path.Combine(home, ".mono/registry/CurrentUser/software/microsoft/windows/currentversion/uninstall/elletor-test");

	string DisplayVersion() {
		// Pulls the DisplayVersion string out of Mono's registry file; when the pattern does not
		// match, Groups[1].Value is an empty string.
		return Regex.Match(File.ReadAllText(Path.Combine(UninstallKey, "values.xml")), "name=\"DisplayVersion\"\\s+type=\"string\">([^<]*)<").Groups[1].Value;
	}

	// The application stand-in's record of its starts, once it has written one.
	static string Started(string app) {
		string file = Path.Combine(app, "started.txt");
		// Waits up to 100 × 100 ms for the file, then 200 ms more so the line is written; if it
		// never appears, ReadAllText throws.
		for (int i = 0; i < 100 && !File.Exists(file); i++) Thread.Sleep(100);
		Thread.Sleep(200);
		return File.ReadAllText(file);
	}

	static bool Gone(Func<bool> gone) {
		// Polls up to 200 × 100 ms and returns one final check, so a condition met late still
		// passes.
		for (int i = 0; i < 200 && !gone(); i++) Thread.Sleep(100);
		return gone();
	}

	// Lays out Root with a starter and complete app folders, as an installation has them.
	void Installed(string current, params string[] versions) {
		Directory.CreateDirectory(Path.Combine(root, "packages"));
		File.Copy(LoaderExe, Starter);
		foreach (string v in versions) File.Copy(AppExe, Path.Combine(Dir("root/app-" + v), "ElleTor.exe"));
		// Written without a newline, as Current compares the whole file text.
		File.WriteAllText(Path.Combine(root, "current.txt"), "app-" + current);
	}

	[Fact]
	public void SilentInstallUnpacksRegistersStartsAndKeepsTheChannel() {
		Publish("stable", "1.0.0", Package(("data/readme.txt", new byte[] { 1, 2 })));
		Assert.Equal(0, Install().code);
		string app = Path.Combine(root, "app-1.0.0");
		Assert.Equal("app-1.0.0", Current);
		Assert.Equal(File.ReadAllBytes(AppExe), File.ReadAllBytes(Path.Combine(app, "ElleTor.exe")));
		Assert.Equal(new byte[] { 1, 2 }, File.ReadAllBytes(Path.Combine(app, "data", "readme.txt")));
		Assert.Equal(File.ReadAllBytes(LoaderExe), File.ReadAllBytes(Starter));
		Assert.Equal("1.0.0", DisplayVersion());
		// The downloaded zip must not remain in packages after a successful install.
		Assert.Empty(Directory.GetFiles(Path.Combine(root, "packages")));
		Assert.StartsWith("--installed\t" + app, Started(app));

		Assert.Equal(0, Install("--channel", "preview", "--no-start").code);
		Assert.Equal("app-1.1.0", Current);
		Assert.Equal("preview", File.ReadAllText(Path.Combine(root, "channel.txt")));
		// Without --channel the saved preview channel is used again, so the version stays 1.1.0.
		Assert.Equal(0, Install("--no-start").code);
		Assert.Equal("app-1.1.0", Current);
		Assert.Equal("1.1.0", DisplayVersion());
	}

	[Fact]
	public void InstallThroughTheWindowNeedsNoClick() {
		// test is false here, so ELLETOR_TEST is unset; the install must still exit 0 with no
		// button pressed.
		Assert.Equal(0, Run(LoaderExe, false, "--dir", root, "--feed", feed, "--no-start").code);
		Assert.Equal("app-1.0.0", Current);
		// Gives a wrongly started application time to write started.txt before checking that
		// --no-start held.
		Thread.Sleep(1000);
		Assert.False(File.Exists(Path.Combine(root, "app-1.0.0", "started.txt")));
	}

	[Fact]
	public void InstallFailuresAndGuards() {
		// A hash that does not match the package must leave neither the download nor an app
		// folder.
		Publish("stable", "1.0.0", Package(), sha: new string('0', 64));
		Assert.Equal(1, Install().code);
		Assert.False(File.Exists(Path.Combine(root, "packages", "ElleTor-1.0.0.zip")));
		Assert.False(Directory.Exists(Path.Combine(root, "app-1.0.0")));

		// A channel file without sha256 is rejected before anything is unpacked.
		Publish("stable", "1.0.0", Package(), json: "{\"version\": \"1.0.0\", \"zip\": {\"name\": \"ElleTor-1.0.0.zip\", \"size\": 10}}");
		var incomplete = Install();
		Assert.Equal(1, incomplete.code);
		Assert.Contains("channel file incomplete", incomplete.error);

		// An entry climbing out with "../" must stop the install before any file lands inside or
		// above root.
		Publish("stable", "1.0.0", Package(("../x", new byte[] { 1 })));
		var unsafePackage = Install();
		Assert.Equal(1, unsafePackage.code);
		Assert.Contains("unsafe path", unsafePackage.error);
		Assert.False(Directory.Exists(Path.Combine(root, "app-1.0.0")));
		Assert.False(File.Exists(Path.Combine(root, "x")));

		// A feed other than the local server is expected to give exit code 2.
		Assert.Equal(2, Run(LoaderExe, true, "--dir", root, "--feed", "http://10.0.0.1:8080/").code);
		// Exit code 3 for a missing --dir and for a dir under home/.local/share/Programs, and in
		// the second case nothing may be created there.
		Assert.Equal(3, Run(LoaderExe, true, "--feed", feed).code);
		Assert.Equal(3, Run(LoaderExe, true, "--dir", Path.Combine(home, ".local", "share", "Programs", "ElleTor") + "/", "--feed", feed).code);
		Assert.False(Directory.Exists(Path.Combine(home, ".local")));
	}

	[Fact]
	public void StarterStartsTheCurrentOrNewestCompleteApp() {
		Installed("1.9.0", "1.9.0", "1.10.0");
		// Arguments with a space and a trailing backslash must reach the app unchanged; App joins
		// them with single spaces.
		Assert.Equal(0, Run(Starter, true, "open", "a b", @"C:\dir\", "c").code);
		Assert.StartsWith(@"open a b C:\dir\ c" + "\t", Started(Path.Combine(root, "app-1.9.0")));

		// current.txt now names a folder that does not exist, so the starter must pick the newest
		// app folder: 1.10.0 beats 1.9.0, which a plain string order would reverse.
		File.WriteAllText(Path.Combine(root, "current.txt"), "app-2.0.0");
		Assert.Equal(0, Run(Starter, true, "again").code);
		Assert.StartsWith("again\t", Started(Path.Combine(root, "app-1.10.0")));
	}

	[Fact]
	public void ApplyUnpacksSwitchesReplacesTheStarterAndPrunes() {
		Installed("1.3.0", "1.0.0", "1.1.0", "1.2.0", "1.3.0");
		// A leftover .part folder, which pruning must also remove since it matches app-*.
		Directory.CreateDirectory(Path.Combine(root, "app-1.4.0.part"));
		// One appended zero byte makes the new starter distinguishable from the running one.
		byte[] starter = File.ReadAllBytes(LoaderExe).Concat(new byte[] { 0 }).ToArray();
		byte[] zip = Zip(("ElleTor.exe", File.ReadAllBytes(AppExe)), ("Starter.exe", starter));
		string package = Path.Combine(root, "packages", "ElleTor-1.4.0.zip");
		File.WriteAllBytes(package, zip);

		// An uppercase hash must be accepted.
		Assert.Equal(0, Run(Starter, true, "--apply", package, "--version", "1.4.0", "--sha256", Sha(zip).ToUpperInvariant()).code);
		Assert.Equal("app-1.4.0", Current);
		Assert.Equal("1.4.0", DisplayVersion());
		Assert.False(File.Exists(package));
		Assert.Equal(starter, File.ReadAllBytes(Starter));
		// After switching to 1.4.0, only the three newest app folders remain.
		Assert.Equal(new[] { "app-1.2.0", "app-1.3.0", "app-1.4.0" }, Directory.GetDirectories(root, "app-*").Select(Path.GetFileName).Order());
		Assert.StartsWith("--updated\t", Started(Path.Combine(root, "app-1.4.0")));
	}

	[Fact]
	public void ApplyRefusesBadArgumentsHashAndPlace() {
		Installed("1.0.0", "1.0.0");
		byte[] zip = Package();
		string package = Path.Combine(root, "packages", "ElleTor-1.1.0.zip");
		string outside = Path.Combine(root, "ElleTor-1.1.0.zip");
		File.WriteAllBytes(package, zip);
		File.WriteAllBytes(outside, zip);

		// Three refusals in turn: a wrong hash, the version "1.1", and a package outside packages,
		// the last reported with "place"; none may change current.txt.
		Assert.Equal(1, Run(Starter, true, "--apply", package, "--version", "1.1.0", "--sha256", new string('0', 64), "--no-start").code);
		Assert.Equal(1, Run(Starter, true, "--apply", package, "--version", "1.1", "--sha256", Sha(zip), "--no-start").code);
		var place = Run(Starter, true, "--apply", outside, "--version", "1.1.0", "--sha256", Sha(zip), "--no-start");
		Assert.Equal(1, place.code);
		Assert.Contains("place", place.error);
		Assert.Equal("app-1.0.0", Current);
		Assert.False(Directory.Exists(Path.Combine(root, "app-1.1.0")));
	}

	[Fact]
	public void UninstallRemovesEverything() {
		Assert.Equal(0, Install("--no-start").code);
		Assert.True(Directory.Exists(UninstallKey));
		foreach (string dir in new[] { shortcuts, Dir("shortcuts/desktop") }) File.WriteAllText(Path.Combine(dir, "ElleTor.lnk"), "");
		File.WriteAllText(Path.Combine(data, "settings"), "");

		// The uninstall returns 0 while removal continues afterwards, so Gone polls for the root,
		// data, registry key, both shortcuts and the ElleTor-Uninstall-* helper in tmp to
		// disappear.
		Assert.Equal(0, Run(Starter, true, "--uninstall").code);
		Assert.True(Gone(() => !Directory.Exists(root) && !Directory.Exists(data) && !Directory.Exists(UninstallKey)
			&& !File.Exists(Path.Combine(shortcuts, "ElleTor.lnk")) && !File.Exists(Path.Combine(shortcuts, "desktop", "ElleTor.lnk"))
			&& Directory.GetFiles(Path.Combine(temp, "tmp"), "ElleTor-Uninstall-*").Length == 0));
	}

	[Fact]
	public void RemoveRefusesAFolderThatIsNoInstallation() {
		// A copy of the loader named like the uninstall helper, run on a root holding only
		// keep.txt.
		string helper = Path.Combine(temp, "tmp", "ElleTor-Uninstall-test.exe");
		File.Copy(LoaderExe, helper);
		File.WriteAllText(Path.Combine(Dir("root"), "keep.txt"), "");
		File.WriteAllText(Path.Combine(data, "keep.txt"), "");

		// Exit code 1 is expected, and the checks below require both keep.txt files to survive.
		Assert.Equal(1, Run(helper, true, "--remove", root, "--after", "0").code);
		Assert.True(File.Exists(Path.Combine(root, "keep.txt")));
		Assert.True(File.Exists(Path.Combine(data, "keep.txt")));
	}
}
