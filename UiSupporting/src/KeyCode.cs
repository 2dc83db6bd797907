/*
 * Key code constants for Shift and Control, each with left and right variants; visible only inside
 * this assembly.
 */
namespace UiSupporting
{
    internal static class KeyCode
    {
        public const int Shift = 0x10;
        public const int LShift = 0xA0;
        public const int RShift = 0xA1;
        public const int Control = 0x11;
        public const int LControl = 0xA2;
        public const int RControl = 0xA3;
    }
}
