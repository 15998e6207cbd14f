/*
 * Test-only stand-ins for what the linked WPF-free files touch and net10.0 on Linux lacks: the Point
 * that Options keeps window positions in, BuzzArt's caption lookup that Message.DisplayText calls,
 * the two imaging types that Client.ImageData builds, and Windows data protection, which
 * here only binds the bytes to their entropy.
 */
namespace System.Windows
{
    public record struct Point(double X, double Y);
}

namespace System.Windows.Media.Imaging
{
    public enum BitmapCacheOption { OnLoad }
    public class BitmapSource { }
    public sealed class BitmapImage : BitmapSource
    {
        public BitmapCacheOption CacheOption { get; set; }
        public IO.Stream? StreamSource { get; set; }
        public int DecodePixelWidth { get; set; }
        public void BeginInit() { }
        public void EndInit() { }
        public void Freeze() { }
    }
}

namespace System.Security.Cryptography
{
    public enum DataProtectionScope { CurrentUser }
    public static class ProtectedData
    {
        public static byte[] Protect(byte[] data, byte[] entropy, DataProtectionScope scope) => [.. SHA256.HashData(entropy), .. data];
        public static byte[] Unprotect(byte[] data, byte[] entropy, DataProtectionScope scope) =>
            data.AsSpan(0, 32).SequenceEqual(SHA256.HashData(entropy)) ? data[32..] : throw new CryptographicException("Entropia diferă.");
    }
}

namespace LorviVex
{
    public static class BuzzArt
    {
        public static string Caption(int id) => "theme " + id;
    }
}
