/*
 * STAND-IN for the Windows print spooler (winspool.drv), the device side of RawPrinterHelper.
 * Built into libwinspool.so by the build of 002_LantariaPodPreProcessor and mapped to the DllImport
 * name "winspool.Drv" by a dllmap in PreProcessor.exe.config. It hands what is printed to the
 * machine's print system, CUPS:
 *   OpenPrinterA      succeeds only for a CUPS queue (`lpstat -p NAME` exits 0), else fails with
 *                     ERROR_INVALID_PRINTER_NAME;
 *   StartDocPrinterA  starts `lp -d NAME -t DOCNAME -o raw` reading from a pipe (RAW data only);
 *   WritePrinter      writes the bytes into that pipe and reports how many were written;
 *   EndDocPrinter     closes the pipe, waits for lp and succeeds when lp did (else
 *                     ERROR_PRINT_CANCELLED);
 *   Start/EndPagePrinter succeed on an open document; ClosePrinter ends an open document and frees.
 * Functions return the Win32 BOOL (int); a failure leaves the Win32 error code in errno, which
 * Mono hands to Marshal.GetLastWin32Error for SetLastError=true imports. Programs are run with
 * fork/exec, never through a shell. Mono ignores SIGPIPE, so a write to a dead lp fails with EPIPE.
 */
#define _GNU_SOURCE /* pipe2 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/types.h>
#include <sys/wait.h>
#include <unistd.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_SUPPORTED 50
#define ERROR_PRINT_CANCELLED 63
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INVALID_LEVEL 124
#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_INVALID_DATATYPE 1804
#define ERROR_SPL_NO_STARTDOC 3003

#define MAGIC 0x57535031u

/* DOC_INFO_1A, as RawPrinterHelper.DOCINFOA marshals it (three ANSI string pointers). */
typedef struct { const char *pDocName; const char *pOutputFile; const char *pDatatype; } DOC_INFO_1A;

typedef struct {
	uint32_t magic;
	char name[128];
	pid_t lp;  /* lp of the open document; 0 when no document is open */
	int in;    /* write end of the pipe to lp's standard input */
} Printer;

static int fail(int error) { errno = error; return 0; }

static Printer *printer(void *handle) {
	Printer *p = handle;
	return (p != NULL && p->magic == MAGIC) ? p : NULL;
}

/* Starts argv[0] (found on PATH) with stdin from `in` (or inherited when -1), stdout on /dev/null
 * and stderr too when `quiet`; returns its pid, or -1. Only async-signal-safe calls in the child. */
static pid_t run(char *const argv[], int in, int quiet) {
	pid_t pid = fork();
	if (pid == 0) {
		if (in == 0) fcntl(0, F_SETFD, 0);
		else if (in > 0) dup2(in, 0);
		int null = open("/dev/null", O_WRONLY);
		if (null >= 0) {
			if (null != 1) dup2(null, 1);
			if (quiet && null != 2) dup2(null, 2);
			if (null > 2) close(null);
		}
		execvp(argv[0], argv);
		_exit(127);
	}
	return pid;
}

/* Waits for a child; 1 when it exited with status 0. */
static int succeeded(pid_t pid) {
	int status;
	while (waitpid(pid, &status, 0) < 0)
		if (errno != EINTR) return 0;
	return WIFEXITED(status) && WEXITSTATUS(status) == 0;
}

/* A name CUPS could hold and lpstat/lp take as one destination (no option, no list). */
static int plausibleName(const char *name) {
	if (name == NULL || name[0] == '\0' || name[0] == '-' || strlen(name) >= sizeof(((Printer *) 0)->name))
		return 0;
	for (const unsigned char *c = (const unsigned char *) name; *c; c++)
		if (*c <= ' ' || *c == 127 || strchr("/\\#,'\"", *c)) return 0;
	return 1;
}

int OpenPrinterA(const char *name, void **handle, void *defaults) {
	(void) defaults;
	if (handle == NULL) return fail(ERROR_INVALID_PARAMETER);
	*handle = NULL;
	if (!plausibleName(name)) return fail(ERROR_INVALID_PRINTER_NAME);
	char *const argv[] = { "lpstat", "-p", (char *) name, NULL };
	pid_t pid = run(argv, -1, 1);
	if (pid < 0 || !succeeded(pid)) return fail(ERROR_INVALID_PRINTER_NAME);
	Printer *p = calloc(1, sizeof(Printer));
	if (p == NULL) return fail(ENOMEM);
	p->magic = MAGIC;
	strcpy(p->name, name);
	*handle = p;
	return 1;
}

uint32_t StartDocPrinterA(void *handle, uint32_t level, const DOC_INFO_1A *info) {
	Printer *p = printer(handle);
	if (p == NULL) return fail(ERROR_INVALID_HANDLE);
	if (level != 1) return fail(ERROR_INVALID_LEVEL);
	if (info == NULL || p->lp != 0) return fail(ERROR_INVALID_PARAMETER);
	if (info->pOutputFile != NULL) return fail(ERROR_NOT_SUPPORTED);
	if (info->pDatatype != NULL && strcasecmp(info->pDatatype, "RAW") != 0) return fail(ERROR_INVALID_DATATYPE);
	int fds[2];
	if (pipe2(fds, O_CLOEXEC) < 0) return 0;
	const char *title = (info->pDocName != NULL && info->pDocName[0] != '\0') ? info->pDocName : "Document";
	char *const argv[] = { "lp", "-d", p->name, "-t", (char *) title, "-o", "raw", NULL };
	pid_t pid = run(argv, fds[0], 0);
	int error = errno;
	close(fds[0]);
	if (pid < 0) { close(fds[1]); return fail(error); }
	p->lp = pid;
	p->in = fds[1];
	return (uint32_t) pid; /* the job identifier: lp's process id */
}

int StartPagePrinter(void *handle) {
	Printer *p = printer(handle);
	if (p == NULL) return fail(ERROR_INVALID_HANDLE);
	return p->lp != 0 ? 1 : fail(ERROR_SPL_NO_STARTDOC);
}

int EndPagePrinter(void *handle) {
	return StartPagePrinter(handle);
}

int WritePrinter(void *handle, const void *bytes, uint32_t count, uint32_t *written) {
	Printer *p = printer(handle);
	if (written != NULL) *written = 0;
	if (p == NULL) return fail(ERROR_INVALID_HANDLE);
	if (p->lp == 0) return fail(ERROR_SPL_NO_STARTDOC);
	if ((bytes == NULL && count > 0) || count > INT32_MAX) return fail(ERROR_INVALID_PARAMETER);
	uint32_t done = 0;
	while (done < count) {
		ssize_t n = write(p->in, (const char *) bytes + done, count - done);
		if (n < 0 && errno == EINTR) continue;
		if (n < 0) break;
		done += (uint32_t) n;
	}
	if (written != NULL) *written = done;
	return done == count;
}

int EndDocPrinter(void *handle) {
	Printer *p = printer(handle);
	if (p == NULL) return fail(ERROR_INVALID_HANDLE);
	if (p->lp == 0) return fail(ERROR_SPL_NO_STARTDOC);
	close(p->in);
	int ok = succeeded(p->lp);
	p->lp = 0;
	p->in = -1;
	return ok ? 1 : fail(ERROR_PRINT_CANCELLED);
}

int ClosePrinter(void *handle) {
	Printer *p = printer(handle);
	if (p == NULL) return fail(ERROR_INVALID_HANDLE);
	if (p->lp != 0) EndDocPrinter(p);
	p->magic = 0;
	free(p);
	return 1;
}
