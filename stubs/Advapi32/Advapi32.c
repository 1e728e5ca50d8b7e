/* Stand-in for the Windows API Advapi32.dll: CryptEnumProviders, enumerating as installed the CSPs that the
   environment variable CASH_INSTALLED_CSPS names (separated by ';'), each of type PROV_RSA_FULL (1). */
#include <stdlib.h>
#include <string.h>

int CryptEnumProviders(unsigned int dwIndex, unsigned int *pdwReserved, unsigned int dwFlags,
                       unsigned int *pdwProvType, char *pszProvName, int *pcbProvName)
{
    const char *p = getenv("CASH_INSTALLED_CSPS");
    unsigned int i = 0;
    int len;
    while (p && *p)
    {
        len = (int)strcspn(p, ";");
        if (len > 0 && i++ == dwIndex)
        {
            if (pszProvName && *pcbProvName < len + 1)
            {
                *pcbProvName = len + 1;
                return 0;
            }
            if (pszProvName)
            {
                memcpy(pszProvName, p, len);
                pszProvName[len] = 0;
            }
            *pdwProvType = 1;
            *pcbProvName = len + 1;
            return 1;
        }
        p += len + (p[len] ? 1 : 0);
    }
    return 0;
}
