/* Stand-in for the one Windows call that the plug-in imports from USER32.DLL: GetKeyboardState.
 * The build puts it beside BelneVel.Tas.dll as libUSER32.DLL.so, where Mono looks for it.
 * It fills the 256 key bytes from the X server's keyboard lock state: byte 0x14 (Caps Lock) is 1
 * while Caps Lock is on, byte 0x90 (Num Lock) is 1 while Num Lock is on, all others are 0. */
#include <string.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>

int GetKeyboardState(unsigned char *keys)
{
	Display *display = XOpenDisplay(NULL);
	XkbStateRec state;
	unsigned int numLock;

	memset(keys, 0, 256);
	if (display == NULL || XkbGetState(display, XkbUseCoreKbd, &state) != Success)
	{
		if (display != NULL)
			XCloseDisplay(display);
		return 0;
	}
	numLock = XkbKeysymToModifiers(display, XK_Num_Lock);
	keys[0x14] = (state.locked_mods & LockMask) != 0;
	keys[0x90] = numLock != 0 && (state.locked_mods & numLock) != 0;
	XCloseDisplay(display);
	return 1;
}
