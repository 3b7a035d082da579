/*
 * Wraps the native DHCP client API for two jobs: reading the LPR server addresses (option 9) that
 * DHCP gave an adapter, and watching adapters for changes to that option. ListenForDhcpChanges
 * registers a change handle per interface and starts a long-running task that blocks on it,
 * raising DhcpChanged each time it is signalled. StopListeningForDhcpChanges deregisters that
 * handle. The handles dictionary, keyed by interface id, is the state the two share.
 * GetDhcpPrintServerAddresses does not depend on the watch and queries DHCP synchronously on each
 * call.
 */
using NLog;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace RemoteProxies
{
    public class Dhcp : IDhcp
    {
        /// <summary>
        /// Raised from a watcher task once per signal on any watched interface, with no indication
        /// of which interface changed.
        /// </summary>
        public event Action DhcpChanged;
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Handles doesn't have to be thread safe, only one thread is registering and unregistering handles.
        /// </summary>
        private readonly ConcurrentDictionary<string, IntPtr> handles = new ConcurrentDictionary<string, IntPtr>();

        public Dhcp()
        {
            logger.Debug("Initializing DHCP API.");
            DhcpNative.DhcpCApiInitialize(out uint version);
            logger.Trace($"Initialized DHCP API with version [{version}].");
        }

        public bool ListenForDhcpChanges(string interfaceId)
        {
            // An IntPtr.Zero placeholder reserves the interface before the native call, so a
            // repeat call for an interface already listed returns true without registering a
            // second handle.
            if (!handles.TryAdd(interfaceId, IntPtr.Zero))
            {
                return true;
            }
            logger.Debug($"Registering for watching DHCP changes on interface {interfaceId}.");

            var handle = IntPtr.Zero;
            if (!SubscribeForDhcpEvent(interfaceId, ref handle))
            {
                logger.Debug($"Cannot register for watching DHCP changes on interface {interfaceId}.");
                // Dropping the placeholder lets a later call retry registration for this
                // interface.
                handles.TryRemove(interfaceId, out handle);
                return false;
            }
            // LongRunning because the watcher blocks with an infinite wait for as long as the
            // registration lasts.
            Task.Factory.StartNew(() => WatchDhcpChange(interfaceId, handle), TaskCreationOptions.LongRunning);
            handles[interfaceId] = handle;
            return true;
        }

        /// <summary>
        /// Registers for changes to option 9 only, and the native call fills handle through the ref
        /// parameter. Any exception is logged and reported as false, and the unmanaged parameter
        /// block is freed on every path.
        /// </summary>
        private static bool SubscribeForDhcpEvent(string interfaceId, ref IntPtr handle)
        {
            var option9Params = GetOption9Parameters();
            try
            {
                return DhcpNative.DhcpRegisterParamChange(1, IntPtr.Zero, interfaceId, IntPtr.Zero, option9Params, ref handle) == DhcpNative.Success;
            }
            catch (Exception ex)
            {
                logger.Trace(ex, $"Error occured when registering for watching DHCP changes on interface {interfaceId}.");
                return false;
            }
            finally
            {
                DhcpNative.FreeIfNotNull(option9Params.Params);
            }
        }

        /// <summary>
        /// Builds a one-element request for option 9 with no data. Params points to unmanaged
        /// memory allocated by ToPtr, so every caller must release it with FreeIfNotNull.
        /// </summary>
        private static DhcpNative.ParametersArray GetOption9Parameters()
        {
            return new DhcpNative.ParametersArray
            {
                nParams = 1,
                Params = new DhcpNative.Parameters
                {
                    Data = IntPtr.Zero,
                    Flags = 0,
                    IsVendor = false,
                    OptionId = DhcpNative.Option.LprServers,
                    nBytesData = 0
                }.ToPtr()
            };
        }

        /// <summary>
        /// Raises DhcpChanged once per signal; when a wait fails the loop ends and so does the
        /// task.
        /// </summary>
        private void WatchDhcpChange(string interfaceId, IntPtr handle)
        {
            while (WaitUntilHandleIsRaised(interfaceId, handle))
            {
                DhcpChanged?.Invoke();
            }
        }

        /// <summary>
        /// Returns true only when the handle is signalled; any other wait result or an exception is
        /// logged and returns false, which stops the watch loop.
        /// </summary>
        private static bool WaitUntilHandleIsRaised(string interfaceId, IntPtr handle)
        {
            try
            {
                var waitResult = DhcpNative.WaitForSingleObject(handle, DhcpNative.Infinite);
                var result = waitResult == DhcpNative.EventRaised;
                if (!result)
                {
                    logger.Debug($"Problem occured when waiting for DHCP changes on interface {interfaceId}, return code {waitResult}. Stopping watching for DHCP changes on this interface.");
                }
                return result;
            }
            catch (Exception ex)
            {
                logger.Debug(ex, $"Error when waiting for DHCP changes on interface {interfaceId}. Stopping watching for DHCP changes on this interface.");
                return false;
            }
        }

        public bool StopListeningForDhcpChanges(string interfaceId)
        {
            if (!handles.TryRemove(interfaceId, out var handle))
            {
                return false;
            }
            logger.Debug($"Unregistering from watching DHCP changes on interface {interfaceId}.");
            // The entry is already removed, so even if deregistration fails, a later
            // ListenForDhcpChanges for this interface registers a new handle.
            var result = UnsubscribeFromDhcpEvent(interfaceId, ref handle);
            if (!result)
            {
                logger.Debug($"Cannot unregister from watching DHCP changes on interface {interfaceId}.");
            }
            return result;
        }

        private static bool UnsubscribeFromDhcpEvent(string interfaceId, ref IntPtr handle)
        {
            try
            {
                return DhcpNative.DhcpDeRegisterParamChange(1, IntPtr.Zero, handle) == DhcpNative.Success;
            }
            catch (Exception ex)
            {
                logger.Trace(ex, $"Error occured when unregistering from watching DHCP changes on interface {interfaceId}.");
                return false;
            }
        }

        /// <summary>
        /// Two calls: the first passes no buffer and size zero and expects MoreData, with
        /// bufferSize set to the needed size; the second passes a buffer of that size. Failure
        /// paths and exceptions return the list as it stands, and the finally block frees both
        /// unmanaged blocks.
        /// </summary>
        public List<string> GetDhcpPrintServerAddresses(string interfaceId)
        {
            var addresses = new List<string>();
            var bufferSize = 0u;
            var recdParamsBufferPtr = IntPtr.Zero;
            var recdParamsArrayPtr = GetOption9Parameters();
            try
            {
                if (DhcpRequestParams(interfaceId, recdParamsArrayPtr, ref bufferSize, IntPtr.Zero) != DhcpNative.MoreData)
                {
                    logger.Trace($"Dhcp9 request for interface {interfaceId} ended with result: No data awailable.");
                    return addresses;
                }
                recdParamsBufferPtr = Marshal.AllocHGlobal((int)bufferSize);
                if (DhcpRequestParams(interfaceId, recdParamsArrayPtr, ref bufferSize, recdParamsBufferPtr) != DhcpNative.Success)
                {
                    logger.Trace($"Dhcp9 request for interface {interfaceId} did not succeed. Cannot proceed");
                    return addresses;
                }
                var parameters = recdParamsArrayPtr.Params.ToStructure<DhcpNative.Parameters>();
                if (parameters.Data == IntPtr.Zero)
                {
                    logger.Trace($"Dhcp9 request for interface {interfaceId} did not recieve any data.");
                    return addresses;
                }
                var byteArray = parameters.Data.ToByteArray((int)parameters.nBytesData);
                const int byteCountInAddress = 4;
                for (var i = 0; i < byteArray.Length / byteCountInAddress; i++)
                {
                    addresses.Add(new IPAddress(byteArray.Skip(i * byteCountInAddress).Take(byteCountInAddress).ToArray()).ToString());
                }
                return addresses;
            }
            catch (Exception ex)
            {
                logger.Debug(ex, $"Dhcp9 request for interface {interfaceId} did not succeed.");
                return addresses;
            }
            finally
            {
                DhcpNative.FreeIfNotNull(recdParamsBufferPtr);
                DhcpNative.FreeIfNotNull(recdParamsArrayPtr.Params);
            }
        }

        /// <summary>
        /// Sends no parameters and requests synchronously; passing IntPtr.Zero as bufferPtr makes
        /// this the sizing call, with bufferSize filled in on return.
        /// </summary>
        private static uint DhcpRequestParams(string interfaceId, DhcpNative.ParametersArray recdParamsArray, ref uint bufferSize, IntPtr bufferPtr)
        {
            var sendparams = new DhcpNative.ParametersArray
            {
                nParams = 0,
                Params = IntPtr.Zero
            };

            return DhcpNative.DhcpRequestParams(DhcpNative.RequestMode.Synchronous, IntPtr.Zero, interfaceId, IntPtr.Zero, sendparams, recdParamsArray, bufferPtr, ref bufferSize, IntPtr.Zero);
        }
    }
}
