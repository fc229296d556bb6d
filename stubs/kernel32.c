/*
 * Stand-in for the few kernel32.dll functions that fwupgrdtool calls, built as libkernel32.so.
 * The system folder is the working folder, so the tool looks for its TPM driver in the folder
 * it runs from; the terminal is the console.
 */
#include <string.h>
#include <unistd.h>

int GetSystemDirectory(char *buffer, int size)
{
	return getcwd(buffer, size) ? (int)strlen(buffer) : 0;
}

int AllocConsole(void)
{
	return 1;
}

int FreeConsole(void)
{
	return 1;
}
