/* Stand-in for Windows Installer's msi.dll on Linux: only MsiEnumRelatedProducts, the one
   function that TordaRix calls. The installed products are the text file whose path is in the
   environment variable MSI_PRODUCTS, one line a product: "{UpgradeCode} {ProductCode}".
   Built as libmsi.dll.so, which .NET finds on LD_LIBRARY_PATH for DllImport("msi.dll"). */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define ERROR_SUCCESS 0
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_BAD_CONFIGURATION 1610

static int IsBracedGuid(const char *text)
{
    static const char shape[] = "{xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx}";
    for (int i = 0; shape[i] != '\0'; i++)
    {
        if (shape[i] == 'x' ? !isxdigit((unsigned char)text[i]) : text[i] != shape[i])
            return 0;
    }
    return 1;
}

int MsiEnumRelatedProducts(const char *upgradeCode, int reserved, int index, char *productBuf)
{
    const char *path = getenv("MSI_PRODUCTS");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[256];
    int result = ERROR_NO_MORE_ITEMS;
    (void)reserved;
    if (file == NULL)
        return ERROR_NO_MORE_ITEMS;
    while (fgets(line, sizeof line, file))
    {
        line[strcspn(line, "\r\n")] = '\0';
        if (strlen(line) != 77 || line[38] != ' ' || !IsBracedGuid(line) || !IsBracedGuid(line + 39))
        {
            result = ERROR_BAD_CONFIGURATION;
            break;
        }
        line[38] = '\0';
        if (strcasecmp(line, upgradeCode) == 0 && index-- == 0)
        {
            strcpy(productBuf, line + 39);
            result = ERROR_SUCCESS;
            break;
        }
    }
    fclose(file);
    return result;
}
