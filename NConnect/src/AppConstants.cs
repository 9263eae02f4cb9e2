/*
 * Shared names, colours, fonts, sizes and the lens cursor for the client's drawing code. LensZoom
 * is the only value taken from the settings store, and it is read again on every access.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

public static class AppConstants
{
    public const string AppName = "Vendorsoft";
    public const string ProductName = "NetBalancer";
    public const string FullAppName = "Vendorsoft NetBalancer";
    public const string WebsiteUrl = "https://vendor-site.example";
    /// <summary>
    /// A format string: {0} takes the username and {1} the password.
    /// </summary>
    public const string VpnApiUrl = "https://vendor-site.example/api/internal/vpn?username={0}&password={1}";
    public const string RegisterUrl = "https://vendor-site.example/account/register";
    public const string DownloadUrl = "https://vendor-site.example/download";
    public const string PricingUrl = "https://vendor-site.example/pricing";
    public const string SupportEmail = "support@vendor-site.example";

    /// <summary>
    /// Not cached. Each use reads the LensZoomPower setting, falling back to 6, so a changed
    /// setting takes effect at the next draw.
    /// </summary>
    public static float LensZoom { get => SettingsStore.GetAbsValue<float>("LensZoomPower", 6f, true); }

    public static readonly Color InactiveColor = Color.FromArgb(170, 170, 170);
    public static readonly Color DefaultTextColor = Color.DimGray;
    public static readonly Color AccentColor = Color.DodgerBlue;

    public const float MapScaleStep = 1.1f;
    public static int LensSize = 240;
    /// <summary>
    /// Computed once from LensSize when the class initializes: 240 gives 360 here and 480 for
    /// DoubleLensSize. Assigning LensSize later changes neither value.
    /// </summary>
    public static int ExpandedLensSize = (int)(LensSize * 1.5);
    public static readonly int DoubleLensSize = 2 * LensSize;

    public static readonly Font TitleFont = new Font(FontFamily.GenericMonospace, 12f, FontStyle.Bold);
    public static readonly Font SubtitleFont = new Font(FontFamily.GenericMonospace, 9.6f, FontStyle.Bold);
    public static readonly Font CaptionFont = new Font(FontFamily.GenericMonospace, 8.4f, FontStyle.Bold);
    public static readonly Font CaptionRegularFont = new Font(FontFamily.GenericMonospace, 8.4f);
    public static readonly Color SecondaryColor = Color.DimGray;
    public static readonly Color DisabledColor = Color.FromArgb(255, 140, 140, 140);
    public static readonly Color HintColor = Color.DimGray;
    public static readonly Font LabelFont = new Font(FontFamily.GenericMonospace, 10.8f, FontStyle.Bold);

    public const int ItemSpacing = 10;
    public const int PanelHeight = 130;
    public const float LabelFontSize = 12;

    public const int ItemSize = 22;
    public const int ProximityRadius = 75;
    public const int LineWidth = 2;
    public const int Margin = 7;
    public const int BorderWidth = 5;

    public const string UserLocationLabel = "User Location";

    /// <summary>
    /// LoadCursor with a null instance loads a system cursor by id. OCR_HAND is declared below but
    /// is a const, so it already has its value here.
    /// </summary>
    public static readonly Cursor LensCursor = new Cursor(LoadCursor(System.IntPtr.Zero, OCR_HAND));
    const int OCR_HAND = 32649;

    [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    static extern System.IntPtr LoadCursor(System.IntPtr hInstance, int lpCursorName);

}
