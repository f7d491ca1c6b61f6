/* Stand-in for Windows' iphlpapi.dll: only GetAdaptersInfo, which QA_LicenceNET's Licence.GetMac
   calls, on Linux's getifaddrs. An adapter is a network interface with a hardware address that is
   not all zeros, so the loopback interface is not listed. The records have the layout that
   Licence.cs declares (int lease times) and the size is the ulong it passes. The build compiles it
   with gcc into libiphlpapi.so beside QA_LicenceNET.dll. */
#include <stdint.h>
#include <string.h>
#include <ifaddrs.h>
#include <arpa/inet.h>
#include <netinet/in.h>
#include <netpacket/packet.h>

enum { ERROR_SUCCESS = 0, ERROR_BUFFER_OVERFLOW = 111, ERROR_NO_DATA = 232 };

typedef struct { char String[16]; } IP_ADDRESS_STRING;

typedef struct IP_ADDR_STRING {
	struct IP_ADDR_STRING *Next;
	IP_ADDRESS_STRING IpAddress;
	IP_ADDRESS_STRING IpMask;
	int Context;
} IP_ADDR_STRING;

typedef struct IP_ADAPTER_INFO {
	struct IP_ADAPTER_INFO *Next;
	int ComboIndex;
	char AdapterName[260];
	char Description[132];
	int AddressLength;
	unsigned char Address[8];
	int Index;
	int Type;
	int DhcpEnabled;
	IP_ADDR_STRING *CurrentIpAddress;
	IP_ADDR_STRING IpAddressList;
	IP_ADDR_STRING GatewayList;
	IP_ADDR_STRING DhcpServer;
	int HaveWins;
	IP_ADDR_STRING PrimaryWinsServer;
	IP_ADDR_STRING SecondaryWinsServer;
	int LeaseObtained;
	int LeaseExpires;
} IP_ADAPTER_INFO;

/* The interface's hardware address, or NULL when it has none or only zeros. */
static struct sockaddr_ll *hardware(struct ifaddrs *ifa)
{
	struct sockaddr_ll *ll = (struct sockaddr_ll *)ifa->ifa_addr;
	int i;
	if (ll == NULL || ll->sll_family != AF_PACKET)
		return NULL;
	for (i = 0; i < ll->sll_halen && i < 8; i++)
		if (ll->sll_addr[i] != 0)
			return ll;
	return NULL;
}

static int isIPv4Of(struct ifaddrs *ifa, const char *name)
{
	return ifa->ifa_addr != NULL && ifa->ifa_addr->sa_family == AF_INET && strcmp(ifa->ifa_name, name) == 0;
}

int GetAdaptersInfo(IP_ADAPTER_INFO *info, uint64_t *size)
{
	struct ifaddrs *list, *ifa, *in;
	IP_ADAPTER_INFO *adapter;
	IP_ADDR_STRING *extra, *last;
	size_t adapters = 0, addresses = 0, needed;

	if (getifaddrs(&list) != 0)
		return ERROR_NO_DATA;
	/* An adapter's first IPv4 address is in its record; the others follow all the records. */
	for (ifa = list; ifa != NULL; ifa = ifa->ifa_next)
		if (hardware(ifa) != NULL) {
			size_t count = 0;
			adapters++;
			for (in = list; in != NULL; in = in->ifa_next)
				count += isIPv4Of(in, ifa->ifa_name);
			if (count > 1)
				addresses += count - 1;
		}
	needed = adapters * sizeof(IP_ADAPTER_INFO) + addresses * sizeof(IP_ADDR_STRING);
	if (adapters == 0) {
		freeifaddrs(list);
		return ERROR_NO_DATA;
	}
	if (*size < needed) {
		*size = needed;
		freeifaddrs(list);
		return ERROR_BUFFER_OVERFLOW;
	}

	memset(info, 0, needed);
	adapter = info;
	extra = (IP_ADDR_STRING *)(info + adapters);
	for (ifa = list; ifa != NULL; ifa = ifa->ifa_next) {
		struct sockaddr_ll *ll = hardware(ifa);
		if (ll == NULL)
			continue;
		if (adapter != info)
			adapter[-1].Next = adapter;
		strncpy(adapter->AdapterName, ifa->ifa_name, sizeof(adapter->AdapterName) - 1);
		adapter->Index = ll->sll_ifindex;
		adapter->AddressLength = ll->sll_halen < 8 ? ll->sll_halen : 8;
		memcpy(adapter->Address, ll->sll_addr, adapter->AddressLength);
		last = NULL;
		for (in = list; in != NULL; in = in->ifa_next) {
			IP_ADDR_STRING *ip;
			if (!isIPv4Of(in, ifa->ifa_name))
				continue;
			ip = last == NULL ? &adapter->IpAddressList : extra++;
			if (last != NULL)
				last->Next = ip;
			inet_ntop(AF_INET, &((struct sockaddr_in *)in->ifa_addr)->sin_addr, ip->IpAddress.String, 16);
			if (in->ifa_netmask != NULL)
				inet_ntop(AF_INET, &((struct sockaddr_in *)in->ifa_netmask)->sin_addr, ip->IpMask.String, 16);
			last = ip;
		}
		adapter++;
	}
	freeifaddrs(list);
	return ERROR_SUCCESS;
}
