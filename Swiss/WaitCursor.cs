using System;
using System.Windows.Forms;

namespace Swiss
{
    /// <summary>
    /// Shows the wait cursor while it lives, as in using (new WaitCursor()) { ... }. Dispose puts
    /// back the cursor it replaced, so nested ones unwind in order.
    /// </summary>
    public class WaitCursor : IDisposable
    {
        private Cursor previous;

        public WaitCursor()
        {
            previous = Cursor.Current;
            Cursor.Current = Cursors.WaitCursor;
        }

        public void Dispose()
        {
            Cursor.Current = previous;
        }
    }
}
