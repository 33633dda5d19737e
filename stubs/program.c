/* Stand-in for the machine's own programs, which can't be had here.
 * Built with -DNAME=Kernel or -DNAME=Touchscreen it is that installer: it notes its run in
 * setup.log in the working directory and takes about two seconds; the touchscreen installer
 * also lays down the database files where they are missing. Built without NAME it is the
 * running kernel or touchscreen software (TPGEKernel, TPGETouchScreen): it runs until ended. */
#include <stdio.h>
#include <string.h>
#include <unistd.h>

#define STR(x) #x
#define TEXT(x) STR(x)

#ifdef NAME
static void note(const char *what)
{
  FILE *log = fopen("setup.log", "a");
  fprintf(log, "%s %s\n", TEXT(NAME), what);
  fclose(log);
}

static void lay_down(const char *path)
{
  if (access(path, F_OK) != 0) fclose(fopen(path, "w"));
}
#endif

int main(void)
{
#ifdef NAME
  note("begins");
  sleep(2);
  if (strcmp(TEXT(NAME), "Touchscreen") == 0) {
    lay_down("c:\\program files\\ZALLENIX\\TTG7000\\TPG_E Database\\TPGE.mdf");
    lay_down("c:\\program files\\ZALLENIX\\TTG7000\\TPG_E Database\\TPGE_log.ldf");
  }
  note("ends");
#else
  for (;;) pause();
#endif
  return 0;
}
