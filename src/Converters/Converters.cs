/*
 * Avalonia value converters that turn view-model values such as scores, counts, severities, change
 * kinds, HTTP status codes, status kinds, percentages, flags and nullable deltas into brushes,
 * booleans, margins, widths and short glyph strings for XAML bindings. Palette holds the shared
 * brushes, parsed once, and its Fg and Bg helpers map a Severity to a text colour or a tint.
 * Several brush converters first reduce their input to a Severity through Band.Score or
 * Band.Status and then pick from Palette. A string converter parameter selects the variant, and
 * any unrecognised or non-string parameter falls to the default branch. ConvertBack throws in
 * every converter except EnumEqualsConverter.
 */
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;
using renronix.Models;

namespace renronix.Converters;

// ---- Brush / colour logic ---------------------------------------------------------------------
/// <summary>
/// Centralised brushes shared by the converters.
/// </summary>
internal static class Palette
{
    /// <summary>
    /// Brushes are parsed once during static initialisation and the same instances are returned on
    /// every conversion; most states come as a foreground, light background and solid bar colour.
    /// </summary>
    public static readonly IBrush Neutral    = Brush.Parse("#1A1D21");
    public static readonly IBrush GoodFg     = Brush.Parse("#15691B");
    public static readonly IBrush GoodBg     = Brush.Parse("#E1F1E1");
    public static readonly IBrush WarnFg     = Brush.Parse("#8A5300");
    public static readonly IBrush WarnBg     = Brush.Parse("#FBF3E0");
    public static readonly IBrush CritFg     = Brush.Parse("#B11414");
    public static readonly IBrush CritBg     = Brush.Parse("#FDECEC");
    public static readonly IBrush GoodSolid  = Brush.Parse("#2E8B57");
    public static readonly IBrush WarnSolid  = Brush.Parse("#C58A1A");
    public static readonly IBrush CritSolid  = Brush.Parse("#C0392B");
    public static readonly IBrush TextSec    = Brush.Parse("#586069");
    public static readonly IBrush Accent     = Brush.Parse("#0B62D6");
    public static readonly IBrush AccentBg   = Brush.Parse("#E8F0FB");
    public static readonly IBrush Chrome2    = Brush.Parse("#ECEEF0");
    public static readonly IBrush Transparent = Brushes.Transparent;

    /// <summary>
    /// Only Warning and Critical get a coloured foreground; every other severity, Pass and Info
    /// included, falls to Neutral.
    /// </summary>
    public static IBrush Fg(Severity s) => s switch
    {
        Severity.Warning  => WarnFg,
        Severity.Critical => CritFg,
        _                 => Neutral,
    };

    /// <summary>
    /// Severities other than Warning and Critical get Transparent, so they show no tint at all.
    /// </summary>
    public static IBrush Bg(Severity s) => s switch
    {
        Severity.Warning  => WarnBg,
        Severity.Critical => CritBg,
        _                 => Transparent,
    };
}

// --------------------------------------------------------- score -> brush + fg/bg colour
// param values: "fg" (default), "bg", "pillbg", "pillfg".
public sealed class ScoreBrushConverter : IValueConverter
{
    /// <summary>
    /// A non-int or null value is treated as score 0 before banding. Note that "bg" goes through
    /// Palette.Bg, so a passing score gets Transparent, while "pillbg" gives GoodBg; both pill
    /// variants send every band other than Pass and Warning to the critical colours.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var score = value is int i ? i : 0;
        var sev = Band.Score(score);
        return parameter switch
        {
            "bg"     => Palette.Bg(sev),
            "pillbg" => sev switch
            {
                Severity.Pass    => Palette.GoodBg,
                Severity.Warning => Palette.WarnBg,
                _                => Palette.CritBg,
            },
            "pillfg" => sev switch
            {
                Severity.Pass    => Palette.GoodFg,
                Severity.Warning => Palette.WarnFg,
                _                => Palette.CritFg,
            },
            _        => Palette.Fg(sev),
        };
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Count -> brush. Values: "fg"/"crit", "bg", "critbg".</summary>
public sealed class CountBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var n = value is int i ? i : 0;
        // Any parameter other than "crit" or "critbg", "fg" included, selects the warning colours;
        // for example n = 3 with "critbg" gives CritBg, and n = 3 with no parameter gives WarnFg.
        var wantCrit = parameter is "crit" or "critbg";
        var wantBg   = parameter is "bg"   or "critbg";
        // Zero, negative and non-int values ignore the crit choice entirely and show secondary
        // text or no background.
        if (n <= 0) return wantBg ? Palette.Transparent : Palette.TextSec;
        return wantCrit
            ? (wantBg ? Palette.CritBg : Palette.CritFg)
            : (wantBg ? Palette.WarnBg : Palette.WarnFg);
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Equals-compare param to an enum value; true when equal.</summary>
public sealed class EnumEqualsConverter : IValueConverter
{
    /// <summary>
    /// Both sides are compared by their ToString text with an ordinal match, so the string
    /// parameter "Warning" matches Severity.Warning; two nulls compare equal and give true.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => string.Equals(value?.ToString(), parameter?.ToString(), StringComparison.Ordinal);
    /// <summary>
    /// DoNothing leaves the bound source unchanged, so clearing a radio-style toggle does not write
    /// anything back.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}

/// <summary>
/// Change kind -> pill colour.
/// "fg" returns foreground text colour; "bg" returns the pill's light background tint.
/// </summary>
public sealed class ChangeKindBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var wantBg = parameter is "bg";
        // A null or non-ChangeKind value returns secondary text even when "bg" was asked for.
        if (value is not ChangeKind kind) return Palette.TextSec;
        return kind switch
        {
            ChangeKind.Improved  => wantBg ? Palette.GoodBg : Palette.GoodFg,
            ChangeKind.Regressed => wantBg ? Palette.CritBg : Palette.CritFg,
            ChangeKind.Added     => wantBg ? Palette.AccentBg : Palette.Accent,
            ChangeKind.Removed   => wantBg ? Palette.Chrome2 : Palette.TextSec,
            _                    => wantBg ? Palette.Transparent : Palette.TextSec,
        };
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Severity -> Palette foreground; "bg" returns the background tint.</summary>
public sealed class SeverityBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A missing or non-Severity value becomes Info, which renders as Neutral text with a
        // Transparent background.
        var sev = value is Severity s ? s : Severity.Info;
        return parameter is "bg" ? Palette.Bg(sev) : Palette.Fg(sev);
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>HTTP status -> foreground by its band; 0 (not fetched) is secondary text.</summary>
public sealed class StatusBrushConverter : IValueConverter
{
    /// <summary>
    /// Zero, negative and non-int values stay secondary text; positive codes are banded by
    /// Band.Status, and only Warning and Critical bands change colour through Palette.Fg.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is int code and > 0 ? Palette.Fg(Band.Status(code)) : Palette.TextSec;
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>True when the value is not null.</summary>
public sealed class NullToBoolConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is not null;
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>True when a collection (or a count) has items; "inv" inverts.</summary>
public sealed class HasItemsConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // The int case comes first so a count can be bound directly; ICollection is tested before
        // IEnumerable so Count is read without enumerating, and the fallback only pulls one
        // element. Null and unknown types give false.
        var has = value switch
        {
            int n                               => n > 0,
            System.Collections.ICollection c    => c.Count > 0,
            System.Collections.IEnumerable e    => e.GetEnumerator().MoveNext(),
            _                                   => false,
        };
        // "inv" flips the result, so a null value gives true.
        return parameter is "inv" ? !has : has;
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Heading level -> left margin, 12 px per level below H1.</summary>
public sealed class HeadingIndentConverter : IValueConverter
{
    /// <summary>
    /// Level 3 gives a left margin of 24; level 1, zero, negatives and non-int values give 0.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => new Avalonia.Thickness(value is int level and > 1 ? (level - 1) * 12 : 0, 0, 0, 0);
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Percent (0-100) -> width on a track whose width is the parameter.</summary>
public sealed class PercentToWidthConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Both int and double percentages are accepted as double; anything else counts as 0.
        var pct = value is int i ? i : value is double d ? d : 0;
        // The track width is parsed with the invariant culture so "240.5" works in any locale; a
        // missing or unparsable parameter means a track of 100.
        var track = double.TryParse(parameter?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var t) ? t : 100;
        // Out-of-range values are clamped first: 150 on a 240 track gives 240, and 25 gives 60.
        return Math.Clamp(pct, 0, 100) * track / 100;
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Coverage percent -> solid bar colour, banded like a score.</summary>
public sealed class CoverageBrushConverter : IValueConverter
{
    /// <summary>
    /// Uses the same banding as ScoreBrushConverter but returns the solid bar brushes; a non-int
    /// value is banded as 0.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Band.Score(value is int i ? i : 0) switch
        {
            Severity.Pass    => Palette.GoodSolid,
            Severity.Warning => Palette.WarnSolid,
            _                => Palette.CritSolid,
        };
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Status bar kind -> foreground; "bg" returns the bar's tint.</summary>
public sealed class StatusKindBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var wantBg = parameter is "bg";
        // Any other StatusKind, or a null value, falls to secondary text or no background.
        return value switch
        {
            ViewModels.StatusKind.Progress => wantBg ? Palette.AccentBg : Palette.Accent,
            ViewModels.StatusKind.Success  => wantBg ? Palette.GoodBg : Palette.GoodFg,
            ViewModels.StatusKind.Warning  => wantBg ? Palette.WarnBg : Palette.WarnFg,
            _                              => wantBg ? Palette.Transparent : Palette.TextSec,
        };
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>Expanded -> "▾", collapsed -> "▸".</summary>
public sealed class ChevronGlyphConverter : IValueConverter
{
    /// <summary>
    /// Only a boxed true gives the expanded glyph; false and null both show collapsed.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is true ? "▾" : "▸";
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>An int? shown signed: "+3", "−2", "0"; null -> "—".</summary>
public sealed class SignedIntConverter : IValueConverter
{
    /// <summary>
    /// Negatives are printed with a minus sign character rather than a hyphen, built from -n, so -2
    /// gives "−2"; null or a non-int gives an em dash.
    /// </summary>
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is int n ? (n > 0 ? $"+{n}" : n < 0 ? $"−{-n}" : "0") : "—";
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/// <summary>
/// Delta -> brush: positive good, negative bad, zero or null neutral. "invert" flips it, for counts
/// where fewer is better.
/// </summary>
public sealed class DeltaBrushConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var n = value is int i ? i : 0;
        // Negating first lets one comparison serve both senses: a delta of +3 with "invert"
        // becomes -3 and gives CritFg.
        if (parameter is "invert") n = -n;
        // A null or non-int delta counts as 0 and gives secondary text.
        return n > 0 ? Palette.GoodFg : n < 0 ? Palette.CritFg : Palette.TextSec;
    }
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
