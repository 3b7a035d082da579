/* Stand-in for the kernel32.dll entry point that DhcpNative declares: there are no DHCP change events to wait for,
   so waiting fails at once. */
#include <stdint.h>

#define WAIT_FAILED 0xFFFFFFFF

uint32_t WaitForSingleObject(void *handle, uint32_t milliseconds)
{
    return WAIT_FAILED;
}
