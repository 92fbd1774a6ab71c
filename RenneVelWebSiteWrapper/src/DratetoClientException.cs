/*
 * Reports a message to App Center Crashes as a handled error, carrying a stack trace of LogError's
 * caller cut to at most 50 lines. The exception is never thrown; the StackTrace override returns
 * the captured trace, or the base trace when none was set.
 */
using System;
using System.Diagnostics;
using Microsoft.AppCenter.Crashes;
using System.Text;

namespace RenneVel.Web.Site.Wrapper
{
	public class DratetoClientException : Exception
	{
		private String _stackTrace;

		public DratetoClientException()
		{
		}

		public DratetoClientException(String message) : base(message)
		{
		}

		public DratetoClientException(String message, Exception innerException) : base(message, innerException)
		{
		}

		public override String StackTrace => _stackTrace ?? base.StackTrace;

		public static void LogError(String errorMessage)
		{
			var exception = new DratetoClientException(errorMessage)
			{
				_stackTrace = CreateStackTrace(50)
			};
			Crashes.TrackError(exception);
		}

		private static String CreateStackTrace(Int32 maxLines)
		{
			// Skipping two frames drops CreateStackTrace and LogError, so the trace starts at the
			// caller; true asks for file and line details.
			var stackTrace = new StackTrace(2, true);
			var stackRaw = stackTrace.ToString();
			// Capping at maxLines + 1 pieces leaves the remainder in the last piece; a 70-line
			// trace gives 51, of which 50 are kept.
			var stackLines = stackRaw.Split(new[] { Environment.NewLine }, maxLines + 1, StringSplitOptions.None);

			if (stackLines.Length == 1)
			{
				stackLines = stackRaw.Split(new Char[] { '\n' }, maxLines + 1);
			}

			if (stackLines.Length <= maxLines)
			{
				return stackRaw;
			}

			var stackBuilder = new StringBuilder();

			for (Int32 i = 0; i < maxLines; i++)
			{
				stackBuilder.AppendLine(stackLines[i]);
			}

			return stackBuilder.ToString();
		}
	}
}
