/// <summary>
/// Shows Windows Forms message boxes with fixed button and icon choices, all titled by one shared
/// static caption that SetCaption replaces for every later dialog. The Confirm methods turn a
/// Yes/No answer into a bool, while the other Show methods either discard the result or return the
/// raw DialogResult. Every public method passes its choices on to ShowMessage, or to
/// ShowMessageOwned when an owner window is supplied.
/// </summary>
public static class MessageHelper {
  public static void SetCaption(string caption) {
    MessageHelper.caption = caption;
  }
  /// <summary>
  /// toggleIcon only swaps the Question icon for Hand; the buttons stay Yes/No, and any result
  /// other than Yes returns false.
  /// </summary>
  public static bool Confirm(string message, bool toggleIcon = false) {
    if (toggleIcon) {
      return ShowMessage(message, caption, global::System.Windows.Forms.MessageBoxButtons.YesNo, global::System.Windows.Forms.MessageBoxIcon.Hand) == global::System.Windows.Forms.DialogResult.Yes;
    }
    return ShowMessage(message, caption, global::System.Windows.Forms.MessageBoxButtons.YesNo, global::System.Windows.Forms.MessageBoxIcon.Question) == global::System.Windows.Forms.DialogResult.Yes;
  }
  /// <summary>
  /// The form is passed as the dialog's owner, so the box is tied to that window rather than shown
  /// unowned.
  /// </summary>
  public static bool ConfirmOwned(string message, global::System.Windows.Forms.Form ownerForm) {
    return ShowMessageOwned(ownerForm, message, caption, global::System.Windows.Forms.MessageBoxButtons.YesNo, global::System.Windows.Forms.MessageBoxIcon.Question) == global::System.Windows.Forms.DialogResult.Yes;
  }
  public static global::System.Windows.Forms.DialogResult ShowQuestion(string message, global::System.Windows.Forms.MessageBoxButtons buttons) {
    return ShowMessage(message, caption, buttons, global::System.Windows.Forms.MessageBoxIcon.Question);
  }
  public static void ShowInfo(string message) {
    ShowMessage(message, caption, global::System.Windows.Forms.MessageBoxButtons.OK, global::System.Windows.Forms.MessageBoxIcon.Asterisk);
  }
  /// <summary>
  /// Uses the given title for this one dialog and leaves the shared caption unchanged.
  /// </summary>
  public static void ShowInfoWithCaption(string message, string title) {
    ShowMessage(message, title, global::System.Windows.Forms.MessageBoxButtons.OK, global::System.Windows.Forms.MessageBoxIcon.Asterisk);
  }
  public static void ShowWarning(string message) {
    ShowMessage(message, caption, global::System.Windows.Forms.MessageBoxButtons.OK, global::System.Windows.Forms.MessageBoxIcon.Exclamation);
  }
  public static void ShowError(string message) {
    ShowMessage(message, caption, global::System.Windows.Forms.MessageBoxButtons.OK, global::System.Windows.Forms.MessageBoxIcon.Hand);
  }
  /// <summary>
  /// Read at each call, so it applies until SetCaption replaces it.
  /// </summary>
  private static string caption = "NetBalancer";
  /// <summary>
  /// The caption parameter hides the static field, so the argument passed in is the title shown.
  /// </summary>
  internal static global::System.Windows.Forms.DialogResult ShowMessage(string message, string caption, global::System.Windows.Forms.MessageBoxButtons buttons, global::System.Windows.Forms.MessageBoxIcon icon) {
    return global::System.Windows.Forms.MessageBox.Show(message, caption, buttons, icon);
  }
  internal static global::System.Windows.Forms.DialogResult ShowMessageOwned(global::System.Windows.Forms.IWin32Window owner, string text, string caption, global::System.Windows.Forms.MessageBoxButtons buttons, global::System.Windows.Forms.MessageBoxIcon icon) {
    return global::System.Windows.Forms.MessageBox.Show(owner, text, caption, buttons, icon);
  }
}
