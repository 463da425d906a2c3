using Avalonia.Media;

namespace BradaLin.Core;

/// <summary>Card colours by tone, one ink with its rims and washes drawn from it; plain, the look's text ink, for any tone not named.</summary>
public static class Tones
{
    public sealed class Look
    {
        public required IBrush Ink { get; init; }
        public required IBrush Box { get; init; }
        public required IBrush BoxRim { get; init; }
        public required IBrush Fill { get; init; }
        public required IBrush FillRim { get; init; }
        public required IBrush Rim { get; init; }
        public required IBrush RimOn { get; init; }
        public required IBrush RimOver { get; init; }
        public required IBrush Wash { get; init; }
        public required IBrush WashOn { get; init; }
        public required IBrush WashOver { get; init; }
    }

    private static readonly Look Gold = From(0xE0B44C);
    private static readonly Look Latest = From(0x5FBF77);
    private static readonly Look Beta = From(0xE08A4C);

    public static Look Of(string tone) => tone switch
    {
        "gold" => Gold,
        "latest" => Latest,
        "beta" => Beta,
        // The plain tone is the look's own text ink, so it follows a theme switch.
        _ => From(((ISolidColorBrush)App.Ink("TextMain")).Color.ToUInt32()),
    };

    public static IBrush Installer { get; } = new SolidColorBrush(Color.FromRgb(0x5A, 0xA9, 0xE6));
    public static IBrush Archive { get; } = new SolidColorBrush(Color.FromRgb(0xB4, 0x8E, 0xE0));
    public static IBrush PageLink { get; } = new SolidColorBrush(Color.FromRgb(0x4F, 0xC1, 0xC9));

    private static Look From(uint rgb)
    {
        IBrush Ink(byte alpha) => new SolidColorBrush(Color.FromArgb(alpha, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));
        return new Look
        {
            Ink = Ink(0xFF), Box = Ink(0x00), BoxRim = Ink(0x90), Fill = Ink(0xFF), FillRim = Ink(0xFF),
            Rim = Ink(0x38), RimOn = Ink(0xC0), RimOver = Ink(0x70),
            Wash = Ink(0x0A), WashOn = Ink(0x22), WashOver = Ink(0x14),
        };
    }
}
