/*
 * Builds the modal panels the app shows, such as login, VPN wait, update-required, error, network
 * repair, exit, activation, service-stopped and connect prompts, and returns each as an ItemPanel.
 * Methods that need button behaviour create a small private handler object and copy the caller's
 * callbacks and state into its fields. They then pass one of its methods to MessageDialog as a
 * button action, or attach it to panel events, so that state stays alive until a button is
 * clicked. The network-repair and exit handlers call back into CreateWaitDialog or
 * CreateErrorDialog and hand the new panel to an OnDialog callback, letting one dialog replace
 * another. User-facing text is passed to Localizer.Translate together with an integer id.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using NConnect;
using NConnectivity.VPN;

public static class DialogFactory
{
	/// <summary>
	/// Calls setBusy(true) before the dialog exists. Collapsing the dialog runs OnCancelled, which
	/// calls setBusy(false), so the caller is unmarked only through that event or its own login
	/// callback. The handler keeps references to the two controls, so their text is read when the
	/// login row is clicked, not when the dialog is built.
	/// </summary>
	public static ItemPanel CreateLoginDialog(Action<bool> setBusy, Action<string> showError, Action<LoginDialog, string, string> onLogin, Control emailBox, Control passwordBox)
	{
		LoginHandler handler = new LoginHandler();
		handler.EmailBox = emailBox;
		handler.PasswordBox = passwordBox;
		handler.ShowError = showError;
		handler.OnLogin = onLogin;
		handler.SetBusy = setBusy;
		handler.SetBusy.Invoke(true);
		// Focus goes to the email box when it is empty. Otherwise it goes to the password box, so
		// a remembered email sends the cursor straight to the password.
		if (IsTextEmpty(GetControlText(handler.EmailBox)))
		{
			FocusControl(handler.EmailBox);
		}
		else
		{
			FocusControl(handler.PasswordBox);
		}
		handler.LoginDialog = new LoginDialog();
		// Only the first row is wired to the login handler.
		handler.LoginDialog.Rows[0].Clicked += handler.OnLoginClicked;
		handler.LoginDialog.Collapsed += handler.OnCancelled;
		return handler.LoginDialog;
	}

	/// <summary>
	/// When state is Connecting, the connecting text is shown. Every other state shows the
	/// disconnecting text, with serverName filling {0}. DisconnectThenComplete is paired by
	/// position with the FORCE EXIT label, and the WAIT slot gets a null action.
	/// </summary>
	public static ItemPanel CreateVpnWaitDialog(VpnConnectionState state, string serverName, VpnService service, Action onComplete)
	{
		DisconnectHandler handler = new DisconnectHandler();
		handler.Service = service;
		handler.OnComplete = onComplete;
		string text = state == VpnConnectionState.Connecting
			? FormatWithArg(Translate("Please wait, you are still connecting to {0}.", 2403, new object[0]), serverName)
			: FormatWithArg(Translate("Please wait, you are still disconnecting from {0}.", 2404, new object[0]), serverName);
		return new MessageDialog(Translate("EXIT", 12, new object[0]), text, Translate("WAIT", 2405, new object[0]), Translate("FORCE EXIT", 2406, new object[0]), null, handler.DisconnectThenComplete);
	}

	/// <summary>
	/// The panel is fixed at 350x90 and centred using only bounds.Width and bounds.Height; bounds.X
	/// and bounds.Y are ignored. For bounds of 800x600 the location is ((800-350)/2, (600-90)/2) =
	/// (225, 255). The three-entry row array keeps the text in the middle row, with null rows on
	/// either side.
	/// </summary>
	public static ItemPanel CreateServerLoadingDialog(Rectangle bounds)
	{
		Size size = new Size(350, 90);
		ItemPanel panel = new ItemPanel("WAIT SERVERS");
		panel.Title = Translate("WAIT", 2407, new object[0]);
		panel.Buttons = new InfoRow[] { null, new InfoRow(Translate("Reading servers, please wait...", 2408, new object[0]), StringAlignment.Center), null };
		// The white overlay is drawn with alpha 150 out of 255, so it is partly transparent.
		panel.OverlayColor = Color.FromArgb(150, Color.White);
		panel.BorderColor = Color.Gray;
		panel.Location = new Point((bounds.Width - size.Width) / 2, (bounds.Height - size.Height) / 2);
		panel.Size = size;
		return panel;
	}

	/// <summary>
	/// Shows only the part of message after its first colon. For "Error: please update", the text
	/// is " please update", with the leading space kept. If there is no colon, IndexOf returns -1,
	/// so the start index becomes 0 and the whole message is shown. Both the EXIT button and
	/// collapsing the dialog call Application.Exit.
	/// </summary>
	public static ItemPanel CreateUpdateRequiredDialog(string message)
	{
		// The UPDATE action is stored in the static ExitAction on the first call and reused by
		// every later update dialog.
		MessageDialog dialog = new MessageDialog(Translate("UPDATE REQUIRED", 2409, new object[0]), SubstringFrom(message, IndexOfText(message, ":", StringComparison.InvariantCulture) + 1), Translate("UPDATE", 2410, new object[0]), Translate("EXIT", 12, new object[0]), UpdateActions.ExitAction ?? (UpdateActions.ExitAction = UpdateActions.Instance.OpenDownloadPage), Application.Exit);
		dialog.Collapsed += Application.Exit;
		return dialog;
	}

	/// <summary>
	/// The error report is built immediately from message and exception, before any button is
	/// clicked. With exitAfter set, the second button is EXIT and SEND REPORT also ends the program
	/// after the report closes. Otherwise the second button is CLOSE with a null action.
	/// </summary>
	public static ItemPanel CreateErrorDialog(Control owner, string message, Exception exception, string details, bool exitAfter = false)
	{
		ErrorReportHandler handler = new ErrorReportHandler();
		handler.Owner = owner;
		handler.Report = CreateErrorReport(message, exception);
		if (exitAfter)
		{
			// The caller's message and the bug-report question are joined with a CRLF, so they
			// appear on separate lines.
			return new MessageDialog(Translate("ERROR", 142, new object[0]), ConcatenateThree(message, "\r\n", Translate("Would you like to send a bug report?", 2411, new object[0])), Translate("SEND REPORT", 2412, new object[0]), Translate("EXIT", 12, new object[0]), handler.ShowReportAndExit, Application.Exit);
		}
		else return new MessageDialog(Translate("ERROR", 142, new object[0]), ConcatenateThree(message, "\r\n", Translate("Would you like to send a bug report?", 2411, new object[0])), Translate("SEND REPORT", 2412, new object[0]), Translate("CLOSE", 9, new object[0]), handler.ShowReport, null);
	}

	/// <summary>
	/// All parameters are stored on the handler for later use. REPAIR calls StartRepair, which
	/// moves the work onto a thread-pool thread, and CLOSE has no action.
	/// </summary>
	public static ItemPanel CreateNetworkErrorDialog(WebException error, VpnService service, Action onRepaired, Action<ItemPanel> onDialog, Control owner, Rectangle bounds, string reportDetails)
	{
		NetworkRepairHandler handler = new NetworkRepairHandler();
		handler.OnDialog = onDialog;
		handler.Bounds = bounds;
		handler.Service = service;
		handler.OnRepaired = onRepaired;
		handler.Owner = owner;
		handler.Error = error;
		handler.ReportDetails = reportDetails;
		return new MessageDialog(Translate("NETWORK ERROR", 2413, new object[0]), Translate("Something wrong happened with your network. Lets try to repair it!", 2414, new object[0]), Translate("REPAIR", 2415, new object[0]), Translate("CLOSE", 9, new object[0]), handler.StartRepair, null);
	}

	/// <summary>
	/// Uses the same 350x90 centred layout as the server-loading panel, but with caller-supplied
	/// text. The repair and exit handlers both use it for their progress panels.
	/// </summary>
	public static ItemPanel CreateWaitDialog(string text, Rectangle bounds)
	{
		Size size = new Size(350, 90);
		ItemPanel panel = new ItemPanel("WAIT");
		panel.Title = Translate("WAIT", 2405, new object[0]);
		panel.Buttons = new InfoRow[] { null, new InfoRow(text, StringAlignment.Center), null };
		panel.OverlayColor = Color.FromArgb(150, Color.White);
		panel.BorderColor = Color.Gray;
		panel.Location = new Point((bounds.Width - size.Width) / 2, (bounds.Height - size.Height) / 2);
		panel.Size = size;
		return panel;
	}

	/// <summary>
	/// DISCONNECT runs OnDisconnectConfirmed and CANCEL has no action. The wait handle and the two
	/// UI-thread delegates are only used after the user confirms.
	/// </summary>
	public static ItemPanel CreateDisconnectExitDialog(Action<ItemPanel> onDialog, ManualResetEvent waitHandle, Action<Action> runOnUiThread, Func<MethodInvoker, object> invokeOnUi, Action onExit, Rectangle bounds)
	{
		ExitHandler handler = new ExitHandler();
		handler.OnDialog = onDialog;
		handler.Bounds = bounds;
		handler.WaitHandle = waitHandle;
		handler.RunOnUiThread = runOnUiThread;
		handler.InvokeOnUi = invokeOnUi;
		handler.OnExit = onExit;
		return new MessageDialog(Translate("EXIT", 12, new object[0]), Translate("Disconnect VPN and exit?", 2420, new object[0]), Translate("DISCONNECT", 2421, new object[0]), Translate("CANCEL", 2, new object[0]), handler.OnDisconnectConfirmed, null);
	}

	/// <summary>
	/// BUY opens the pricing page and ACTIVATE runs onActivate. Because OnActivateClicked checks
	/// for null, a null onActivate is allowed.
	/// </summary>
	public static ItemPanel CreateActivationDialog(Action<ItemPanel> onDialog, Action onActivate)
	{
		ActivationHandler handler = new ActivationHandler();
		handler.OnDialog = onDialog;
		handler.OnActivate = onActivate;
		return new MessageDialog(Translate("ACTIVATION", 2423, new object[0]), Translate("Would you like to buy an activation code now? (click ACTIVATE if you already have it)", 2424, new object[0]), Translate("BUY", 2425, new object[0]), Translate("ACTIVATE", 2426, new object[0]), handler.OpenPricingPage, handler.OnActivateClicked);
	}

	/// <summary>
	/// TRY TO START runs OnTryStart, and EXIT ends the application. onStarted defaults to null and
	/// is passed through unchanged to onStart.
	/// </summary>
	public static ItemPanel CreateServiceStoppedDialog(Action onCancel, Action<bool, Action> onStart, Action onStarted = null)
	{
		ServiceStoppedHandler handler = new ServiceStoppedHandler();
		handler.OnCancel = onCancel;
		handler.OnStart = onStart;
		handler.OnStarted = onStarted;
		return new MessageDialog(Translate("SERVICE STOPPED", 2427, new object[0]), Translate("Cannot connect to the service. Try to start it now?", 2428, new object[0]), Translate("TRY TO START", 2429, new object[0]), Translate("EXIT", 12, new object[0]), handler.OnTryStart, Application.Exit);
	}

	/// <summary>
	/// handler.Server.Name fills {1} and currentServerName fills {0}. CONNECT does not connect
	/// directly; it hands the connect call to the caller's runner.
	/// </summary>
	public static ItemPanel CreateConnectDialog(string currentServerName, VpnServerHolder server, Action<Action> runner, Action<VpnServerHolder> onConnect)
	{
		ConnectHandler handler = new ConnectHandler();
		handler.Runner = runner;
		handler.OnConnect = onConnect;
		handler.Server = server;
		return new MessageDialog(Translate("CONNECT", 24, new object[0]), FormatWithTwoArgs("Disconnect from {0} and connect to {1}?", currentServerName, handler.Server.Name), Translate("CONNECT", 24, new object[0]), Translate("CANCEL", 2, new object[0]), handler.OnConnectClicked, null);
	}

	internal static string GetControlText(Control control) => control.Text;

	internal static bool IsTextEmpty(string text) => string.IsNullOrEmpty(text);

	internal static bool FocusControl(Control control) => control.Focus();

	internal static string Translate(string text, int id, object[] args) => Localizer.Translate(text, id, args);

	internal static string FormatWithArg(string format, object arg) => string.Format(format, arg);

	/// <summary>
	/// Returns -1 when value is absent, which CreateUpdateRequiredDialog relies on to fall back to
	/// index 0.
	/// </summary>
	internal static int IndexOfText(string text, string value, StringComparison comparison) => text.IndexOf(value, comparison);

	/// <summary>
	/// CreateUpdateRequiredDialog only passes IndexOf+1, which is never larger than the text
	/// length, so Substring never goes out of range there.
	/// </summary>
	internal static string SubstringFrom(string text, int startIndex) => text.Substring(startIndex);

	internal static ErrorReport CreateErrorReport(string message, Exception exception) => ErrorReporter.CreateReport(message, exception);

	internal static string ConcatenateThree(string first, string second, string third) => first + second + third;

	internal static string FormatWithTwoArgs(string format, object arg0, object arg1) => string.Format(format, arg0, arg1);

	[Serializable]
	private sealed class UpdateActions
	{
		/// <summary>
		/// This field is null until the first update dialog is created, and stays set for the rest
		/// of the process.
		/// </summary>
		public static Action ExitAction;
		public static readonly UpdateActions Instance = new UpdateActions();

		/// <summary>
		/// Opens the download address through the shell, then waits 500 ms before quitting. If the
		/// launch throws, a warning shows the address instead. The finally block quits the
		/// application in both cases, including after the warning is dismissed.
		/// </summary>
		internal void OpenDownloadPage()
		{
			try
			{
				try
				{
					StartProcess("https://www.vendor.example/download");
					SleepMilliseconds(500);
				}
				catch (Exception)
				{
					MessageHelper.ShowWarning("Can't open download page. Please try to open it manually:\r\nhttps://www.vendor.example/download");
				}
			}
			finally
			{
				QuitApplication();
			}
		}

		internal static Process StartProcess(string fileName) => Process.Start(fileName);

		internal static void SleepMilliseconds(int milliseconds) => Thread.Sleep(milliseconds);

		internal static void QuitApplication() => Application.Exit();
	}

	private sealed class LoginHandler
	{
		public Control EmailBox;
		public Control PasswordBox;
		public Action<string> ShowError;
		public Action<LoginDialog, string, string> OnLogin;
		public LoginDialog LoginDialog;
		public Action<bool> SetBusy;

		internal void OnLoginClicked(ImageButton button)
		{
			string email = ToLowerText(TrimText(GetControlText(EmailBox)));
			string passwordHash = HashUtil.HashString(GetControlText(PasswordBox), email);
			if (IsEmptyText(email))
			{
				ShowError.Invoke(Translate("Please enter your email", 2401, new object[0]));
			}
			else if (IsEmptyText(GetControlText(PasswordBox)))
			{
				ShowError.Invoke(Translate("Please enter your password", 2402, new object[0]));
			}
			else OnLogin.Invoke(LoginDialog, email, passwordHash);
		}

		/// <summary>
		/// Undoes the SetBusy(true) done when the dialog was created.
		/// </summary>
		internal void OnCancelled() => SetBusy.Invoke(false);

		internal static string GetControlText(Control control) => control.Text;

		internal static string TrimText(string text) => text.Trim();

		internal static string ToLowerText(string text) => text.ToLowerInvariant();

		internal static bool IsEmptyText(string text) => string.IsNullOrEmpty(text);

		internal static string Translate(string text, int id, object[] args) => Localizer.Translate(text, id, args);
	}

	private sealed class ConnectHandler
	{
		public Action<Action> Runner;
		public Action<VpnServerHolder> OnConnect;
		public VpnServerHolder Server;
		public Action CachedConnectAction;

		/// <summary>
		/// Runner decides where and when the connect runs. The delegate is built on the first click
		/// and reused after that.
		/// </summary>
		internal void OnConnectClicked() => Runner.Invoke(CachedConnectAction ?? (CachedConnectAction = InvokeConnect));

		internal void InvokeConnect() => OnConnect.Invoke(Server);
	}

	private sealed class DisconnectHandler
	{
		public VpnService Service;
		public Action OnComplete;

		/// <summary>
		/// A null Service skips the disconnect. Any exception from Disconnect is swallowed, so
		/// OnComplete runs even after a failed disconnect.
		/// </summary>
		internal void DisconnectThenComplete()
		{
			try
			{
				if (Service != null) DisconnectService(Service);
			}
			catch (Exception)
			{
			}
			OnComplete.Invoke();
		}

		internal static void DisconnectService(VpnService service) => service.Disconnect();
	}

	private sealed class ErrorReportHandler
	{
		public ErrorReport Report;
		public Control Owner;

		/// <summary>
		/// ShowDialog is modal, so the exit happens only after the user closes the report form.
		/// </summary>
		internal void ShowReportAndExit()
		{
			ShowDialogOn(Report, Owner);
			ExitProgram();
		}

		internal void ShowReport() => ShowDialogOn(Report, Owner);

		internal static DialogResult ShowDialogOn(Form form, IWin32Window owner) => form.ShowDialog(owner);

		internal static void ExitProgram() => Application.Exit();
	}

	private sealed class NetworkRepairHandler
	{
		public Action<ItemPanel> OnDialog;
		public Rectangle Bounds;
		public VpnService Service;
		public Action OnRepaired;
		public Control Owner;
		public WebException Error;
		public string ReportDetails;
		public WaitCallback CachedWorker;

		/// <summary>
		/// The repair runs on a thread-pool thread, so the UI thread is not blocked. The
		/// WaitCallback is created once and reused on repeated clicks.
		/// </summary>
		internal void StartRepair() => QueueWork(CachedWorker ?? (CachedWorker = RepairWorker));

		/// <summary>
		/// Runs on the pool thread, so every OnDialog call here comes from that thread. The order
		/// is: wait panel, repair, OnRepaired, then success panel. An exception in any of these
		/// steps, including OnRepaired, shows an error dialog created with exitAfter true, so
		/// either of its buttons ends the program.
		/// </summary>
		internal void RepairWorker(object state)
		{
			try
			{
				OnDialog.Invoke(DialogFactory.CreateWaitDialog(TranslateText("Trying to repair the network...", 2416, new object[0]), Bounds));
				ApplyRepair(Service);
				OnRepaired.Invoke();
				// The success dialog has null labels and null actions for both buttons.
				OnDialog.Invoke(new MessageDialog(TranslateText("REPAIRED", 2417, new object[0]), TranslateText("Your network seems to be working now!", 2418, new object[0]), null, null, null, null));
			}
			catch (Exception)
			{
				OnDialog.Invoke(DialogFactory.CreateErrorDialog(Owner, TranslateText("Sorry, repair was unsuccessful...", 2419, new object[0]), Error, ReportDetails, true));
			}
		}

		internal static bool QueueWork(WaitCallback callback) => ThreadPool.QueueUserWorkItem(callback);

		internal static string TranslateText(string text, int id, object[] args) => Localizer.Translate(text, id, args);

		internal static void ApplyRepair(VpnService service) => service.RepairNetwork();
	}

	private sealed class ExitHandler
	{
		public Action<ItemPanel> OnDialog;
		public Rectangle Bounds;
		public ManualResetEvent WaitHandle;
		public Action<Action> RunOnUiThread;
		public Func<MethodInvoker, object> InvokeOnUi;
		public Action OnExit;
		public Action CachedExitAction;

		/// <summary>
		/// The order matters. The wait panel is shown first, then the event is set to release
		/// whatever waits on it. DoEvents then processes queued window messages before the exit is
		/// scheduled through RunOnUiThread.
		/// </summary>
		internal void OnDisconnectConfirmed()
		{
			OnDialog.Invoke(DialogFactory.CreateWaitDialog(TranslateText("Disconnecting and exiting...", 2422, new object[0]), Bounds));
			SignalWait(WaitHandle);
			ProcessPendingEvents();
			RunOnUiThread.Invoke(CachedExitAction ?? (CachedExitAction = ExitOnUi));
		}

		/// <summary>
		/// OnExit is wrapped as a MethodInvoker and passed to the caller's InvokeOnUi.
		/// </summary>
		internal void ExitOnUi() => InvokeOnUi.Invoke(OnExit.Invoke);

		internal static string TranslateText(string text, int id, object[] args) => Localizer.Translate(text, id, args);

		internal static bool SignalWait(EventWaitHandle handle) => handle.Set();

		internal static void ProcessPendingEvents() => Application.DoEvents();
	}

	private sealed class ActivationHandler
	{
		public Action<ItemPanel> OnDialog;
		public Action OnActivate;

		/// <summary>
		/// Launches "explorer" with the pricing address as its argument. If that throws, an
		/// untranslated message with the site address is shown through OnDialog.
		/// </summary>
		internal void OpenPricingPage()
		{
			try
			{
				StartBrowser("explorer", "https://www.vendor.example/pricing");
			}
			catch (Exception)
			{
				OnDialog.Invoke(new MessageDialog(TranslateText("ACTIVATION", 2423, new object[0]), "Cannot start the browser. Please open our webpage manually: https://www.vendor.example ", null, null, null, null));
			}
		}

		internal void OnActivateClicked()
		{
			OnActivate?.Invoke();
		}

		internal static Process StartBrowser(string fileName, string arguments) => Process.Start(fileName, arguments);

		internal static string TranslateText(string text, int id, object[] args) => Localizer.Translate(text, id, args);
	}

	private sealed class ServiceStoppedHandler
	{
		public Action OnCancel;
		public Action<bool, Action> OnStart;
		public Action OnStarted;

		/// <summary>
		/// OnCancel always runs first. OnStart is then called with true and OnStarted, which may be
		/// null when the caller left the default.
		/// </summary>
		internal void OnTryStart()
		{
			OnCancel.Invoke();
			OnStart.Invoke(true, OnStarted);
		}
	}
}
