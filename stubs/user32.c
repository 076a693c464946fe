/* Stand-in for Windows' user32.dll, which Mono does not have: only ShowScrollBar, the one
 * function listviewQ's CustomTileListViewControl calls. It hides nothing and reports success. */
int ShowScrollBar(void *hWnd, int wBar, int bShow)
{
    return 1;
}
