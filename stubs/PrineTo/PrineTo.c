/*
 * Stand-in for the PrineTo card reader's native SDK (libs\PrineTo\PrineTo.dll), which drives a
 * serial-port device that can't be had here. It holds the seven functions that ELDETIACardSDK
 * declares, cdecl. The reader sits on the COM port numbered by PRINETO_PORT; the card lying on it
 * is PRINETO_CARD (unset or empty: no card). Each call writes one line on stderr, and a voice
 * prompt is "played" by writing its phrase there.
 * Build: gcc -shared -fPIC -o libPrineTo.so PrineTo.c
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

static int open_port = -1;
static int last_result = 0;
static char last_value[256];

static int reader_port(void)
{
    const char *port = getenv("PRINETO_PORT");
    return port ? atoi(port) : -1;
}

static int done(const char *function, unsigned char com, int code)
{
    fprintf(stderr, "[PrineTo stub] %s(COM%d) = %d\n", function, com, code);
    return last_result = code;
}

int JSIS2_Init(unsigned char com)
{
    if (com != reader_port())
        return done("JSIS2_Init", com, 1);
    open_port = com;
    return done("JSIS2_Init", com, 0);
}

void JSIS2_Release(unsigned char com)
{
    if (com == open_port)
        open_port = -1;
    fprintf(stderr, "[PrineTo stub] JSIS2_Release(COM%d)\n", com);
}

int JSIS2_GetIDNO(unsigned char com)
{
    const char *card = getenv("PRINETO_CARD");
    last_value[0] = '\0';
    if (com != open_port)
        return done("JSIS2_GetIDNO", com, 2);
    if (card == NULL || card[0] == '\0')
        return done("JSIS2_GetIDNO", com, 3);
    snprintf(last_value, sizeof last_value, "%s", card);
    return done("JSIS2_GetIDNO", com, 0);
}

static int speak(const char *function, unsigned char com, const char *phrase)
{
    if (com != open_port)
        return done(function, com, 2);
    fprintf(stderr, "[PrineTo stub] speaks: %s\n", phrase);
    return done(function, com, 0);
}

int JSIS2_SpeakOne(unsigned char com)
{
    return speak("JSIS2_SpeakOne", com, "读卡成功");
}

int JSIS2_SpeakThree(unsigned char com)
{
    return speak("JSIS2_SpeakThree", com, "无卡或卡无变化");
}

int JSIS2_GetReturnResult(void)
{
    return last_result;
}

/* The last card number read as a newly malloc'd UTF-16 string, which the caller frees; NULL when
 * there is none. Card numbers are ASCII, so each byte widens to one UTF-16 unit. */
uint16_t *JSIS2_GetReturnValue(void)
{
    size_t length = strlen(last_value);
    uint16_t *value;
    if (length == 0)
        return NULL;
    value = malloc((length + 1) * sizeof *value);
    for (size_t i = 0; i <= length; i++)
        value[i] = (unsigned char)last_value[i];
    return value;
}
