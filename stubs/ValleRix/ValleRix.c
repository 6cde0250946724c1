/*
 * Stand-in for ValleRix.dll, the headset's native device library, which cannot be had.
 * There is no device behind it: the device's state comes from the key=value text file named by
 * the environment variable VALLERIX_DEVICE, read at initialize. Only the entries that
 * LibControl calls are here, with LibControl's signatures and struct layouts. Replies go to the
 * registered callback on the calling thread.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#define EXPORT __declspec(dllexport)
#define STDCALL __stdcall
#else
#define EXPORT __attribute__((visibility("default")))
#define STDCALL
#endif

/* The numbers of MessageID and StatusCode in src/. */
enum { DEVICE_TYPE = 1, AGENT_CHANNEL = 2, TWS_STATUS = 3, BATTERY_STATUS = 4, SIDETONE_LEVEL = 5,
       DEVICE_INFO = 6, ANC_SETTING = 7 };
enum { STATUS_SUCCESS = 0, STATUS_FAIL = 1 };

typedef struct {
    int msgID;
    int statusCode;
    double extra1;
    double extra2;
    char extra3[512];
} Result;

typedef struct {
    char devicePid[64], deviceVid[64], deviceMid[64], firmwareVer[64];
    char deviceMAC[64], deviceName[64], deviceUid[64], TargetAddr[64];
    int batteryInfo, role, connectable;
    long long scannedTimestamp;
    int preferredProtocol, channel;
} DeviceInformation;

typedef void (STDCALL *ApiResultCallback)(Result result);

#define MAX_KEYS 64
#define TEXT_SIZE 64

static char keys[MAX_KEYS][TEXT_SIZE], values[MAX_KEYS][TEXT_SIZE];
static int key_count, is_open;
static ApiResultCallback callback;
static char device_path[1024];
/* The open device's settings, taken from the file at initialize. */
static int anc_filter, anc_gain, passthru_gain, sidetone_level;

/* The key's index, or key_count when the file has no such key. */
static int index_of(const char *key)
{
    int i = 0;
    while (i < key_count && strcmp(keys[i], key) != 0) i++;
    return i;
}

static const char *value_of(const char *key)
{
    int i = index_of(key);
    return i < key_count ? values[i] : "";
}

/* Decimal, or hexadecimal with 0x. */
static int number_of(const char *key)
{
    const char *value = value_of(key);
    return (int)strtol(value, NULL, strncmp(value, "0x", 2) == 0 ? 16 : 10);
}

static void set_number(const char *key, int number)
{
    int i = index_of(key);
    if (i == MAX_KEYS) return;
    if (i == key_count) snprintf(keys[key_count++], TEXT_SIZE, "%s", key);
    snprintf(values[i], TEXT_SIZE, "%d", number);
}

/* Reads the device file into keys and values; 0 when there is no such file. */
static int load(const char *path)
{
    char line[256];
    FILE *file = path ? fopen(path, "r") : NULL;
    key_count = 0;
    if (!file) return 0;
    while (key_count < MAX_KEYS && fgets(line, sizeof line, file)) {
        char *eq = strchr(line, '=');
        if (!eq) continue;
        *eq = '\0';
        eq[1 + strcspn(eq + 1, "\r\n")] = '\0';
        snprintf(keys[key_count], TEXT_SIZE, "%s", line);
        snprintf(values[key_count], TEXT_SIZE, "%s", eq + 1);
        key_count++;
    }
    fclose(file);
    return 1;
}

/* Writes keys and values back to the device file. */
static void save(void)
{
    FILE *file = fopen(device_path, "w");
    if (!file) return;
    for (int i = 0; i < key_count; i++) fprintf(file, "%s=%s\n", keys[i], values[i]);
    fclose(file);
}

static void reply(int msgID, int statusCode, double extra1, double extra2, const char *text)
{
    Result result;
    memset(&result, 0, sizeof result);
    result.msgID = msgID;
    result.statusCode = statusCode;
    result.extra1 = extra1;
    result.extra2 = extra2;
    strncpy(result.extra3, text, sizeof result.extra3 - 1);
    if (callback) callback(result);
}

/* A request while no device is open fails with a reason. */
static void reply_numbers(int msgID, double extra1, double extra2)
{
    if (is_open) reply(msgID, STATUS_SUCCESS, extra1, extra2, "");
    else reply(msgID, STATUS_FAIL, 0, 0, "device not connected");
}

EXPORT void STDCALL registerUpdateApiResultCallback(ApiResultCallback cb)
{
    callback = cb;
}

EXPORT int initialize(unsigned short vid, unsigned short pid)
{
    const char *path = getenv("VALLERIX_DEVICE");
    snprintf(device_path, sizeof device_path, "%s", path ? path : "");
    is_open = load(path) && number_of("vid") == vid && number_of("pid") == pid;
    anc_filter = number_of("anc_filter");
    anc_gain = number_of("anc_gain");
    passthru_gain = number_of("passthru_gain");
    sidetone_level = number_of("sidetone_level");
    return is_open ? STATUS_SUCCESS : STATUS_FAIL;
}

EXPORT void close(void)
{
    is_open = 0;
}

EXPORT void GetAgentChannel(void)
{
    reply_numbers(AGENT_CHANNEL, number_of("channel"), 0);
}

EXPORT void GetDeviceType(void)
{
    reply_numbers(DEVICE_TYPE, number_of("device_type"), 0);
}

EXPORT void GetTwsConnectStatus(void)
{
    reply_numbers(TWS_STATUS, number_of("tws_status"), 0);
}

EXPORT void GetBatteryInfo(void)
{
    reply_numbers(BATTERY_STATUS, number_of("battery_left"), number_of("battery_right"));
}

EXPORT void GetSidetoneLevel(void)
{
    reply_numbers(SIDETONE_LEVEL, sidetone_level, 0);
}

EXPORT void SetSidetoneLevel(short level)
{
    if (is_open) sidetone_level = level;
    GetSidetoneLevel();
}

/* Filters 1, 2, 3 and 7 are ANC, 4 to 6 pass-through, 0 is off. */
static int is_anc_filter(int filter)
{
    return filter == 1 || filter == 2 || filter == 3 || filter == 7;
}

EXPORT void GetAncSetting(void)
{
    int gain = anc_filter == 0 ? 0 : is_anc_filter(anc_filter) ? anc_gain : passthru_gain;
    reply_numbers(ANC_SETTING, anc_filter, gain);
}

/* saveOrNot is a 4-byte BOOL, as .NET marshals bool. */
EXPORT void SetAncSetting(int filter, int gain, int saveOrNot)
{
    if (is_open) {
        anc_filter = filter;
        if (is_anc_filter(filter)) anc_gain = gain;
        else if (filter != 0) passthru_gain = gain;
        if (saveOrNot) {
            set_number("anc_filter", anc_filter);
            set_number("anc_gain", anc_gain);
            set_number("passthru_gain", passthru_gain);
            save();
        }
    }
    GetAncSetting();
}

EXPORT void GetDeviceInfo(void)
{
    reply_numbers(DEVICE_INFO, 0, 0);
}

/* The agent's text comes from the plain keys, the partner's from the same keys after "partner_". */
static void fill_device_information(DeviceInformation *info, const char *prefix)
{
    static const char *names[] = { "pid", "vid", "mid", "fw_version", "mac", "name", "uid" };
    char *fields[] = { info->devicePid, info->deviceVid, info->deviceMid, info->firmwareVer,
                       info->deviceMAC, info->deviceName, info->deviceUid };
    char key[TEXT_SIZE];
    memset(info, 0, sizeof *info);
    for (int i = 0; i < 7; i++) {
        snprintf(key, sizeof key, "%s%s", prefix, names[i]);
        strncpy(fields[i], value_of(key), TEXT_SIZE - 1);
    }
}

EXPORT void GetDeviceInfoString(DeviceInformation *agentInfo, DeviceInformation *partnerInfo)
{
    fill_device_information(agentInfo, "");
    fill_device_information(partnerInfo, "partner_");
}
