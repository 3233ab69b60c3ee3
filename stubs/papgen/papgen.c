/*
 * STAND-IN for the native pattern generator library "papgen" (a renderer that can't be had here).
 * Built into libpapgen.so by the build of 003_LantariaPapgenApi. It serves only the entry points
 * that stand in front of the licence check: documents, colour, app info, scale/origo, licence
 * load/name/delete, SetLicense, CreatePage, pattern generation and Upc_Enable. It can verify no
 * licence file, so it refuses every one: a loaded licence is the "---No license loaded---" handle,
 * SetLicense returns -1, CreatePage gives NULL, generation returns -16 (licence invalid) and
 * Upc_Enable gives NULL. Strings marshalled as LPWStr arrive as UTF-16 under Mono.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

#define NO_LICENSE_NAME "---No license loaded---"
#define ERR_LICENSE_INVALID (-16)

typedef struct AppInfo { char *name; uint16_t *value; struct AppInfo *next; } AppInfo;
typedef struct Doc { AppInfo *info; int r, g, b; float c, m, y; int licensed; } Doc;
typedef struct Handle { void *ptr; int isLicense; struct Handle *next; } Handle;

static Handle *live = NULL;
static int scale = 1, origo = 1;

static void *track(void *ptr, int isLicense) {
	Handle *h = malloc(sizeof(Handle));
	h->ptr = ptr; h->isLicense = isLicense; h->next = live; live = h;
	return ptr;
}

/* Removes ptr from the live handles; 0 when it is unknown (already deleted or borrowed). */
static int untrack(void *ptr, int isLicense) {
	for (Handle **p = &live; *p; p = &(*p)->next) {
		if ((*p)->ptr == ptr && (*p)->isLicense == isLicense) {
			Handle *h = *p; *p = h->next; free(h);
			return 1;
		}
	}
	return 0;
}

static int isLive(void *ptr, int isLicense) {
	for (Handle *h = live; h; h = h->next)
		if (h->ptr == ptr && h->isLicense == isLicense) return 1;
	return 0;
}

static size_t wlen(const uint16_t *s) { size_t n = 0; while (s && s[n]) n++; return n; }

/* Two-call pattern: without a buffer the needed size (terminator included) is returned. */
static int copyOut(const char *src, char *buf, int size) {
	int len = (int) strlen(src);
	if (buf == NULL || size <= 0) return len + 1;
	strncpy(buf, src, size - 1);
	buf[size - 1] = '\0';
	return len + 1;
}

static AppInfo *findInfo(Doc *d, const char *name) {
	for (AppInfo *a = d->info; a; a = a->next)
		if (name && strcmp(a->name, name) == 0) return a;
	return NULL;
}

void SetScale(int s) { scale = s; }
void SetOrigo(int o) { origo = o; }

void *CreateAnotoDoc(void) {
	Doc *d = calloc(1, sizeof(Doc));
	return track(d, 0);
}

/* A readable file gives an empty document: its pages would need a licence to be created. */
void *CreateAnotoDocFromFile(const char *path) {
	FILE *f = path ? fopen(path, "rb") : NULL;
	if (f == NULL) return NULL;
	fclose(f);
	return CreateAnotoDoc();
}

void AnotoDoc_Delete(void *doc) {
	if (doc == NULL || !untrack(doc, 0)) return;
	Doc *d = doc;
	while (d->info) { AppInfo *a = d->info; d->info = a->next; free(a->name); free(a->value); free(a); }
	free(d);
}

int AnotoDoc_SetColorRGB(void *doc, int r, int g, int b) {
	if (!isLive(doc, 0) || r < 0 || r > 255 || g < 0 || g > 255 || b < 0 || b > 255) return -1;
	Doc *d = doc; d->r = r; d->g = g; d->b = b;
	return 0;
}

int AnotoDoc_SetColorCMY(void *doc, float c, float m, float y) {
	if (!isLive(doc, 0) || c < 0 || c > 100 || m < 0 || m > 100 || y < 0 || y > 100) return -1;
	Doc *d = doc; d->c = c; d->m = m; d->y = y;
	return 0;
}

int AnotoDoc_SetAppInfo(void *doc, const char *name, const uint16_t *value) {
	if (!isLive(doc, 0) || name == NULL || findInfo(doc, name)) return -1;
	Doc *d = doc;
	AppInfo *a = calloc(1, sizeof(AppInfo)), **tail = &d->info;
	size_t n = wlen(value);
	a->name = strdup(name);
	a->value = calloc(n + 1, sizeof(uint16_t));
	if (n) memcpy(a->value, value, n * sizeof(uint16_t));
	while (*tail) tail = &(*tail)->next;
	*tail = a;
	return 0;
}

int AnotoDoc_GetAppInfo(void *doc, const char *name, uint16_t *buf, int size) {
	AppInfo *a = isLive(doc, 0) ? findInfo(doc, name) : NULL;
	if (a == NULL) return -1;
	int len = (int) wlen(a->value);
	if (buf == NULL || size <= 0) return len + 1;
	int n = len < size - 1 ? len : size - 1;
	memcpy(buf, a->value, n * sizeof(uint16_t));
	buf[n] = 0;
	return len + 1;
}

int AnotoDoc_GetAppInfoCount(void *doc) {
	int n = 0;
	if (isLive(doc, 0)) for (AppInfo *a = ((Doc *) doc)->info; a; a = a->next) n++;
	return n;
}

int AnotoDoc_GetAppInfoName(void *doc, int index, char *buf, int size) {
	if (!isLive(doc, 0) || index < 0) return -1;
	AppInfo *a = ((Doc *) doc)->info;
	while (a && index-- > 0) a = a->next;
	return a ? copyOut(a->name, buf, size) : -1;
}

/* No licence file can be verified here: a readable file gives the "no licence" handle. */
void *License_LoadFromFile(const char *path) {
	FILE *f = path ? fopen(path, "rb") : NULL;
	if (f == NULL) return NULL;
	fclose(f);
	return track(calloc(1, 1), 1);
}

void License_Delete(void *lic) {
	if (lic != NULL && untrack(lic, 1)) free(lic);
}

int License_GetName(void *lic, char *buf, int size) { return copyOut(NO_LICENSE_NAME, buf, size); }
int License_GetPageAddress(void *lic, char *buf, int size) { return copyOut("", buf, size); }
int License_GetMaxPages(void *lic) { return 0; }

int AnotoDoc_SetLicense(void *doc, void *lic) { return -1; }

void *AnotoDoc_CreatePage(void *doc, const char *address, const char *name, float width, float height) {
	return NULL; /* no licence is ever set on a document */
}

int AnotoDoc_GeneratePatternForLaser(void *doc, const char *outputFile, int limitedColors) {
	return ERR_LICENSE_INVALID;
}

int AnotoDoc_GeneratePatternForOffset(void *doc, const char *outputFile) {
	return ERR_LICENSE_INVALID;
}

void *Upc_Enable(const char *path, int templateId) { return NULL; }
