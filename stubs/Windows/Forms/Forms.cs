// Stand-in for Windows' System.Windows.Forms: the two base types the agent's tray classes derive
// from (Program.Tray : ApplicationContext, TrayMenuColorTable : ProfessionalColorTable), with the
// members those classes override. No message loop runs here, so nothing of them is ever shown.
// Application.SetSuspendState (AutoPowerService's hibernate) never suspends this machine: it records
// the call, with the time, in System.Windows.Forms.log in the current directory (the agent's folder).
// Screen (SystemMetricsCollector's displays) lists the one display that the user32 stand-in
// reports: \\.\DISPLAY1, primary, 1920x1080 at 0,0, 32 bits a pixel, with no task bar.
using System;
using System.Drawing;

namespace System.Windows.Forms
{
    public class ApplicationContext : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public enum PowerState
    {
        Suspend = 0,
        Hibernate = 1,
    }

    public sealed class Application
    {
        public static bool SetSuspendState(PowerState state, bool force, bool disableWakeEvent)
        {
            IO.File.AppendAllText("System.Windows.Forms.log", $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} SetSuspendState {state} {force} {disableWakeEvent}\n");
            return true;
        }
    }

    public class Screen
    {
        public static Screen[] AllScreens { get; } = { new Screen() };

        public string DeviceName => @"\\.\DISPLAY1";
        public bool Primary => true;
        public Rectangle Bounds => new Rectangle(0, 0, 1920, 1080);
        public Rectangle WorkingArea => Bounds;
        public int BitsPerPixel => 32;
    }

    public class ProfessionalColorTable
    {
        public virtual Color MenuBorder => SystemColors.ControlDark;
        public virtual Color MenuItemBorder => SystemColors.Highlight;
        public virtual Color MenuItemSelected => SystemColors.Highlight;
        public virtual Color MenuItemSelectedGradientBegin => SystemColors.Highlight;
        public virtual Color MenuItemSelectedGradientEnd => SystemColors.Highlight;
        public virtual Color SeparatorDark => SystemColors.ControlDark;
        public virtual Color ToolStripDropDownBackground => SystemColors.Menu;
    }
}
