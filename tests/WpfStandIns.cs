/*
 * Test-only stand-ins for the two WPF types that the linked WPF-free files touch: the Point that
 * Options keeps window positions in, and BuzzArt's caption lookup that Message.DisplayText calls.
 */
namespace System.Windows
{
    public record struct Point(double X, double Y);
}

namespace LorviVex
{
    public static class BuzzArt
    {
        public static string Caption(int id) => "theme " + id;
    }
}
