/* Stand-in for Windows' user32.dll: Mono has none. The one function the launcher calls. */
int SetProcessDPIAware(void) { return 1; }
