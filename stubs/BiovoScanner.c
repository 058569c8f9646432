/* Stand-in for BiovoScanner.dll, the fingerprint scanner, built to libBiovoScanner.so. One scanner, id 0,
   is attached while BIOVO_IMAGE is set. A finger lies on the glass while the file that BIOVO_IMAGE names
   exists: a raw 8-bit grey image of WIDTH by HEIGHT pixels, read once and then deleted. */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define WIDTH 256
#define HEIGHT 296
#define GRID 16

unsigned short BioEnumDevice(unsigned short *name)
{
    const char *text = "Biovo stand-in";
    if (getenv("BIOVO_IMAGE") == NULL)
    {
        return 0;
    }
    for (size_t i = 0; i <= strlen(text); i++)
    {
        name[i] = (unsigned short)text[i];
    }
    return 1;
}

int BioOpenDevice(unsigned short id)
{
    return id == 0 && getenv("BIOVO_IMAGE") != NULL ? 0 : -1;
}

int BioCloseDevice(unsigned short id)
{
    return id == 0 ? 0 : -1;
}

int BioBeep(unsigned short id, int ms)
{
    return 0;
}

int BioGetImage(unsigned short id, unsigned char *image, unsigned short *scale)
{
    const char *path = getenv("BIOVO_IMAGE");
    if (id != 0 || path == NULL)
    {
        return -1;
    }
    memset(image, 255, WIDTH * HEIGHT);
    FILE *file = fopen(path, "rb");
    if (file != NULL)
    {
        fread(image, 1, WIDTH * HEIGHT, file);
        fclose(file);
        remove(path);
    }
    return 0;
}

int BioCheckFP(const unsigned char *image)
{
    int dark = 0;
    for (int i = 0; i < WIDTH * HEIGHT; i++)
    {
        dark += image[i] < 128;
    }
    return dark * 10 >= WIDTH * HEIGHT;
}

int BioProcess(const unsigned char *image, unsigned char *feature, unsigned short scale)
{
    for (int row = 0; row < GRID; row++)
    {
        for (int column = 0; column < GRID; column++)
        {
            long sum = 0, count = 0;
            for (int y = row * HEIGHT / GRID; y < (row + 1) * HEIGHT / GRID; y++)
            {
                for (int x = column * WIDTH / GRID; x < (column + 1) * WIDTH / GRID; x++, count++)
                {
                    sum += image[y * WIDTH + x];
                }
            }
            feature[row * GRID + column] = (unsigned char)(sum / count);
        }
    }
    return 0;
}
