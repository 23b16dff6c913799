/* Stand-in for the four kernel32 calls that Engine.RefuseRunning makes, for Linux under Mono: the
   snapshot lists the live processes from /proc, each named by /proc/PID/comm. Mono maps kernel32.dll
   to the process's own symbols, so this library answers once loaded with LD_PRELOAD.
   Build: gcc -shared -fPIC -o stubs/kernel32.so stubs/kernel32.c */
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* PROCESSENTRY32W as Program.cs's ProcessEntry lays it out on 64-bit. */
typedef struct { uint32_t dwSize, cntUsage, th32ProcessID; uintptr_t th32DefaultHeapID; uint32_t th32ModuleID, cntThreads, th32ParentProcessID; int32_t pcPriClassBase; uint32_t dwFlags; uint16_t szExeFile[260]; } ProcessEntry;
typedef struct { uint32_t pid; char name[64]; } Process;
typedef struct { size_t count, next; Process *list; } Snapshot;

#define INVALID_HANDLE ((void *)-1)
#define ERROR_NO_MORE_FILES 18
#define ERROR_BAD_LENGTH 24

void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid)
{
    DIR *proc = opendir("/proc");
    if (!proc) return INVALID_HANDLE;
    Snapshot *s = calloc(1, sizeof *s);
    size_t room = 0;
    struct dirent *e;
    while (s && (e = readdir(proc)))
    {
        if (!isdigit((unsigned char)e->d_name[0])) continue;
        char path[300];
        snprintf(path, sizeof path, "/proc/%s/comm", e->d_name);
        FILE *f = fopen(path, "r");
        if (!f) continue; /* the process ended meanwhile */
        if (s->count == room)
        {
            Process *grown = realloc(s->list, (room = room * 2 + 64) * sizeof *grown);
            if (!grown) { fclose(f); free(s->list); free(s); s = NULL; break; }
            s->list = grown;
        }
        Process *p = &s->list[s->count];
        if (!fgets(p->name, sizeof p->name, f)) p->name[0] = 0;
        fclose(f);
        p->name[strcspn(p->name, "\n")] = 0;
        p->pid = (uint32_t)strtoul(e->d_name, NULL, 10);
        s->count++;
    }
    closedir(proc);
    return s ? s : INVALID_HANDLE;
}

static int Fill(Snapshot *s, ProcessEntry *entry)
{
    if (s->next >= s->count) { errno = ERROR_NO_MORE_FILES; return 0; }
    Process *p = &s->list[s->next++];
    uint32_t size = entry->dwSize;
    memset(entry, 0, sizeof *entry);
    entry->dwSize = size;
    entry->th32ProcessID = p->pid;
    /* UTF-8 to UTF-16, with surrogate pairs beyond the BMP; the last unit stays 0. */
    const unsigned char *c = (const unsigned char *)p->name;
    size_t n = 0;
    while (*c && n < 258)
    {
        uint32_t u = *c++;
        int more = u >= 0xf0 ? 3 : u >= 0xe0 ? 2 : u >= 0xc0 ? 1 : 0;
        if (more) u &= 0x3f >> more;
        for (; more && (*c & 0xc0) == 0x80; more--) u = u << 6 | (*c++ & 0x3f);
        if (u >= 0x10000) { u -= 0x10000; entry->szExeFile[n++] = 0xd800 | u >> 10; u = 0xdc00 | (u & 0x3ff); }
        entry->szExeFile[n++] = (uint16_t)u;
    }
    return 1;
}

int Process32FirstW(void *handle, ProcessEntry *entry)
{
    if (entry->dwSize < sizeof *entry) { errno = ERROR_BAD_LENGTH; return 0; }
    ((Snapshot *)handle)->next = 0;
    return Fill(handle, entry);
}

int Process32NextW(void *handle, ProcessEntry *entry) { return Fill(handle, entry); }

int CloseHandle(void *handle)
{
    Snapshot *s = handle;
    free(s->list);
    free(s);
    return 1;
}
