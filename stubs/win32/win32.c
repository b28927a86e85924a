/* Stand-in for the Windows kernel32 and advapi32 calls that LocalPipeClient makes, so the tray runs
   under Mono on Linux. GetNamedPipeServerProcessId reads the server's pid from the pipe's Unix
   socket, and the Service Control Manager stand-in answers from the pid that stubs/ServiceHost
   records under its service name. ZenmeTroCore.dll.config maps both DLL names to this library. */
#define _GNU_SOURCE
#include <errno.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>

#define RECORDS "/tmp/service-control-manager/"

int GetNamedPipeServerProcessId(intptr_t pipe, uint32_t *pid)
{
    struct ucred peer;
    socklen_t size = sizeof peer;
    if (getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &peer, &size) != 0) return 0;
    *pid = (uint32_t)peer.pid;
    return 1;
}

void *OpenSCManager(const uint16_t *machine, const uint16_t *database, uint32_t access)
{
    return strdup(RECORDS);
}

/* The handle is the path of the service's record; service names are ASCII. */
void *OpenService(void *manager, const uint16_t *name, uint32_t access)
{
    char *path = malloc(sizeof RECORDS + 256 + 4);
    size_t n = strlen(strcpy(path, manager));
    for (int i = 0; name[i] && i < 256; i++) path[n++] = (char)name[i];
    strcpy(path + n, ".pid");
    return path;
}

/* SERVICE_STATUS_PROCESS: state (SERVICE_RUNNING 4, SERVICE_STOPPED 1) at 1, process id at 7. */
int QueryServiceStatusEx(void *service, int level, uint32_t *status, int size, int *needed)
{
    unsigned pid = 0;
    FILE *record = fopen(service, "r");
    if (record) { if (fscanf(record, "%u", &pid) != 1) pid = 0; fclose(record); }
    memset(status, 0, size);
    *needed = 9 * sizeof(uint32_t);
    int running = pid != 0 && (kill((pid_t)pid, 0) == 0 || errno == EPERM);
    status[1] = running ? 4 : 1;
    status[7] = running ? pid : 0;
    return 1;
}

int CloseServiceHandle(void *handle)
{
    free(handle);
    return 1;
}
