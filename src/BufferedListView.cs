/*
 * A ListView that turns on double buffering and all-in-WM_PAINT drawing, which reduces flicker on
 * redraw.
 */
using System.Windows.Forms;

namespace GarbageCleaner
{
    public class BufferedListView : ListView
    {
        public BufferedListView()
        {
            DoubleBuffered = true;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        }
    }
}
