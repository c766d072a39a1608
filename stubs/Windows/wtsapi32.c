/* Stand-in for Windows' wtsapi32.dll: keeps the windows registered for session notifications, which
   WindowsSessions (Sessions.cs) reads through RegisteredSessionWindows to post them
   WM_WTSSESSION_CHANGE. Built as libwtsapi32.so, where Mono's DllImport("wtsapi32.dll") finds it. */
#include <pthread.h>

#define MAX_WINDOWS 64

static void *windows[MAX_WINDOWS];
static int window_count;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

int WTSRegisterSessionNotification(void *hwnd, int flags)
{
    int ok = 0;
    (void)flags;
    pthread_mutex_lock(&lock);
    if (window_count < MAX_WINDOWS) {
        windows[window_count++] = hwnd;
        ok = 1;
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

int WTSUnRegisterSessionNotification(void *hwnd)
{
    int found = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < window_count; i++) {
        if (windows[i] == hwnd) {
            windows[i] = windows[--window_count];
            found = 1;
            break;
        }
    }
    pthread_mutex_unlock(&lock);
    return found;
}

/* Copies up to max registered windows into out; returns how many were copied. */
int RegisteredSessionWindows(void **out, int max)
{
    int n;
    pthread_mutex_lock(&lock);
    n = window_count < max ? window_count : max;
    for (int i = 0; i < n; i++) {
        out[i] = windows[i];
    }
    pthread_mutex_unlock(&lock);
    return n;
}
