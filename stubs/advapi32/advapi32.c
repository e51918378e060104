/*
 * Stand-in for Windows' LookupAccountSid in advapi32.dll, which Linux lacks. Mono maps
 * advapi32.dll here through the dllmap in Nordalix.Ladi.dll.config and calls the declaration in
 * ADSearch.cs with narrow strings. It answers from the LDIF file that the directory stand-in
 * reads (the setting LADI_DIRECTORY): the entry with the SID gives the account name
 * (sAMAccountName, or cn for a local account), the domain (BUILTIN for S-1-5-32-*, this machine's
 * name for other local accounts, the domain's first label in capitals for a domain account, as
 * Windows gives its NetBIOS name) and the type. A SID that no entry has fails with
 * ERROR_NONE_MAPPED as the last error.
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NONE_MAPPED 1332

enum { SidTypeUser = 1, SidTypeGroup, SidTypeDomain, SidTypeAlias };

struct entry {
    char dn[512], sid[256], account[256];
    int is_group, is_domain, is_foreign;
};

static void sid_to_text(const unsigned char *sid, char *text, size_t size)
{
    unsigned long long authority = 0;
    int i, n;
    for (i = 2; i < 8; i++)
        authority = (authority << 8) | sid[i];
    n = snprintf(text, size, "S-%u-%llu", sid[0], authority);
    for (i = 0; i < sid[1]; i++) {
        const unsigned char *p = sid + 8 + 4 * i;
        n += snprintf(text + n, size - n, "-%u", p[0] | p[1] << 8 | p[2] << 16 | (unsigned)p[3] << 24);
    }
}

static int copy_out(const char *value, char *buffer, unsigned int *length)
{
    size_t needed = strlen(value);
    if (needed + 1 > *length) {
        *length = needed + 1;
        return 0;
    }
    strcpy(buffer, value);
    *length = needed;
    return 1;
}

/* Reads entries from the file until one has the SID; returns 1 when found. */
static int find_entry(const char *sid, struct entry *found)
{
    char line[1024];
    struct entry current;
    int matched = 0;
    const char *path = getenv("LADI_DIRECTORY");
    FILE *file = path ? fopen(path, "r") : NULL;
    if (!file)
        return 0;
    memset(&current, 0, sizeof current);
    for (;;) {
        char *got = fgets(line, sizeof line, file);
        line[strcspn(line, "\r\n")] = 0;
        if (!got || line[0] == 0) {
            if (current.dn[0] && !current.is_foreign && strcasecmp(current.sid, sid) == 0) {
                *found = current;
                matched = 1;
                break;
            }
            memset(&current, 0, sizeof current);
            if (!got)
                break;
        } else if (strncmp(line, "dn: ", 4) == 0) {
            snprintf(current.dn, sizeof current.dn, "%s", line + 4);
        } else if (strncmp(line, "objectSid: ", 11) == 0) {
            snprintf(current.sid, sizeof current.sid, "%s", line + 11);
        } else if (strncasecmp(line, "sAMAccountName: ", 16) == 0) {
            snprintf(current.account, sizeof current.account, "%s", line + 16);
        } else if (strncasecmp(line, "objectClass: ", 13) == 0) {
            const char *cls = line + 13;
            current.is_group |= strcasecmp(cls, "group") == 0;
            current.is_domain |= strcasecmp(cls, "domainDNS") == 0;
            current.is_foreign |= strcasecmp(cls, "foreignSecurityPrincipal") == 0;
        }
    }
    fclose(file);
    return matched;
}

int LookupAccountSid(const char *system_name, const unsigned char *sid, char *name, unsigned int *name_length,
    char *domain, unsigned int *domain_length, int *use)
{
    char text[256], account[256], domain_name[256];
    char *dc, *c;
    struct entry found;
    int ok;
    (void)system_name;

    sid_to_text(sid, text, sizeof text);
    if (!find_entry(text, &found)) {
        errno = ERROR_NONE_MAPPED;
        return 0;
    }

    /* The cn is the first RDN's value, the NetBIOS name the first DC label. */
    snprintf(account, sizeof account, "%s", found.account[0] ? found.account : found.dn + 3);
    if (!found.account[0])
        account[strcspn(account, ",")] = 0;
    dc = strcasestr(found.dn, "DC=");
    if (strncmp(text, "S-1-5-32-", 9) == 0) {
        strcpy(domain_name, "BUILTIN");
    } else if (!dc) {
        gethostname(domain_name, sizeof domain_name);
        domain_name[strcspn(domain_name, ".")] = 0;
    } else {
        snprintf(domain_name, sizeof domain_name, "%s", dc + 3);
        domain_name[strcspn(domain_name, ",")] = 0;
    }
    for (c = domain_name; *c; c++)
        *c = toupper((unsigned char)*c);
    if (found.is_domain)
        strcpy(account, domain_name);

    *use = found.is_domain ? SidTypeDomain : !found.is_group ? SidTypeUser : dc ? SidTypeGroup : SidTypeAlias;
    ok = copy_out(account, name, name_length);
    ok = copy_out(domain_name, domain, domain_length) && ok;
    if (!ok)
        errno = ERROR_INSUFFICIENT_BUFFER;
    return ok;
}
