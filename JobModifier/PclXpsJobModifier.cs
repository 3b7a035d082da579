/*
 * Feeds job data through a native parser that is set up to modify the data but not render it, and
 * passes the parser's modified output back to the base job modifier. Initialize pins this
 * instance, opens the parser, sets its options and registers WriteModifiedBuffer as the native
 * callback. WriteOutput then pushes each buffer into the parser, which calls back with modified
 * bytes that go to writeOutput. Flush drains the parser, and Dispose releases the handle and
 * closes the parser.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Configuration;
using Contracts;
using NLog;
using Parser;
using Common;
using Performance;

namespace JobModifier
{
	class PclXpsJobModifier : JobModifier
	{
		private IntPtr parserHandle;

		/// <summary>
		/// Makes this instance reachable from native code. Its IntPtr is handed to the parser as
		/// the callback context, and Dispose frees it.
		/// </summary>
		private GCHandle instanceHandle;

		/// <summary>
		/// Kept in a field so the garbage collector does not reclaim the delegate behind the native
		/// function pointer while the parser can still call it.
		/// </summary>
		private ParserApi.ModDeviceFilterCallback callback;

		public PclXpsJobModifier(IDeliveryConfiguration deliveryConfiguration, IHeaderModifier headerModifier, IXcptModifier xcptModifier, IJobDeliveryProgressSource jobDeliveryProgressSource, IPerformance performance)
			: base(deliveryConfiguration, headerModifier, xcptModifier, jobDeliveryProgressSource, performance)
		{
		}

		protected override Stream Initialize(Stream jobData)
		{
			instanceHandle = GCHandle.Alloc(this);

			logger.Info("Initializing Parser for modification version [" + ParserApi.GetParserVersion() + "], font path [" + ParserApi.FontPath + "].");

			ParserReturnCode retCodeParserInit = 0;
			parserHandle = ParserApi.ParserInit(ParserApi.FontPath, null, ref retCodeParserInit);
			// Only negative codes count as failure; zero and positive codes let initialization go
			// on.
			if ((int)retCodeParserInit < 0)
				throw new ApplicationException($"Failed to initialize Parser with error [{retCodeParserInit}].");

			if (!ParserApi.SetOutputDevice(parserHandle, "none"))
				throw new ApplicationException("Failed to set output device.");

			if (!ParserApi.SetParam(parserHandle, ParserParamType.PARSER_PARAM_TYPE__DEVICE, "render", "0"))
				throw new ApplicationException("Failed to turn the rendering off.");

			if (!ParserApi.SetMode(parserHandle, false, true))
				throw new ApplicationException("Failed to initialize Parser for modification.");

			callback = WriteModifiedBuffer;
			IntPtr callbackPtr = Marshal.GetFunctionPointerForDelegate(callback);
			if (!ParserApi.SetModifierStreamCallback(parserHandle, callbackPtr, GCHandle.ToIntPtr(instanceHandle)))
				throw new ApplicationException("Failed to set modification callback.");

			SetFinishingOptions(request.PrintJob.FinishingOptions);

			return base.Initialize(jobData);
		}

		private void SetFinishingOptions(FinishingOptions finishingOptions)
		{
			// A side that is neither simplex nor duplex leaves the duplex option unset.
			if (finishingOptions.Side.IsSimplex())
			{
				SetFinishingOption("duplex", "off");
			}
			else if (finishingOptions.Side.IsDuplex())
			{
				// TwoSidedLongEdge maps to "horizontal", and any other duplex side maps to
				// "vertical".
				SetFinishingOption("duplex", (finishingOptions.Side == SideFinishingOption.TwoSidedLongEdge) ? "horizontal" : "vertical");
			}

			if (finishingOptions.ForceBw)
			{
				SetFinishingOption("colorspace", "grayscale");
			}

			if (finishingOptions.Watermark != null)
			{
				SetWatermark(finishingOptions.Watermark);
			}

			// The option is only sent when a count is present; for example, 3 is sent as the
			// string "3".
			if (finishingOptions.CopiesCount.HasValue)
			{
				SetFinishingOption("copies", $"{finishingOptions.CopiesCount}");
			}
		}

		private bool WriteModifiedBuffer(IntPtr ptrBuffer, uint bufferLength, IntPtr parserInstanceHandle)
		{
			try
			{
				var modifiedBuffer = new byte[bufferLength];

				// Copies bufferLength bytes out of native memory into a managed array before
				// writing them.
				Marshal.Copy(ptrBuffer, modifiedBuffer, 0, modifiedBuffer.Length);

				// Blocks on the async write because the native callback must return a bool
				// synchronously.
				writeOutput(modifiedBuffer).ConfigureAwait(false).GetAwaiter().GetResult();

				return true;
			}
			catch (Exception exception)
			{
				logger.ErrorWithDump(exception, "Failed to print modified data buffer.", deliveryConfiguration.DumpMemoryOnCrash);
				// Returning false reports the failure to the parser instead of letting the
				// exception escape into native code.
				return false;
			}
		}

		private void SetFinishingOption(string finishingOption, string value)
		{
			logger.Info("Setting finishing option [" + finishingOption + "] to [" + value + "].");
			SetParam(finishingOption, value);
		}

		private void SetParam(string name, string value)
		{
			if (!ParserApi.SetParam(parserHandle, ParserParamType.PARSER_PARAM_TYPE__MOD, name, value))
				throw new ApplicationException("Failed to set modification parameter [" + name + "] value [" + value + "].");
		}

		private void SetWatermark(Watermark watermark)
		{
			logger.Info($"Setting watermark [{watermark}].");

			SetParam("watermark", "text");
			SetParam("watermark.text.string", watermark.Text);
			// Drops the first character of the color string, so "#FF0000" would be sent as
			// "FF0000".
			SetParam("watermark.text.color", watermark.Color.Substring(1));
			SetParam("watermark.text.fontsize", $"{watermark.FontSize}");
			SetParam("watermark.text.align", watermark.Position.ToParserParameter());
			SetParam("watermark.text.rotation", $"{watermark.Rotation}");
		}


		/// <summary>
		/// Only hands the buffer to the parser. Modified output comes back through
		/// WriteModifiedBuffer, so the task is already complete, and any code other than OK throws.
		/// </summary>
		protected override Task WriteOutput(byte[] buffer)
		{
			logger.Trace(() => performance.PerformanceInfo("Processing data in Parser started."));

			var ret = ParserApi.ProcessData(parserHandle, buffer, buffer.Length);
			if (ret != ParserReturnCode.PARSER_RET_CODE__OK)
				throw new ApplicationException($"Failed to process data in Parser. Error: [{ret}].");

			logger.Trace(() => performance.PerformanceInfo("Processing data in Parser finished."));
			return Task.CompletedTask;
		}

		public override void Flush()
		{
			// Flushes the parser before the base class, so modified data it still emits through
			// the callback is written before the base flush.
			ParserApi.FlushData(parserHandle);

			base.Flush();
		}

		public override void Dispose()
		{
			if (instanceHandle.IsAllocated)
				instanceHandle.Free();

			// Dispose works even if Initialize never opened the parser. Resetting the handle to
			// zero stops a second Dispose from closing it twice.
			if (parserHandle == IntPtr.Zero) return;

			logger.Debug("Closing Parser.");
			ParserApi.ParserClose(parserHandle);
			parserHandle = IntPtr.Zero;
		}

	}
}
