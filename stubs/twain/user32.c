/* Stand-in for user32.dll's message pump. There is no window system: every GetMessage is one turn
   of the pump, and the source's events reach the component through DAT_EVENT / MSG_PROCESSEVENT. */
int GetMessage(void *message, void *window, unsigned int filterMin, unsigned int filterMax)
{
    (void)message; (void)window; (void)filterMin; (void)filterMax;
    return 1;
}

int TranslateMessage(void *message) { (void)message; return 0; }

int DispatchMessage(void *message) { (void)message; return 0; }
