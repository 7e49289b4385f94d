/*
 * Declares calls into the NVDA controller, each returning an int.
 */
namespace BunnyEShopAccess;

internal interface INvdaController
{
    int GetProcessId(out uint processId);
    int CancelSpeech();
    int BrailleMessage(string text);
    int SpeakSsml(string ssml);
}
