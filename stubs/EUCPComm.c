/* Stand-in for the SMS gateway library EUCPComm.dll and the gateway service behind it. Built as
 * a file named EUCPComm.dll, which Mono's DllImport finds beside the exe. Strings arrive as UTF-8.
 * SendSMS appends one line per message (serial, number, priority, text, split by tabs) to the
 * outbox file named by SMS_OUTBOX (default: outbox.txt in the current folder) and returns 1,
 * which the service reads as sent. A missing or empty serial, an empty number or one that is not
 * all digits, or an outbox that can't be written writes nothing and returns -1. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>

int SendSMS(const char *sn, const char *mn, const char *ct, const char *priority)
{
    const char *outbox = getenv("SMS_OUTBOX"), *digit;
    FILE *file;

    if (!sn || !*sn || !mn || !*mn)
        return -1;
    for (digit = mn; *digit; digit++)
        if (!isdigit((unsigned char)*digit))
            return -1;
    file = fopen(outbox && *outbox ? outbox : "outbox.txt", "a");
    if (!file)
        return -1;
    fprintf(file, "%s\t%s\t%s\t%s\n", sn, mn, priority ? priority : "", ct ? ct : "");
    return fclose(file) == 0 ? 1 : -1;
}
