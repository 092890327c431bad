using System;
using System.Collections.Generic;
using System.Linq;

using Calbevia.DotNet.Logging;

namespace Calbevia.DotNet.Extensions
{
	/// <summary>
	/// Helpers for reporting exceptions.
	/// </summary>
	public static class ExceptionExtensions
	{
		/// <summary>
		/// The messages of the exception and of all its inner exceptions, those of an
		/// AggregateException included, in one line. An AggregateException's own message is left
		/// out when it has inner exceptions, and a message is given once.
		/// </summary>
		public static string FlattenMessage(this Exception exception)
		{
			var astrMessages = new List<string>();
			AddMessages(exception, astrMessages);

			return String.Join(" ", astrMessages.Distinct());
		}

		/// <summary>
		/// Logs an exception that the caller did not expect as an error, with the context it
		/// happened in.
		/// </summary>
		public static void LogUnexpectedException(this Exception exception, ILog logger, string context)
		{
			logger.Error(exception, "{0} - Unexpected exception: {1}", context, exception.FlattenMessage());
		}

		private static void AddMessages(Exception exception, List<string> astrMessages)
		{
			if (exception == null)
			{
				return;
			}

			var oAggregate = exception as AggregateException;
			if (oAggregate != null && oAggregate.InnerExceptions.Count > 0)
			{
				foreach (Exception oInner in oAggregate.InnerExceptions)
				{
					AddMessages(oInner, astrMessages);
				}

				return;
			}

			astrMessages.Add(exception.Message.Replace(Environment.NewLine, " "));
			AddMessages(exception.InnerException, astrMessages);
		}
	}
}
