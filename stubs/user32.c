/* Stand-in for Windows' user32.dll: the two calls the app makes through [DllImport("user32.dll")].
   Built into libuser32.so beside the app, where Mono looks for it. */
short GetKeyState(int nVirtKey)
{
	(void) nVirtKey;
	return 0;	/* no key is down or toggled (caps lock off) */
}

int ShowWindowAsync(void *hWnd, int nCmdShow)
{
	(void) hWnd;
	(void) nCmdShow;
	return 1;	/* the window was shown as asked */
}
