/* Stand-in for ZDSRAPI.dll (the ZDSR screen reader's API), as ScreenReader.cs
 * imports it. Speech through the stand-in reader is done when its call
 * returns, so while ZDSR is the running reader (BUNNY_SCREEN_READER=ZDSR) it
 * is never speaking. */
#include "reader.h"

#define SPEAK_STATE_IDLE 4        /* not speaking */
#define SPEAK_STATE_NOT_RUNNING 2 /* ZDSR is not the running reader */

int GetSpeakState(void)
{
    return reader_is("ZDSR") ? SPEAK_STATE_IDLE : SPEAK_STATE_NOT_RUNNING;
}
