using System;
using System.Diagnostics;

namespace Calbevia.DotNet.Timers
{
    /// <summary>
    /// Times a scope: started by Start, it stops when disposed and hands the stopwatch to the
    /// given action, e.g. to log the elapsed time of a using block.
    /// </summary>
    public sealed class ScopedStopwatch : IDisposable
    {
        #region Fields

        private readonly Stopwatch m_oStopwatch;
        private readonly Action<Stopwatch> m_fnOnStopped;

        #endregion

        #region Constructors

        private ScopedStopwatch( Action<Stopwatch> fnOnStopped )
        {
            m_fnOnStopped = fnOnStopped;
            m_oStopwatch = Stopwatch.StartNew( );
        }

        #endregion

        #region Methods

        /// <summary>
        /// Starts timing; disposing the result stops the stopwatch and runs the action with it.
        /// </summary>
        public static IDisposable Start( Action<Stopwatch> fnOnStopped )
        {
            return ( new ScopedStopwatch( fnOnStopped ) );
        }

        public void Dispose( )
        {
            m_oStopwatch.Stop( );
            m_fnOnStopped?.Invoke( m_oStopwatch );
        }

        #endregion
    }
}
