/*
 * Stand-in for the Windows API functions that PribeNex, AlvaVex and DalraVio import from
 * "user32.dll". Mono on Linux has no user32; built into libuser32.so next to each program
 * and test assembly. Every function does nothing and returns 0.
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
