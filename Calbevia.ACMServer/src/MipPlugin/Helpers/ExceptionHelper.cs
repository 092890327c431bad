/*
 * Runs a delegate and logs any exception it throws through the given logger and context, so no
 * exception from the delegate reaches the caller.
 */
using Calbevia.DotNet.Extensions;
using Calbevia.DotNet.Logging;
using System;

namespace Calbevia.ACMServer.MipPlugin.Helpers
{
    internal class ExceptionHelper
    {
        #region Methods

        public static void TryCatch(ILog logger, string logContext, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                ex.LogUnexpectedException(logger, logContext);
            }
        }

        #endregion
    }

}
