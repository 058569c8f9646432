/* Stand-in for termb.dll, the ID card reader, built to libtermb.so. The reader is attached on port 1001
   while TERMB_CARD is set, and the port opens once until it is closed; a card lies on it while the file
   that TERMB_CARD names exists. That file holds the card's fields, GB2312 text, one a line: name, sex,
   nation, birthday, address, ID number, issuing authority, valid from, valid to, then the path of the
   photo (a BMP). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

enum { NAME, SEX, NATION, BIRTHDAY, ADDRESS, ID_CODE, DEPARTMENT, START_DATE, END_DATE, PHOTO, FIELDS };

static char fields[FIELDS][512];
static int opened;

int CVR_InitComm(int port)
{
    return getenv("TERMB_CARD") != NULL && port == 1001 && opened++ == 0;
}

int CVR_Authenticate(void)
{
    const char *card = getenv("TERMB_CARD");
    return card != NULL && access(card, F_OK) == 0;
}

int CVR_Read_Content(int active)
{
    const char *card = getenv("TERMB_CARD");
    FILE *file = card ? fopen(card, "rb") : NULL;
    if (file == NULL)
    {
        return 0;
    }
    for (int i = 0; i < FIELDS; i++)
    {
        if (fgets(fields[i], sizeof fields[i], file) == NULL)
        {
            fields[i][0] = '\0';
        }
        fields[i][strcspn(fields[i], "\r\n")] = '\0';
    }
    fclose(file);

    /* the reader writes the photo to zp.bmp in the working directory */
    static char bitmap[1 << 20];
    FILE *photo = fopen(fields[PHOTO], "rb");
    if (photo != NULL)
    {
        size_t count = fread(bitmap, 1, sizeof bitmap, photo);
        fclose(photo);
        FILE *copy = fopen("zp.bmp", "wb");
        fwrite(bitmap, 1, count, copy);
        fclose(copy);
    }
    remove(card);
    return 1;
}

static int get(int field, char *text, int *length)
{
    size_t count = strlen(fields[field]);
    *length = (int)(count < 70 ? count : 70);
    memcpy(text, fields[field], *length);
    return 1;
}

#define GET(function, field) int function(char *text, int *length) { return get(field, text, length); }
GET(GetPeopleName, NAME)
GET(GetPeopleSex, SEX)
GET(GetPeopleNation, NATION)
GET(GetPeopleBirthday, BIRTHDAY)
GET(GetPeopleAddress, ADDRESS)
GET(GetPeopleIDCode, ID_CODE)
GET(GetDepartment, DEPARTMENT)
GET(GetStartDate, START_DATE)
GET(GetEndDate, END_DATE)

int CVR_CloseComm(void)
{
    opened = 0;
    return 1;
}
