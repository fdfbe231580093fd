using System.Runtime.InteropServices;
using System.Text;

namespace ValviNex.Helpers.nfc_reader
{
    /// <summary>
    /// A card reader that works as a keyboard: on a tap it types the card's number and presses
    /// Enter. The keys are read from the keyboard's state, whichever window has the focus.
    /// </summary>
    public class NFCKeyboard
    {
        private const int VK_RETURN = 0x0D;

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int virtualKey);

        /// <summary>
        /// Collects the letters and digits typed within the given seconds, up to Enter; what was
        /// typed so far when the time runs out.
        /// </summary>
        public static string ListenForKeyPress(int seconds)
        {
            var typed = new StringBuilder();
            var keysDown = new HashSet<int>();
            var end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                // Virtual keys 0x30-0x39 are the digits and 0x41-0x5A the letters; a key counts
                // once per press, when it goes down.
                foreach (var key in Enumerable.Range(0x30, 10).Concat(Enumerable.Range(0x41, 26)).Append(VK_RETURN))
                {
                    bool down = (GetAsyncKeyState(key) & 0x8000) != 0;
                    if (down && keysDown.Add(key))
                    {
                        if (key == VK_RETURN)
                        {
                            return typed.ToString();
                        }
                        typed.Append((char)key);
                    }
                    else if (!down)
                    {
                        keysDown.Remove(key);
                    }
                }
                Thread.Sleep(5);
            }
            return typed.ToString();
        }
    }
}
