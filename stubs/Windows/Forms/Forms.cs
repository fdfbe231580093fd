// Stand-in for Windows' System.Windows.Forms: the two base types the agent's tray classes derive
// from (Program.Tray : ApplicationContext, TrayMenuColorTable : ProfessionalColorTable), with the
// members those classes override. No message loop runs here, so nothing of them is ever shown.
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
