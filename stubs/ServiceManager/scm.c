/*
 * Stand-in for the Windows service control manager (the advapi32 service functions that
 * 018's ServiceProxy calls), for Linux under Mono. It is not the real SCM: a service is
 * "installed" when TORLEREN_SCM_DIR (default /var/lib/torleren-scm) holds <name>.service with
 * the lines "command=<shell command>" and "start=<2 automatic, 3 manual, 4 disabled>".
 * Starting runs the command as a detached process whose pid is kept in <name>.pid; stopping
 * sends it SIGTERM; a service's own control codes (128-255) are appended to <name>.control,
 * which the service reads. Errors are set in errno with the Win32 error numbers.
 */
#include <errno.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <sys/wait.h>
#include <fcntl.h>
#include <unistd.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_SERVICE_ALREADY_RUNNING 1056
#define ERROR_SERVICE_DISABLED 1058
#define ERROR_SERVICE_DOES_NOT_EXIST 1060
#define ERROR_SERVICE_NOT_ACTIVE 1062
#define ERROR_INVALID_HANDLE 6

typedef struct {
    uint32_t type, state, accepted, exit_code, specific_exit_code, check_point, wait_hint;
} SERVICE_STATUS;

typedef struct {
    uint32_t type, start_type, error_control;
    void *binary_path, *load_order_group;
    uint32_t tag_id;
    void *dependencies, *start_name, *display_name;
} QUERY_SERVICE_CONFIGW;

typedef struct {
    int is_service;
    char name[256];
} HANDLE_DATA;

static const char *dir(void)
{
    const char *d = getenv("TORLEREN_SCM_DIR");
    return d && *d ? d : "/var/lib/torleren-scm";
}

static void path(char *out, size_t size, const char *name, const char *ext)
{
    snprintf(out, size, "%s/%s.%s", dir(), name, ext);
}

/* UTF-16 to ASCII; service names are plain ASCII. */
static void narrow(const uint16_t *in, char *out, size_t size)
{
    size_t i = 0;
    for (; in && in[i] && i < size - 1; i++)
        out[i] = (char)in[i];
    out[i] = 0;
}

/* Reads "key=value" from the service file; returns 0 when absent. */
static int read_setting(const char *name, const char *key, char *value, size_t size)
{
    char file[1024], line[2048];
    size_t len = strlen(key);
    path(file, sizeof file, name, "service");
    FILE *f = fopen(file, "r");
    if (!f)
        return 0;
    int found = 0;
    while (!found && fgets(line, sizeof line, f)) {
        if (strncmp(line, key, len) == 0 && line[len] == '=') {
            line[strcspn(line, "\r\n")] = 0;
            snprintf(value, size, "%s", line + len + 1);
            found = 1;
        }
    }
    fclose(f);
    return found;
}

static int start_type(const char *name)
{
    char value[32];
    return read_setting(name, "start", value, sizeof value) ? atoi(value) : 3;
}

static pid_t running_pid(const char *name)
{
    char file[1024], stat_file[64], state = 0;
    path(file, sizeof file, name, "pid");
    FILE *f = fopen(file, "r");
    int pid = 0;
    if (!f)
        return 0;
    if (fscanf(f, "%d", &pid) != 1)
        pid = 0;
    fclose(f);
    if (pid <= 0 || kill(pid, 0) != 0)
        return 0;
    snprintf(stat_file, sizeof stat_file, "/proc/%d/stat", pid);
    f = fopen(stat_file, "r");
    if (f) {
        if (fscanf(f, "%*d %*s %c", &state) != 1)
            state = 0;
        fclose(f);
    }
    return state == 'Z' ? 0 : pid;
}

static HANDLE_DATA *service(void *handle)
{
    HANDLE_DATA *h = handle;
    if (!h || !h->is_service) {
        errno = ERROR_INVALID_HANDLE;
        return NULL;
    }
    return h;
}

static void fill_status(const char *name, SERVICE_STATUS *status)
{
    if (!status)
        return;
    memset(status, 0, sizeof *status);
    status->type = 0x10;
    status->state = running_pid(name) ? 4 : 1;
    status->accepted = 1;
}

void *OpenSCManagerW(const uint16_t *machine, const uint16_t *database, uint32_t access)
{
    HANDLE_DATA *h = calloc(1, sizeof *h);
    return h;
}

void *OpenServiceW(void *manager, const uint16_t *name, uint32_t desired_access)
{
    char file[1024];
    HANDLE_DATA *h;
    if (!manager) {
        errno = ERROR_INVALID_HANDLE;
        return NULL;
    }
    h = calloc(1, sizeof *h);
    h->is_service = 1;
    narrow(name, h->name, sizeof h->name);
    path(file, sizeof file, h->name, "service");
    if (access(file, R_OK) != 0) {
        free(h);
        errno = ERROR_SERVICE_DOES_NOT_EXIST;
        return NULL;
    }
    return h;
}

int CloseServiceHandle(void *handle)
{
    free(handle);
    return 1;
}

int QueryServiceStatus(void *handle, SERVICE_STATUS *status)
{
    HANDLE_DATA *h = service(handle);
    if (!h)
        return 0;
    fill_status(h->name, status);
    return 1;
}

int QueryServiceConfigW(void *handle, QUERY_SERVICE_CONFIGW *config, uint32_t size, uint32_t *needed)
{
    HANDLE_DATA *h = service(handle);
    if (!h)
        return 0;
    *needed = sizeof *config;
    if (!config || size < sizeof *config) {
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    memset(config, 0, sizeof *config);
    config->type = 0x10;
    config->start_type = start_type(h->name);
    return 1;
}

int ChangeServiceConfigW(void *handle, uint32_t type, uint32_t start, uint32_t error_control,
                         const uint16_t *binary, const uint16_t *group, uint32_t *tag,
                         const uint16_t *dependencies, const uint16_t *start_name,
                         const uint16_t *password, const uint16_t *display_name)
{
    char file[1024], command[2048] = "";
    HANDLE_DATA *h = service(handle);
    if (!h)
        return 0;
    if (start == 0xFFFFFFFF)
        return 1;
    read_setting(h->name, "command", command, sizeof command);
    path(file, sizeof file, h->name, "service");
    FILE *f = fopen(file, "w");
    if (!f)
        return 0;
    fprintf(f, "command=%s\nstart=%u\n", command, start);
    fclose(f);
    return 1;
}

int StartServiceW(void *handle, uint32_t argc, const uint16_t **argv)
{
    char command[2048], pid_file[1024], log_file[1024];
    HANDLE_DATA *h = service(handle);
    if (!h)
        return 0;
    if (running_pid(h->name)) {
        errno = ERROR_SERVICE_ALREADY_RUNNING;
        return 0;
    }
    if (start_type(h->name) == 4) {
        errno = ERROR_SERVICE_DISABLED;
        return 0;
    }
    if (!read_setting(h->name, "command", command, sizeof command)) {
        errno = ERROR_SERVICE_DOES_NOT_EXIST;
        return 0;
    }
    path(pid_file, sizeof pid_file, h->name, "pid");
    path(log_file, sizeof log_file, h->name, "log");
    /* Two forks, so that the service belongs to init and not to the caller. */
    pid_t child = fork();
    if (child < 0)
        return 0;
    if (child == 0) {
        if (fork() == 0) {
            setsid();
            FILE *f = fopen(pid_file, "w");
            if (f) {
                fprintf(f, "%d\n", getpid());
                fclose(f);
            }
            int log = open(log_file, O_WRONLY | O_CREAT | O_APPEND, 0644);
            int null = open("/dev/null", O_RDONLY);
            dup2(null, 0);
            dup2(log, 1);
            dup2(log, 2);
            execl("/bin/sh", "sh", "-c", command, (char *)NULL);
            _exit(127);
        }
        _exit(0);
    }
    waitpid(child, NULL, 0);
    /* The pid file is written by the grandchild; wait briefly until it is there. */
    for (int i = 0; i < 100 && !running_pid(h->name); i++)
        usleep(10000);
    return 1;
}

int ControlService(void *handle, uint32_t control, SERVICE_STATUS *status)
{
    char file[1024];
    HANDLE_DATA *h = service(handle);
    if (!h)
        return 0;
    pid_t pid = running_pid(h->name);
    if (!pid) {
        errno = ERROR_SERVICE_NOT_ACTIVE;
        return 0;
    }
    if (control == 1) {
        kill(pid, SIGTERM);
    } else if (control >= 128 && control <= 255) {
        path(file, sizeof file, h->name, "control");
        FILE *f = fopen(file, "a");
        if (!f)
            return 0;
        fprintf(f, "%u\n", control);
        fclose(f);
    }
    fill_status(h->name, status);
    return 1;
}
