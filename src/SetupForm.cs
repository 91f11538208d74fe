using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

// The launcher's window: installing, updating, asking before removal, and the removal's result.
class SetupForm: Form {
	public enum Kind { Install, Update, Ask, Removed }

	public int ExitCode = 1; // anything but a finished install or a confirmed removal is 1
	public bool Failed;

	readonly Kind kind;
	readonly string self;
	readonly Label label = new Label { Location = new Point(16, 16), Size = new Size(368, 56) };
	readonly ProgressBar bar = new ProgressBar { Location = new Point(16, 80), Size = new Size(368, 20) };
	readonly Button ok = new Button { Location = new Point(200, 112), Size = new Size(88, 28), Visible = false };
	readonly Button cancel = new Button { Location = new Point(296, 112), Size = new Size(88, 28), Visible = false };
	readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };

	// Set by other threads, shown by the timer on the window's own thread
	volatile string status, message;
	volatile bool finished;
	long done, total;

	public SetupForm(Kind kind, string self) {
		this.kind = kind;
		this.self = self;
		Text = Loader.T("launcherSetupTitle");
		ClientSize = new Size(400, 152);
		FormBorderStyle = FormBorderStyle.FixedDialog;
		MaximizeBox = MinimizeBox = false;
		StartPosition = FormStartPosition.CenterScreen;
		Controls.AddRange(new Control[] { label, bar, ok, cancel });
		ok.Click += (s, e) => { if (kind == Kind.Ask) ExitCode = 0; Close(); };
		cancel.Click += (s, e) => Close();
		timer.Tick += (s, e) => Tick();
		if (kind == Kind.Install) label.Text = Loader.T("launcherSetupConnecting");
		if (kind == Kind.Update) label.Text = Loader.T("launcherSetupUpdating");
		if (kind == Kind.Ask) {
			label.Text = Loader.T("launcherUninstallAsk");
			ok.Text = Loader.T("launcherUninstallRemove");
			cancel.Text = Loader.T("launcherUninstallCancel");
			ok.Visible = cancel.Visible = true;
			bar.Visible = false;
		}
	}

	protected override void OnShown(EventArgs e) {
		base.OnShown(e);
		if (kind == Kind.Removed) {
			label.Text = Loader.T(Failed ? "launcherUninstallFailed" : "launcherUninstallDone");
			bar.Visible = false;
			ShowClose();
		}
		if (kind == Kind.Install) new Thread(Install) { IsBackground = true }.Start();
		timer.Start();
	}

	// Installs off the window's thread; RunInstall has started the application on success.
	void Install() {
		try {
			Loader.Manifest m = Loader.ReadManifest();
			status = Loader.T("launcherSetupInstalling", "version", m.Version);
			Loader.RunInstall(self, m, Report, Report);
			ExitCode = 0;
			finished = true;
		} catch (Exception e) { message = Loader.MessageFor(e); }
	}

	// Download bytes, then unpacked entries; may be called from any thread, before the window exists.
	public void Report(long done, long total) {
		Interlocked.Exchange(ref this.total, total);
		Interlocked.Exchange(ref this.done, done);
	}

	// Closes the window from any thread, also before it is shown.
	public void Finish() { finished = true; }

	void Tick() {
		long t = Interlocked.Read(ref total);
		if (t > 0) bar.Value = (int)Math.Min(100, Interlocked.Read(ref done) * 100 / t);
		if (status != null) label.Text = status;
		if (finished) { timer.Stop(); Close(); }
		else if (message != null) {
			timer.Stop();
			label.Text = message;
			ShowClose();
		}
	}

	// A single button that closes the window
	void ShowClose() {
		ok.Text = Loader.T("launcherSetupClose");
		ok.Location = cancel.Location;
		ok.Visible = true;
	}
}
