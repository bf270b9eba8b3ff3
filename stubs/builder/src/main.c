/* Stand-in for the game: it reads the blocks that the setup program appended to its executable
   (the library, and before it the installer UI block) and writes one line per block found, tag
   and length, to game.log in its working directory. */
#include <stdio.h>
#include <string.h>
#include <stdint.h>

/* The 16 bytes before end: an 8-byte tag padded with zeros, then the block length as int64. */
static int read_trailer(FILE *f, long end, const char *tag, int64_t *len)
{
    char found[8];
    if (end < 16 || fseek(f, end - 16, SEEK_SET) != 0) return 0;
    if (fread(found, 1, 8, f) != 8 || fread(len, 8, 1, f) != 1) return 0;
    return memcmp(found, tag, 8) == 0 && *len >= 0 && *len <= end - 16;
}

int main(void)
{
    FILE *self = fopen("/proc/self/exe", "rb");
    FILE *log = fopen("game.log", "w");
    int64_t len;
    long end;
    if (!self || !log) return 1;
    fseek(self, 0, SEEK_END);
    end = ftell(self);
    if (read_trailer(self, end, "A5SO\0\0\0\0", &len)) {
        fprintf(log, "A5SO %lld\n", (long long)len);
        end -= 16 + (long)len;
        if (read_trailer(self, end, "A5UI\0\0\0\0", &len))
            fprintf(log, "A5UI %lld\n", (long long)len);
    }
    fclose(log);
    fclose(self);
    return 0;
}
