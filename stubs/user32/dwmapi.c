/*
 * Stand-in for the Windows API function that PribeNex imports from "dwmapi.dll"
 * (Farbschema.Titelleiste: dark title bar). Mono on Linux has no dwmapi; built into
 * libdwmapi.so next to each program and test assembly. It does nothing and returns 0 (S_OK).
 */
int DwmSetWindowAttribute(void) { return 0; }
