using System;

namespace Calbevia.ACMServer.MipPlugin.Helpers
{
    /// <summary>
    /// A generic disposable type that runs an action when disposed.
    /// </summary>
    public class DisposableAction : IDisposable
    {
        #region Fields

        protected Action m_action;
        Sentinel m_sentinel;

        #endregion

        #region Constructors

        /// <summary>
        /// Executes an unspecified action upon disposal, allowing you to pair-up events and actions.
        /// </summary>
        public DisposableAction()
        {
            m_action = null;
            m_sentinel = new Sentinel();
        }

        /// <summary>
        /// Executes a specified action upon disposal, allowing you to pair-up events and actions.
        /// </summary>
        public DisposableAction(Action action)
        {
            m_action = action;
            m_sentinel = new Sentinel();
        }

        #endregion

        #region Methods

        public void Dispose()
        {
            // Dispose runs the action each time it is called. Only the finalizer check is turned
            // off after the first call.
            if (null != m_action)
                m_action();

            GC.SuppressFinalize(m_sentinel);
        }

        #endregion
    }

    /// <summary>
    /// This is a simple sentinel object to ensure a lock is properly disposed
    /// </summary>
    internal class Sentinel
    {
        #region Constructors

        /// <summary>
        /// Throwing from a finalizer ends the process by default in .NET Framework.
        /// </summary>
        ~Sentinel()
        {
            throw new InvalidOperationException("Lock not properly disposed.");
        }

        #endregion
    }
}
