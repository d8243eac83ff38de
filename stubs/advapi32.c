/*
 * Stands in for three calls of advapi32.dll, the Windows registry library that this machine
 * lacks: RegOpenKeyEx, RegNotifyChangeKeyValue and RegCloseKey, over the folders of Mono's
 * registry. A key is the folder of its lower-cased path; a change of its values is a write of
 * values.xml there, which an inotify watch sees and answers by signalling the caller's event
 * through the Mono runtime. Built with gcc into libadvapi32.so by Stubs.csproj.
 */
#include <ctype.h>
#include <limits.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/eventfd.h>
#include <sys/inotify.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_OUTOFMEMORY 14
#define HKEY_CURRENT_USER ((int32_t)0x80000001)
#define HKEY_LOCAL_MACHINE ((int32_t)0x80000002)

/* Exported by the mono executable that loads this library. */
extern void *mono_get_root_domain(void);
extern void *mono_thread_attach(void *domain);
extern void mono_thread_detach(void *thread);
extern void *mono_get_corlib(void);
extern void *mono_class_from_name(void *image, const char *name_space, const char *name);
extern void *mono_class_get_method_from_name(void *klass, const char *name, int param_count);
extern void *mono_runtime_invoke(void *method, void *obj, void **params, void **exc);

struct watch {
    int inotify;
    int wake;
    void *event;
    pthread_t thread;
};

struct key {
    char path[PATH_MAX];
    struct watch *pending;
};

/* A Mono wait handle is signalled by the runtime itself, not by a Windows call. */
static void set_mono_event(void *event)
{
    void *thread = mono_thread_attach(mono_get_root_domain());
    void *klass = mono_class_from_name(mono_get_corlib(), "System.Threading", "NativeEventCalls");
    void *method = mono_class_get_method_from_name(klass, "SetEvent_internal", 1);
    void *args[1] = { &event };
    void *exc = NULL;
    mono_runtime_invoke(method, NULL, args, &exc);
    mono_thread_detach(thread);
}

static void *wait_for_values(void *arg)
{
    struct watch *w = arg;
    char buffer[4096] __attribute__((aligned(__alignof__(struct inotify_event))));
    struct pollfd fds[2] = { { w->inotify, POLLIN, 0 }, { w->wake, POLLIN, 0 } };

    for (;;) {
        if (poll(fds, 2, -1) < 0)
            continue;
        if (fds[1].revents)
            return NULL;
        ssize_t length = read(w->inotify, buffer, sizeof buffer);
        for (char *p = buffer; length > 0 && p < buffer + length;) {
            struct inotify_event *e = (struct inotify_event *)p;
            if (e->len && strcmp(e->name, "values.xml") == 0) {
                set_mono_event(w->event);
                return NULL;
            }
            p += sizeof(struct inotify_event) + e->len;
        }
    }
}

/* Ends a watch; one that has not fired yet ends without signalling. */
static void end_watch(struct key *k)
{
    struct watch *w = k->pending;
    if (w == NULL)
        return;
    eventfd_write(w->wake, 1);
    pthread_join(w->thread, NULL);
    close(w->inotify);
    close(w->wake);
    free(w);
    k->pending = NULL;
}

int RegOpenKeyEx(intptr_t hKey, const uint16_t *subKey, unsigned int options, int samDesired,
                 struct key **phkResult)
{
    const char *home = getenv("HOME");
    const char *registry = getenv("MONO_REGISTRY_PATH");
    char root[PATH_MAX];

    *phkResult = NULL;
    if ((int32_t)hKey == HKEY_CURRENT_USER && home != NULL)
        snprintf(root, sizeof root, "%s/.mono/registry/CurrentUser", home);
    else if ((int32_t)hKey == HKEY_LOCAL_MACHINE)
        snprintf(root, sizeof root, "%s/LocalMachine", registry ? registry : "/etc/mono/registry");
    else
        return ERROR_FILE_NOT_FOUND;

    struct key *k = calloc(1, sizeof *k);
    if (k == NULL)
        return ERROR_OUTOFMEMORY;
    size_t n = strlen(root);
    memcpy(k->path, root, n);
    k->path[n++] = '/';
    /* UTF-16 to UTF-8, lower-cased, backslashes as slashes */
    for (; subKey != NULL && *subKey && n + 4 < sizeof k->path; subKey++) {
        uint16_t c = *subKey;
        if (c < 0x80) {
            k->path[n++] = c == '\\' ? '/' : (char)tolower(c);
        } else if (c < 0x800) {
            k->path[n++] = (char)(0xC0 | c >> 6);
            k->path[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            k->path[n++] = (char)(0xE0 | c >> 12);
            k->path[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            k->path[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    k->path[n] = '\0';

    struct stat st;
    if (stat(k->path, &st) != 0 || !S_ISDIR(st.st_mode)) {
        free(k);
        return ERROR_FILE_NOT_FOUND;
    }
    *phkResult = k;
    return ERROR_SUCCESS;
}

/* Arms a one-shot watch: hEvent is signalled once, at the next write of the key's values. */
int RegNotifyChangeKeyValue(struct key *hKey, int bWatchSubtree, unsigned int dwNotifyFilter,
                            void *hEvent, int fAsynchronous)
{
    end_watch(hKey);
    struct watch *w = calloc(1, sizeof *w);
    if (w == NULL)
        return ERROR_OUTOFMEMORY;
    w->event = hEvent;
    w->inotify = inotify_init1(IN_CLOEXEC);
    w->wake = eventfd(0, EFD_CLOEXEC);
    if (w->inotify < 0 || w->wake < 0
        || inotify_add_watch(w->inotify, hKey->path, IN_CLOSE_WRITE | IN_MOVED_TO) < 0
        || pthread_create(&w->thread, NULL, wait_for_values, w) != 0) {
        close(w->inotify);
        close(w->wake);
        free(w);
        return ERROR_FILE_NOT_FOUND;
    }
    hKey->pending = w;
    return ERROR_SUCCESS;
}

int RegCloseKey(struct key *hKey)
{
    end_watch(hKey);
    free(hKey);
    return ERROR_SUCCESS;
}
