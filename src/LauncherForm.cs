/*
 * A borderless launcher window that checks the game server's manifest on a worker thread,
 * downloads outdated files, then starts the game and hides until it exits. Progress flows from
 * worker threads into `_state`, `_status` and `_progress` through `Set`. Anything that touches the
 * window itself goes back to the UI thread via `BeginInvoke`. A 50 ms timer repaints the canvas,
 * retries 15 seconds after a failure and peeks at the manifest every 60 seconds while Ready. All
 * drawing and hit-testing use a fixed 960x540 canvas scaled by an integer factor, and Play goes
 * through `Peek` before `StartGame` so stale files are not launched.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Dorlaria.Launcher
{
	// Frameless, canvas-drawn window.
	public sealed class LauncherForm : Form
	{
		// Everything is laid out on a 960x540 canvas and scaled to the frame's
		// integer multiple, so a 4K monitor still gets the pixel look.
		const int W = 960;
		const int H = 540;

		/// <summary>
		/// Parsed once from HTML hex through `C`; these are static, so they exist before any
		/// instance paints.
		/// </summary>
		static readonly Color Gold = C("#f2d06c");
		static readonly Color GoldHi = C("#fff6c8");
		static readonly Color GoldDk = C("#7a5210");
		static readonly Color Ink = C("#0a0822");
		static readonly Color Text1 = C("#e6e8ff");
		static readonly Color Text2 = C("#9aa0c8");
		/// <summary>
		/// Alpha 214 keeps the panels slightly see-through over the background art.
		/// </summary>
		static readonly Color Panel = Color.FromArgb(214, 12, 10, 36);
		static readonly Color Bad = C("#ff8a7a");
		static readonly Color Good = C("#9ce8a8");

		readonly Config _cfg;
		readonly string[] _args;
		readonly Updater _updater;
		readonly GameRunner _runner;
		/// <summary>
		/// One clock for everything: retry, peek freshness and animation all measure seconds since
		/// the form was built.
		/// </summary>
		readonly Stopwatch _time = Stopwatch.StartNew();
		readonly Icon _icon;
		readonly Bitmap _logo;
		readonly Bitmap _haven;
		/// <summary>
		/// An integer, so each canvas pixel becomes a whole square block of screen pixels.
		/// </summary>
		readonly int _scale;
		readonly System.Windows.Forms.Timer _clock;

		/// <summary>
		/// Written from worker threads in `Set` and from the UI thread, and read on every repaint.
		/// </summary>
		State _state = State.Checking;
		string _status;
		/// <summary>
		/// Kept within 0..1 by `Set`; `DrawBottom` multiplies it by the bar's inner width.
		/// </summary>
		double _progress;
		/// <summary>
		/// `_stars` and `_phases` are parallel lists: index i in one belongs to index i in the
		/// other.
		/// </summary>
		readonly List<PointF> _stars = new List<PointF>();
		readonly List<float> _phases = new List<float>();

		/// <summary>
		/// Canvas coordinates shared by painting and by mouse hit-testing, so moving a button means
		/// changing only its rectangle here.
		/// </summary>
		Rectangle _play, _close, _min, _repair, _folder, _gfx, _lang;
		/// <summary>
		/// Makes AutoPlay fire once per window lifetime, not after every later check.
		/// </summary>
		bool _autoPlayed;
		/// <summary>
		/// Tags compared by string in the paint code; null means no control is under the mouse.
		/// </summary>
		string _hover;
		/// <summary>
		/// Empty until the first manifest loads; the footer leaves out the game version while it is
		/// empty.
		/// </summary>
		string _version = "";

		/// <summary>
		/// Filled on worker threads and read while painting, so every add, clear and copy happens
		/// under a lock on the list.
		/// </summary>
		readonly List<NewsItem> _news = new List<NewsItem>();
		sealed class NewsItem { public string Title, Date, Text; public Image Image; }
		double _failedAt;   // offline / error retry clock

		// Every 60 seconds while the window shows, the manifest alone is
		// checked to see whether the server still offers what was last
		// verified. Fail silently.
		string _readySig;           // manifest signature of the last finished check
		/// <summary>
		/// Reset by a finished check and by each `Peek`; `Play` compares against it to decide
		/// whether to peek first.
		/// </summary>
		double _peekAt;             // clock start
		/// <summary>
		/// Set on the UI thread and cleared in the callback `Peek` posts back.
		/// </summary>
		bool _peeking;              // one check at a time; nothing stacks up
		bool _playAfterCheck;       // a check triggered by Play; repeat Play

		// The window opens on the monitor under the cursor; DPI picks the
		// scale, capped so the canvas still fits.
		public LauncherForm(Config cfg, string[] args)
		{
			// Every Play press, retry and periodic peek ends up in one of three paths: `Check`,
			// `Peek` or `StartGame`.
			_cfg = cfg; _args = args;
			_updater = new Updater(cfg);
			_icon = new Icon(Resource("icon.ico"));
			_runner = new GameRunner(cfg, new Icon(_icon, 32, 32), new Icon(_icon, 16, 16));
			// The exit lands on the form loop.
			_runner.Exited += () => { BeginInvoke(new Action(OnGameExited)); };
			// Runs after `_runner` is assigned because each ping reads `_runner.Running`.
			StartHeartbeat();
			_logo = new Bitmap(Resource("logo.png"));
			// `Darken` disposes the bitmap it is given and returns a dimmed copy, so only the copy
			// is kept.
			_haven = Darken(new Bitmap(Resource("haven.png")), 0.5f);
			var bounds = Screen.FromPoint(Cursor.Position).WorkingArea;
			float dpiX;
			// `CreateGraphics` needs a window handle, so `OnHandleCreated` can run here; `_icon`
			// is already set by this point.
			using (var g = CreateGraphics()) dpiX = g.DpiX;
			// The DPI factor is capped by how many whole canvases fit the work area. For example,
			// 192 DPI rounds to 2, and on a 1920x1040 area 1040/540 is 1, so the scale is 1;
			// `Math.Max` keeps at least 1 on small screens.
			_scale = Math.Max(1, Math.Min((int)Math.Round(dpiX / 96f),
				Math.Min(bounds.Width / W, bounds.Height / H)));
			Text = "Dorlaria";
			Icon = _icon;
			FormBorderStyle = FormBorderStyle.None;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(W * _scale, H * _scale);
			DoubleBuffered = true;
			BackColor = Ink;
			_status = cfg.T("Connecting to the server...", "Conectando con el servidor...");

			// A fixed seed gives the same starfield on every launch.
			var rnd = new Random(7);
			for (int i = 0; i < 140; i++)
			{
				_stars.Add(new PointF((float)rnd.NextDouble() * W, (float)rnd.NextDouble() * H));
				_phases.Add((float)(rnd.NextDouble() * Math.PI * 2));
			}

			_play = new Rectangle(706, 450, 224, 58);
			_close = new Rectangle(926, 6, 26, 22);
			_min = new Rectangle(896, 6, 26, 22);
			_repair = new Rectangle(30, 500, 70, 16);
			_folder = new Rectangle(110, 500, 110, 16);
			_gfx = new Rectangle(230, 500, 170, 16);
			_lang = new Rectangle(410, 500, 140, 16);

			// 50 ms gives about twenty repaints a second, enough for the twinkle, logo frames and
			// shimmer.
			_clock = new System.Windows.Forms.Timer { Interval = 50 };
			_clock.Tick += delegate
			{
				// The server comes back: the error's retry finally does something.
				if ((_state == State.Error || _state == State.Offline) && _time.Elapsed.TotalSeconds - _failedAt > 15) Check();
				// With no follow-up action, a changed signature only starts a fresh `Check`.
				if (_state == State.Ready && Visible && _time.Elapsed.TotalSeconds - _peekAt > 60) Peek(null);
				Invalidate();
			};
			_clock.Start();
			// The first check waits for `Shown` so the window has a handle when the worker's
			// `BeginInvoke` calls arrive.
			Shown += delegate { Check(); };
		}

		void Check(bool repair = false)
		{
			// Reset on the calling thread before the worker starts, so the timer's retry and
			// `Play` see a busy state right away.
			_state = State.Checking;
			// Cleared until this round proves the manifest lists the asset files again.
			_cfg.AssetsReady = false;
			_status = _cfg.T("Connecting to the server...", "Conectando con el servidor...");
			_progress = 0;
			new Thread(delegate ()
			{
				try
				{
					var m = _updater.LoadManifest();
					_version = m.Version;
					FetchLang();
					// News is fetched once per run; a language change clears the list so it is
					// fetched again.
					if (_news.Count == 0) LoadNews();

					// A launcher update takes priority: after it the application exits, and no
					// game files are checked this round.
					if (_updater.LauncherOutdated())
					{
						Set(State.Updating, _cfg.T("Updating the launcher...", "Actualizando el launcher..."), 0);
						_updater.SelfUpdate(delegate (string s, double p) { Set(State.Updating, s, p); }, _args);
						BeginInvoke(new Action(delegate () { Application.Exit(); }));
						return;
					}

					// Repair deletes the local copy of each listed file so `Outdated` reports all
					// of them; a file that can't be deleted is skipped.
					if (repair)
						foreach (var e in m.Files)
							try { File.Delete(_updater.Local(e)); } catch { }
					var queue = _updater.Outdated();
					if (queue.Count > 0)
					{
						// Bytes to MiB, for example sizes summing to 5,242,880 give "5.0 MB".
						var mb = queue.Sum(e => e.Size) / 1048576.0;
						Set(State.Updating, _cfg.T(string.Format("Downloading {0:0.0} MB...", mb),
							string.Format("Descargando {0:0.0} MB...", mb)), 0);
						_updater.Download(queue, delegate (string s, double p) { Set(State.Updating, s, p); });
					}
					// These flags depend only on which paths the manifest lists, not on what the
					// download did.
					_cfg.UseAir = m.Files.Any(e => e.Path == Config.AirFile);
					_cfg.AssetsReady = m.Files.Any(e => e.Path == Config.XmlsFile) && m.Files.Any(e => e.Path == Config.TexturesFile);
					// Stored so later peeks can tell whether the server changed anything since
					// this check.
					_readySig = m.Signature;
					_peekAt = _time.Elapsed.TotalSeconds;
					Set(State.Ready, _cfg.T("Ready. Version ", "Listo. Versión ") + m.Version, 1);
				}
				catch (Exception ex)
				{
					Log(ex);
					// With an install present the state is Offline, and Play still launches the
					// existing files; without one it is Error, and Play retries.
					bool inst = _cfg.Installed;
					Set(inst ? State.Offline : State.Error,
						ConnectionHint(ex) ?? (inst
							? _cfg.T("Can't reach the server. It may be down: try again in a moment.", "No se pudo conectar con el servidor. Puede estar caído: probá en un rato.")
							: _cfg.T("Can't reach the server to download the game: ", "No se pudo conectar con el servidor para bajar el juego: ") + ex.Message), 0);
				}
			}) { IsBackground = true, Name = "update" }.Start();
		}

		void Set(State s, string status, double progress)
		{
			// Usually called from the worker thread, so UI work further down is posted with
			// `BeginInvoke`.
			if (s == State.Error || s == State.Offline)
			{
				// The failure time is taken only on entering a failure state. Each retry passes
				// through Checking, so every new failure restarts the 15-second wait.
				if (_state != s) _failedAt = _time.Elapsed.TotalSeconds;
			}
			_state = s; _status = status;
			// Offline/Error: drop a queued repeat too, or a late check could
			// start the client with stale files from the last good round.
			if (s == State.Error || s == State.Offline) _playAfterCheck = false;
			// Play was pressed and the check found changes: now that it is
			// Ready, start the game. BeginInvoke because this runs off the UI
			// thread.
			if (s == State.Ready && _playAfterCheck)
			{
				_playAfterCheck = false;
				try { BeginInvoke(new Action(StartGame)); }
				catch { }
			}
			// Auto-play starts the game once, after the first check that ends Ready.
			if (s == State.Ready && _cfg.AutoPlay && !_autoPlayed)
			{
				_autoPlayed = true;
				try { BeginInvoke(new Action(Play)); }
				catch { }
			}
			// Clamped, for example 1.3 becomes 1 and -0.2 becomes 0.
			_progress = Math.Max(0, Math.Min(1, progress));
		}

		// Anonymous install id plus, once a minute, a ping saying whether the
		// game runs.
		System.Threading.Timer _heartbeat;
		void StartHeartbeat()
		{
			// The id is kept in `DataDir` so pings from the same install share it across runs.
			string id, file = Path.Combine(_cfg.DataDir, "install.id");
			try
			{
				id = File.Exists(file) ? File.ReadAllText(file).Trim() : "";
				// Anything other than 32 characters is replaced by a fresh GUID in "N" format,
				// which is 32 hex digits with no hyphens.
				if (id.Length != 32) { id = Guid.NewGuid().ToString("N"); Directory.CreateDirectory(_cfg.DataDir); File.WriteAllText(file, id); }
			}
			catch { id = Guid.NewGuid().ToString("N"); }
			// Held in a field so the timer stays referenced for the life of the form.
			_heartbeat = new System.Threading.Timer(delegate
			{
				try { int playing = _runner.Running ? 1 : 0; _updater.FetchText("/launcher/ping?id=" + id + "&playing=" + playing); }
				catch { }
			}, null, 3000, 60000);	// first ping at 3s, then one a minute
		}

		void FetchLang()
		{
			// English needs no download; the strings built into the code are already English.
			if (_cfg.LangCode == "en") return;
			try
			{
				var json = _updater.FetchText("/lang/" + _cfg.LangCode + ".json");
				// The downloaded text is saved, then layered over the embedded strings for the
				// same code.
				Lang.Save(_cfg.DataDir, _cfg.LangCode, json);
				_cfg.Strings.Load(Lang.Embedded(_cfg.LangCode), json);
			}
			catch (Exception ex) { Log(ex); }
		}

		void RefreshLang()   // menu repaints first; the downloads come after
		{
			// Runs off the UI thread; the menu already shows the new language name before these
			// downloads finish.
			new Thread(delegate ()
			{
				FetchLang();
				// Cleared first so `LoadNews` refills the panel in the new language.
				lock (_news) _news.Clear();
				LoadNews();
				try { BeginInvoke(new Action(Invalidate)); } catch { }
			}) { IsBackground = true, Name = "lang" }.Start();
		}

		void LoadNews()
		{
			try
			{
				var doc = XDocument.Parse(_updater.FetchText("/news/news.xml"));
				// Entries marked `draft="true"` are skipped, and only the first three remaining
				// ones are kept.
				foreach (var el in doc.Root.Elements("News").Where(e => (string)e.Attribute("draft") != "true").Take(3))
				{
					var it = new NewsItem
					{
						Title = _cfg.Spanish ? (string)(el.Attribute("title_es") ?? el.Attribute("title")) ?? ""
							: _cfg.Strings.T((string)el.Attribute("title") ?? ""),
						Date = (string)el.Attribute("date") ?? "",
						Text = (string)(_cfg.Spanish ? el.Element("Text")?.Attribute("es") : null)
							?? _cfg.Strings.T(((string)el.Element("Text") ?? "").Trim())
					};
					var img = (string)el.Attribute("image");
					if (!String.IsNullOrEmpty(img))
						try { it.Image = System.Drawing.Image.FromStream(new MemoryStream(_updater.FetchBytes("/news/" + img))); }
						catch { }
					// Items are added one by one, so the panel can show a partial list while the
					// rest load.
					lock (_news) _news.Add(it);
				}
			}
			catch (Exception ex) { Log(ex); }
		}

		// Change check without downloading: compares the manifest signature
		// before deciding.
		void Peek(Action then)
		{
			// A second peek while one is running is dropped, including its follow-up action.
			if (_peeking) return;
			// `_peekAt` moves at the start, so the 60-second timer doesn't fire another peek while
			// this one runs.
			_peeking = true; _peekAt = _time.Elapsed.TotalSeconds;
			new Thread(delegate ()
			{
				bool changed = false;
				// If the fetch fails, `changed` stays false, so a follow-up Play still starts with
				// the files already verified.
				try { changed = _updater.PeekManifest().Signature != _readySig; }
				catch (Exception ex) { Log(ex); }
				try
				{
					BeginInvoke(new Action(delegate ()
					{
						_peeking = false;
						// The state may have changed during the peek; the result is acted on only
						// if it is still Ready.
						if (_state != State.Ready) return;
						// A change triggers a full `Check`; when Play asked for the peek, the flag
						// makes `Set` start the game once the check ends Ready.
						if (changed) { _playAfterCheck = then != null; Check(); }
						else if (then != null) then();
					}));
				}
				catch { _peeking = false; }
			}) { IsBackground = true, Name = "peek" }.Start();
		}

		void Play()
		{
			if (_state == State.Error) { Check(); return; }   // Play doubles as the retry
			// Clicks while Checking, Updating or Playing are ignored.
			if (_state != State.Ready && _state != State.Offline) return;
			// If the last check is more than 5 seconds old, peek at the
			// manifest before starting.
			if (_state == State.Ready && _time.Elapsed.TotalSeconds - _peekAt > 5) { Peek(StartGame); return; }
			StartGame();
		}

		void StartGame()
		{
			// Checked again because this can run later, after a peek or a check, when the state
			// may have moved on.
			if (_state != State.Ready && _state != State.Offline) return;
			// The window hides while playing; `OnGameExited` shows it again.
			try { _runner.Start(); _state = State.Playing; _status = _cfg.T("Playing. The launcher comes back when the game closes.", "Jugando. El launcher vuelve cuando cerrás el juego."); Hide(); }
			catch (Exception ex) { Log(ex); Set(State.Error, _cfg.T("The game didn't start: ", "El juego no arrancó: ") + ex.Message, 0); }
		}

		void OnGameExited()
		{
			// Every game exit runs a fresh check, so the next Play uses verified files.
			Show(); Activate();
			Check();   // the server may have updated while the player was away
		}

		string ConnectionHint(Exception ex)
		{
			// Schannel refusals surface as vague connection errors; these are
			// the usual local causes, in plain words.
			var we = ex as WebException;
			// Any other exception returns null, and the caller falls back to its generic message.
			if (we == null || (we.Status != WebExceptionStatus.SecureChannelFailure
				&& we.Status != WebExceptionStatus.TrustFailure
				&& we.Status != WebExceptionStatus.ConnectionClosed)) return null;
			return _cfg.T("The secure connection failed. Check your PC's clock, turn off HTTPS scanning in your antivirus, or try another network.",
				"Falló la conexión segura. Revisá el reloj de la PC, apagá el escaneo HTTPS del antivirus o probá otra red.");
		}

		void Log(Exception ex)
		{
			try
			{
				Directory.CreateDirectory(_cfg.DataDir);
				// Format "s" gives a sortable timestamp; any logging failure is swallowed so
				// logging never raises.
				File.AppendAllText(Path.Combine(_cfg.DataDir, "launcher.log"), DateTime.Now.ToString("s") + " " + ex + Environment.NewLine);
			}
			catch { }
		}

		protected override void OnHandleCreated(EventArgs e)
		{
			base.OnHandleCreated(e);
			// Tray/taskbar get icons sized to what they actually show at, not
			// GDI-upscaled.
			int big = SystemInformation.IconSize.Width;
			// `??` keeps the first icons if the handle is recreated, so they are not built again.
			_bigIcon = _bigIcon ?? new Icon(_icon, big, big);
			_smallIcon = _smallIcon ?? new Icon(_icon, SystemInformation.SmallIconSize);
			// `WM_SETICON` sets the big and small window icons directly from the sized copies.
			Native.SendMessage(Handle, Native.WM_SETICON, (IntPtr)Native.ICON_BIG, _bigIcon.Handle);
			Native.SendMessage(Handle, Native.WM_SETICON, (IntPtr)Native.ICON_SMALL, _smallIcon.Handle);
		}

		Icon _bigIcon, _smallIcon;

		// Mouse positions arrive in screen pixels; everything else is canvas.
		Point Canvas(Point p) { return new Point(p.X / _scale, p.Y / _scale); }

		/// <summary>
		/// Controls are tested in a fixed order, and a click anywhere outside them starts a window
		/// drag.
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs e)
		{
			base.OnMouseDown(e);
			// For example, at scale 2 a click at (1500, 900) maps to (750, 450), which falls
			// inside `_play`.
			Point p = Canvas(e.Location);
			if (e.Button != MouseButtons.Left) return;
			if (_close.Contains(p)) { Close(); return; }
			if (_min.Contains(p)) { WindowState = FormWindowState.Minimized; return; }
			if (_play.Contains(p)) { Play(); return; }
			// Repair is ignored while a check or download is already running.
			if (_repair.Contains(p) && _state != State.Updating && _state != State.Checking) { Check(true); return; }
			// The graphics choice changes on click and needs only a repaint.
			if (_gfx.Contains(p)) { _cfg.NextGraphics(); Invalidate(); return; }
			if (_lang.Contains(p))
			{
				_cfg.NextLang();
				RefreshLang();   // the UI follows now; text downloads after
				Invalidate();
				return;
			}
			if (_folder.Contains(p))
			{
				// The folder is created first so the file explorer has something to open.
				try { Directory.CreateDirectory(_cfg.DataDir); Process.Start("explorer.exe", "\"" + _cfg.DataDir + "\""); }
				catch (Exception) { }
				return;
			}
			try
			{
				// Releasing capture and sending a caption hit lets the system move the borderless
				// window.
				Native.ReleaseCapture();
				Native.SendMessage(Handle, Native.WM_NCLBUTTONDOWN, (IntPtr)Native.HTCAPTION, IntPtr.Zero);   // drag
			}
			catch (EntryPointNotFoundException) { }   // Mono's user32 has no ReleaseCapture: no drag there, and no crash
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			base.OnMouseMove(e);
			Point p = Canvas(e.Location);
			// The order matches `OnMouseDown`, so the highlighted control is the one a click would
			// act on.
			_hover = _play.Contains(p) ? "play" : _close.Contains(p) ? "close" : _min.Contains(p) ? "min"
				: _repair.Contains(p) ? "repair" : _folder.Contains(p) ? "folder" : _gfx.Contains(p) ? "gfx" : _lang.Contains(p) ? "lang" : null;
			Cursor = _hover != null ? Cursors.Hand : Cursors.Default;
		}

		protected override void OnKeyDown(KeyEventArgs e)
		{
			base.OnKeyDown(e);
			// Enter behaves like clicking Play and Escape like the close button.
			if (e.KeyCode == Keys.Return) Play();
			if (e.KeyCode == Keys.Escape) Close();
		}

		protected override void OnFormClosing(FormClosingEventArgs e)
		{
			// Stopping the timer keeps ticks from calling `Check` or `Invalidate` on a closing
			// form.
			_clock.Stop();
			base.OnFormClosing(e);
		}

		protected override void OnPaint(PaintEventArgs e)
		{
			Graphics g = e.Graphics;
			// After this transform all coordinates are canvas pixels.
			g.ScaleTransform(_scale, _scale);	// everything below is 960x540 canvas
			g.InterpolationMode = InterpolationMode.NearestNeighbor;   // pixel art stays pixel
			g.PixelOffsetMode = PixelOffsetMode.Half;
			g.SmoothingMode = SmoothingMode.None;
			g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
			// One timestamp per frame drives every animation below.
			float t = (float)_time.Elapsed.TotalSeconds;

			// Sky.
			using (var sky = new LinearGradientBrush(new Rectangle(0, 0, W, H), C("#1a1446"), C("#05040f"), 90))
				g.FillRectangle(sky, 0, 0, W, H);
			for (int i = 0; i < _stars.Count; i++)
			{
				// `tw` swings between 0 and 1, giving alpha 60 to 240; i % 5 spreads the stars
				// over five twinkle speeds.
				float tw = 0.5f + 0.5f * (float)Math.Sin(t * (1.2f + (i % 5) * 0.4f) + _phases[i]);
				using (var brush = new SolidBrush(Color.FromArgb((int)(60 + 180 * tw), 200, 214, 255)))
					g.FillRectangle(brush, (int)_stars[i].X, (int)_stars[i].Y, i % 9 == 0 ? 2 : 1, i % 9 == 0 ? 2 : 1);
			}
			// The haven art behind everything, dimmed, with a slow sway.
			int bob = (int)Math.Round(Math.Sin(t * 0.8) * 3);   // one slow lazy sway, 7px around centre
			// Drawn at its own size, offset up and left, with `bob` between -3 and 3.
			g.DrawImage(_haven, new Rectangle(-70, -20 + bob, _haven.Width, _haven.Height));

			// Fade so text stays readable no matter what scene this is.
			using (var fade = new LinearGradientBrush(new Rectangle(0, 0, W, H),
				Color.FromArgb(0, Ink), Color.FromArgb(200, Ink), 0f))
				g.FillRectangle(fade, 0, 0, W, H);

			// A dark halo behind the title.
			using (var p = new GraphicsPath())
			{
				// The ellipse is centred near the logo and tagline; its centre is darkest and its
				// edge fully transparent.
				p.AddEllipse(-40, -30, 560, 290);
				using (var b = new PathGradientBrush(p)
				{
					CenterColor = Color.FromArgb(190, Ink),
					SurroundColors = new[] { Color.FromArgb(0, Ink) }
				})
					g.FillPath(b, p);
			}

			// Logo: twelve frames across the strip, eight per second.
			int frameWidth = _logo.Width / 12;
			// For example, t = 2.3 gives 18 % 12 = frame 6.
			int frame = (int)(t * 8f) % 12;
			// Each frame is enlarged three times at the top left.
			Rectangle lrect = new Rectangle(28, 26, frameWidth * 3, _logo.Height * 3);
			g.DrawImage(_logo, lrect,
				new Rectangle(frame * frameWidth, 0, frameWidth, _logo.Height), GraphicsUnit.Pixel);

			DrawText(g, _cfg.T("A broken sky. Six fallen gods. One Heaven.", "Un cielo roto. Seis dioses caídos. Un Heaven."),
				44, 196, 440, 12, Text1, FontStyle.Italic, 3);
			DrawNews(g);
			DrawBottom(g, t);

			// Chrome.
			DrawText(g, "–", _min.X + 7, _min.Y - 1, 20, 14, _hover == "min" ? GoldHi : Text2);
			DrawText(g, "✕", _close.X + 6, _close.Y + 1, 20, 12, _hover == "close" ? Bad : Text2);

			// Frame.
			using (var pen = new Pen(GoldDk, 2)) g.DrawRectangle(pen, 1, 1, W - 2, H - 2);
			using (var pen = new Pen(Color.FromArgb(120, Gold), 1)) g.DrawRectangle(pen, 4, 4, W - 9, H - 9);
		}

		void DrawNews(Graphics g)
		{
			Rectangle r = new Rectangle(530, 46, 400, 384);
			FillPanel(g, r);
			DrawText(g, _cfg.T("NEWS", "NOVEDADES"), r.X + 16, r.Y + 10, 200, 11, Gold, FontStyle.Bold, 3);
			NewsItem[] items;
			// A copy is taken under the lock, so drawing doesn't hold it while workers add items.
			lock (_news) items = _news.ToArray();
			if (items.Length == 0)
			{
				DrawText(g, _cfg.T("The news will show once the server answers.", "Las novedades aparecen cuando responde el servidor."),
					r.X + 16, r.Y + 40, r.Width - 32, 10, Text2);
				return;
			}
			int y = r.Y + 36;
			foreach (var it in items)
			{
				int x = r.X + 14;
				if (it.Image != null)
				{
					// Switched back right after, because the rest of the canvas relies on
					// nearest-neighbour scaling.
					g.InterpolationMode = InterpolationMode.HighQualityBicubic;	// shrink large source art cleanly, not nearest-neighbor
					g.DrawImage(it.Image, new Rectangle(x, y + 2, 144, 72));
					g.InterpolationMode = InterpolationMode.NearestNeighbor;
					using (var frame = new Pen(GoldDk)) g.DrawRectangle(frame, x, y + 2, 144, 72);
					x += 154;
				}
				// With a picture, x is 698 and the text width is 218; without one it is 372.
				int w = r.Right - 14 - x;
				DrawText(g, it.Title, x, y, w, 10.5f, GoldHi, FontStyle.Bold, 1);
				DrawText(g, it.Date, x, y + 18, w, 8.5f, Text2, FontStyle.Regular, 1);
				DrawText(g, it.Text, x, y + 32, w, 8.5f, Text1, FontStyle.Regular, 4);
				// 114 pixels per item fit three items inside the 384-pixel panel.
				y += 114;
			}
		}

		void DrawBottom(Graphics g, float t)
		{
			Rectangle bar = new Rectangle(30, 470, 656, 16);
			// Offline uses an amber of its own between the error and ready colours.
			Color statusCol = _state == State.Error ? Bad : _state == State.Offline ? C("#ffd27a") : _state == State.Ready ? Good : Text1;
			DrawText(g, _status, 30, 446, 660, 10.5f, statusCol, FontStyle.Regular, 1);
			FillPanel(g, bar);
			// Two pixels of border on each side; for example, progress 0.5 fills 326 of the 652
			// inner pixels.
			int wbar = (int)((bar.Width - 4) * _progress);
			if (wbar > 0)
			{
				using (var fill = new LinearGradientBrush(new Rectangle(bar.X + 2, bar.Y + 2, Math.Max(1, wbar), bar.Height - 4),
					GoldHi, C("#c9a043"), 90))
					g.FillRectangle(fill, bar.X + 2, bar.Y + 2, wbar, bar.Height - 4);
				// shimmer
				int sweep = bar.X + 2 + (int)((t * 180) % (Math.Max(1, wbar) + 40)) - 20;
				using (var b = new SolidBrush(Color.FromArgb(110, 255, 255, 255)))
					g.FillRectangle(b, Math.Max(bar.X + 2, sweep), bar.Y + 2, Math.Min(12, Math.Max(0, (bar.X + 2 + wbar) - sweep)), bar.Height - 4);
			}
			DrawText(g, _cfg.T("Repair", "Reparar"), _repair.X, _repair.Y, _repair.Width, 9, _hover == "repair" ? GoldHi : Text2, FontStyle.Underline);
			DrawText(g, _cfg.T("Game folder", "Carpeta del juego"), _folder.X, _folder.Y, _folder.Width, 9, _hover == "folder" ? GoldHi : Text2, FontStyle.Underline);
			DrawText(g, _cfg.T("Graphics: ", "Gráficos: ") + _cfg.GraphicsName, _gfx.X, _gfx.Y, _gfx.Width, 9, _hover == "gfx" ? GoldHi : Text2, FontStyle.Underline);
			DrawText(g, "Language: " + _cfg.LangName,
				_lang.X, _lang.Y, _lang.Width, 9, _hover == "lang" ? GoldHi : Text2, FontStyle.Underline);
			// The game version appears only after a manifest has loaded.
			DrawText(g, "Launcher " + BuildInfo.Version + (_version.Length > 0 ? " · " + _cfg.T("game ", "juego ") + _version : "") + " · " + _cfg.Host, 30, 519, 650, 9, Text2, FontStyle.Regular, 1);

			// Play.
			string playLabel = (_state == State.Updating || _state == State.Checking) ? _cfg.T("WAIT", "ESPERÁ")
				: _state == State.Error ? _cfg.T("RETRY", "REINTENTAR") : (_state == State.Playing ? _cfg.T("PLAYING", "JUGANDO") : _cfg.T("PLAY", "JUGAR"));
			Rectangle pr = _play;
			// On error, hovering Play lights it up as the retry.
			bool playActive = (_state == State.Ready || _state == State.Offline) || (_state == State.Error && _hover == "play");
			// `breathe` runs between 0 and 1 and feeds the `Blend` below.
			float breathe = playActive ? 0.5f + 0.5f * (float)Math.Sin(t * 2.4f) : 0; // idle shimmer: a slow gold breathe across the label
			using (var shadow = new SolidBrush(Color.FromArgb(160, 0, 0, 0)))
				g.FillRectangle(shadow, pr.X + 3, pr.Y + 4, pr.Width, pr.Height);
			// The gradient's top colour breathes between two golds.
			Color play1 = playActive ? Blend(C("#fff0b0"), GoldHi, breathe) : C("#6c6a80");
			Color play2 = playActive ? (_hover == "play" ? C("#e0b04a") : C("#c9952e")) : C("#3c3a4e");
			using (var grad = new LinearGradientBrush(pr, play1, play2, 90))
				g.FillRectangle(grad, pr);
			using (var pen = new Pen(playActive ? GoldDk : C("#24223a"), 2))
				g.DrawRectangle(pen, pr.X, pr.Y, pr.Width - 1, pr.Height - 1);
			using (var pen = new Pen(Color.FromArgb(playActive ? 200 : 60, 255, 255, 255), 1))
				g.DrawLine(pen, pr.X + 3, pr.Y + 3, pr.Right - 4, pr.Y + 3);
			// The label is centred both ways in the button.
			var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
			using (var f = new Font("Segoe UI", 17, FontStyle.Bold, GraphicsUnit.Pixel))
			using (var s = new SolidBrush(playActive ? C("#4a2e08") : C("#1c1a2a")))
				g.DrawString(playLabel, f, s, new RectangleF(pr.X, pr.Y + 1, pr.Width, pr.Height), sf);
		}

		static void FillPanel(Graphics g, Rectangle r)
		{
			// A see-through fill, a dark gold outer border and a faint inner gold line two pixels
			// in.
			using (var b = new SolidBrush(Panel)) g.FillRectangle(b, r);
			using (var pen = new Pen(GoldDk, 1)) g.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
			using (var pen = new Pen(Color.FromArgb(90, Gold), 1)) g.DrawRectangle(pen, r.X + 2, r.Y + 2, r.Width - 5, r.Height - 5);
		}

		static void DrawText(Graphics g, string s, int x, int y, int w, float px, Color col, FontStyle style = FontStyle.Regular, int lines = 3)
		{
			// Null or empty text draws nothing, so callers can pass values that are not loaded
			// yet.
			if (String.IsNullOrEmpty(s)) return;
			// Sizes are scaled by 1.25, so a 12 passed in becomes a 15-pixel font.
			using (var f = new Font("Segoe UI", px * 1.25f, style, GraphicsUnit.Pixel))
			using (var b = new SolidBrush(col))
			{
				// The box is exactly `lines` rows tall plus one pixel; longer text is cut at a
				// word with an ellipsis.
				int h = (int)Math.Ceiling(f.GetHeight(g) * lines) + 1;
				var sf = new StringFormat { Trimming = StringTrimming.EllipsisWord };
				// A single line must not wrap, or its second row would be clipped away.
				if (lines == 1) sf.FormatFlags = StringFormatFlags.NoWrap;
				g.DrawString(s, f, b, new RectangleF(x, y, w, h), sf);
			}
		}

		// Art ships inside the exe, so the launcher never draws a placeholder.
		static System.IO.Stream Resource(string name)
		{
			return typeof(LauncherForm).Assembly.GetManifestResourceStream(name);
		}

		static Color C(string hex)
		{
			return ColorTranslator.FromHtml(hex);
		}

		static Color Blend(Color a, Color b, float t)
		{
			// `t` = 0 gives `a` and 1 gives `b`; for example, R 255 to 200 at 0.5 gives 227. The
			// result is fully opaque.
			return Color.FromArgb((int)(a.R + (b.R - a.R) * t), (int)(a.G + (b.G - a.G) * t), (int)(a.B + (b.B - a.B) * t));
		}

		// Dim artwork by scaling its colour channels.
		static Bitmap Darken(Bitmap src, float k)
		{
			var dst = new Bitmap(src.Width, src.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
			using (var g = Graphics.FromImage(dst))
			{
				// Scales red, green and blue by `k` while leaving alpha alone; k = 0.5 turns a
				// channel of 200 into 100.
				var cm = new System.Drawing.Imaging.ColorMatrix(new[] {
					new float[]{k,0,0,0,0}, new float[]{0,k,0,0,0}, new float[]{0,0,k,0,0},
					new float[]{0,0,0,1,0}, new float[]{0,0,0,0,1} });
				var ia = new System.Drawing.Imaging.ImageAttributes();
				ia.SetColorMatrix(cm);
				g.DrawImage(src, new Rectangle(0, 0, src.Width, src.Height), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, ia);
			}
			// The source is disposed, so callers must use only the returned bitmap.
			src.Dispose();
			return dst;
		}

		// ----------------------------------------------------------------- state
		enum State { Checking, Updating, Ready, Offline, Error, Playing }
	}
}
