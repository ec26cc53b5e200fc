/*
 * Stand-in for the Windows print spooler (winspool.drv) and kernel32's MoveFileExW, for running
 * torbeNor.PrintWatch.exe under Mono: the 17 spooler calls 003_TorbeNor/src/TorbeNor/PrintWatch/Spooler.cs
 * declares, mapped to this library with <dllmap> in torbeNor.PrintWatch.exe.config.
 * ตัวแทนของตัวจัดคิวพิมพ์ของ Windows สำหรับรันบน Mono
 *
 * The spooler's state is plain files in $WINSPOOL_STATE (default $HOME/.winspool), one "key=value" a line:
 *   printers/<printer>        port, driver, comment, processor, datatype, attributes, status
 *   jobs/<printer>/<id>       user, document, datatype, status, pages; <id>.spl beside it holds the job's bytes
 *   ports/<port, / and \ as _>  a local port (the file holds its name)
 *   drivers/<driver>          environment, datafile: an installed driver
 *   x64/                      the driver directory; x64/3 the installed drivers' files, where the
 *                             Unidrv files start as empty placeholders
 *   reboot                    MoveFileEx requests left for a restart, one a line
 * As Windows' spooler does, adding or deleting a printer writes or removes its "Printer Driver" value
 * under HKLM\SYSTEM\CurrentControlSet\Control\Print\Printers\<printer> in Mono's registry files
 * ($MONO_REGISTRY_PATH, default /etc/mono/registry).
 * Strings arrive as UTF-16 and are kept as UTF-8. A failure returns FALSE (or NULL) with the Win32
 * code in errno, which Mono hands on as the last error.
 */
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t wc;
typedef uint32_t u32;
enum { PrinterHandle = 1, MonitorHandle, JobHandle };
typedef struct { int kind; char name[512]; u32 job; long at; } Handle;

typedef struct { wc *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
  void *pDevMode; wc *pSepFile, *pPrintProcessor, *pDatatype, *pParameters; void *pSecurityDescriptor;
  u32 Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM; } PrinterInfo2;
typedef struct { u32 JobId; wc *pPrinterName, *pMachineName, *pUserName, *pDocument, *pDatatype, *pStatus;
  u32 Status, Priority, Position, TotalPages, PagesPrinted; uint16_t Submitted[8]; } JobInfo1;
typedef struct { u32 cVersion; wc *pName, *pEnvironment, *pDriverPath, *pDataFile, *pConfigFile, *pHelpFile,
  *pDependentFiles, *pMonitorName, *pDefaultDataType; } DriverInfo3;

static int fail(int code) { errno = code; return 0; }

/* UTF-16 to UTF-8, and back into a buffer of n units; returns the units written with the terminator. */
static char *utf8(const wc *s, char *o, size_t n) {
  size_t k = 0;
  for (; s && *s && k + 5 < n; s++) {
    u32 c = *s;
    if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
    if (c < 0x80) o[k++] = c;
    else if (c < 0x800) o[k++] = 0xC0 | c >> 6, o[k++] = 0x80 | (c & 63);
    else if (c < 0x10000) o[k++] = 0xE0 | c >> 12, o[k++] = 0x80 | (c >> 6 & 63), o[k++] = 0x80 | (c & 63);
    else o[k++] = 0xF0 | c >> 18, o[k++] = 0x80 | (c >> 12 & 63), o[k++] = 0x80 | (c >> 6 & 63), o[k++] = 0x80 | (c & 63);
  }
  o[k] = 0;
  return o;
}
static size_t utf16(const char *s, wc *o, size_t n) {
  size_t k = 0;
  const unsigned char *p = (const unsigned char *)s;
  while (*p) {
    u32 c = *p++;
    int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
    c &= more == 3 ? 7 : more == 2 ? 15 : more == 1 ? 31 : 127;
    while (more-- && *p) c = c << 6 | (*p++ & 63);
    if (c >= 0x10000) { if (o && k + 1 < n) o[k] = 0xD800 + ((c - 0x10000) >> 10), o[k + 1] = 0xDC00 + (c & 0x3FF); k += 2; }
    else { if (o && k < n) o[k] = c; k++; }
  }
  if (o && k < n) o[k] = 0;
  return k + 1;
}

/* A path in the state folder: <state>/a[/b[/c]]. */
static char *at(char *o, const char *a, const char *b, const char *c) {
  const char *root = getenv("WINSPOOL_STATE"), *home = getenv("HOME");
  if (root) snprintf(o, 1024, "%s/%s", root, a);
  else snprintf(o, 1024, "%s/.winspool/%s", home ? home : ".", a);
  if (b) strcat(strcat(o, "/"), b);
  if (c) strcat(strcat(o, "/"), c);
  return o;
}
static void folders(const char *path) {
  char d[1024];
  for (char *s = strcpy(d, path) + 1; (s = strchr(s, '/')); *s++ = '/') { *s = 0; mkdir(d, 0777); }
  mkdir(d, 0777);
}
static int exists(const char *path) { struct stat s; return stat(path, &s) == 0; }

/* The value of key in a state file, "" when absent; 0 when the file is missing. */
static int get(const char *file, const char *key, char *o, size_t n) {
  char line[1100];
  size_t k = strlen(key);
  FILE *f = fopen(file, "r");
  *o = 0;
  if (!f) return 0;
  while (fgets(line, sizeof line, f))
    if (!strncmp(line, key, k) && line[k] == '=') { line[strcspn(line, "\r\n")] = 0; snprintf(o, n, "%s", line + k + 1); break; }
  fclose(f);
  return 1;
}
static u32 number(const char *file, const char *key) { char v[32]; get(file, key, v, sizeof v); return strtoul(v, 0, 0); }
static void set(const char *file, const char *key, u32 value) {
  char line[1100], all[8192] = "";
  size_t k = strlen(key);
  FILE *f = fopen(file, "r");
  while (f && fgets(line, sizeof line, f))
    if (strncmp(line, key, k) || line[k] != '=') strncat(all, line, sizeof all - strlen(all) - 1);
  if (f) fclose(f);
  if (!(f = fopen(file, "w"))) return;
  fprintf(f, "%s%s=0x%x\n", all, key, value);
  fclose(f);
}

/* The "Printer Driver" value Windows' spooler keeps for each printer, in Mono's registry files. */
static void registry(const char *printer, const char *driver) {
  char dir[1024], file[1100];
  const char *root = getenv("MONO_REGISTRY_PATH");
  int from = snprintf(dir, sizeof dir, "%s/LocalMachine/system/currentcontrolset/control/print/printers/", root ? root : "/etc/mono/registry");
  snprintf(dir + from, sizeof dir - from, "%s", printer);
  for (char *c = dir + from; *c; c++) *c = tolower((unsigned char)*c);
  snprintf(file, sizeof file, "%s/values.xml", dir);
  if (!driver) { unlink(file); rmdir(dir); return; }
  folders(dir);
  FILE *f = fopen(file, "w");
  if (f) fprintf(f, "<values>\n<value name=\"Printer Driver\"\ntype=\"string\">%s</value>\n</values>\n", driver), fclose(f);
}

/* "<printer>", "<printer>,Job <id>" or ",XcvMonitor <monitor>". */
int OpenPrinterW(const wc *name, Handle **handle, void *defaults) {
  char file[1024], id[16];
  Handle h = { PrinterHandle };
  char *job;
  utf8(name, h.name, sizeof h.name);
  if (!strncmp(h.name, ",XcvMonitor ", 12)) h.kind = MonitorHandle;
  else if ((job = strstr(h.name, ",Job "))) {
    h.kind = JobHandle, h.job = strtoul(job + 5, 0, 10), *job = 0;
    snprintf(id, sizeof id, "%u", h.job);
    if (!exists(at(file, "jobs", h.name, id))) return fail(1801);  /* ERROR_INVALID_PRINTER_NAME */
  }
  if (h.kind != MonitorHandle && !exists(at(file, "printers", h.name, 0))) return fail(1801);
  *handle = malloc(sizeof h);
  **handle = h;
  return 1;
}

int ClosePrinter(Handle *handle) { free(handle); return 1; }

Handle *AddPrinterW(const wc *server, u32 level, const PrinterInfo2 *info) {
  char name[512], driver[512], file[1024], text[1024];
  if (level != 2) return fail(124), NULL;  /* ERROR_INVALID_LEVEL */
  utf8(info->pPrinterName, name, sizeof name);
  utf8(info->pDriverName, driver, sizeof driver);
  if (exists(at(file, "printers", name, 0))) return fail(1802), NULL;        /* ERROR_PRINTER_ALREADY_EXISTS */
  if (!exists(at(file, "drivers", driver, 0))) return fail(1797), NULL;      /* ERROR_UNKNOWN_PRINTER_DRIVER */
  folders(at(file, "printers", 0, 0));
  FILE *f = fopen(at(file, "printers", name, 0), "w");
  if (!f) return fail(5), NULL;                                              /* ERROR_ACCESS_DENIED */
  fprintf(f, "port=%s\n", utf8(info->pPortName, text, sizeof text));
  fprintf(f, "driver=%s\n", driver);
  fprintf(f, "comment=%s\n", utf8(info->pComment, text, sizeof text));
  fprintf(f, "processor=%s\n", utf8(info->pPrintProcessor, text, sizeof text));
  fprintf(f, "datatype=%s\n", utf8(info->pDatatype, text, sizeof text));
  fprintf(f, "attributes=0x%x\nstatus=0x0\n", info->Attributes);
  fclose(f);
  registry(name, driver);
  Handle *h = calloc(1, sizeof *h);
  h->kind = PrinterHandle;
  strcpy(h->name, name);
  return h;
}

/* The printer goes; its jobs' folder only when no job is left in it. */
int DeletePrinter(Handle *h) {
  char file[1024];
  if (!h || h->kind != PrinterHandle) return fail(6);  /* ERROR_INVALID_HANDLE */
  if (unlink(at(file, "printers", h->name, 0))) return fail(1801);
  rmdir(at(file, "jobs", h->name, 0));
  registry(h->name, NULL);
  return 1;
}

/* The local port monitor's AddPort and DeletePort; the monitor's answer goes in *status. */
int XcvDataW(Handle *h, const wc *verb, const uint8_t *input, u32 inputSize, void *output, u32 outputSize, u32 *needed, u32 *status) {
  char what[64], port[512], file[1024];
  if (!h || h->kind != MonitorHandle) return fail(6);
  utf8(verb, what, sizeof what);
  utf8((const wc *)input, port, sizeof port);
  for (char *c = port; *c; c++) if (*c == '/' || *c == '\\') *c = '_';
  folders(at(file, "ports", 0, 0));
  at(file, "ports", port, 0);
  *needed = 0;
  if (!strcmp(what, "AddPort")) {
    FILE *f = exists(file) ? NULL : fopen(file, "w");
    *status = f ? 0 : 183;  /* ERROR_ALREADY_EXISTS */
    if (f) fprintf(f, "%s\n", utf8((const wc *)input, port, sizeof port)), fclose(f);
  }
  else if (!strcmp(what, "DeletePort")) *status = unlink(file) ? 1796 : 0;  /* ERROR_UNKNOWN_PORT */
  else *status = 50;  /* ERROR_NOT_SUPPORTED */
  return 1;
}

/* Windows' driver store holds its inbox drivers; the named one is installed from it. */
int InstallPrinterDriverFromPackageW(const wc *server, const wc *inf, const wc *driver, const wc *environment, u32 flags) {
  char name[512], file[1024];
  folders(at(file, "drivers", 0, 0));
  FILE *f = fopen(at(file, "drivers", utf8(driver, name, sizeof name), 0), "w");
  if (!f) return 0x80070005;  /* E_ACCESSDENIED */
  fprintf(f, "environment=%s\n", utf8(environment, name, sizeof name));
  fclose(f);
  return 0;
}

int GetPrinterW(Handle *h, u32 level, uint8_t *buffer, int size, int *needed) {
  static const char *keys[] = { "port", "driver", "comment", "processor", "datatype" };
  char file[1024], text[5][1024];
  if (!h || h->kind != PrinterHandle) return fail(6);
  if (level != 2) return fail(124);
  if (!exists(at(file, "printers", h->name, 0))) return fail(1801);
  int need = sizeof(PrinterInfo2) + 2 * utf16(h->name, 0, 0);
  for (int i = 0; i < 5; i++) get(file, keys[i], text[i], sizeof text[i]), need += 2 * utf16(text[i], 0, 0);
  *needed = need;
  if (size < need) return fail(122);  /* ERROR_INSUFFICIENT_BUFFER */
  PrinterInfo2 *info = memset(buffer, 0, sizeof(PrinterInfo2));
  wc *strings = (wc *)(info + 1);
  wc **fields[] = { &info->pPortName, &info->pDriverName, &info->pComment, &info->pPrintProcessor, &info->pDatatype };
  info->pPrinterName = strings, strings += utf16(h->name, strings, need);
  for (int i = 0; i < 5; i++) *fields[i] = strings, strings += utf16(text[i], strings, need);
  info->Attributes = number(file, "attributes");
  info->Status = number(file, "status");
  return 1;
}

/* Level 0 pauses (1), resumes (2) or purges (3) the queue; level 2 takes the attributes. */
int SetPrinterW(Handle *h, u32 level, const PrinterInfo2 *info, u32 command) {
  char file[1024], job[1024];
  if (!h || h->kind != PrinterHandle) return fail(6);
  if (!exists(at(file, "printers", h->name, 0))) return fail(1801);
  if (level == 2) set(file, "attributes", info->Attributes);
  else if (level != 0) return fail(124);
  else if (command == 1 || command == 2) set(file, "status", command == 1 ? number(file, "status") | 1 : number(file, "status") & ~1u);
  else if (command == 3) {
    DIR *d = opendir(at(job, "jobs", h->name, 0));
    for (struct dirent *e; d && (e = readdir(d));) if (*e->d_name != '.') unlink(at(job, "jobs", h->name, e->d_name));
    if (d) closedir(d);
  }
  else return fail(87);  /* ERROR_INVALID_PARAMETER */
  return 1;
}

/* No change notifications: the watcher looks at the queue every half second instead. */
void *FindFirstPrinterChangeNotification(Handle *h, u32 filter, u32 options, void *notifyOptions) { fail(50); return (void *)-1; }
int FindNextPrinterChangeNotification(void *change, u32 *what, void *options, void *info) { return fail(6); }
int FindClosePrinterChangeNotification(void *change) { return fail(6); }

/* Copies the driver's files into <driver directory>/3 and records the driver. */
int AddPrinterDriverExW(const wc *server, u32 level, const DriverInfo3 *info, u32 flags) {
  char name[512], from[1024], to[1024], buffer[65536];
  const wc *files[] = { info->pDriverPath, info->pDataFile, info->pConfigFile, info->pHelpFile };
  if (level != 3) return fail(124);
  size_t count = 0;
  const wc *all[64];
  for (int i = 0; i < 4; i++) if (files[i]) all[count++] = files[i];
  for (const wc *s = info->pDependentFiles; s && *s && count < 64; s += utf16(utf8(s, from, sizeof from), 0, 0)) all[count++] = s;
  for (size_t i = 0; i < count; i++) if (!exists(utf8(all[i], from, sizeof from))) return fail(2);  /* ERROR_FILE_NOT_FOUND */
  for (size_t i = 0; i < count; i++) {
    utf8(all[i], from, sizeof from);
    const char *base = strrchr(from, '/') ? strrchr(from, '/') + 1 : from;
    FILE *in = fopen(from, "rb"), *out = fopen(at(to, "x64", "3", base), "wb");
    for (size_t n; in && out && (n = fread(buffer, 1, sizeof buffer, in));) fwrite(buffer, 1, n, out);
    if (in) fclose(in);
    if (out) fclose(out);
  }
  folders(at(to, "drivers", 0, 0));
  FILE *f = fopen(at(to, "drivers", utf8(info->pName, name, sizeof name), 0), "w");
  if (!f) return fail(5);
  utf8(info->pDataFile, from, sizeof from);
  fprintf(f, "environment=%s\n", utf8(info->pEnvironment, name, sizeof name));
  fprintf(f, "datafile=%s\n", strrchr(from, '/') ? strrchr(from, '/') + 1 : from);
  fclose(f);
  return 1;
}

/* Refused while a printer uses the driver; with DPD_DELETE_UNUSED_FILES its own data file goes too
   (the Unidrv files are Windows' own and stay). */
int DeletePrinterDriverExW(const wc *server, const wc *environment, const wc *driver, u32 deleteFlags, u32 versionFlag) {
  char name[512], file[1024], used[512], data[512];
  utf8(driver, name, sizeof name);
  if (!get(at(file, "drivers", name, 0), "datafile", data, sizeof data)) return fail(1797);
  DIR *d = opendir(at(file, "printers", 0, 0));
  for (struct dirent *e; d && (e = readdir(d));)
    if (*e->d_name != '.' && get(at(file, "printers", e->d_name, 0), "driver", used, sizeof used) && !strcmp(used, name)) {
      closedir(d);
      return fail(3001);  /* ERROR_PRINTER_DRIVER_IN_USE */
    }
  if (d) closedir(d);
  unlink(at(file, "drivers", name, 0));
  if ((deleteFlags & 1) && *data) unlink(at(file, "x64", "3", data));
  return 1;
}

int GetPrinterDriverDirectoryW(const wc *server, const wc *environment, u32 level, wc *buffer, int size, int *needed) {
  static const char *unidrv[] = { "UNIDRV.DLL", "UNIDRVUI.DLL", "UNIRES.DLL", "STDNAMES.GPD", "UNIDRV.HLP" };
  char dir[1024], file[1024];
  if (!exists(at(dir, "x64", "3", 0))) {
    folders(dir);
    for (int i = 0; i < 5; i++) { FILE *f = fopen(at(file, "x64", "3", unidrv[i]), "w"); if (f) fclose(f); }
  }
  *needed = 2 * utf16(at(dir, "x64", 0, 0), 0, 0);
  if (size < *needed) return fail(122);
  utf16(dir, buffer, size / 2);
  return 1;
}

static int byId(const void *a, const void *b) { return *(const u32 *)a < *(const u32 *)b ? -1 : *(const u32 *)a > *(const u32 *)b; }

/* A job's file and its user, document, datatype and printer. */
static char *job(const char *printer, u32 id, char text[4][512], char *file) {
  char name[16];
  snprintf(name, sizeof name, "%u", id);
  get(at(file, "jobs", printer, name), "user", text[0], 512);
  get(file, "document", text[1], 512);
  get(file, "datatype", text[2], 512);
  snprintf(text[3], 512, "%s", printer);
  return file;
}

/* Level 1, the queue's jobs in order of their ids. */
int EnumJobsW(Handle *h, u32 first, u32 most, u32 level, uint8_t *buffer, int size, int *needed, int *returned) {
  char dir[1024], file[1024], text[4][512], end[16];
  u32 ids[256], count = 0;
  if (!h || h->kind != PrinterHandle) return fail(6);
  if (level != 1) return fail(124);
  DIR *d = opendir(at(dir, "jobs", h->name, 0));
  for (struct dirent *e; d && (e = readdir(d)) && count < 256;) {
    u32 id = strtoul(e->d_name, 0, 10);
    snprintf(end, sizeof end, "%u", id);
    if (id && !strcmp(end, e->d_name)) ids[count++] = id;
  }
  if (d) closedir(d);
  qsort(ids, count, sizeof *ids, byId);
  count = first >= count ? 0 : count - first < most ? count - first : most;
  int need = count * sizeof(JobInfo1);
  for (u32 j = 0; j < count; j++) {
    job(h->name, ids[first + j], text, file);
    for (int k = 0; k < 4; k++) need += 2 * utf16(text[k], 0, 0);
  }
  *needed = need, *returned = 0;
  if (size < need) return fail(122);
  wc *strings = (wc *)(buffer + count * sizeof(JobInfo1));
  for (u32 j = 0; j < count; j++) {
    JobInfo1 *info = memset((JobInfo1 *)buffer + j, 0, sizeof(JobInfo1));
    wc **fields[] = { &info->pUserName, &info->pDocument, &info->pDatatype, &info->pPrinterName };
    job(h->name, ids[first + j], text, file);
    for (int k = 0; k < 4; k++) *fields[k] = strings, strings += utf16(text[k], strings, need);
    info->JobId = ids[first + j], info->Position = first + j + 1;
    info->Status = number(file, "status"), info->TotalPages = number(file, "pages");
  }
  *returned = count;
  return 1;
}

/* Pause (1), resume (2), cancel (3) or delete (5) a job. */
int SetJobW(Handle *h, u32 id, u32 level, void *job, u32 command) {
  char file[1024], name[32];
  if (!h || h->kind != PrinterHandle) return fail(6);
  snprintf(name, sizeof name, "%u", id);
  if (!exists(at(file, "jobs", h->name, name))) return fail(87);
  if (command == 1 || command == 2) set(file, "status", command == 1 ? number(file, "status") | 1 : number(file, "status") & ~1u);
  else if (command == 3 || command == 5) unlink(file), unlink(strcat(file, ".spl"));
  else if (command != 4) return fail(87);
  return 1;
}

/* A job handle reads the job's bytes from where the last read stopped; 0 bytes read is the end. */
int ReadPrinter(Handle *h, uint8_t *buffer, int size, int *read) {
  char file[1024], name[32];
  if (!h || h->kind != JobHandle) return fail(6);
  snprintf(name, sizeof name, "%u.spl", h->job);
  FILE *f = fopen(at(file, "jobs", h->name, name), "rb");
  if (!f) return fail(2);
  fseek(f, h->at, SEEK_SET);
  h->at += *read = fread(buffer, 1, size, f);
  fclose(f);
  return 1;
}

/* kernel32: only called with MOVEFILE_DELAY_UNTIL_REBOOT; this machine never restarts, so the move is
   written down in <state>/reboot, as Windows keeps it in PendingFileRenameOperations. */
int MoveFileExW(const wc *existing, const wc *target, u32 flags) {
  char from[1024], to[1024], file[1024];
  FILE *f = fopen(at(file, "reboot", 0, 0), "a");
  if (!f) return fail(5);
  fprintf(f, "%s\t%s\n", utf8(existing, from, sizeof from), utf8(target, to, sizeof to));
  return fclose(f), 1;
}
