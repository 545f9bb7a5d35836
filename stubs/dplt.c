/* Stand-in for the driver vendor's setup dplt.exe: installs the driver's printer, i.e. adds the printer
   named by its /Printer= argument to printers.txt in the current folder (Status OK, not default, not
   network, driver "Neevia docuPrinter") unless a printer of that name is listed already. The other
   switches change nothing here. */
#include <stdio.h>
#include <string.h>
#include <strings.h>

int main(int argc, char **argv)
{
    const char *name = NULL;
    char line[4096];
    for (int i = 1; i < argc; i++)
        if (!strncmp(argv[i], "/Printer=", 9))
            name = argv[i] + 9;
    if (!name || !*name) {
        fprintf(stderr, "dplt: no /Printer= given\n");
        return 1;
    }

    FILE *f = fopen("printers.txt", "r");
    while (f && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\t\r\n")] = 0;
        if (!strcasecmp(line, name)) {
            fclose(f);
            return 0;
        }
    }
    if (f)
        fclose(f);

    f = fopen("printers.txt", "a");
    if (!f) {
        perror("dplt: printers.txt");
        return 1;
    }
    fprintf(f, "%s\tOK\tFalse\tFalse\tNeevia docuPrinter\n", name);
    return fclose(f) ? 1 : 0;
}
