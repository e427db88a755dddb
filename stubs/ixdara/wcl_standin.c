/*
 * Stand-in for the Ixdara vendor "SWim API" library (libWCL_DLL.so.unmangled), which can't be had here.
 * It has only the five exports that 024's IxdaraNativeWrapper binds. It opens and closes a client instance for
 * real; there is no terminal behind it, so the message calls answer SWIMAPI_ERROR_SERV (service not available).
 * The plug-in never reaches them without a contract whose signature is valid.
 * Built by gcc from 024's project into <output>/ixdara/.
 */
#include <stdio.h>
#include <unistd.h>

enum { SWIMAPI_OK = 0, SWIMAPI_ERROR_EXEC = 1, SWIMAPI_ERROR_SERV = 5, SWIMAPI_ERROR_ALREADY = 10 };

static unsigned int open_instance = 0;
static unsigned int next_instance = 1;

int SWimApiOpen(unsigned int *IdInstance, unsigned int TypeClient, unsigned int ModeEvent, unsigned int ModeInterface,
                unsigned int LDebug, const char *FileTrace, unsigned int ModuloTrace, unsigned int IdStation,
                unsigned int Lang, const char *Path, unsigned int ModeEcho, unsigned int TimeoutMaxMessage,
                unsigned int ModeOffline, const char *PathServeur, unsigned int Scellement,
                const char *PathMemoireDouble, unsigned int NbJoursSauves)
{
    if (IdInstance == NULL)
        return SWIMAPI_ERROR_EXEC;
    if (open_instance != 0) {
        *IdInstance = open_instance;
        return SWIMAPI_ERROR_ALREADY;
    }
    open_instance = next_instance++;
    *IdInstance = open_instance;
    fprintf(stderr, "ixdara stand-in: instance %u opened for station %u, client %s\n", open_instance, IdStation,
            Path ? Path : "(none)");
    return SWIMAPI_OK;
}

int SWimApiClose(unsigned int IdInstance, unsigned int TypeClient)
{
    if (IdInstance == 0 || IdInstance != open_instance)
        return SWIMAPI_ERROR_EXEC;
    open_instance = 0;
    return SWIMAPI_OK;
}

int SWimApiSendMessage(unsigned int IdInstance, const char *IdService, const char *Message, unsigned int *MessageLenPtr)
{
    return IdInstance == open_instance && IdInstance != 0 ? SWIMAPI_ERROR_SERV : SWIMAPI_ERROR_EXEC;
}

int SWimApiWaitSynchro(unsigned int IdInstance, unsigned int timeoutMs)
{
    return IdInstance == open_instance && IdInstance != 0 ? SWIMAPI_ERROR_SERV : SWIMAPI_ERROR_EXEC;
}

int SWimApiGetMessage(unsigned int IdInstance, char *IdServicePtr, char *Message, unsigned int *MessageLenPtr)
{
    return IdInstance == open_instance && IdInstance != 0 ? SWIMAPI_ERROR_SERV : SWIMAPI_ERROR_EXEC;
}
