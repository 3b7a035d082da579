/* Stand-in for the Windows DHCP client API dhcpcsvc.dll, as DhcpNative declares it: initializing succeeds, option 9
   (LPR servers) is answered from the environment variable FLEXISPOOLER_DHCP_OPTION9 (comma-separated IPv4 addresses)
   and watching for changes is not supported. */
#include <arpa/inet.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_SUCCESS 0
#define ERROR_NOT_SUPPORTED 50
#define ERROR_MORE_DATA 234
#define OPTION_LPR_SERVERS 9
#define MAX_OPTION_LENGTH 255

typedef struct
{
    uint32_t Flags;
    uint32_t OptionId;
    int32_t IsVendor;
    uint8_t *Data;
    uint32_t nBytesData;
} DHCPAPI_PARAMS;

typedef struct
{
    uint32_t nParams;
    DHCPAPI_PARAMS *Params;
} DHCPCAPI_PARAMS_ARRAY;

static uint32_t read_lpr_servers(uint8_t *data)
{
    const char *setting = getenv("FLEXISPOOLER_DHCP_OPTION9");
    char *addresses;
    char *next;
    char *address;
    uint32_t length = 0;

    if (setting == NULL)
        return 0;

    addresses = strdup(setting);
    for (address = strtok_r(addresses, ", ", &next); address != NULL && length + 4 <= MAX_OPTION_LENGTH; address = strtok_r(NULL, ", ", &next))
    {
        if (inet_pton(AF_INET, address, data + length) == 1)
            length += 4;
    }
    free(addresses);
    return length;
}

uint32_t DhcpCApiInitialize(uint32_t *version)
{
    *version = 2;
    return ERROR_SUCCESS;
}

uint32_t DhcpRequestParams(uint32_t flags, void *reserved, const uint16_t *adapterName, void *classId,
                           DHCPCAPI_PARAMS_ARRAY sendParams, DHCPCAPI_PARAMS_ARRAY recdParams,
                           uint8_t *buffer, uint32_t *size, const uint16_t *requestId)
{
    uint8_t data[MAX_OPTION_LENGTH];
    uint32_t length = read_lpr_servers(data);
    uint32_t i;

    if (length > *size)
    {
        *size = length;
        return ERROR_MORE_DATA;
    }

    if (length > 0)
        memcpy(buffer, data, length);

    for (i = 0; i < recdParams.nParams; i++)
    {
        if (recdParams.Params[i].OptionId == OPTION_LPR_SERVERS)
        {
            recdParams.Params[i].Data = buffer;
            recdParams.Params[i].nBytesData = length;
        }
    }
    return ERROR_SUCCESS;
}

uint32_t DhcpRegisterParamChange(uint32_t flags, void *reserved, const uint16_t *adapterName, void *classId,
                                 DHCPCAPI_PARAMS_ARRAY params, void **handle)
{
    return ERROR_NOT_SUPPORTED;
}

uint32_t DhcpDeRegisterParamChange(uint32_t flags, void *reserved, void **handle)
{
    return ERROR_NOT_SUPPORTED;
}
