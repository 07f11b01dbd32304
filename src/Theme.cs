/*
 * Supplies theme colors, fonts and pre-styled WinForms controls, and repaints existing control
 * trees when the theme changes. The mode-dependent colors are properties that read
 * AppConfig.LightTheme on every access, so any code that reads them after a theme switch gets the
 * new palette. The factory methods set string Tags such as "primary" and "muted". Repaint later
 * walks the tree and uses those Tags to pick the right palette entry again. Title-bar coloring
 * goes through a native dwmapi call, both when a form is styled and when it is repainted.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Sellalor;

/// <summary>Gorunum tokenleri + reaktif tema + ortak stil yardimcilari.</summary>
internal static class Theme
{
    /// <summary>
    /// Native DWM setter. The value is passed by reference and its size in bytes is given
    /// separately.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int val, int size);

    // Dark (ZALRAREL PRO 100 tasarım sistemi)
    public static bool Dark => !AppConfig.LightTheme;
    /// <summary>
    /// Each access parses the hex string again and returns the color for the current mode, with no
    /// caching.
    /// </summary>
    public static Color Bg => Dark ? H("#15181d") : H("#f4f5f7");
    public static Color Txt => Dark ? H("#e6e6e6") : H("#23272e");
    public static Color Mut => Dark ? H("#9aa0a6") : H("#6b7280");
    public static Color Err => Dark ? H("#ff6b6b") : H("#d93025");
    public static Color Card => Dark ? H("#1c2026") : H("#ffffff");
    public static Color Line => Dark ? H("#2a2f37") : H("#d9dde3");
    public static Color Inp => Dark ? H("#0f1216") : H("#ffffff");
    public static Color GhostBg => Dark ? H("#232830") : H("#ffffff");
    public static Color GhostBorder => Dark ? H("#2f3540") : H("#cfd5dd");
    public static Color GhostHover => Dark ? H("#2c323b") : H("#f0f2f5");
    public static Color NoteBg => Dark ? H("#2a1f22") : H("#fdeeee");
    public static Color NoteTxt => Dark ? H("#ff9a9a") : H("#c0392b");
    public static Color NoteBorder => Dark ? H("#5a3030") : H("#e7b8b8");
    public static Color DisBg => Dark ? H("#3a3f47") : H("#dfe3e8");
    public static Color DisTxt => Dark ? H("#7b818b") : H("#9aa0a6");
    /// <summary>
    /// Accent and status colors are readonly fields that are identical in both modes, so Repaint
    /// has nothing to recompute for them.
    /// </summary>
    public static readonly Color Orange = ColorTranslator.FromHtml("#f97316");
    public static readonly Color OrangeHover = ColorTranslator.FromHtml("#fb8c3a");
    public static readonly Color Online = ColorTranslator.FromHtml("#7ee787");
    public static readonly Color Offline = ColorTranslator.FromHtml("#ff6b6b");
    private static Color H(string hex) => ColorTranslator.FromHtml(hex);

    /// <summary>
    /// Converts CSS-style pixels to points at 96 dpi, e.g. 13 px × 0.75 = 9.75 pt. Each call
    /// creates a new Font instance.
    /// </summary>
    public static Font UI(float px = 13, FontStyle st = FontStyle.Regular)
        => new Font("Segoe UI", px * 0.75f, st);     // px -> pt (96dpi)
    /// <summary>
    /// Fixed point sizes, equal to 30 px and 20 px at 96 dpi.
    /// </summary>
    public static Font H1() => new Font("Segoe UI", 22.5f, FontStyle.Bold);
    public static Font H2() => new Font("Segoe UI", 15f, FontStyle.Bold);

    /// <summary>Pencere baslik cubugunu tema renkleriyle boya (DWM).</summary>
    public static void TitleBar(nint handle)
    {
        // Sends 1 for dark and 0 for light as a 4-byte int under attribute id 20.
        int d = Dark ? 1 : 0;
        // Any exception from the native call is discarded, so the title bar simply keeps its
        // system default.
        try { DwmSetWindowAttribute(handle, 20, ref d, 4); } catch { }
    }

    /// <summary>Bir formu temayla boyar.</summary>
    public static void Apply(Form f)
    {
        // Only the form's own colors and font are set here. Child controls are styled by the
        // factories or by Repaint.
        f.BackColor = Bg; f.ForeColor = Txt; f.Font = UI(13);
        // The handler re-applies the title bar whenever a handle is created later. The direct call
        // below covers a form whose handle already exists.
        f.HandleCreated += (_, _) => TitleBar(f.Handle);
        if (f.IsHandleCreated) TitleBar(f.Handle);
    }

    /// <summary>Bir kontrol agacindaki renkleri aktif temaya gore yeniden boyar (tema degistirince).</summary>
    public static void Repaint(Control root)
    {
        // Title-bar and back/fore colors are reset only when the root is a Form. Any other root
        // keeps its own colors, and only its descendants are repainted.
        if (root == null) return;
        if (root is Form f) { f.BackColor = Bg; f.ForeColor = Txt; if (f.IsHandleCreated) TitleBar(f.Handle); }
        foreach (Control c in root.Controls) RepaintOne(c);
        // Passing true also invalidates child controls, so the whole tree redraws with the new
        // colors.
        root.Invalidate(true);
    }

    /// <summary>
    /// Sets colors from the control's type and string Tag, then recurses into its children.
    /// </summary>
    private static void RepaintOne(Control c)
    {
        string? tag = c.Tag as string;
        switch (c)
        {
            // Tag "primary" gives orange, "danger" gives note colors, and any other tag or none
            // gives ghost colors.
            case Button b:
                if (tag == "primary") { b.BackColor = Orange; b.ForeColor = Color.White; b.FlatAppearance.MouseOverBackColor = OrangeHover; }
                else if (tag == "danger") { b.BackColor = NoteBg; b.ForeColor = NoteTxt; b.FlatAppearance.BorderColor = NoteBorder; }
                else { b.BackColor = GhostBg; b.ForeColor = Txt; b.FlatAppearance.BorderColor = GhostBorder; b.FlatAppearance.MouseOverBackColor = GhostHover; }
                break;
            case TextBox t: t.BackColor = Inp; t.ForeColor = Txt; break;
            case ComboBox cb: cb.BackColor = Inp; cb.ForeColor = Txt; break;
            case ListBox lb: lb.BackColor = Card; lb.ForeColor = Txt; break;
            case ListView lv: lv.BackColor = Card; lv.ForeColor = Txt; break;
            // This case must stay above the Label case because LinkLabel derives from Label and
            // would otherwise be caught there.
            case LinkLabel lk: lk.ForeColor = Mut; lk.LinkColor = Orange; lk.ActiveLinkColor = OrangeHover; break;
            case Label l: l.ForeColor = tag == "muted" ? Mut : tag == "err" ? Err : Txt; break;
            case CheckBox cbx: cbx.ForeColor = Txt; break;
            // Only panels tagged "card" get the card background. All other panels take the page
            // background.
            case Panel p: p.BackColor = tag == "card" ? Card : Bg; break;
            default: c.ForeColor = Txt; break;
        }
        // Recursion covers nested containers, e.g. buttons inside a card panel inside a form.
        foreach (Control ch in c.Controls) RepaintOne(ch);
    }

    /// <summary>Parola gosterme dugmesi; daima parola kutusunun ic SAG kenarina hizali.</summary>
    public static Button AddEye(TextBox pass)
    {
        // Placed inside the TextBox as a child control. TabStop is false so keyboard focus skips
        // it.
        var eye = new Button { Text = "👁", FlatStyle = FlatStyle.Flat, BackColor = Inp, ForeColor = Mut,
            Font = UI(12), Size = new Size(26, 20), Cursor = Cursors.Hand, TabStop = false, Tag = "eye" };
        eye.FlatAppearance.BorderSize = 0;
        // Toggles masking, shows orange while the text is visible, and returns focus to the box.
        eye.Click += (_, _) => { pass.UseSystemPasswordChar = !pass.UseSystemPasswordChar; eye.ForeColor = pass.UseSystemPasswordChar ? Mut : Orange; pass.Focus(); };
        pass.Controls.Add(eye);
        // Right-aligned with a 2 px margin and centered vertically, e.g. client 200×22 gives (172,
        // 1). Math.Max keeps it at 0 when the box is smaller than the button.
        void PlaceEye() { eye.Location = new Point(Math.Max(0, pass.ClientSize.Width - eye.Width - 2), Math.Max(0, (pass.ClientSize.Height - eye.Height) / 2)); }
        pass.Resize += (_, _) => PlaceEye(); PlaceEye();
        return eye;
    }

    /// <summary>
    /// The "primary" Tag lets Repaint restore the orange styling after a theme change.
    /// </summary>
    public static Button Primary(string text)
    {
        var b = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = Orange, ForeColor = Color.White,
            Font = UI(13, FontStyle.Bold), Height = 38, Cursor = Cursors.Hand, Tag = "primary" };
        b.FlatAppearance.BorderSize = 0; b.FlatAppearance.MouseOverBackColor = OrangeHover;
        return b;
    }
    /// <summary>
    /// Has no Tag, so Repaint falls into its default ghost branch for this button.
    /// </summary>
    public static Button Ghost(string text)
    {
        var b = new Button { Text = text, FlatStyle = FlatStyle.Flat, BackColor = GhostBg, ForeColor = Txt,
            Font = UI(13), Height = 36, Cursor = Cursors.Hand };
        b.FlatAppearance.BorderColor = GhostBorder; b.FlatAppearance.MouseOverBackColor = GhostHover;
        return b;
    }
    public static TextBox Input(bool password = false)
    {
        var t = new TextBox { BackColor = Inp, ForeColor = Txt, BorderStyle = BorderStyle.FixedSingle, Font = UI(13) };
        // When true, the system password mask hides the text. AddEye can toggle this later.
        t.UseSystemPasswordChar = password;
        return t;
    }
    /// <summary>
    /// DropDownList allows only selection from the items, not free typing.
    /// </summary>
    public static ComboBox Combo() => new ComboBox
    {
        DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat,
        BackColor = Inp, ForeColor = Txt, Font = UI(13)
    };
    /// <summary>
    /// Muted labels are tagged "muted" so Repaint keeps them muted. A transparent background lets
    /// the parent panel's color show through.
    /// </summary>
    public static Label Text(string s, bool muted = false, bool bold = false) => new Label
    {
        Text = s, AutoSize = true, ForeColor = muted ? Mut : Txt,
        Font = UI(13, bold ? FontStyle.Bold : FontStyle.Regular),
        BackColor = Color.Transparent, Tag = muted ? "muted" : null
    };
    /// <summary>
    /// Only ForeColor depends on the theme here, and Repaint resets it to Txt.
    /// </summary>
    public static CheckBox Check(string s) => new CheckBox
    { Text = s, AutoSize = true, ForeColor = Txt, Font = UI(13), BackColor = Color.Transparent };
}
