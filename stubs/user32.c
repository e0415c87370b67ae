/* Stand-in for the two exports of Windows' user32.dll that App calls for its hotkeys. Mono loads
   it as libuser32.so beside App.exe. There is no global hotkey here: registering answers success,
   so the hint shows, and App's WndProc still takes WM_HOTKEY when a message is sent to it. */
int RegisterHotKey(void *window, int id, int modifiers, int key) { return 1; }
int UnregisterHotKey(void *window, int id) { return 1; }
