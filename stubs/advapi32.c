/*
 * Stand-in for the advapi32.dll function that fwupgrdtool calls before a shutdown, built as
 * libadvapi32.so. No shutdown privilege is granted here: the lookup fails, so the tool never
 * shuts this machine down.
 */
int LookupPrivilegeValue(const char *system, const char *name, void *luid)
{
	return 0;
}
