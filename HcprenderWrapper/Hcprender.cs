/*
 * Drives a native rendering library through one context handle: the constructor allocates the
 * context, and Render stores the options, sets the output file, type, grayscale, copies, duplex
 * and any finishing options on that context, then renders the job file. The context is released by
 * Dispose or the finalizer, at most once. Failures while creating the context, setting options or
 * freeing it end the process with exit code -1. Render failures and exceptions from the render
 * call return false.
 */
using System;
using System.IO;

namespace HcprenderWrapper
{
    public class Hcprender : IHcprender, IDisposable
    {
        /// <summary>
        /// Assigned by Initialize on each Render call, so the path properties below only work after
        /// Initialize has run.
        /// </summary>
        private Options options;

        /// <summary>
        /// Set once the context is freed, so repeated Dispose calls do nothing.
        /// </summary>
        private bool disposedValue;
        private IntPtr context = IntPtr.Zero;

        public Hcprender()
        {
            try
            {
                // If the native library cannot be loaded, the exception is printed and the process
                // exits instead of throwing to the caller.
                context = HcprenderApi.hcprender_new_context(ContextType.RENDER_CONTEXT_TYPE_CLIENT);
            }
            catch (Exception e)
            {
                Console.WriteLine($"Hcprender failed to initialize hcprender context [{e.Message}].");
                Environment.Exit(-1);
            }
        }

        ~Hcprender()
        {
            // Runs only when Dispose was never called, because Dispose suppresses finalization.
            Dispose(disposing: false);
        }

        private string PathToJob
        {
            get
            {
                // For JobStorePath "/store", this yields "/store/<JobId>.job", with the Guid in
                // its default hyphenated form.
                return Path.Combine(this.options.JobStorePath, this.options.JobId.ToString() + ".job");
            }
        }
        
        private string PathToRenderedJob
        {
            get
            {
                // This is the same name pattern as the job file, but with an ".out" extension
                // under OutputPath.
                return Path.Combine(this.options.OutputPath, this.options.JobId.ToString() + ".out");
            }
        }

        /// <summary>
        /// Render job from the job store and store it in the output path
        /// </summary>
        /// <param name="options">Job and render options</param>
        /// <returns>True if render succeed, false otherwise</returns>
        public bool Render(Options options)
        {
            try
            {
                Console.WriteLine($"Starting job ({options.JobId}) rendering.");

                // Initialize must come first, because it assigns this.options, which PathToJob on
                // the next line reads. An exception inside Initialize exits the process and never
                // reaches the catch below.
                Initialize(options);

                var result = HcprenderApi.hcprender_render(context, options.PrinterVendor, PathToJob);

                // Any result other than OK, such as RENDER_RESULT_IO_ERROR, is logged and reported
                // as false.
                if (result != RenderResult.RENDER_RESULT_OK)
                {
                    Console.WriteLine($"Render failed for job ({options.JobId}) with result: {result}");

                    return false;
                }

                Console.WriteLine($"Job ({options.JobId}) rendering has finished.");
            }
            catch (Exception e)
            {
                Console.WriteLine($"Failed to render job ({options.JobId}) with exception: {e.Message}.");

                return false;
            }

            return true;
        }

        private void Initialize(Options options)
        {
            this.options = options;
            
            try
            {
                HcprenderApi.hcprender_set_output_file(context, PathToRenderedJob);

                HcprenderApi.hcprender_set_output_type(context, options.OutputType);

                // The native flag is an int, so true is passed as 1 and false as 0.
                HcprenderApi.hcprender_set_grayscale(context, options.Grayscale ? 1 : 0);

                // Copies of zero or less are skipped and not passed to the native call.
                if (options.Copies > 0)
                {
                    HcprenderApi.hcprender_set_copies(context, options.Copies);
                }

                HcprenderApi.hcprender_set_duplex(context, options.Side);

                // Ignore sends nothing. Any other value is sent under the punching key as its enum
                // name, so Left2 becomes the text "Left2".
                if(options.Punching != SafeQCloudPunching.Ignore)
                {
                    HcprenderApi.hcprender_set_extra_option(context, HcprenderApi.punchingOption, options.Punching.ToString());
                }

                // Stapling follows the same rule: UpperLeft is sent as "UpperLeft".
                if(options.Stapling != SafeQCloudStapling.Ignore)
                {
                    HcprenderApi.hcprender_set_extra_option(context, HcprenderApi.staplingOption, options.Stapling.ToString());
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"Hcprender couldn't initialize options with exception: {e.Message}.");
                Environment.Exit(-1);
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            // No finalizer is needed once the context is freed.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // Freeing is skipped when no context was ever allocated.
                if (context != IntPtr.Zero)
                {
                    try
                    {
                        HcprenderApi.hcprender_free_context(context);
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine($"Hcprender failed to free context with exception: {e.Message}.");
                        Environment.Exit(-1);
                    }
                }

                // Zeroing the handle and setting the flag make any later call a no-op.
                context = IntPtr.Zero;
                disposedValue = true;
            }
        }
    }
}
