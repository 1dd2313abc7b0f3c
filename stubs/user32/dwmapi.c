/*
 * Stand-in für die Windows-API-Funktion, die PribeNex aus "dwmapi.dll" holt
 * (Farbschema.Titelleiste: dunkle Titelleiste). Mono unter Linux hat kein dwmapi; gebaut als
 * libdwmapi.so neben jedes Programm und jede Testassembly. Sie tut nichts und gibt 0 (S_OK) zurück.
 */
int DwmSetWindowAttribute(void) { return 0; }
