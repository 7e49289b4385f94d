/* Stand-in for BunnyNvdaControllerClient32.dll (an NVDA controller client), as
 * SubtitleSpeechPolicy.cs (NativeNvdaController) imports it. NVDA "runs" when
 * it is the stand-in reader (BUNNY_SCREEN_READER unset, empty or NVDA);
 * otherwise every call answers as the real client does with NVDA not running.
 * Strings are UTF-16; speech is done when nvdaController_speakSsml returns. */
#include "reader.h"

#include <unistd.h>

#define RPC_S_SERVER_UNAVAILABLE 1722 /* NVDA is not running */

int nvdaController_getProcessId(uint32_t *processId)
{
    if (!reader_is("NVDA")) {
        *processId = 0;
        return RPC_S_SERVER_UNAVAILABLE;
    }
    *processId = (uint32_t)getpid();
    return 0;
}

int nvdaController_cancelSpeech(void)
{
    if (!reader_is("NVDA"))
        return RPC_S_SERVER_UNAVAILABLE;
    reader_write("NVDA cancel", NULL);
    return 0;
}

int nvdaController_brailleMessage(const uint16_t *text)
{
    if (!reader_is("NVDA"))
        return RPC_S_SERVER_UNAVAILABLE;
    reader_write("NVDA braille", text);
    return 0;
}

int nvdaController_speakSsml(const uint16_t *ssml, int symbolLevel,
                             int priority, int asynchronous)
{
    (void)symbolLevel;
    (void)priority;
    (void)asynchronous; /* speech is done on return either way */
    if (!reader_is("NVDA"))
        return RPC_S_SERVER_UNAVAILABLE;
    reader_write("NVDA ssml", ssml);
    return 0;
}
