// Stand-in for the Microsoft.AppCenter service (analytics and crash reports): it logs what the
// game reports to standard error and sends nothing.
using System;
using System.Collections.Generic;

namespace Microsoft.AppCenter
{
	public static class AppCenter
	{
		public static void Start(string appSecret, params Type[] services)
		{
			Console.Error.WriteLine("AppCenter: started " + string.Join(", ", Array.ConvertAll(services, s => s.Name)));
		}
	}
}

namespace Microsoft.AppCenter.Analytics
{
	public static class Analytics
	{
		public static void TrackEvent(string name, IDictionary<string, string> properties = null)
		{
			Console.Error.WriteLine("AppCenter: event " + name);
		}
	}
}

namespace Microsoft.AppCenter.Crashes
{
	public class ErrorReport
	{
	}

	public class ErrorAttachmentLog
	{
		public static ErrorAttachmentLog AttachmentWithText(string text, string fileName)
		{
			return new ErrorAttachmentLog();
		}
	}

	public class SentErrorReportEventArgs : EventArgs
	{
	}

	public class FailedToSendErrorReportEventArgs : EventArgs
	{
	}

	public delegate IEnumerable<ErrorAttachmentLog> GetErrorAttachmentsCallback(ErrorReport report);

	public static class Crashes
	{
		/// <summary>
		/// This is never called, and neither event below is raised, because this stub sends no
		/// report; AppCenter calls and raises them when it sends one.
		/// </summary>
		public static GetErrorAttachmentsCallback GetErrorAttachments { get; set; }

		public static event EventHandler<SentErrorReportEventArgs> SentErrorReport;

		public static event EventHandler<FailedToSendErrorReportEventArgs> FailedToSendErrorReport;

		public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
		{
			Console.Error.WriteLine("AppCenter: error " + exception.Message);
		}
	}
}
