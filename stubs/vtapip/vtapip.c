/* Stand-in for vtapip.dll, the fingerprint sensor's native API, with only the entry points that
 * SynoLio calls. Guidance messages go to the callback registered under "GuiCallback"; while the
 * callback runs, VTLoGetCallbackData offers the message's data. A callback that returns 0 cancels
 * the operation. The sensor presents, once per identification session, the finger of the OS user
 * running the process (login name, host name as domain), then waits until stopped. The tutorial
 * runs its steps, with their percentage, round after round while bInfinite, until stopped. */
#include <pthread.h>
#include <pwd.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define VT_OK 0u
#define VT_E_INVALID_ARG 1u
#define VT_E_CANCELLED 2u
#define VT_E_NOT_FOUND 3u
#define VT_E_BUSY 4u

/* CallbackType values */
#define MSG_GUI_FINISH_SUCCEED 25u
#define MSG_PUT_FINGER 12u
#define MSG_VERIFY_START 21u
#define MSG_TUTOR_START 1100u
#define MSG_TUTOR_STEP 1101u
#define MSG_TUTOR_MATCH 1102u

/* CallbackDataType values */
#define CDT_UI_TEXT 3u
#define CDT_COUNT 4u
#define CDT_PERCENTAGE 8u
#define CDT_TIME 9u

enum { PROPERTY_DWORD = 1, PROPERTY_STRING = 2, PROPERTY_BINARY = 3, PROPERTY_CALLBACK = 4 };

typedef struct {
    uint32_t type;
    uint32_t size;
    uint32_t value;
    void *data;
    void *context;
} t_property;

#define NAME_LENGTH 257
typedef struct {
    uint16_t userName[NAME_LENGTH];
    uint16_t domainName[NAME_LENGTH];
} t_userId;

typedef int (*gui_callback)(void *context, uint32_t message);

/* One identification or tutorial; its handle is its address or its index + 1. */
typedef struct {
    int inUse, stopped, waiting, presented;
    gui_callback callback;
    void *context;
    struct timespec started;
} session;

#define SESSIONS 8
#define STEP_MS 100
static session sessions[SESSIONS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static gui_callback registeredCallback;
static void *registeredContext;
static uint32_t lastUserHandle;

/* The message being handed to the callback on this thread, for VTLoGetCallbackData. */
typedef struct {
    const char *text;
    int count, percentage;
    uint32_t time;
} message_data;
static __thread const message_data *current;

static uint32_t elapsed_ms(const session *s)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (uint32_t)((now.tv_sec - s->started.tv_sec) * 1000 + (now.tv_nsec - s->started.tv_nsec) / 1000000);
}

static void to_wide(uint16_t *to, const char *from)
{
    size_t i;
    for (i = 0; from[i] != '\0' && i < NAME_LENGTH - 1; i++)
        to[i] = (unsigned char)from[i];
    to[i] = 0;
}

static int same_name(const uint16_t *wide, const char *name)
{
    while (*name != '\0' && *wide == (unsigned char)*name) {
        wide++;
        name++;
    }
    return *wide == 0 && *name == '\0';
}

/* Calls the session's callback; returns 0 when the callback asks to cancel. */
static int guide(session *s, uint32_t message, const char *text, int count, int percentage)
{
    message_data data = { text, count, percentage, elapsed_ms(s) };
    int result = 1;
    if (s->callback != NULL) {
        current = &data;
        result = s->callback(s->context, message);
        current = NULL;
    }
    return result;
}

/* Waits up to ms, or without end when ms is negative; returns whether the session was stopped. */
static int pause_ms(session *s, int ms)
{
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += ms / 1000;
    until.tv_nsec += (long)(ms % 1000) * 1000000;
    if (until.tv_nsec >= 1000000000) {
        until.tv_sec++;
        until.tv_nsec -= 1000000000;
    }
    pthread_mutex_lock(&lock);
    while (!s->stopped) {
        if (ms < 0)
            pthread_cond_wait(&changed, &lock);
        else if (pthread_cond_timedwait(&changed, &lock, &until) != 0)
            break;
    }
    int stopped = s->stopped;
    pthread_mutex_unlock(&lock);
    return stopped;
}

static session *open_session(void)
{
    session *s = NULL;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < SESSIONS && s == NULL; i++) {
        if (!sessions[i].inUse) {
            s = &sessions[i];
            memset(s, 0, sizeof *s);
            s->inUse = 1;
            s->callback = registeredCallback;
            s->context = registeredContext;
            clock_gettime(CLOCK_MONOTONIC, &s->started);
        }
    }
    pthread_mutex_unlock(&lock);
    return s;
}

static session *find_session(void *handle)
{
    for (int i = 0; i < SESSIONS; i++)
        if (handle == &sessions[i] && sessions[i].inUse)
            return &sessions[i];
    return NULL;
}

static void *tutorial_session(uint32_t handle)
{
    return handle >= 1 && handle <= SESSIONS ? &sessions[handle - 1] : NULL;
}

/* Marks the open session of a handle as waiting; NULL when none is open. */
static session *enter(void *handle)
{
    pthread_mutex_lock(&lock);
    session *s = find_session(handle);
    if (s != NULL)
        s->waiting = 1;
    pthread_mutex_unlock(&lock);
    return s;
}

/* Ends a wait; a session stopped meanwhile is closed. */
static uint32_t leave(session *s, uint32_t result)
{
    pthread_mutex_lock(&lock);
    s->waiting = 0;
    if (s->stopped)
        s->inUse = 0;
    pthread_mutex_unlock(&lock);
    return result;
}

static uint32_t stop(void *handle)
{
    pthread_mutex_lock(&lock);
    session *s = find_session(handle);
    if (s == NULL) {
        pthread_mutex_unlock(&lock);
        return VT_E_NOT_FOUND;
    }
    s->stopped = 1;
    if (!s->waiting)
        s->inUse = 0;
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    return VT_OK;
}

uint32_t VTTerminate(void)
{
    return VT_OK;
}

uint32_t VTSetProperty(const uint16_t *name, const t_property *property)
{
    if (name == NULL || property == NULL || !same_name(name, "GuiCallback"))
        return VT_E_NOT_FOUND;
    if (property->type != PROPERTY_CALLBACK)
        return VT_E_INVALID_ARG;
    pthread_mutex_lock(&lock);
    registeredCallback = (gui_callback)property->data;
    registeredContext = property->context;
    pthread_mutex_unlock(&lock);
    return VT_OK;
}

uint32_t VTLoGetCallbackData(uint32_t index, t_property **ppCallbackData)
{
    const message_data *data = current;
    if (ppCallbackData == NULL)
        return VT_E_INVALID_ARG;
    *ppCallbackData = NULL;
    if (data == NULL)
        return VT_E_NOT_FOUND;
    t_property property = { PROPERTY_DWORD, 0, 0, NULL, NULL };
    if (index == CDT_UI_TEXT && data->text != NULL) {
        size_t length = strlen(data->text);
        uint16_t *text = malloc((length + 1) * sizeof *text);
        if (text == NULL)
            return VT_E_BUSY;
        for (size_t i = 0; i <= length; i++)
            text[i] = (unsigned char)data->text[i];
        property.type = PROPERTY_STRING;
        property.size = (uint32_t)length;
        property.data = text;
    } else if (index == CDT_COUNT && data->count >= 0) {
        property.value = (uint32_t)data->count;
    } else if (index == CDT_PERCENTAGE && data->percentage >= 0) {
        property.value = (uint32_t)data->percentage;
    } else if (index == CDT_TIME) {
        property.value = data->time;
    } else {
        return VT_E_NOT_FOUND;
    }
    *ppCallbackData = malloc(sizeof property);
    if (*ppCallbackData == NULL) {
        free(property.data);
        return VT_E_BUSY;
    }
    **ppCallbackData = property;
    return VT_OK;
}

uint32_t VTFreeProperty(t_property *property)
{
    if (property != NULL) {
        if (property->type == PROPERTY_STRING || property->type == PROPERTY_BINARY)
            free(property->data);
        free(property);
    }
    return VT_OK;
}

uint32_t VTCloseHandle(uint32_t handle)
{
    pthread_mutex_lock(&lock);
    uint32_t result = handle != 0 && handle <= lastUserHandle ? VT_OK : VT_E_NOT_FOUND;
    pthread_mutex_unlock(&lock);
    return result;
}

uint32_t VTStartAuthentication(void *hParent, uint32_t silentLevel, void **pHandle)
{
    (void)hParent;
    (void)silentLevel;
    if (pHandle == NULL)
        return VT_E_INVALID_ARG;
    *pHandle = open_session();
    return *pHandle != NULL ? VT_OK : VT_E_BUSY;
}

uint32_t VTStopAuthentication(void *authenticationHandle)
{
    return stop(authenticationHandle);
}

uint32_t VTAuthenticationWait(void *authenticationHandle, t_userId *pUserId, uint32_t *pdwHandle)
{
    if (pUserId == NULL || pdwHandle == NULL)
        return VT_E_INVALID_ARG;
    session *s = enter(authenticationHandle);
    if (s == NULL)
        return VT_E_NOT_FOUND;
    if (s->presented) {
        pause_ms(s, -1);
        return leave(s, VT_E_CANCELLED);
    }
    s->presented = 1;
    if (!guide(s, MSG_VERIFY_START, "Touch the sensor to log in", -1, -1) || pause_ms(s, STEP_MS)
        || !guide(s, MSG_PUT_FINGER, "Put your finger on the sensor", -1, -1) || pause_ms(s, STEP_MS)
        || !guide(s, MSG_GUI_FINISH_SUCCEED, "Finger recognized", -1, -1))
        return leave(s, VT_E_CANCELLED);

    struct passwd *user = getpwuid(getuid());
    char host[NAME_LENGTH] = "";
    gethostname(host, sizeof host - 1);
    to_wide(pUserId->userName, user != NULL ? user->pw_name : "");
    to_wide(pUserId->domainName, host);
    pthread_mutex_lock(&lock);
    *pdwHandle = ++lastUserHandle;
    pthread_mutex_unlock(&lock);
    return leave(s, VT_OK);
}

uint32_t VTLoStartTutorial(uint32_t dwType, uint32_t *pdwHandle)
{
    (void)dwType;
    if (pdwHandle == NULL)
        return VT_E_INVALID_ARG;
    session *s = open_session();
    *pdwHandle = s != NULL ? (uint32_t)(s - sessions) + 1 : 0;
    return s != NULL ? VT_OK : VT_E_BUSY;
}

uint32_t VTLoStopTutorial(uint32_t dwHandle)
{
    return stop(tutorial_session(dwHandle));
}

uint32_t VTLoTutorialWait(uint32_t dwHandle, int bInfinite)
{
    static const char *steps[] = { "Place your finger flat", "Hold it still", "Lift it", "Place it again" };
    session *s = enter(tutorial_session(dwHandle));
    if (s == NULL)
        return VT_E_NOT_FOUND;
    for (int round = 1; round == 1 || bInfinite; round++) {
        if (pause_ms(s, 0))
            return leave(s, VT_OK);
        if (!guide(s, MSG_TUTOR_START, "Tutorial: learn to use the sensor", round, -1))
            return leave(s, VT_E_CANCELLED);
        for (int step = 0; step < 4; step++) {
            if (pause_ms(s, STEP_MS))
                return leave(s, VT_OK);
            if (!guide(s, MSG_TUTOR_STEP, steps[step], round, (step + 1) * 25))
                return leave(s, VT_E_CANCELLED);
        }
        if (pause_ms(s, STEP_MS))
            return leave(s, VT_OK);
        if (!guide(s, MSG_TUTOR_MATCH, "Your finger matches", round, 100))
            return leave(s, VT_E_CANCELLED);
    }
    return leave(s, VT_OK);
}
