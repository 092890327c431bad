using System;
using System.Windows.Input;

namespace VideoOS.ACMServer.Wizard
{
    /// <summary>
    /// Shows the wait cursor until disposed, then restores the previous cursor.
    /// </summary>
    public class WaitCursor : IDisposable
    {
        private readonly Cursor m_previousCursor;

        public WaitCursor()
        {
            m_previousCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
        }

        public void Dispose()
        {
            Mouse.OverrideCursor = m_previousCursor;
        }
    }
}
