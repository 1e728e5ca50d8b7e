/* Stand-in for the Startek FM220 fingerprint SDK (FM220api.dll): only the FP_* calls CASH makes. The device is
   "connected" while env FM220_IMAGE names a readable binary PGM (P5, 8-bit grey) finger image, read on each connect;
   the template is an ISO 19794-2 record computed from its pixels (the same rule as stubs/MANTRA/FingerImage.cs). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static unsigned char *px;
static int w, h;

/* Writes the ISO record to t (if not NULL); returns the contrast quality 0-100. */
static int scan(unsigned char *t)
{
    int c, x, y, n = 0, total = 0, cw = w / 4, ch = h / 4, q, len;
    for (c = 0; c < 16; c++)
    {
        int min = 255, max = 0, sum = 0, at = 0, mx, my;
        for (y = c / 4 * ch; y < (c / 4 + 1) * ch; y++)
            for (x = c % 4 * cw; x < (c % 4 + 1) * cw; x++)
            {
                int v = px[y * w + x];
                sum += v;
                if (v < min) { min = v; at = y * w + x; }
                if (v > max) max = v;
            }
        total += max - min;
        if (max - min < 16) continue;
        mx = (at % w) | ((sum & 1) + 1) << 14;
        my = at / w;
        if (t)
        {
            unsigned char m[6] = { mx >> 8, mx, my >> 8, my, sum, (max - min) * 100 / 255 };
            memcpy(t + 28 + 6 * n, m, 6);
        }
        n++;
    }
    q = total * 100 / (16 * 255);
    len = 30 + 6 * n;
    if (t)
    {
        unsigned char head[28] = { 'F', 'M', 'R', 0, ' ', '2', '0', 0, 0, 0, len >> 8, len, 0, 0, w >> 8, w, h >> 8, h, 0, 197, 0, 197, 1, 0, 0, 0, q, n };
        memcpy(t, head, 28);
        t[len - 2] = t[len - 1] = 0;
    }
    return q;
}

int FP_ConnectCaptureDriver(int reserved)
{
    const char *p = getenv("FM220_IMAGE");
    FILE *f = p ? fopen(p, "rb") : NULL;
    int max, ok;
    free(px);
    px = NULL;
    if (!f) return 0;
    ok = fscanf(f, "P5 %d %d %d%*c", &w, &h, &max) == 3 && w > 3 && h > 3 && (px = malloc(w * h)) && fread(px, 1, w * h, f) == (size_t)(w * h);
    fclose(f);
    if (!ok) { free(px); px = NULL; }
    return ok;
}

void FP_DisconnectCaptureDriver(int hConnect)
{
    if (hConnect) { free(px); px = NULL; }
}

int FP_CreateCaptureHandle(int hConnect) { return hConnect && px ? 1 : 0; }
int FP_DestroyCaptureHandle(int hConnect, int hFPCapture) { return 0; }
int FP_CreateImageHandle(int hConnect, unsigned char mode, short wSize) { return hConnect && px ? 1 : 0; }
int FP_DestroyImageHandle(int hConnect, int hFPImage) { return 0; }
int FP_Capture(int hConnect, int hFPCapture) { return px ? 0 : -1; }
int FP_GetImage(int hConnect, int hFPImage) { return px ? 0 : -1; }
/* No Windows device context to paint on here. */
int FP_DisplayImage(int hConnect, int hDC, int hFPImage, int nStartX, int nStartY, int nDestWidth, int nDestHeight) { return -1; }
int FP_GetImageQuality(int hConnect) { return px ? 5 - scan(NULL) / 25 : -1; }

int FP_GetTemplate(int hConnect, unsigned char *minu_code, short mode, short *ci)
{
    if (!px) return -1;
    scan(minu_code);
    return 0;
}

/* The serial number: the image file's name, cut to 9 characters or padded with '0' to 7 (the length callers expect). */
int FP_GetSerialNumber(unsigned char *sn)
{
    const char *p = getenv("FM220_IMAGE"), *b;
    int i;
    if (!p) return -1;
    b = strrchr(p, '/') ? strrchr(p, '/') + 1 : p;
    memset(sn, 0, 9);
    for (i = 0; i < 9 && b[i] && b[i] != '.'; i++) sn[i] = b[i];
    for (; i < 7; i++) sn[i] = '0';
    return 0;
}
