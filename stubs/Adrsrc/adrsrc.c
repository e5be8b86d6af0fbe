/*
 * Stand-in for Adrsrc.dll, the native licensing wrapper, and for the licence server behind it,
 * neither of which can be had here. It is built as libAdrsrc.so, the name that Mono loads for
 * DllImport("Adrsrc.dll"), and exports only what FlexManager calls.
 *
 * It always refuses: Acquire fails and every feature query reports that it did not go through,
 * whatever licence location, file or setting it is given. Each refusal sets the last error.
 * The host identifiers are read from this machine.
 */
#include <stdbool.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ifaddrs.h>
#include <net/if.h>
#include <netpacket/packet.h>
#include <sys/socket.h>
#include <sys/statvfs.h>

#define ERROR_REFUSED -1

typedef struct FlexWrapper {
	char *location;
	int lastError;
	char lastErrorString[512];
	char allMacs[1024];
	char diskSerial[32];
	char compositeHostID[1100];
	char vendorHostID[1100];
} FlexWrapper;

/* Read through a pointer by FlexManager and released with deleteitem. */
typedef struct FeatureData {
	bool success;
	int value;
	const char *text;
} FeatureData;

FlexWrapper *create(void)
{
	return calloc(1, sizeof(FlexWrapper));
}

/* Releases what the wrapper holds; the wrapper itself is released with deleteitem. */
void destroy(FlexWrapper *wrapper)
{
	free(wrapper->location);
	wrapper->location = NULL;
}

void deleteitem(void *item)
{
	free(item);
}

static void refuse(FlexWrapper *wrapper, const char *feature)
{
	wrapper->lastError = ERROR_REFUSED;
	snprintf(wrapper->lastErrorString, sizeof wrapper->lastErrorString,
		"No licence server: feature %s is not licensed", feature);
}

static FeatureData *refuseQuery(FlexWrapper *wrapper, const char *feature)
{
	FeatureData *data = calloc(1, sizeof(FeatureData));
	data->text = "";
	refuse(wrapper, feature);
	return data;
}

int Acquire(FlexWrapper *wrapper, const char *feature, const char *version)
{
	(void)version;
	refuse(wrapper, feature);
	return false;
}

/* Nothing is ever acquired, so there is nothing to release. */
void Free(FlexWrapper *wrapper, const char *feature)
{
	(void)wrapper;
	(void)feature;
}

int setLicenseLocation(FlexWrapper *wrapper, const char *location)
{
	free(wrapper->location);
	wrapper->location = strdup(location);
	return true;
}

const char *getAPIVersion(FlexWrapper *wrapper)
{
	(void)wrapper;
	return "Adrsrc stand-in 1.0";
}

FeatureData *getDaysLeft(FlexWrapper *wrapper, const char *feature)
{
	return refuseQuery(wrapper, feature);
}

FeatureData *hasDaysLeft(FlexWrapper *wrapper, const char *feature)
{
	return refuseQuery(wrapper, feature);
}

FeatureData *willExpire(FlexWrapper *wrapper, const char *feature)
{
	return refuseQuery(wrapper, feature);
}

FeatureData *getUsersOfFeature(FlexWrapper *wrapper, const char *feature)
{
	return refuseQuery(wrapper, feature);
}

FeatureData *getMeteredValue(FlexWrapper *wrapper, const char *feature, const char *version)
{
	(void)version;
	return refuseQuery(wrapper, feature);
}

FeatureData *getVendorString(FlexWrapper *wrapper, const char *feature, const char *version)
{
	(void)version;
	return refuseQuery(wrapper, feature);
}

FeatureData *getUserInfo(FlexWrapper *wrapper, const char *feature, const char *version)
{
	(void)version;
	return refuseQuery(wrapper, feature);
}

/* A negative count says that the query did not go through. */
int getLicensesLeft(FlexWrapper *wrapper, const char *feature)
{
	refuse(wrapper, feature);
	return -1;
}

int getLastError(FlexWrapper *wrapper)
{
	return wrapper->lastError;
}

const char *getLastErrorString(FlexWrapper *wrapper)
{
	return wrapper->lastErrorString;
}

/* The hardware addresses of this machine's interfaces, loopback left out, as upper-case hex
 * digits with no separators, comma separated. */
const char *getAllMACs(FlexWrapper *wrapper)
{
	struct ifaddrs *list, *entry;
	size_t length = 0;

	wrapper->allMacs[0] = '\0';
	if (getifaddrs(&list) != 0)
		return wrapper->allMacs;
	for (entry = list; entry != NULL; entry = entry->ifa_next) {
		struct sockaddr_ll *link = (struct sockaddr_ll *)entry->ifa_addr;
		int i;

		if (link == NULL || link->sll_family != AF_PACKET || (entry->ifa_flags & IFF_LOOPBACK) || link->sll_halen == 0)
			continue;
		if (length > 0 && length < sizeof wrapper->allMacs - 1)
			wrapper->allMacs[length++] = ',';
		for (i = 0; i < link->sll_halen && length < sizeof wrapper->allMacs - 2; i++)
			length += sprintf(wrapper->allMacs + length, "%02X", link->sll_addr[i]);
		wrapper->allMacs[length] = '\0';
	}
	freeifaddrs(list);
	return wrapper->allMacs;
}

/* The id of the file system that holds /, in hex. */
const char *getDiskSerial(FlexWrapper *wrapper)
{
	struct statvfs root;

	wrapper->diskSerial[0] = '\0';
	if (statvfs("/", &root) == 0)
		snprintf(wrapper->diskSerial, sizeof wrapper->diskSerial, "%lX", root.f_fsid);
	return wrapper->diskSerial;
}

const char *getCompositeHostID(FlexWrapper *wrapper)
{
	const char *macs = getAllMACs(wrapper);
	const char *serial = getDiskSerial(wrapper);

	snprintf(wrapper->compositeHostID, sizeof wrapper->compositeHostID, "%s;%s", macs, serial);
	return wrapper->compositeHostID;
}

int registerCompositeHostID(FlexWrapper *wrapper)
{
	strcpy(wrapper->vendorHostID, getCompositeHostID(wrapper));
	return true;
}

/* What registerCompositeHostID recorded; empty before. */
const char *getVendorHostID(FlexWrapper *wrapper)
{
	return wrapper->vendorHostID;
}
