/*
 * Stand-in for the few user32.dll functions that fwupgrdtool calls, built as libuser32.so.
 * Mono's windows have no system menu, so each call is a plain success.
 */
#include <stdint.h>

void *GetSystemMenu(void *window, int revert)
{
	return window;
}

int AppendMenu(void *menu, uint32_t flags, uintptr_t id, const char *text)
{
	return 1;
}

int EnableMenuItem(void *menu, uint32_t id, uint32_t enable)
{
	return 0; /* the item's state before: enabled */
}
