/*
 * Stand-in for Windows' user32.dll under Mono: the calls the connector makes (FindWindowW,
 * SendMessageW, SetForegroundWindow). There are no windows here; a program that plays a window
 * (the host stand-in, the tests) registers a title and a callback with stubRegisterWindow, and
 * SendMessageW hands the message to the callback of that window.
 * Build: gcc -shared -fPIC -o libuser32.so user32.c
 */
#include <stdint.h>
#include <stddef.h>
#include <pthread.h>

typedef intptr_t (*wndproc_t)(intptr_t hwnd, uint32_t msg, uintptr_t wparam, intptr_t lparam);

#define MAX_WINDOWS 64
#define MAX_TITLE 256

static uint16_t titles[MAX_WINDOWS][MAX_TITLE];
static wndproc_t procs[MAX_WINDOWS];
static int count;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static int same(const uint16_t *a, const uint16_t *b)
{
    while (*a && *a == *b) { a++; b++; }
    return *a == *b;
}

/* Registers (or re-registers) a window title; returns its handle. */
intptr_t stubRegisterWindow(const uint16_t *title, wndproc_t proc)
{
    int i, n;
    pthread_mutex_lock(&lock);
    for (i = 0; i < count && !same(titles[i], title); i++) ;
    if (i == MAX_WINDOWS) { pthread_mutex_unlock(&lock); return 0; }
    for (n = 0; title[n] && n < MAX_TITLE - 1; n++) titles[i][n] = title[n];
    titles[i][n] = 0;
    procs[i] = proc;
    if (i == count) count++;
    pthread_mutex_unlock(&lock);
    return i + 1;
}

intptr_t FindWindowW(const uint16_t *className, const uint16_t *windowName)
{
    int i;
    intptr_t found = 0;
    if (windowName == NULL) return 0;
    pthread_mutex_lock(&lock);
    for (i = 0; i < count; i++)
        if (procs[i] != NULL && same(titles[i], windowName)) { found = i + 1; break; }
    pthread_mutex_unlock(&lock);
    return found;
}

intptr_t SendMessageW(intptr_t hwnd, uint32_t msg, uintptr_t wparam, intptr_t lparam)
{
    wndproc_t proc = NULL;
    pthread_mutex_lock(&lock);
    if (hwnd >= 1 && hwnd <= count) proc = procs[hwnd - 1];
    pthread_mutex_unlock(&lock);
    return proc ? proc(hwnd, msg, wparam, lparam) : 0;
}

int SetForegroundWindow(intptr_t hwnd)
{
    return hwnd >= 1 && hwnd <= count;
}
