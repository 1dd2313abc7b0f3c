/*
 * Stand-in für die Windows-API-Funktionen, die PribeNex, AlvaVex und DalraVio aus "user32.dll"
 * holen. Mono unter Linux hat kein user32; gebaut als libuser32.so neben jedes Programm und
 * jede Testassembly. Jede Funktion tut nichts und gibt 0 zurück.
 */
#define NICHTS(name) long name(void) { return 0; }

NICHTS(SendMessage)
NICHTS(WindowFromPoint)
NICHTS(BeginPaint)
NICHTS(EndPaint)
NICHTS(GetWindowDC)
NICHTS(ReleaseDC)
NICHTS(RedrawWindow)
NICHTS(GetParent)
NICHTS(SetWindowPos)
