/* Stand-in for the Windows shell's recycle bin (shell32.dll), for running GarbageCleaner
 * under Mono on Linux. It works on the freedesktop trash of $HOME (.local/share/Trash):
 * SHQueryRecycleBinW sums what Trash/files holds, SHEmptyRecycleBinW empties Trash/files and
 * Trash/info. The root path, window and flags are ignored.
 * Build: gcc -shared -fPIC -o libshell32.so shell32.c (stubs/start puts it beside the .exe). */
#define _XOPEN_SOURCE 500
#include <ftw.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>

typedef struct {
    uint32_t cbSize;
    int64_t i64Size;
    int64_t i64NumItems;
} SHQUERYRBINFO;

static int64_t total_size, item_count;

static void trash_dir(char *buf, size_t len, const char *sub)
{
    const char *home = getenv("HOME");
    snprintf(buf, len, "%s/.local/share/Trash/%s", home ? home : "", sub);
}

static int add_entry(const char *path, const struct stat *st, int type, struct FTW *ftw)
{
    if (ftw->level == 1) item_count++;
    if (type == FTW_F) total_size += st->st_size;
    return 0;
}

static int remove_entry(const char *path, const struct stat *st, int type, struct FTW *ftw)
{
    if (ftw->level > 0) remove(path);
    return 0;
}

int SHQueryRecycleBinW(const void *root_path, SHQUERYRBINFO *info)
{
    char dir[4096];
    if (info->cbSize != sizeof(SHQUERYRBINFO)) return 0x80070057; /* E_INVALIDARG */
    total_size = item_count = 0;
    trash_dir(dir, sizeof dir, "files");
    nftw(dir, add_entry, 16, FTW_PHYS);
    info->i64Size = total_size;
    info->i64NumItems = item_count;
    return 0;
}

int SHEmptyRecycleBinW(void *hwnd, const void *root_path, uint32_t flags)
{
    char dir[4096];
    trash_dir(dir, sizeof dir, "files");
    nftw(dir, remove_entry, 16, FTW_PHYS | FTW_DEPTH);
    trash_dir(dir, sizeof dir, "info");
    nftw(dir, remove_entry, 16, FTW_PHYS | FTW_DEPTH);
    return 0;
}
