/* Stand-in for the Windows user32.dll functions the programs call by P/Invoke, which Mono on
   Linux lacks (the dllmap in user32.targets points user32.dll here). No desktop shell runs here:
   the DPI call succeeds, a window search finds nothing, a message goes nowhere, and a cursor
   handle is zero (Windows Forms then keeps its default cursor). */
#include <stdint.h>

int SetProcessDPIAware(void) { return 1; }

intptr_t FindWindow(intptr_t className, const char *windowName) { return 0; }

int SendMessage(intptr_t window, int message, int wParam, int lParam) { return 0; }

intptr_t LoadCursor(intptr_t instance, int cursorName) { return 0; }
