/* Stand-in for winspool.drv's default printer calls (libwinspool.drv.so): a printer is a device, so
   this only keeps the name given to SetDefaultPrinter as this host's default printer and hands it back
   through GetDefaultPrinter. */
#include <string.h>

static char g_csDefaultPrinter[256];

int SetDefaultPrinter(const char *Name)
{
  if (Name == NULL || strlen(Name) >= sizeof(g_csDefaultPrinter))
    return 0;
  strcpy(g_csDefaultPrinter, Name);
  return 1;
}

/* Copies the default printer's name into Buffer (Size: its length in characters, set to the length
   needed); 0 when no printer was set or the buffer is too small. */
int GetDefaultPrinter(char *Buffer, int *Size)
{
  int iNeeded = (int) strlen(g_csDefaultPrinter) + 1;
  if (g_csDefaultPrinter[0] == 0)
    return 0;
  if (Buffer == NULL || *Size < iNeeded)
  {
    *Size = iNeeded;
    return 0;
  }
  strcpy(Buffer, g_csDefaultPrinter);
  *Size = iNeeded;
  return 1;
}
