/*
 * Stand-in for Windows' iphlpapi.dll, for running Gateway.GetGatewayForDestination off Windows.
 * It exports GetBestInterface alone, with Windows' contract, answered from the kernel's IPv4
 * routing table in /proc/net/route. Built by tests/ as iphlpapi.dll.so, never on Windows.
 */
#include <net/if.h>
#include <stdint.h>
#include <stdio.h>

#define ERROR_NOT_FOUND 1168
#define RTF_UP 0x0001

/* destAddr is an IPv4 address in network byte order, as are the table's columns. The route with
 * the longest matching prefix wins, then the lowest metric. */
uint32_t GetBestInterface(uint32_t destAddr, uint32_t *bestIfIndex)
{
    FILE *table = fopen("/proc/net/route", "r");
    char line[512], iface[IF_NAMESIZE + 1], best[IF_NAMESIZE + 1];
    unsigned int dest, gateway, flags, refcnt, use, metric, mask;
    int bestPrefix = -1;
    unsigned int bestMetric = 0;

    if (table == NULL)
        return ERROR_NOT_FOUND;
    fgets(line, sizeof line, table); /* header */
    while (fgets(line, sizeof line, table) != NULL)
    {
        if (sscanf(line, "%16s %x %x %x %u %u %u %x", iface, &dest, &gateway, &flags, &refcnt, &use, &metric, &mask) != 8)
            continue;
        int prefix = __builtin_popcount(mask);
        if (!(flags & RTF_UP) || (destAddr & mask) != dest)
            continue;
        if (prefix > bestPrefix || (prefix == bestPrefix && metric < bestMetric))
        {
            bestPrefix = prefix;
            bestMetric = metric;
            snprintf(best, sizeof best, "%s", iface);
        }
    }
    fclose(table);

    if (bestPrefix < 0 || (*bestIfIndex = if_nametoindex(best)) == 0)
        return ERROR_NOT_FOUND;
    return 0;
}
