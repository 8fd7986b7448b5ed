/* Stand-in for Windows' user32.dll (libuser32.so for Mono off Windows): the calls the shell makes.
   Hotkey registration always succeeds; no window flashes or is maximised here. */
int RegisterHotKey(void *hwnd, int id, unsigned int mods, unsigned int vk) { return 1; }
int UnregisterHotKey(void *hwnd, int id) { return 1; }
int FlashWindowEx(void *info) { return 0; }
int IsZoomed(void *hwnd) { return 0; }
