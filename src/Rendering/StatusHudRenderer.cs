/*
 * Draws a translucent status panel in one corner of a chart render context. BuildLines turns a
 * status snapshot and an optional daily-limit warning into ordered rows, MeasureBlock sizes the
 * background from them, and DrawLine paints each row with an optional logo, status dot and version
 * suffix. MeasureBlock and DrawLine both call MeasureLineWidth, so right-aligned rows end exactly
 * at the padded right edge of the block. The logo is decoded lazily on the first Render, kept
 * alive with its backing stream, and released in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using OFT.Rendering.Context;
using OFT.Rendering.Tools;
using Sytabex.Core;
using Sytabex.Resources;
using DrawingColor = System.Drawing.Color;
using DrawingImage = System.Drawing.Image;
using DrawingRectangle = System.Drawing.Rectangle;

namespace Sytabex.Rendering;

internal sealed class StatusHudRenderer : IDisposable
{
    /// <summary>
    /// One panel row: Height feeds the vertical layout, a null DotColor means no dot, and
    /// SuffixText is drawn after Text in the smaller muted version font.
    /// </summary>
    private sealed class HudLine
    {
        public string Text { get; init; } = "";
        public RenderFont Font { get; init; } = LabelFont;
        public DrawingColor Color { get; init; } = TextColor;
        public DrawingColor? DotColor { get; init; }
        public string? SuffixText { get; init; }
        public int Height { get; init; } = 16;
    }

    private const int Margin = 8;
    private const int Padding = 6;
    private const int DotSize = 8;
    private const int LineSpacing = 4;
    private const int LogoHeight = 20; // slightly taller than the 11px font
    private static readonly RenderFont LabelFont = new("Arial", 10);
    private static readonly RenderFont VersionFont = new("Arial", 8);
    private static readonly RenderFont BoldFont = new("Arial", 11);

    /// <summary>
    /// Alpha 200 of 255 leaves the chart partly visible behind the panel.
    /// </summary>
    private static readonly DrawingColor BgColor = DrawingColor.FromArgb(200, 24, 24, 27);
    private static readonly DrawingColor ConnectedColor = DrawingColor.FromArgb(255, 74, 222, 128);
    private static readonly DrawingColor WarningColor = DrawingColor.FromArgb(255, 250, 204, 21);
    private static readonly DrawingColor ErrorColor = DrawingColor.FromArgb(255, 248, 113, 113);
    private static readonly DrawingColor DisabledColor = DrawingColor.FromArgb(255, 113, 113, 122);
    private static readonly DrawingColor TextColor = DrawingColor.FromArgb(255, 228, 228, 231);
    private static readonly DrawingColor MutedColor = DrawingColor.FromArgb(255, 161, 161, 170);

    private DrawingImage? _logo;
    /// <summary>
    /// Set before the load attempt so a missing resource or a decode failure is tried once, not on
    /// every frame.
    /// </summary>
    private bool _logoLoaded;
    private MemoryStream? _logoStream; // must stay alive — Image.FromStream lazy-decodes

    /// <summary>
    /// Overload without daily-limit data; passing null means no warning row is ever built.
    /// </summary>
    internal void Render(RenderContext context, StatusSnapshot snapshot, HudStyle style, HudPosition position)
    {
        Render(context, snapshot, null, style, position);
    }

    internal void Render(
        RenderContext context,
        StatusSnapshot snapshot,
        DailyLimitWarningSnapshot? dailyLimit,
        HudStyle style,
        HudPosition position)
    {
        EnsureLogoLoaded();

        var lines = BuildLines(snapshot, dailyLimit, style);
        var alignRight = position == HudPosition.TopRight || position == HudPosition.BottomRight;

        // Measure: logo width if we have it
        var logoW = 0;
        // Scales the logo to LogoHeight while keeping its aspect ratio; a 100x40 image becomes 100
        // * (20 / 40) = 50 pixels wide.
        if (_logo is not null)
            logoW = (int)(_logo.Width * (LogoHeight / (float)_logo.Height));

        // Block dimensions
        var logoOffset = _logo is not null ? logoW + 4 : 0;
        // Only the first (brand) row gets logoOffset, which is the logo width plus a 4-pixel gap.
        var (blockWidth, blockHeight) = MeasureBlock(context, lines, logoOffset);

        // Right positions anchor to the clip's right edge; with ClipBounds.Right 1000 and a block
        // width of 150, blockX = 1000 - 150 - 8 = 842.
        var blockX = position is HudPosition.TopLeft or HudPosition.BottomLeft
            ? Margin
            : context.ClipBounds.Right - blockWidth - Margin;

        var blockY = position is HudPosition.TopRight or HudPosition.TopLeft
            ? Margin
            : context.ClipBounds.Bottom - blockHeight - Margin;

        // Background
        context.FillRectangle(BgColor, new DrawingRectangle(blockX, blockY, blockWidth, blockHeight));

        // Rows advance by their own height plus LineSpacing, which matches the height that
        // MeasureBlock reserved.
        var lineY = blockY + Padding;
        for (var i = 0; i < lines.Count; i++)
        {
            // Index 0 is the brand row because BuildLines always adds it first.
            DrawLine(context, lines[i], blockX, blockY, blockWidth, lineY, i == 0, logoW, logoOffset, alignRight);
            lineY += lines[i].Height + LineSpacing;
        }
    }

    private List<HudLine> BuildLines(StatusSnapshot snapshot, DailyLimitWarningSnapshot? dailyLimit, HudStyle style)
    {
        var lines = new List<HudLine>();
        // dailyLimit is a nullable struct, so the pattern also guards against null before .Value
        // is read; a warning needs both tracking enabled and an actual breach.
        var hasDailyLimitWarning = dailyLimit is { IsTrackingEnabled: true } && dailyLimit.Value.Breach != DailyLimitBreach.None;
        var showTransportDetails = snapshot.State is StatusState.Initializing or StatusState.NetworkError;
        var showSetupGuidance = snapshot.State == StatusState.SetupRequired;
        var showDetailedStats = style == HudStyle.Detailed;

        var stateLabel = snapshot.State switch
        {
            StatusState.Initializing => SytabexStrings.StateConnecting,
            StatusState.Connected => SytabexStrings.StateConnected,
            StatusState.ConfigError => SytabexStrings.StateConfigError,
            StatusState.AuthError => SytabexStrings.StateAuthError,
            StatusState.NetworkError => SytabexStrings.StateNetworkError,
            StatusState.Disabled => SytabexStrings.StateDisabled,
            StatusState.SetupRequired => SytabexStrings.StateSetupRequired,
            _ => "Unknown",
        };

        // Line 0: Brand (Sytabex) + version
        lines.Add(new HudLine
        {
            Text = "Sytabex",
            SuffixText = "v3.0.0",
            Font = BoldFont,
            Color = TextColor,
            Height = LogoHeight
        });

        // Line 1: Dot + state label (dot color changes per state)
        lines.Add(new HudLine
        {
            Text = stateLabel,
            Font = LabelFont,
            Color = TextColor,
            DotColor = GetDotColor(snapshot.State),
            Height = 14
        });

        // Setup guidance lines
        if (showSetupGuidance)
        {
            lines.Add(new HudLine
            {
                Text = SytabexStrings.SetupGuidance,
                Font = LabelFont,
                Color = MutedColor,
                Height = 14
            });

            lines.Add(new HudLine
            {
                Text = SytabexStrings.SetupUrl,
                Font = LabelFont,
                Color = MutedColor,
                Height = 14
            });
        }
        else if (snapshot.LastErrorMessage is not null && showTransportDetails)
        {
            // Setup guidance takes precedence; an error text only shows while initializing or
            // after a network error, and only if a message exists.
            var msg = snapshot.LastErrorMessage;
            // Long messages keep their first 50 characters plus "...", so a 120-character message
            // becomes 53 characters.
            if (msg.Length > 50)
                msg = msg[..50] + "...";
            lines.Add(new HudLine
            {
                Text = msg,
                Font = LabelFont,
                Color = MutedColor,
                Height = 14
            });
        }

        if (hasDailyLimitWarning)
        {
            // The null-forgiving access is safe because hasDailyLimitWarning already proved a
            // value; loss breaches use the error color and profit breaches the warning color.
            lines.Add(new HudLine
            {
                Text = FormatDailyLimitWarning(dailyLimit!.Value),
                Font = LabelFont,
                Color = dailyLimit.Value.Breach == DailyLimitBreach.Loss ? ErrorColor : WarningColor,
                Height = 14
            });
        }

        // Detailed: sent/queue/dropped on one line (only when not in setup mode)
        if (showDetailedStats && !showSetupGuidance)
        {
            // Each counter appears only when it is above zero; if all are zero, no row is added
            // even in Detailed style.
            var detailParts = new List<string>();
            if (snapshot.SentCount > 0) detailParts.Add($"{SytabexStrings.StatSent}: {snapshot.SentCount}");
            if (snapshot.QueueDepth > 0) detailParts.Add($"{SytabexStrings.StatQueue}: {snapshot.QueueDepth}");
            if (snapshot.DroppedCount > 0) detailParts.Add($"{SytabexStrings.StatDropped}: {snapshot.DroppedCount}");
            if (detailParts.Count > 0)
            {
                lines.Add(new HudLine
                {
                    Text = string.Join("  ", detailParts),
                    Font = LabelFont,
                    Color = MutedColor,
                    Height = 14
                });
            }
        }

        return lines;
    }

    /// <summary>
    /// Width is the widest row plus padding on both sides; height is top and bottom padding, every
    /// row height, and spacing between rows only, e.g. rows of 20 and 14 give 12 + 20 + 4 + 14 =
    /// 50.
    /// </summary>
    private (int w, int h) MeasureBlock(RenderContext context, List<HudLine> lines, int logoOffset)
    {
        var maxW = 0;
        var h = Padding * 2;
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i];
            var lineW = MeasureLineWidth(context, line, i == 0 ? logoOffset : 0);
            maxW = Math.Max(maxW, lineW);
            h += line.Height;
            if (i < lines.Count - 1)
                h += LineSpacing;
        }

        return (maxW + Padding * 2, h);
    }

    private void DrawLine(RenderContext context, HudLine line,
        int blockX, int blockY, int blockWidth, int lineY, bool isBrandLine,
        int logoWidth, int logoOffset, bool alignRight)
    {
        // Re-measured with the same offset as in MeasureBlock, so lineStartX plus lineW lands on
        // blockX + blockWidth - Padding when right-aligned.
        var lineW = MeasureLineWidth(context, line, isBrandLine ? logoOffset : 0);
        var lineStartX = alignRight
            ? blockX + blockWidth - Padding - lineW
            : blockX + Padding;

        var x = lineStartX;

        // Logo on first (brand) line
        if (isBrandLine && _logo is not null)
        {
            // When right-aligned, the logo sits at the row's right end and the text starts at
            // lineStartX; when left-aligned, the logo comes first and the text is shifted by
            // logoOffset.
            var logoX = alignRight ? blockX + blockWidth - Padding - logoWidth : lineStartX;
            // Centers the logo in the row; the brand row's height equals LogoHeight, so the offset
            // is 0, and blockY + Padding equals lineY for row 0.
            var logoY = blockY + Padding + (line.Height - LogoHeight) / 2;
            context.DrawStaticImage(_logo, new DrawingRectangle(logoX, logoY, logoWidth, LogoHeight));
            x = alignRight ? lineStartX : lineStartX + logoOffset;
        }

        // Status dot
        if (line.DotColor.HasValue)
        {
            if (alignRight)
            {
                // For right alignment: measure text, place dot before it
                var textSize = context.MeasureString(line.Text, line.Font);
                // Puts the dot, plus a 6-pixel gap, just before the text; on a row without a
                // suffix lineW is 14 + text width, so dotX equals lineStartX.
                var dotX = lineStartX + lineW - (textSize.Width + DotSize + 6);
                var dotY = lineY + (line.Height - DotSize) / 2;
                context.FillEllipse(line.DotColor.Value, new DrawingRectangle(dotX, dotY, DotSize, DotSize));
                x = dotX + DotSize + 6;
            }
            else
            {
                var dotY = lineY + (line.Height - DotSize) / 2;
                context.FillEllipse(line.DotColor.Value, new DrawingRectangle(lineStartX, dotY, DotSize, DotSize));
                x += DotSize + 6;
            }
        }

        // The layout rectangle is at least 500 pixels wide, or the block's inner width if that is
        // larger, independent of the measured row width.
        var textRect = new DrawingRectangle(x, lineY, Math.Max(500, blockWidth - Padding * 2), line.Height);
        context.DrawString(line.Text, line.Font, line.Color, textRect);

        if (!string.IsNullOrWhiteSpace(line.SuffixText))
        {
            // The suffix follows the main text after the same 4-pixel gap that MeasureLineWidth
            // counts, and is nudged down 2 pixels for the smaller font.
            var mainSize = context.MeasureString(line.Text, line.Font);
            var suffixX = x + mainSize.Width + 4;
            var suffixY = lineY + 2;
            var suffixRect = new DrawingRectangle(suffixX, suffixY, 80, line.Height);
            context.DrawString(line.SuffixText, VersionFont, MutedColor, suffixRect);
        }
    }

    /// <summary>
    /// Sums offset, dot with gap, text and suffix with gap; a brand row with a 50-pixel logo
    /// (offset 54), text 60 and suffix 30 measures 54 + 60 + 4 + 30 = 148.
    /// </summary>
    private int MeasureLineWidth(RenderContext context, HudLine line, int extraOffset)
    {
        var textSize = context.MeasureString(line.Text, line.Font);
        var suffixW = 0;

        if (!string.IsNullOrWhiteSpace(line.SuffixText))
        {
            var suffixSize = context.MeasureString(line.SuffixText, VersionFont);
            suffixW = 4 + suffixSize.Width;
        }

        return extraOffset + (line.DotColor.HasValue ? DotSize + 6 : 0) + textSize.Width + suffixW;
    }

    private static string FormatDailyLimitWarning(DailyLimitWarningSnapshot snapshot)
    {
        // The label is appended only for chart scope and only when it is non-blank and differs
        // from the localized account label.
        var scopeSuffix = snapshot.Scope == DailyLimitScope.Chart &&
                          !string.IsNullOrWhiteSpace(snapshot.ScopeLabel) &&
                          snapshot.ScopeLabel != SytabexStrings.DailyLimitScopeAccount
            ? $" ({snapshot.ScopeLabel})"
            : string.Empty;

        var pnl = FormatSignedAmount(snapshot.DailyPnl);
        // A profit breach reports the profit limit; anything else reports the loss limit.
        var limit = FormatAmount(snapshot.Breach == DailyLimitBreach.Profit
            ? snapshot.ProfitLimit
            : snapshot.LossLimit);

        // The resource formats receive the scope suffix as {0}, the signed P&L as {1} and the
        // limit as {2}; None yields an empty string.
        return snapshot.Breach switch
        {
            DailyLimitBreach.Profit => string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                SytabexStrings.DailyLimitProfitReached,
                scopeSuffix,
                pnl,
                limit),
            DailyLimitBreach.Loss => string.Format(
                System.Globalization.CultureInfo.CurrentCulture,
                SytabexStrings.DailyLimitLossReached,
                scopeSuffix,
                pnl,
                limit),
            _ => string.Empty,
        };
    }

    private static string FormatSignedAmount(decimal value)
    {
        // Zero gets "+"; the sign is applied to the absolute value, so -12.5 becomes "-12.50"
        // under a culture with "." as decimal separator.
        var prefix = value >= 0 ? "+" : "-";
        return prefix + FormatAmount(Math.Abs(value));
    }

    private static string FormatAmount(decimal value)
    {
        // N2 gives two decimals with group separators in the current culture, e.g. 1234.5 becomes
        // "1,234.50" in en-US.
        return value.ToString("N2", System.Globalization.CultureInfo.CurrentCulture);
    }

    private static DrawingColor GetDotColor(StatusState state) => state switch
    {
        StatusState.Connected => ConnectedColor,
        StatusState.Initializing => WarningColor,
        StatusState.NetworkError => WarningColor,
        StatusState.SetupRequired => WarningColor,
        StatusState.ConfigError => ErrorColor,
        StatusState.AuthError => ErrorColor,
        StatusState.Disabled => DisabledColor,
        _ => DisabledColor,
    };

    /// <summary>
    /// The image is disposed before its stream because the image may still read from it; nulling
    /// both makes a repeated Dispose harmless. _logoLoaded stays true, so a later Render draws
    /// without a logo.
    /// </summary>
    public void Dispose()
    {
        _logo?.Dispose();
        _logo = null;
        _logoStream?.Dispose();
        _logoStream = null;
    }

    private void EnsureLogoLoaded()
    {
        if (_logoLoaded) return;
        _logoLoaded = true;
        try
        {
            var asm = Assembly.GetExecutingAssembly();
            // The manifest stream is disposed at the end of the try block; its bytes are copied
            // into a MemoryStream owned by this renderer.
            using var resourceStream = asm.GetManifestResourceStream("Sytabex.Resources.logo_dark.png");
            if (resourceStream is not null)
            {
                _logoStream = new MemoryStream();
                resourceStream.CopyTo(_logoStream);
                // Rewinds after CopyTo, which leaves the position at the end, so decoding starts
                // from the first byte.
                _logoStream.Position = 0;
                _logo = DrawingImage.FromStream(_logoStream);
            }
        }
        catch
        {
            // Any failure leaves the panel without a logo and without the logo offset on the brand
            // row.
            _logo = null;
        }
    }
}
