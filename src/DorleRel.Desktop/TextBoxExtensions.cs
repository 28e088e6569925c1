/*
 * Adds a PlaceholderText extension property to TextBox, which sets the native cue banner by
 * sending EM_SETCUEBANNER. Values are kept per box in a ConditionalWeakTable, which does not keep
 * boxes alive. The getter reads them from there, and the text can be sent once the box has a
 * window handle.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace DorleRel.Desktop;

/// <summary>TextBox.PlaceholderText do Windows Forms novo, que o net48 não tem.</summary>
public static class TextBoxExtensions
{
    private const int EM_SETCUEBANNER = 0x1501;
    private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);

    extension(TextBox box)
    {
        public string PlaceholderText
        {
            get => Placeholders.TryGetValue(box, out var text) ? text : "";
            set
            {
                // Remove before Add replaces the value, since Add throws on a key that already
                // exists.
                Placeholders.Remove(box);
                Placeholders.Add(box, value);
                if (Environment.OSVersion.Platform != PlatformID.Win32NT) return;
                // Before the handle exists the message would be lost, so it is sent from
                // HandleCreated and reads the latest stored text.
                if (box.IsHandleCreated) SendMessage(box.Handle, EM_SETCUEBANNER, IntPtr.Zero, value);
                else box.HandleCreated += (_, _) => SendMessage(box.Handle, EM_SETCUEBANNER, IntPtr.Zero, Placeholders.TryGetValue(box, out var t) ? t : "");
            }
        }
    }
}
