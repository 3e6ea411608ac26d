/*
 * Parses a four-part comma-separated CMYK string into RGB bytes, returning false with all outputs
 * zero on malformed input instead of throwing; Luminancia then weights RGB bytes into one
 * brightness value.
 */
using System;
using System.Globalization;

namespace SoltaLor.Helpers
{
    /// <summary>
    /// Converte cores CMYK (0-100) em RGB (0-255).
    /// </summary>
    public static class CmykColorHelper
    {
        public static bool TryConverterParaRgb(string cmyk, out byte r, out byte g, out byte b)
        {
            r = g = b = 0;
            if (string.IsNullOrWhiteSpace(cmyk)) return false;

            var partes = cmyk.Split(',');
            // Exactly four parts are required, so "10,20,30" fails here, and so does
            // "10,20,30,40," because the trailing comma yields a fifth part.
            if (partes.Length != 4) return false;

            if (!double.TryParse(partes[0], NumberStyles.Any, CultureInfo.InvariantCulture, out double c) ||
                !double.TryParse(partes[1], NumberStyles.Any, CultureInfo.InvariantCulture, out double m) ||
                !double.TryParse(partes[2], NumberStyles.Any, CultureInfo.InvariantCulture, out double y) ||
                !double.TryParse(partes[3], NumberStyles.Any, CultureInfo.InvariantCulture, out double k))
                return false;

            // Out-of-range components are clamped rather than rejected, so 150 acts as 100 and -5
            // as 0.
            c = Clamp01(c / 100.0);
            m = Clamp01(m / 100.0);
            y = Clamp01(y / 100.0);
            k = Clamp01(k / 100.0);

            // Example "0,0,0,50": k becomes 0.5, each channel is 255 * 1 * 0.5 = 127.5, and
            // Math.Round's default round-half-to-even gives 128; clamping keeps every product
            // within 0-255, so the byte cast cannot wrap.
            r = (byte)Math.Round(255 * (1 - c) * (1 - k));
            g = (byte)Math.Round(255 * (1 - m) * (1 - k));
            b = (byte)Math.Round(255 * (1 - y) * (1 - k));
            return true;
        }

        /// <summary>Luminância do RGB (0-255) com os pesos Rec. 601.</summary>
        public static double Luminancia(byte r, byte g, byte b)
            => 0.299 * r + 0.587 * g + 0.114 * b;

        private static double Clamp01(double v) => v < 0 ? 0 : (v > 1 ? 1 : v);
    }
}
