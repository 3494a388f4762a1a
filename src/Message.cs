/*
 * Holds the data passed to restore and connection-state callbacks: a message, an ErrorCode,
 * optional secondary text, progress values and an attached object. Each constructor fills the
 * fields it is not given with defaults, and -1.0 marks a progress value that is not reported. The
 * two delegates are the callback shapes for restore updates and restore completion.
 */
using Telmetra.Data;

namespace Telmetra.Lib
{
	public delegate void RestoreEventDelegate(RestoreEventArgs args);

	public delegate void RestoreCompletedDelegate(RestoreEventArgs args);

	public class ConnectionStateEventArgs
	{
		public double Progress;
		public ErrorCode ErrorCode;
		public string Message;
		public string Message2;
		public object Object;

		public ConnectionStateEventArgs
		(
			string message,
			ErrorCode errorCode,
			string message2,
			double progress,
			object @object
		)
		{
			Message = message;
			Message2 = message2;
			ErrorCode = errorCode;
			Object = @object;
			Progress = progress;
		}

		/// <summary>
		/// Leaves Message2 null and Progress at -1.0, which means no progress value.
		/// </summary>
		public ConnectionStateEventArgs
		(
			string message,
			ErrorCode errorCode,
			object @object
		)
		{
			Message = message;
			Message2 = null;
			ErrorCode = errorCode;
			Object = @object;
			Progress = -1.0;
		}
	}

	public class RestoreEventArgs
	{
		public double ProgressProc;
		public double ProgressFile;
		public ErrorCode ErrorCode;
		public string Title;
		public string Message;
		public string Message2;
		public string MessageFile;
		public object Object;

		public RestoreEventArgs
		(
			string message,
			ErrorCode errorCode,
			string message2,
			double progressProc,
			double progressFile,
			string messageFile,
			object @object
		)
		{
			Title = null;
			Message = message;
			Message2 = message2;
			MessageFile = messageFile;
			ErrorCode = errorCode;
			ProgressProc = progressProc;
			ProgressFile = progressFile;
			Object = @object;
		}

		/// <summary>
		/// ProgressFile is -1.0 and MessageFile is empty, so only the overall progress is reported.
		/// </summary>
		public RestoreEventArgs
		(
			string message,
			ErrorCode errorCode,
			string message2,
			double progressProc,
			object @object
		)
		{
			Title = null;
			Message = message;
			Message2 = message2;
			MessageFile = "";
			ErrorCode = errorCode;
			ProgressProc = progressProc;
			ProgressFile = -1.0;
			Object = @object;
		}

		/// <summary>
		/// Message2 and MessageFile both become empty strings, and both progress values are -1.0.
		/// </summary>
		public RestoreEventArgs
		(
			string message,
			ErrorCode errorCode,
			object @object
		)
		{
			Title = null;
			Message = message;
			Message2 = MessageFile = "";
			ErrorCode = errorCode;
			ProgressProc = -1.0;
			ProgressFile = -1.0;
			Object = @object;
		}

		/// <summary>
		/// Object is not assigned here, so it keeps the field default of null.
		/// </summary>
		public RestoreEventArgs
		(
			string message,
			ErrorCode errorCode
		)
		{
			Title = null;
			Message = message;
			Message2 = null;
			MessageFile = "";
			ErrorCode = errorCode;
			ProgressProc = -1.0;
			ProgressFile = -1.0;
		}

		/// <summary>
		/// A titled notice with ErrorCode.NoError and no progress values or object.
		/// </summary>
		public RestoreEventArgs
		(
			string title,
			string message
		)
		{
			Title = title;
			Message = message;
			Message2 = null;
			MessageFile = "";
			ErrorCode = ErrorCode.NoError;
			ProgressProc = -1.0;
			ProgressFile = -1.0;
		}
	}
}
