/*
 * Wraps the outcome of a send or request as a ResponseStatus, with typed Data for requests. The
 * YMQ request constructor maps the YMQ result enum to a ResponseStatus by name.
 */
using System;
using Ymq;
using SafeQ.Api.SpoolerController;

namespace RemoteProxies
{
	public class Response
	{
		public ResponseStatus Status { get; protected set; }

		public Boolean IsSuccess => Status == ResponseStatus.Succeeded;

		public Response(ResponseStatus status = ResponseStatus.Succeeded)
		{
			Status = status;
		}
	}

	public class Response<TReply> : Response
	{
		/// <summary>
		/// Shared static instances with default Data; the same object is returned on every use.
		/// </summary>
		internal static readonly Response<TReply> CouldNotSend = new Response<TReply>(default(TReply), ResponseStatus.CouldNotSend);

		internal static readonly Response<TReply> Failed = new Response<TReply>(default(TReply), ResponseStatus.Failed);

		public Response(TReply data, ResponseStatus responseStatus = ResponseStatus.Succeeded)
			: base(responseStatus)
		{
			Data = data;
		}

		public Response(Request<TReply> request)
			: base(ResponseStatus.Succeeded)
		{
			// Parsed by name, ignoring case. A result name with no matching ResponseStatus member
			// makes Enum.Parse throw ArgumentException.
			Status = (ResponseStatus)Enum.Parse(typeof(ResponseStatus), request.Result.ToString(), true);
			Data = request.Reply;
		}

		public TReply Data { get; }
	}
}
