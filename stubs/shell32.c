/* Stand-in for Windows' shell32.dll off Windows: only the two Recycle Bin calls SizeScope makes.
   It works on this machine's recycle bin, the freedesktop Trash ($XDG_DATA_HOME/Trash, else
   $HOME/.local/share/Trash). Built by src/SizeScope.csproj into libshell32.dll.so beside the exe. */
#define _XOPEN_SOURCE 500
#include <dirent.h>
#include <ftw.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* Packed to 4 bytes, as MainForm declares it. */
#pragma pack(push, 4)
typedef struct { int32_t cbSize; int64_t i64Size; int64_t i64NumItems; } SHQUERYRBINFO;
#pragma pack(pop)

static int64_t total;

static void trash_dir(char *out, size_t n, const char *sub) {
    const char *x = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    if (x && *x) snprintf(out, n, "%s/Trash/%s", x, sub);
    else snprintf(out, n, "%s/.local/share/Trash/%s", home ? home : "", sub);
}
static int add_size(const char *p, const struct stat *st, int type, struct FTW *f) {
    if (type == FTW_F) total += st->st_size;
    return 0;
}
static int remove_entry(const char *p, const struct stat *st, int type, struct FTW *f) {
    /* The Trash folders themselves stay; everything under them goes. */
    if (f->level > 0) remove(p);
    return 0;
}

/* A missing Trash is an empty bin. The root is ignored: there is one Trash for all drives. */
int SHQueryRecycleBin(const char *root, SHQUERYRBINFO *info) {
    char dir[4096];
    trash_dir(dir, sizeof dir, "files");
    total = 0;
    nftw(dir, add_size, 16, FTW_PHYS);
    int64_t items = 0;
    DIR *d = opendir(dir);
    if (d) {
        struct dirent *e;
        while ((e = readdir(d))) if (strcmp(e->d_name, ".") && strcmp(e->d_name, "..")) items++;
        closedir(d);
    }
    info->i64Size = total; info->i64NumItems = items;
    return 0;
}

int SHEmptyRecycleBin(void *hwnd, const char *root, unsigned flags) {
    char dir[4096];
    trash_dir(dir, sizeof dir, "files");
    nftw(dir, remove_entry, 16, FTW_PHYS | FTW_DEPTH);
    trash_dir(dir, sizeof dir, "info");
    nftw(dir, remove_entry, 16, FTW_PHYS | FTW_DEPTH);
    return 0;
}
